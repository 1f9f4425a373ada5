/*
 * Holds the shop window's shared static tables and its small nested types: the order of tabs,
 * gnome kinds, tome groups and upgrade tracks, lookup keys, colours, and text caches. It also
 * defines a disposable scope that shifts and fades IMGUI drawing. ChestTips, RelicIcons, PlusTexts
 * and PercentTexts start empty.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;

namespace Gnomes.UI
{
    internal partial class ShopWindow : MonoBehaviour
    {
        static readonly string[] ChestTips = new string[10];
        /// <summary>
        /// The language flag is read once, at type initialisation, and the field is not readonly,
        /// so it can be reassigned later.
        /// </summary>
        static bool _chestTipsPt = Catedral.Lang.Pt;
        /// <summary>
        /// This order differs from the Tab enum, since Weapons and Merge come before Tomes here, so
        /// a position in Tabs is not the enum value.
        /// </summary>
        static readonly Tab[] Tabs = new Tab[] { Tab.Collector, Tab.Seller, Tab.Runner, Tab.Weapons, Tab.Merge, Tab.Tomes };
        static readonly GnomeKind[] AllGnomeKinds = new GnomeKind[] { GnomeKind.Collector, GnomeKind.Seller, GnomeKind.ChestRunner };
        static readonly TomeGroup[] TomeGroupOrder = new TomeGroup[]
        {
            TomeGroup.Damage, TomeGroup.EliteBoss, TomeGroup.NearbyEnemies, TomeGroup.EnemiesAboveHp, TomeGroup.Projectiles,
            TomeGroup.Health, TomeGroup.Regen, TomeGroup.Stack, TomeGroup.StatusEffects
        };
        static readonly Dictionary<string, Sprite> RelicIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Both status id lists are built once, one per weapon type, during static initialisation.
        /// </summary>
        static readonly string[] MeleeStatusIds = StatusIds(WeaponDataSO.WeaponType.Melee);
        static readonly string[] RangedStatusIds = StatusIds(WeaponDataSO.WeaponType.Ranged);
        static readonly string[] RarityKeys = new string[] { "rar:0", "rar:1", "rar:2", "rar:3", "rar:4" };
        static readonly string[] CategoryKeys = BuildKeys("cat:", 9);
        static readonly string[] CollectorRarityKeys = BuildKeys("crar:", 5);
        static readonly UpgradeTrack[] TrackOrder = new UpgradeTrack[]
        {
            UpgradeTrack.Speed, UpgradeTrack.Stack, UpgradeTrack.Slots, UpgradeTrack.ChestCapacity,
            UpgradeTrack.SellSpeed, UpgradeTrack.ForgeMultiplier, UpgradeTrack.DoubleCollect
        };
        static readonly Color ShieldBlue = new Color(0.55f, 0.86f, 1f, 1f);
        static readonly Color VeilColor = new Color(0.02f, 0.025f, 0.04f, 1f);
        static readonly Color LockGlow = new Color(1f, 0.84f, 0.47f, 1f);
        static readonly Color FlashColor = new Color(1f, 0.98f, 0.88f, 1f);
        static readonly Dictionary<int, string> PlusTexts = new Dictionary<int, string>();
        /// <summary>
        /// Indexes 0 through 100.
        /// </summary>
        static readonly string[] PercentTexts = new string[101];

        // Desloca e esmaece o conteúdo desenhado no escopo; restaura matriz e cor ao sair.
        private readonly struct EnterScope : IDisposable
        {
            private readonly Matrix4x4 _matrix;
            private readonly Color _color;
            /// <summary>
            /// Tells a built scope from default(EnterScope), whose Dispose then does nothing
            /// instead of setting GUI.matrix to a zero matrix and GUI.color to transparent black.
            /// </summary>
            private readonly bool _set;

            public EnterScope(Vector2 offset, float alpha)
            {
                _matrix = GUI.matrix;
                _color = GUI.color;
                _set = true;
                // The translation is applied after the current matrix, so the offset is in the
                // existing GUI space: offset (10, 0) under a 2x scale moves content 20 screen
                // pixels.
                GUI.matrix = _matrix * Matrix4x4.Translate(new Vector3(offset.x, offset.y, 0f));
                // Only alpha is scaled, so the tint is kept: alpha 0.5 on a colour with alpha 0.8
                // gives 0.4.
                GUI.color = new Color(_color.r, _color.g, _color.b, _color.a * alpha);
            }

            public void Dispose()
            {
                if (!_set)
                {
                    return;
                }
                // Puts back the values saved at construction, so nested scopes must be disposed in
                // reverse order.
                GUI.matrix = _matrix;
                GUI.color = _color;
            }
        }

        private enum FilterView { None, Seller, Runner, Collector }
        private enum Popup { None, Evolution, Equip, Sell, Backpack }
        private enum Tab { Collector, Seller, Runner, Tomes, Weapons, Merge }
        private enum TileMode { Equip, Sell, Merge }

        private struct TomeRow
        {
            public string Name;
            public string Value;
            public string Detail;
            public string RelicId;
        }
    }
}
