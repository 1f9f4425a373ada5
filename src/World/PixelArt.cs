using System;
using Catedral;
using Gnomes.Net;
using Gnomes.UI;
using UnityEngine;

namespace Gnomes.World
{
    /// <summary>
    /// The mod's own pictures (icons, candy, chest, hats, the padlock and its chains) and the rarity
    /// names and colours. The art itself is not here: each picture is a placeholder texture of its
    /// art size, named after what it shows, in one flat colour that tells it apart.
    /// </summary>
    internal static class PixelArt
    {
        private static readonly Texture2D[] Icons = new Texture2D[Enum.GetValues(typeof(UiIcon)).Length];
        private static readonly Texture2D[] Hats = new Texture2D[6];      // [kind * 2 + knocked]
        private static readonly Texture2D[] HatItems = new Texture2D[6];  // [kind * 2 + dim]
        private static readonly Sprite[] HatSprites = new Sprite[3];
        private static readonly Texture2D[] Pieces = new Texture2D[4];
        // Each shard's middle on the 24x20 body, in its 5 px art cells: the body's four quarters.
        private static readonly Vector2[] PieceTiles = { new Vector2(6f, 5f), new Vector2(18f, 5f), new Vector2(6f, 15f), new Vector2(18f, 15f) };
        private static Texture2D _fairy, _exclaimBadge, _exclaim, _chain, _chainAnchor, _shackle, _body;
        private static Sprite _chest, _candy, _candySmall;

        private static readonly Color[] RarityColors =
        {
            new Color(0.82f, 0.82f, 0.8f),    // Common
            new Color(0.45f, 0.86f, 0.4f),    // Uncommon
            new Color(0.36f, 0.62f, 1f),      // Rare
            new Color(0.76f, 0.46f, 1f),      // Epic
            new Color(1f, 0.66f, 0.2f),       // Legendary
            new Color(1f, 0.36f, 0.46f),      // Mythical
        };

        // Hat colours per kind: the hat's own and its band.
        private static readonly Color[] HatMain = { new Color(0.3f, 0.72f, 0.34f), new Color(0.86f, 0.3f, 0.24f), new Color(0.32f, 0.5f, 0.9f) };
        private static readonly Color[] HatBand = { new Color(0.9f, 0.72f, 0.3f), new Color(0.96f, 0.82f, 0.36f), new Color(0.9f, 0.9f, 0.96f) };

        public static string RarityName(Rarity rarity) => RarityName(rarity, Lang.Pt);

        /// <summary>The rarity's capitalized name: "Comum" / "Common" ...</summary>
        public static string RarityName(Rarity rarity, bool pt) => rarity switch
        {
            Rarity.Common => pt ? "Comum" : "Common",
            Rarity.Uncommon => pt ? "Incomum" : "Uncommon",
            Rarity.Rare => pt ? "Raro" : "Rare",
            Rarity.Epic => pt ? "Épico" : "Epic",
            Rarity.Legendary => pt ? "Lendário" : "Legendary",
            Rarity.Mythical => pt ? "Mítico" : "Mythical",
            _ => "",
        };

        public static Color RarityColor(Rarity rarity) => RarityColors[Mathf.Clamp((int)rarity, 0, RarityColors.Length - 1)];

        public static Texture2D Icon(UiIcon icon)
        {
            int i = (int)icon;
            // The three steps are prime to 11, 7 and 5, so every icon gets its own colour.
            return Art(ref Icons[i], "Icon." + icon, 16, 16,
                new Color(0.35f + 0.065f * (i * 37 % 11), 0.35f + 0.108f * (i * 53 % 7), 0.35f + 0.16f * (i * 29 % 5)));
        }

        public static Sprite Chest => Whole(ref _chest, "PixelArt.Chest", 14, 14, new Color(0.62f, 0.4f, 0.2f));
        public static Sprite Candy => Whole(ref _candy, "PixelArt.Candy", 16, 16, new Color(1f, 0.45f, 0.7f));
        public static Sprite CandySmall => Whole(ref _candySmall, "PixelArt.CandySmall", 8, 8, new Color(1f, 0.55f, 0.76f));
        public static Texture2D FairyIcon => Art(ref _fairy, "PixelArt.FairyIcon", 11, 11, new Color(0.7f, 0.95f, 1f));
        public static Texture2D ExclaimBadge => Art(ref _exclaimBadge, "PixelArt.ExclaimBadge", 14, 14, new Color(1f, 0.78f, 0.2f));
        public static Texture2D Exclaim => Art(ref _exclaim, "PixelArt.Exclaim", 9, 20, new Color(1f, 0.86f, 0.35f));
        // The chain is tiled along its length: one repeat is 54 px.
        public static Texture2D Chain => Art(ref _chain, "PixelArt.Chain", 54, 30, new Color(0.55f, 0.56f, 0.6f), TextureWrapMode.Repeat);
        public static Texture2D ChainAnchor => Art(ref _chainAnchor, "PixelArt.ChainAnchor", 30, 30, new Color(0.4f, 0.41f, 0.45f));
        // The padlock is drawn at 5 px per art pixel: the shackle 80x70, the body 120x100.
        public static Texture2D LockShackle => Art(ref _shackle, "PixelArt.LockShackle", 16, 14, new Color(0.72f, 0.74f, 0.78f));
        public static Texture2D LockBody => Art(ref _body, "PixelArt.LockBody", 24, 20, new Color(0.86f, 0.66f, 0.22f));

