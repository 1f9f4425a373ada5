namespace Gnomes.UI
{
    /// <summary>The kit's icons, drawn by <c>PixelArt.Icon</c>.</summary>
    internal enum UiIcon
    {
        Back, Backpack, Book, Check, Close, Double, Flame, Forge, Gear, Gem, Heart, Lock,
        Merge, Ore, Potion, SelectAll, Shield, Skull, Slots, Speed, Stack, Star, Sword
    }

    /// <summary>A button's colour scheme.</summary>
    internal enum ButtonKind { Blue, Dark, Gold, Green, Red }
}
