using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Gnomes.World;

/// <summary>Prefixo do FixedUpdate do WallDoorTrigger: abre a porta quando um gnomo que pode segurá-la
/// está dentro do collider do trigger. Se o alvo patcheado mudar, as checagens de assinatura em Prepare
/// desativam o patch com um log de aviso em vez de lançar em runtime.</summary>
[HarmonyPatch(typeof(WallDoorTrigger), "FixedUpdate")]
internal static class WallDoorGnomePatch
{
    /// <summary>
    /// Starts at zero, so the first caught error is logged immediately.
    /// </summary>
    private static float _nextErrorLog;

    private static bool Prepare()
    {
        // Confirma que os membros e assinaturas patcheados ainda existem antes de patchear.
        if (AccessTools.DeclaredMethod(typeof(WallDoorTrigger), "FixedUpdate", Type.EmptyTypes) == null ||
            AccessTools.DeclaredMethod(typeof(WallDoorTrigger), "OpenDoor", Type.EmptyTypes)?.ReturnType != typeof(void) ||
            AccessTools.DeclaredField(typeof(WallDoorTrigger), "collider")?.FieldType != typeof(BoxCollider))
        {
            Plugin.Log.LogWarning(
                "Gnomes: WallDoorTrigger mudou; os gnomos não vão abrir o portão da muralha.");
            // Returning false makes Harmony skip this patch entirely, so the game's FixedUpdate
            // stays unpatched.
            return false;
        }

        return true;
    }

    private static bool Prefix(WallDoorTrigger __instance, BoxCollider ___collider)
    {
        // O patch nunca pode desabilitar o update normal de portas - em caso de dúvida ou erro,
        // ele rodará como sempre fez.
        try
        {
            // With no gnomes or no collider there is nothing to test, so the original update runs
            // unchanged.
            if (GnomeEntity.All.Count == 0 || ___collider == null) return true;

            Vector3 center = ___collider.bounds.center;
            Vector3 halfExtents = ___collider.size * 0.5f;
            Quaternion rotation = __instance.transform.rotation;

            foreach (GnomeEntity g in GnomeEntity.All)
            {
                // Null entries and gnomes that cannot hold the door are ignored. The first gnome
                // that qualifies opens the door and ends the loop.
                if (g == null || !g.CanHoldWallDoor || !g.OverlapsBox(center, halfExtents, rotation))
                    continue;

                OpenDoor(__instance);
                return false; // o FixedUpdate do jogo não roda este tick
            }

            return true;
        }
        catch (Exception e)
        {
            // Gateado a cada 10s em unscaledTime para que uma falha repetida não inunde o console do jogo.
            if (Time.unscaledTime >= _nextErrorLog)
            {
                _nextErrorLog = Time.unscaledTime + 10f;
                Plugin.Log.LogError($"Gnomes: erro no patch do portão da muralha: {e}");
            }

            return true;
        }
    }

    /// <summary>Ponte tipada para <c>WallDoorTrigger.OpenDoor()</c>.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void OpenDoor(WallDoorTrigger trigger) => trigger.OpenDoor();
}
