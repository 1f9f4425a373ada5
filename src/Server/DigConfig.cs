/*
 * Holds fixed tuning for the host's digging and escape behaviour. Most values are static readonly
 * fields, and a few helpers derive the chest search radius and the escape budget from them.
 * Nothing here changes at runtime.
 */
using Gnomes.Net;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    internal static class DigConfig
    {
        // Master switch for the host's digging system.
        public static readonly bool IsEnabled = true;

        public static readonly int WallBlocks = 4;

        public static readonly float Cooldown = 30f;
        public static readonly bool ShowNotice = true;

        // Search radius when the gnome is trapped.
        private static readonly float TrappedUnseenChestMeters = 2f;
        // Search radius otherwise.
        private static readonly float UnseenChestMeters = 6f;

        public static float ChestMeters(bool trapped)
        {
            // A trapped gnome searches 2 meters, and any other gnome searches 6.
            return trapped ? TrappedUnseenChestMeters : UnseenChestMeters;
        }

        public static readonly float BoundsMargin = 40f;
        public static readonly bool NoTeleport = false;
        public static readonly float TrapRadius = 30f;
        public static readonly int TrapExpansions = 5000;
        public static readonly int EscapeBlocks = 12;

        public static readonly int EscapeLimit = 3;

        /// <summary>
        /// 3 × 12 = 36 blocks in total.
        /// </summary>
        public static int EscapeBlockBudget { get { return EscapeLimit * EscapeBlocks; } }
        /// <summary>
        /// Needs the private EmergencyExit switch and a positive EscapeLimit. Setting either one
        /// off disables escape.
        /// </summary>
        public static bool EscapeEnabled { get { return EmergencyExit && EscapeLimit > 0; } }
        private static readonly bool EmergencyExit = true;
    }
}
