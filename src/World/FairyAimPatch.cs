/*
 * After the game's own aim raycast runs, the crosshair target is replaced by the nearest fairy or
 * hat the ray hits, unless an interactor-layer collider lies in front of it. Prepare checks the
 * reflected members before patching, and Postfix reads the injected private fields raycastSource
 * and fpsSettingsSO.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Gnomes.World
{
    // Postfix de PlayerInteraction.RaycastForTarget: quando o raio da mira acerta a fada ou
    // um chapéu (o mais próximo) e nenhum collider do interactorLayerMask fica na frente,
    // o alvo da mira passa a ser esse.
    [HarmonyPatch(typeof(PlayerInteraction), "RaycastForTarget")]
    internal static class FairyAimPatch
    {
        // Guarda de assinatura em Prepare + try/catch com log limitado a cada 10 s.
        private static float _nextErrorLog;

        private static bool Prepare()
        {
            // Returning false makes Harmony skip this patch, so a changed signature or field type
            // turns fairy aiming off instead of failing at runtime.
            var m = AccessTools.DeclaredMethod(typeof(PlayerInteraction), "RaycastForTarget", Type.EmptyTypes);
            var source = AccessTools.DeclaredField(typeof(PlayerInteraction), "raycastSource");
            var settings = AccessTools.DeclaredField(typeof(PlayerInteraction), "fpsSettingsSO");
            var mask = AccessTools.DeclaredField(typeof(FPSSettingsSO), "interactorLayerMask");
            bool ok = m != null && m.ReturnType == typeof(ICrosshairTarget) &&
                      source != null && source.FieldType == typeof(Transform) &&
                      settings != null && settings.FieldType == typeof(FPSSettingsSO) &&
                      mask != null && mask.FieldType == typeof(LayerMask);
            if (!ok)
                Plugin.Log.LogWarning("Gnomes: PlayerInteraction mudou; não dá para mirar na fada dos gnomos.");
            return ok;
        }

        private static void Postfix(ref ICrosshairTarget __result,
                                    Transform ___raycastSource, FPSSettingsSO ___fpsSettingsSO)
        {
            try
            {
                var fairy = FairyEntity.Current;
                // With nothing to aim at, the game's result is left as it is.
                if (fairy == null && HatEntity.All.Count == 0) return;
                if (___raycastSource == null || ___fpsSettingsSO == null) return;

                var ray = new Ray(___raycastSource.position, ___raycastSource.forward);
                ICrosshairTarget candidate = null;
                float candidateDist = float.MaxValue;
                float bound = 0f;
                if (fairy != null && fairy.AimHit(ray, fairy.GetInteractionDistance(), out float hitDist))
                {
                    candidate = fairy;
                    candidateDist = bound = hitDist;
                }
                for (int k = 0; k < HatEntity.All.Count; k++)
                {
                    var hat = HatEntity.All[k];
                    if (hat == null) continue;
                    if (!hat.AimHit(ray, hat.GetInteractionDistance(), out float hatDist)) continue;
                    // A hat must be strictly closer than the current candidate, so the fairy wins
                    // a tie.
                    if (hatDist >= candidateDist) continue;
                    candidate = hat;
                    candidateDist = hatDist;
                    // The blocking check reaches at least the depth of the hat's centre along the
                    // ray, so a collider between the hit point and the centre still blocks.
                    bound = Mathf.Max(hatDist, Vector3.Dot(hat.Center - ray.origin, ray.direction));
                }
                if (candidate == null) return;
                // If anything on the interactor mask lies within bound, the original target is
                // kept.
                if (Physics.Raycast(ray, out _, bound, ___fpsSettingsSO.interactorLayerMask)) return;
                __result = candidate;
            }
            catch (Exception e)
            {
                // Logs the full exception at most once every 10 seconds of unscaled time.
                if (Time.unscaledTime >= _nextErrorLog)
                {
                    _nextErrorLog = Time.unscaledTime + 10f;
                    Plugin.Log.LogError($"Gnomes: erro na mira da fada: {e}");
                }
            }
        }
    }
}