        /// <summary>
        /// The padlock body's shards for its break: each is a body-sized texture holding one quarter,
        /// and tiles[i] is that quarter's middle in the body's art cells (y down).
        /// </summary>
        public static void LockPieces(out Texture2D[] pieces, out Vector2[] tiles)
        {
            Color32 body = LockBody.GetPixel(0, 0);
            for (int i = 0; i < Pieces.Length; i++)
            {
                if (Pieces[i] != null) continue;
                var px = new Color32[24 * 20];
                // Texture rows run bottom-up, so the top quarters (i < 2) are rows 10..19.
                int x0 = i % 2 * 12, y0 = i < 2 ? 10 : 0;
                for (int y = y0; y < y0 + 10; y++)
                    for (int x = x0; x < x0 + 12; x++) px[y * 24 + x] = body;
                Pieces[i] = Make("PixelArt.LockPiece" + i, 24, 20, px, TextureWrapMode.Clamp);
            }
            pieces = Pieces;
            tiles = PieceTiles;
        }

        /// <summary>The gnome's hat badge; greyed while knocked out.</summary>
        public static Texture2D HatIcon(GnomeKind kind, bool knocked = false)
        {
            int k = Kind(kind), i = k * 2 + (knocked ? 1 : 0);
            return Art(ref Hats[i], "Hat." + kind + (knocked ? ".Knocked" : ""), 12, 12, knocked ? Grey(HatMain[k]) : HatMain[k]);
        }

        /// <summary>The hat as an item; dim while the team does not own it.</summary>
        public static Texture2D HatItemIcon(GnomeKind kind, bool dim)
        {
            int k = Kind(kind), i = k * 2 + (dim ? 1 : 0);
            return Art(ref HatItems[i], "HatItem." + kind + (dim ? ".Dim" : ""), 12, 12, dim ? Grey(HatBand[k]) : HatBand[k]);
        }

        /// <summary>The hat item as a sprite, for the game's compass.</summary>
        public static Sprite HatItemSprite(GnomeKind kind)
        {
            int k = Kind(kind);
            Texture2D tex = HatItemIcon(kind, false);
            if (HatSprites[k] == null || HatSprites[k].texture != tex)
                HatSprites[k] = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            return HatSprites[k];
        }

        public static Color HatItemColor(GnomeKind kind) => HatBand[Kind(kind)];

        public static void HatColors(GnomeKind kind, out Color main, out Color second)
        {
            main = HatMain[Kind(kind)];
            second = HatBand[Kind(kind)];
        }

        /// <summary>The sprite's rect on its texture, in 0..1 texture coordinates.</summary>
        public static Rect UV(Sprite sprite)
        {
            Texture2D tex = sprite.texture;
            Rect r = sprite.textureRect;
            return new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
        }

        private static int Kind(GnomeKind kind) => Mathf.Clamp((int)kind, 0, 2);

        private static Color Grey(Color c)
        {
            float v = (c.r + c.g + c.b) / 3f * 0.7f;
            return new Color(v, v, v);
        }

        private static Texture2D Art(ref Texture2D slot, string name, int w, int h, Color color,
            TextureWrapMode wrap = TextureWrapMode.Clamp) => slot != null ? slot : slot = Flat(name, w, h, color, wrap);

        // A sprite that owns its whole texture.
        private static Sprite Whole(ref Sprite slot, string name, int w, int h, Color color)
        {
            if (slot != null && slot.texture != null) return slot;
            Texture2D tex = Flat(name, w, h, color);
            return slot = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Texture2D Flat(string name, int w, int h, Color color, TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            var px = new Color32[w * h];
            Array.Fill(px, (Color32)color);
            return Make(name, w, h, px, wrap);
        }

        private static Texture2D Make(string name, int w, int h, Color32[] px, TextureWrapMode wrap)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = wrap,
                hideFlags = HideFlags.HideAndDontSave,
            };
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }
    }
}
