using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.UI;

// The six-square strip of a gnome's backpack, drawn under its billboard name: one square per kind of item,
// in the order the kinds first appear; "+N" says how many kinds lie past the sixth.
// Client-only: it draws from synced state and never touches the simulation.
internal static class GnomeItemBar
{
    public const int MaxSquares = 6;

    internal struct Square
    {
        public Texture2D Icon;     // the item's own game icon; the chest for chest runners, the ore icon when there isn't one
        public Rect Uv;
        public float Aspect;       // icon width/height, FittingSprite's math: a non-square icon must not stretch
        public Color Tint;         // white, the rarity colour on a chest, faded white on the ore fallback
        public Color Frame;        // the kind's rarity colour
        public bool Book;          // a tome-chest
        public string Count;       // null when there's nothing to count past 1
    }

    // UVs covering the whole texture.
    private static readonly Rect FullUv = new(0f, 0f, 1f, 1f);

    internal sealed class Bar
    {
        public int Count;
        public string More;                        // "+N", null when Count reaches the end
        public bool Unresolved;                    // built on an item name this client hadn't met yet: retry once the catalogue loads
        public readonly Square[] Squares = new Square[MaxSquares];
        /// <summary>
        /// Starts at int.MinValue so a fresh Bar reads as stale and is built on its first Get.
        /// </summary>
        public int Version = int.MinValue;
    }

    private static readonly Dictionary<uint, Bar> Bars = new();

    public static Bar Get(uint netId)
    {
        // Mirror leaves netId at 0 until an object is spawned, so there is nothing to look up.
        if (netId == 0) return null;
        if (!Bars.TryGetValue(netId, out var bar))
        {
            // Clearing drops every cached bar; each is built again from scratch when next asked
            // for.
            if (Bars.Count >= 12) Bars.Clear();    // keep the table bounded
            Bars[netId] = bar = new Bar();
        }
        var version = ClientState.BackpackVersion;
        // One version covers all backpacks, so any change rebuilds every bar on its next Get. An
        // unresolved bar is rebuilt once the catalogue exists; Fill only marks it again while
        // ItemManager is still missing.
        if (bar.Version != version || (bar.Unresolved && ItemManager.Instance != null)) { bar.Version = version; Rebuild(bar, netId); }
        // An empty bar comes back as null, so callers need only a null check.
        return bar.Count > 0 ? bar : null;
    }

    // Pixel width of a count of squares laid end to end.
    public static float Width(Bar bar, float size, float gap)
        => bar.Count * size + (bar.Count - 1) * gap + (bar.More != null ? gap + size : 0f);

    // Scratch for Rebuild, one entry per kind. Counts are summed in `long` so large stacks can't wrap.
    private static readonly string[] KindIds = new string[64];
    private static readonly byte[] KindRarities = new byte[64];
    private static readonly bool[] KindBooks = new bool[64];
    private static readonly long[] KindCounts = new long[64];
    private static readonly Dictionary<string, IconInfo> Icons = new();

    private struct IconInfo
    {
        public Texture2D Texture;
        public Rect Uv;
        public float Aspect;
    }

    // Kinds keep the order they first appear in. Chest runners' chests are grouped by rarity and by whether
    // they are tome-chests; everything else is grouped by item id.
    private static void Rebuild(Bar bar, uint netId)
    {
        bar.Count = 0;
        bar.More = null;
        bar.Unresolved = false;
        if (!ClientState.TryGetBackpack(netId, out var pack) || pack.ItemIds == null) return;
        var chests = pack.Kind == GnomeKind.ChestRunner;
        // Entries past the 64th are ignored, which keeps kinds inside the scratch arrays and "+N"
        // inside Mores.
        var n = Mathf.Min(pack.ItemIds.Length, KindIds.Length);
        var kinds = 0;
        for (var i = 0; i < n; i++)
        {
            // An entry with no count counts as one item.
            var count = pack.Counts != null && i < pack.Counts.Length ? pack.Counts[i] : 1;
            if (count <= 0) continue;
            // A null id becomes "" so it still matches ordinally and can key the icon cache.
            var id = pack.ItemIds[i] ?? "";
            // Missing rarities read as 0; the clamp keeps the byte within 0..4.
            var rarity = (byte)Mathf.Clamp(pack.Rarities != null && i < pack.Rarities.Length ? pack.Rarities[i] : 0,
                                           0, 4);
            // Tome marks apply only to chest runners; other kinds never show the book.
            var book = chests && pack.TomeChests != null && i < pack.TomeChests.Length && pack.TomeChests[i];

            var k = 0;
            while (k < kinds && !(chests ? KindRarities[k] == rarity && KindBooks[k] == book
                                         : string.Equals(KindIds[k], id, StringComparison.Ordinal))) k++;
            // Counts are reset here because the scratch still holds the previous pass's sums.
            if (k == kinds) { KindIds[k] = id; KindRarities[k] = rarity; KindBooks[k] = book; KindCounts[k] = 0; kinds++; }
            KindCounts[k] += count;
        }

        // For example, 9 kinds draw 6 squares and "+3".
        bar.Count = Mathf.Min(kinds, MaxSquares);
        bar.More = kinds > MaxSquares ? MoreText(kinds - MaxSquares) : null;
        for (var k = 0; k < bar.Count; k++) Fill(bar, k, chests);

        // The id copies were only for matching this pass: don't let old item names outlive their backpack.
        for (var k = 0; k < kinds; k++) KindIds[k] = null;
    }

