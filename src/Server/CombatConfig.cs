/*
 * Holds fixed combat tuning as static readonly values, plus helpers that derive per-attack numbers
 * from them. The helpers cover wind-up by attack style, projectile speed, max HP from difficulty
 * and attack cooldown. Each helper clamps its result to a floor, so a zero or negative tuning
 * value still yields a usable time, speed or HP. IsRanged decides from weapon data whether the
 * ranged or melee values apply.
 */
using Gnomes.Net;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    // Combat tuning for every gnome.
    internal static class CombatConfig
    {
        // Wind-up before an attack lands, by attack style.
        public static float WindupFor(AttackStyle style)
        {
            // Fist uses its own wind-up, and bow and crossbow share the draw time. Wand and staff
            // share the charge time, and every other style falls back to the melee wind-up.
            float windup;
            switch (style)
            {
                case AttackStyle.Fist:
                    windup = FistWindupSeconds;
                    break;
                case AttackStyle.Bow:
                case AttackStyle.Crossbow:
                    windup = DrawSeconds;
                    break;
                case AttackStyle.Wand:
                case AttackStyle.Staff:
                    windup = ChargeSeconds;
                    break;
                default:
                    windup = MeleeWindupSeconds;
                    break;
            }
            // The result is never below 0.05 seconds.
            return Mathf.Max(0.05f, windup);
        }

        public static float ProjectileSpeedFor(AttackStyle style)
        {
            // Styles that WeaponFamilies.IsMagicStyle reports as magic get MagicSpeed (14). All
            // others get ArrowSpeed (22). The floor is 1.
            return Mathf.Max(1f, WeaponFamilies.IsMagicStyle(style) ? MagicSpeed : ArrowSpeed);
        }

        // Max HP from the difficulty (rounded to two decimals): base plus
        // difficulty times the factor of its tier.
        public static float MaxHpForDifficulty(float difficulty)
        {
            // Rounding to two decimals happens before the tier lookup, and negative difficulty is
            // clamped to 0. Difficulty 5 gives 80 + 5 × 50 = 330. Difficulty 15 gives 80 + 15 × 60
            // = 980. Difficulty 20 is already in the high tier: 80 + 20 × 100 = 2080. At
            // difficulty 10, HP jumps from 579.5 (at 9.99) to 680.
            float d = Mathf.Max(0f, Mathf.Round(difficulty * 100f) / 100f);
            float factor = d < HpTierMidFrom ? HpFactorLow : d < HpTierHighFrom ? HpFactorMid : HpFactorHigh;
            return Mathf.Max(1f, HpBase + d * factor);
        }

        public static bool IsRanged(WeaponDataSO weapon)
        {
            // A null weapon is melee.
            if (weapon == null) return false;
            // Bow and crossbow types are ranged by type alone, before categories are checked.
            if (weapon.WType == WeaponDataSO.WeaponType.Bow || weapon.WType == WeaponDataSO.WeaponType.Crossbow) return true;
            if (weapon.weaponCategories != null)
            {
                // Magic weapons count as ranged. A null category list skips this check.
                if (weapon.weaponCategories.Contains(WeaponDataSO.WeaponCategory.Ranged) ||
                    weapon.weaponCategories.Contains(WeaponDataSO.WeaponCategory.Magic))
                    return true;
            }
            return false;
        }

        public static float AttackCooldown(bool ranged)
        {
            // Ranged gives 1.2 seconds and melee 0.9, with a floor of 0.1.
            return Mathf.Max(0.1f, ranged ? RangedCooldown : MeleeCooldown);
        }

        // Difficulty → max HP tiers: below HpTierMidFrom the low factor,
        // HpTierMidFrom up to HpTierHighFrom the middle one, above that the high one.
        public static readonly float HpBase = 80f;
        public static readonly float HpFactorLow = 50f;
        public static readonly float HpFactorMid = 60f;
        public static readonly float HpFactorHigh = 100f;
        public static readonly float HpTierMidFrom = 10f;
        public static readonly float HpTierHighFrom = 20f;
        public static readonly float ReviveSeconds = 5f;
        public static readonly float ReviveMaxDistance = 4f;
        public static readonly float ReviveInvulnerableSeconds = 2f;
        public static readonly bool GnomesReviveEachOther = true;
        public static readonly float GnomeReviveSafeRadius = 8f;
        public static readonly float GnomeReviveSearchRadius = 150f;
        // Stop just short of their feet rather than on top of them.
        public static readonly float GnomeReviveHoldDistance = 1.5f;
        public static readonly float GnomeReviveTimeoutSeconds = 45f;
        public static readonly float GnomeReviveHitCooldownSeconds = 2.5f;
        public static readonly float GnomeReviveRetrySeconds = 5f;
        public static readonly float GnomeReviveUnreachableRetrySeconds = 30f;
        public static readonly bool EnemiesTargetGnomes = true;
        public static readonly string HurtboxLayer = "PlayerHitbox";
        public static readonly float RageSearchRadius = 30f;
        public static readonly float RageSpeedMultiplier = 1.3f;
        // Damage a gnome deals with bare fists.
        public static readonly float FistDamage = 8f;
        public static readonly float WeaponDamageMultiplier = 1f;
        public static readonly float MeleeRange = 1.6f;
        public static readonly float RangedRange = 12f;
        public static readonly float MeleeCooldown = 0.9f;
        public static readonly float RangedCooldown = 1.2f;
        public static readonly float GuardSeconds = 2.5f;
        public static readonly float ChaseGiveUpSeconds = 10f;
        public static readonly float GiveUpIgnoreSeconds = 20f;
        public static readonly float GiveUpIgnoreMaxSeconds = 120f;
        // Wind-up times used by WindupFor.
        public static readonly float MeleeWindupSeconds = 0.22f;
        public static readonly float FistWindupSeconds = 0.18f;
        public static readonly float DrawSeconds = 0.5f;
        public static readonly float ChargeSeconds = 0.6f;
        // Projectile speeds used by ProjectileSpeedFor.
        public static readonly float ArrowSpeed = 22f;
        public static readonly float MagicSpeed = 14f;
        public static readonly float WeaponVisualLength = 0.55f;
        public static readonly bool UseGameEffects = true;
        public static readonly bool AttackSounds = true;
        public static readonly string[] WeaponFlip = new string[0];
    }
}
