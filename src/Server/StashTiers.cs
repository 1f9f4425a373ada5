using System;

namespace Gnomes.Server
{
    /// <summary>
    /// The stash tier ladder, read from <c>Plugin.StashTiers</c>: per level
    /// the kills needed to reach it and the slots it grants.
    /// </summary>
    internal static class StashTiers
    {
        public static int Count { get { return Plugin.StashTiers.Length; } }

        public static int SlotsAt(int level)
        {
            // Levels below 0 read tier 0, and levels past the top read the last tier.
            int i = Math.Max(0, Math.Min(level, Count - 1));
            return Plugin.StashTiers[i].Item2;
        }

        public static bool IsMax(int level)
        {
            // True at the top tier and at any level above it.
            return level >= Count - 1;
        }

        public static int NextKills(int level)
        {
            // Returns 0 at or beyond the top tier, where no further tier exists.
            if (level + 1 >= Count) return 0;
            return Plugin.StashTiers[level + 1].Item1;
        }
    }
}
