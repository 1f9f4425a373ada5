using System;

namespace Gnomes.Server
{
    /// <summary>Upgrade tracks; the value is the bit in UnlockedTracks and the index of per-track arrays.</summary>
    internal enum UpgradeTrack : byte { Speed, Stack, Slots, ChestCapacity, SellSpeed, ForgeMultiplier, DoubleCollect }

    /// <summary>Collector filter categories; the value is the bit index in the category masks.</summary>
    internal enum CollectorCategory : byte { Ores, Wood, Weapons, Arrows, SiegeAmmo, Drinks, Parchments, Bombs, Other }

    /// <summary>Tome bonus groups shared with the gnomes; sent as 16 bits.</summary>
    [Flags]
    internal enum TomeGroup : ushort
    {
        None = 0,
        Damage = 1 << 0,
        EliteBoss = 1 << 1,
        NearbyEnemies = 1 << 2,
        EnemiesAboveHp = 1 << 3,
        Projectiles = 1 << 4,
        Health = 1 << 5,
        Regen = 1 << 6,
        Stack = 1 << 7,
        StatusEffects = 1 << 8
    }

    /// <summary>How the players' tome bonuses combine: Average divides the sum by the players counted.</summary>
    internal enum TomeAggregateMode : byte { Average, Max, HostOnly, Sum }

    /// <summary>Who has seen a piece of cave air.</summary>
    internal enum AirKnowledge : byte { Unknown, Player, Gnome }

    /// <summary>Why a gnome digs; Wall = a few blocks through a wall on its walking route.</summary>
    internal enum DigKind : byte { Pocket, Reach, Trapped, Escape, Wall }
}
