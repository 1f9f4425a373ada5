/*
 * Tells ItemScanner.NoteTerrainChanged where each dig hit landed, on the server only, before
 * DiggingManager.ServerTrySpawnResource runs. Prepare checks at patch time that the method still
 * exists and still takes a Vector3 named _HitPoint. If it does not, it logs a warning and returns
 * false, and Harmony then skips the patch.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    [HarmonyPatch(typeof(DiggingManager), nameof(DiggingManager.ServerTrySpawnResource))]
    internal static class DigNoticePatch
    {
        private static bool Prepare()
        {
            try
            {
                // Confirma a assinatura em tempo de execução e avisa se mudar.
                System.Reflection.MethodInfo m = AccessTools.Method(
                    typeof(DiggingManager),
                    nameof(DiggingManager.ServerTrySpawnResource));
                if (m == null)
                {
                    return false;
                }

                // Harmony binds Prefix arguments by parameter name, so both the name and the type
                // must match for _HitPoint to be filled in.
                foreach (System.Reflection.ParameterInfo p in m.GetParameters())
                {
                    if (p.Name == "_HitPoint" && p.ParameterType == typeof(Vector3))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            Plugin.Log.LogWarning(
                "Gnomes: DiggingManager.ServerTrySpawnResource mudou; itens sem " +
                "caminho não tentam de novo logo depois de cavar.");
            return false;
        }

        private static void Prefix(Vector3 _HitPoint)
        {
            try
            {
                // Exceptions are swallowed so that a failure here never stops the game's own dig
                // code, which runs after this prefix.
                if (NetworkServer.active)
                {
                    ItemScanner.NoteTerrainChanged(_HitPoint);
                }
            }
            catch
            {
            }
        }
    }
}
