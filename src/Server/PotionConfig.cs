using UnityEngine;

namespace Gnomes.Server
{

internal static class PotionConfig
{

    /// <summary>
    /// Fixed price of one potion, unchanged at runtime.
    /// </summary>
    public static readonly int Cost = 50;

    /// <summary>
    /// CountText uses this as the denominator and as its singular/plural switch.
    /// </summary>
    public static readonly int Capacity = 1;

    public static readonly float HealThresholdPercent = 50f;

    public static readonly float HealPercent = 50f;

    public static readonly float Cooldown = 10f;

    public static readonly float Drink = 1.5f;

    /// <summary>
    /// True = heal through the game's own heal pathway, so the gnome shows the
    /// same green heal glow (halo + green particle/aura) other healers like the
    /// player show. False = set health directly, the old instant-but-no-glow path.
    /// </summary>
    public static readonly bool UseGameHealEffect = true;

    // -- Healing a friend -------------------------------------------------
    /// <summary>True = a gnome spends a carried potion on an in-range friend whose
    /// health is low.</summary>
    public static readonly bool AllyHealEnabled = true;

    /// <summary>Heal a friend once their health is at or below this percent.</summary>
    public static readonly float AllyHealThresholdPercent = 50f;

    /// <summary>Percent of MAX health restored to the friend.</summary>
    public static readonly float AllyHealPercent = 50f;

    // -- Throwing ---------------------------------------------------------
    /// <summary>Maximum distance at which a gnome may heal a wounded ally by
    /// throwing a potion.</summary>
    public static readonly float ThrowRange = 12f;

    /// <summary>Seconds after a potion throw before that gnome may throw
    /// again.</summary>
    public static readonly float ThrowCooldownSeconds = 8f;

    /// <summary>True keeps thrown potions out of combat.</summary>
    public static readonly bool OutOfCombatOnly = true;

    /// <summary>A monster this close vetoes a throw and bars the spot as its
    /// landing spot.</summary>
    public static readonly float ThrowSafeRadius = 10f;

    /// <summary>Windup before the potion travels.</summary>
    public static readonly float ThrowWindupSeconds = 0.45f;

    /// <summary>Potion travel speed.</summary>
    public static readonly float ThrowSpeed = 11f;

    /// <summary>
    /// Takes the language from Catedral.Lang.Pt, so the text follows that setting at the time of
    /// each call.
    /// </summary>
    public static string CountText(int carried, int capacity) { return CountText(carried, capacity, Catedral.Lang.Pt); }

    public static string CountText(int carried, int capacity, bool pt)
    {
        if (!pt)
        {
            // Carried is clamped at zero so a negative count never shows. The plural follows
            // capacity rather than carried, so 0 of 1 reads "0/1 health potion".
            return string.Format("{0}/{1} health {2}",
                Mathf.Max(0, carried), capacity, capacity == 1 ? "potion" : "potions");
        }
        return string.Format("{0}/{1} {2} de vida",
            Mathf.Max(0, carried), capacity, capacity == 1 ? "poção" : "poções");
    }
}

}