    private static void Fill(Bar bar, int k, bool chests)
    {
        // By ref, so the writes land in the array and not in a copy of the struct.
        ref var s = ref bar.Squares[k];
        var rarityColor = PixelArt.RarityColor((Rarity)KindRarities[k]);
        s.Frame = rarityColor;
        s.Book = KindBooks[k];
        s.Count = CountText(KindCounts[k]);
        // Squares are reused across builds, so UV and aspect are reset before either branch.
        s.Uv = FullUv;
        s.Aspect = 1f;

        if (chests) { s.Icon = PixelArt.Chest.texture; s.Tint = rarityColor; return; }

        // The item's own icon from the catalogue; a kind without one falls back to the ore icon.
        if (TryIcon(KindIds[k], out var icon)) { s.Icon = icon.Texture; s.Uv = icon.Uv; s.Aspect = icon.Aspect; s.Tint = Color.white; return; }
        s.Icon = PixelArt.Icon(UiIcon.Ore);
        s.Tint = new Color(1f, 1f, 1f, 0.7f);
        // With the catalogue loaded, a missing icon is final: the ore stays and no retry is
        // marked.
        if (ItemManager.Instance == null) bar.Unresolved = true;
    }

    // Per-item info is cached: the bar rebuilds when the backpack ticks over, not every frame.
    private static bool TryIcon(string itemId, out IconInfo icon)
    {
        // A cached texture that Unity has destroyed compares equal to null and is looked up again.
        if (Icons.TryGetValue(itemId, out icon) && icon.Texture != null) return true;
        var item = ItemInfo.Get(itemId);
        var sprite = item != null ? item.itemIcon : null;
        var texture = sprite != null ? sprite.texture : null;
        if (texture == null) return false;
        var r = sprite.textureRect;
        // A 32x16 rect gives aspect 2; heights under half a pixel fall back to 1 instead of
        // dividing by near zero.
        icon = new IconInfo { Texture = texture, Uv = PixelArt.UV(sprite), Aspect = r.height > 0.5f ? r.width / r.height : 1f };
        if (Icons.Count >= 512) Icons.Clear();
        Icons[itemId] = icon;
        return true;
    }

    // The count under a square: nothing for 1, the number itself below 1000, then "1.5k" below 10000 and "12k" past it.
    private static string CountText(long n)
    {
        if (n <= 1) return null;
        if (n < 1000) return Txt.Int((int)n);
        // Tenths use the language's decimal separator, so their cache is dropped when the language flips.
        if (n < 10000)
        {
            if (_tenthsPt != Catedral.Lang.Pt)
            {
                _tenthsPt = Catedral.Lang.Pt;
                Array.Clear(Tenths, 0, Tenths.Length);
            }
            // Digits are truncated, not rounded: 1999 gives hundreds 19 and "1.9k" or "1,9k"; 2000
            // gives "2k".
            var hundreds = (int)(n / 100);     // 25, 152, 999
            ref var cached = ref Tenths[hundreds];
            return cached ?? (cached = hundreds % 10 != 0
                ? (hundreds / 10) + Catedral.Lang.T(",", ".") + (hundreds % 10) + "k"
                : (hundreds / 10) + "k");
        }
        // Anything from 999,000 up reads "999k", which also keeps the index inside Thousands;
        // 12,345 gives "12k".
        var k = (int)Math.Min(n / 1000, 999);
        ref var big = ref Thousands[k];
        return big ?? (big = k + "k");
    }

    private static readonly string[] Tenths = new string[100];          // [hundreds]
    private static readonly string[] Thousands = new string[1000];      // [k]
    private static readonly string[] Mores = new string[65];
    private static bool _tenthsPt = true;                                // the language Tenths was built for
    private static string MoreText(int more)
    {
        // A backpack can hold more kinds than the bar draws squares for: the kinds past six.
        more = Mathf.Clamp(more, 1, Mores.Length - 1);
        ref var cached = ref Mores[more];
        return cached ??= "+" + more;
    }

    // --- drawing ----------------------------------------------------------------------------------------

    private static readonly Dictionary<int, GUIStyle> Styles = new();

