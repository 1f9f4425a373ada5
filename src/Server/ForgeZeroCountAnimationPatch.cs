namespace Gnomes.Server;

using HarmonyLib;
using UnityEngine;

// Chamadas com Count 0 não executam o AddResources original.
[HarmonyPatch(typeof(RogueLikeUpgradeManager), nameof(RogueLikeUpgradeManager.AddResources))]
internal static class ForgeZeroCountAnimationPatch
{
    /// <summary>
    /// Returning false skips the original, so negative counts are dropped too.
    /// </summary>
    [HarmonyPrefix] private static bool Prefix(int _Count) { return _Count > 0; }
}
