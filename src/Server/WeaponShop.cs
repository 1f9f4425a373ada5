using System;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.Server
{
    internal static class WeaponShop
    {
        /// <summary>15 minutes between rolls.</summary>
        public const float RefreshSeconds = 900f;
        /// <summary>The bench has four weapon slots.</summary>
        public const int SlotCount = 4;

        /// <summary>The odds: Common 52.4, Uncommon 31.4, Rare 14.65, Epic 1, Legendary 0.55.</summary>
        private static readonly int[] RarityWeights = { 5240, 3140, 1465, 100, 55 };

        /// <summary>
        /// Base sweets per rarity, indexed by the Rarity value like RarityWeights.
        /// </summary>
        private static readonly int[] RarityPrices = { 25, 50, 100, 200, 1500 };

        public static int PriceFor(Rarity rarity)
        {
            // The base price is passed through TeamProgress.ByRarity, and the result is rounded to
            // a multiple of 5.
            return Gnomes.Server.TeamProgress.RoundTo5(
                Gnomes.Server.TeamProgress.ByRarity(RarityPrices, rarity));
        }

        // What's on the bench right now. Slot i holds (null, 0) or (id, priceInSweets).
        private static readonly string[] Ids = new string[SlotCount];
        /// <summary>
        /// BuildMessage sends these live arrays, and a later roll or sale overwrites them in place.
        /// </summary>
        private static readonly int[] Prices = new int[SlotCount];

        /// <summary>How many times the bench was rolled this session; 0 before the first roll.</summary>
        public static int Roll { get; private set; }

        /// <summary>
        /// Seconds until the next roll; -1 before the first roll. Stands still while the forge seller
        /// is blocked.
        /// </summary>
        public static float SecondsLeft { get; private set; } = -1f;

        /// <summary>Set on every roll or single sale so the bench is sent again.</summary>
        public static bool Dirty;

        /// <summary>
        /// After this, the next Tick tries a first roll straight away, because the retry gate is
        /// reset to 0.
        /// </summary>
        public static void Reset()
        {
            Array.Clear(Ids, 0, SlotCount);
            Array.Clear(Prices, 0, SlotCount);
            SecondsLeft = -1f;
            Roll = 0;
            Dirty = false;
            _nextRollTry = 0f;
        }

        // One retry a second when a roll fails (item database not loaded yet).
        private static float _nextRollTry;

        public static void Tick()
        {
            // The first roll ignores the forge seller's block. It only waits for the item database
            // to load.
            if (Roll == 0)
            {
                // The retry gate runs on unscaled time, so pausing or slowing the game doesn't
                // change it.
                if (Time.unscaledTime < _nextRollTry) return;
                _nextRollTry = Time.unscaledTime + 1f;
                if (RollAll(out _))
                {
                    Roll = 1;
                    SecondsLeft = RefreshSeconds;
                    Dirty = true;
                    Plugin.Log.LogInfo("Gnomes: loja de armas da fada sorteada: " + Describe() + ".");
                }
                return;
            }

            // The clock stands still while the forge seller is blocked.
            if (!SellerForge.IsBlocked()) SecondsLeft = Mathf.Max(0f, SecondsLeft - Time.deltaTime);
            // The countdown uses scaled deltaTime and stops at 0. Once it reaches 0, a roll is
            // tried at most once a second.
            if (SecondsLeft > 0f || Time.unscaledTime < _nextRollTry) return;
            _nextRollTry = Time.unscaledTime + 1f; // the roll can decline; don't retry it every frame
            // RollAll fails only when there is no item database. The old stock stays, and the
            // clock stays at 0.
            if (!RollAll(out bool legendary)) return;
            Roll++;
            SecondsLeft = RefreshSeconds;
            Dirty = true;
            if (legendary) Net.GnomeNet.NotifyAll("Arma lendária na loja da fada!", "Legendary weapon in the fairy's shop!", NoticeStyle.Legendary, null);
            else Net.GnomeNet.NotifyAll("A fada trouxe armas novas.", "The fairy brought new weapons.", NoticeStyle.Normal, null);
            Plugin.Log.LogInfo("Gnomes: loja de armas da fada trocou (sorteio " + Roll + "): " + Describe() + ".");
        }

        /// <summary>
        /// Every slot gets a fresh rarity roll and a random weapon of it; when no weapon has that
        /// rarity, the rarity below is tried.
        /// </summary>
        private static bool RollAll(out bool legendary)
        {
            legendary = false;
            if (ItemManager.Instance == null || ItemManager.Instance.itemDataBase == null) return false;
            for (int i = 0; i < SlotCount; i++)
            {
                string id = null;
                // The rolled rarity steps down until a weapon turns up. A rolled Epic with no Epic
                // weapons tries Rare, then Uncommon, then Common. With none at all, the slot is
                // left empty.
                for (int r = (int)RollRarity(); r >= (int)Rarity.Common && id == null; r--) // no weapon stocked here: the rung below
                    if (!WeaponFamilies.PickRandomWeapon((Rarity)r, out _, out id)) id = null;
                ItemDataSO item = Gnomes.World.ItemInfo.Get(id);
                Ids[i] = item != null ? id : null;
                // The price follows the stocked item's own rarity, which after stepping down can
                // be below the rolled one.
                Prices[i] = item != null ? PriceFor(item.Rarity) : 0;
                if (item != null && item.Rarity >= Rarity.Legendary) legendary = true;
            }
            // True even when every slot came out empty.
            return true;
        }

        /// <summary>A rarity under the odds above.</summary>
        private static Rarity RollRarity()
        {
            int sum = 0;
            // Weights sum to 10000, so each weight divided by 100 is its percent. Negative weights
            // count as zero.
            for (int i = 0; i < RarityWeights.Length; i++) sum += Mathf.Max(0, RarityWeights[i]);
            if (sum <= 0) return Rarity.Common;
            // Worked example: a roll of 9000 minus 5240 leaves 3760, minus 3140 leaves 620, and
            // minus 1465 goes below zero, so the result is Rare.
            int roll = UnityEngine.Random.Range(0, sum);
            for (int i = 0; i < RarityWeights.Length; i++)
            {
                roll -= Mathf.Max(0, RarityWeights[i]);
                if (roll < 0) return (Rarity)i;
            }
            return Rarity.Common;
        }

        /// <summary>An occupied slot's (itemId, sweets). False for an out-of-range or empty slot.</summary>
        public static bool TryGetSlot(int slot, out string itemId, out int price)
        {
            itemId = null; price = 0;
            // A Roll of 0 means the bench has never been filled.
            if (Roll == 0 || slot < 0 || slot >= SlotCount || string.IsNullOrEmpty(Ids[slot])) return false;
            itemId = Ids[slot]; price = Prices[slot];
            return true;
        }

        /// <summary>Clears a sold slot.</summary>
        public static void TakeSlot(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return;
            Ids[slot] = null; Prices[slot] = 0;
            Dirty = true;
        }

        /// <summary>The bench as one message (ItemIds/Prices indexed by slot, null/0 = empty).</summary>
        public static WeaponShopMsg BuildMessage()
        {
            return new WeaponShopMsg { Roll = Roll, ItemIds = Ids, Prices = Prices };
        }

        private static string Describe()
        {
            string d = null;
            for (int i = 0; i < SlotCount; i++)
            {
                string slot = string.IsNullOrEmpty(Ids[i]) ? "(vazia)" : Ids[i] + " " + Prices[i] + " doces";
                d = d == null ? slot : d + ", " + slot;
            }
            return d;
        }
    }
}