    // Black outline first, text on top: readable against any terrain.
    private static void Outlined(Rect r, string text, GUIStyle style, Color color, float t)
    {
        // The outline takes the text's alpha so both fade together.
        GUI.color = new Color(0f, 0f, 0f, color.a);
        GUI.Label(new Rect(r.x - t, r.y, r.width, r.height), text, style);
        GUI.Label(new Rect(r.x + t, r.y, r.width, r.height), text, style);
        GUI.Label(new Rect(r.x, r.y - t, r.width, r.height), text, style);
        GUI.Label(new Rect(r.x, r.y + t, r.width, r.height), text, style);
        GUI.color = color;
        GUI.Label(r, text, style);
    }

    // The game's font, cached per size and anchor; the cache is dropped when the font changes.
    private static GUIStyle Style(int size, TextAnchor anchor)
    {
        var font = Ui.GameFont;
        if (!_stylesBuilt || font != _stylesFont)
        {
            _stylesBuilt = true; _stylesFont = font; Styles.Clear();
        }
        // TextAnchor has nine values, fewer than 16, so each size and anchor pair gets its own
        // key.
        var key = size * 16 + (int)anchor;
        if (Styles.TryGetValue(key, out var st)) return st;
        if (Styles.Count >= 64) Styles.Clear();
        st = new GUIStyle(GUI.skin.label)
        {
            font = font,
            fontSize = Mathf.Max(8, size),
            alignment = anchor, clipping = TextClipping.Overflow, wordWrap = false, richText = false,
            padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
        };
        st.normal.textColor = Color.white;     // GUI.color tints from here
        Styles[key] = st;
        return st;
    }
    private static Font _stylesFont;          // the font Styles was built with
    private static bool _stylesBuilt;         // so a null-font style cache (no game font yet) still dates

    // Draws the bar's squares left to right from (x, y), each `size` wide with `gap` between them, and the
    // "+N" in one more slot after them. Nothing is drawn for a missing or empty bar.
    public static void Draw(Bar bar, float x, float y, float size, float gap, int fontSize, float alpha)
    {
        if (bar == null || bar.Count == 0 || alpha <= 0.01f) return;
        // GUI.color is shared IMGUI state; it is put back at the end.
        var prevColor = GUI.color;
        var countStyle = Style(fontSize, TextAnchor.LowerRight);     // count: bottom-right of its slot
        // The count box runs 15% of the font size below the square, 3px at size 20, so the
        // bottom-right digits sit a little low.
        var countH = size + Mathf.Round(fontSize * 0.15f);
        // One pixel of outline for small fonts, two from size 24.
        var outline = Mathf.Max(1f, Mathf.Round(fontSize / 16f));
        // Size 20 gives a 3px pad; the clamp keeps it between 2 and 6.
        var pad = Mathf.Clamp(Mathf.Round(size * 0.14f), 2f, 6f);
        var bookSize = Mathf.Round(size * 0.46f);

        var squareColor = new Color(1, 1, 1, alpha);
        var countColor = new Color(Ui.Text.r, Ui.Text.g, Ui.Text.b, alpha);

        for (var i = 0; i < bar.Count; i++)
        {
            ref var s = ref bar.Squares[i];
            var slot = new Rect(x + i * (size + gap), y, size, size);
            GUI.color = squareColor;
            Ui.Slot(slot, s.Frame);

            // Item into the pad, FittingSprite's math: one axis fills, the other keeps the aspect.
            if (s.Icon != null)
            {
                var w = size - pad * 2f;
                var h = w;
                // Size 30 with pad 4 and aspect 2 draws 22 by 11, centred in the slot.
                if (s.Aspect > 1f) h = w / s.Aspect; else w = h * s.Aspect;
                GUI.color = new Color(s.Tint.r, s.Tint.g, s.Tint.b, s.Tint.a * alpha);
                GUI.DrawTextureWithTexCoords(new Rect(slot.x + (size - w) / 2f, slot.y + (size - h) / 2f, w, h), s.Icon, s.Uv, true);
            }

            if (s.Book) { GUI.color = squareColor; GUI.DrawTexture(new Rect(slot.xMax - bookSize, slot.y, bookSize, bookSize), PixelArt.Icon(UiIcon.Book)); }
            // One pixel narrower, so the digits end just inside the slot's right edge.
            if (s.Count != null) Outlined(new Rect(slot.x, slot.y, size - 1f, countH), s.Count, countStyle, countColor, outline);
        }

        if (bar.More != null)
        {
            var moreStyle = Style(fontSize, TextAnchor.MiddleCenter);
            // The slot after the last square, matching the extra gap and size counted in Width.
            Outlined(new Rect(x + bar.Count * (size + gap), y, size, size), bar.More, moreStyle, countColor, outline);
        }

        GUI.color = prevColor;
    }
}
