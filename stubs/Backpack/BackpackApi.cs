// Stand-in for the optional Backpack plug-in's API (Backpack.BackpackApi): a small backpack of item stacks per player.
using System;
using System.Collections.Generic;

namespace Backpack
{
    public static class BackpackApi
    {
        /// <summary>The API version Gnomes checks before binding.</summary>
        public const int Version = 1;
        public const int Slots = 6;

        private static readonly Dictionary<FirstPersonController, (string itemId, int count)[]> Bags =
            new Dictionary<FirstPersonController, (string itemId, int count)[]>();

        /// <summary>Raised when the local player's backpack changes.</summary>
        public static event Action LocalChanged;

        /// <summary>Puts items into the player's backpack (same item on one stack unless it does not stack); returns what did not fit.</summary>
        public static int Add(FirstPersonController player, string itemId, int count)
        {
            ItemDataSO data = ItemManager.Instance != null ? ItemManager.Instance.GetItemDataSoByID(itemId) : null;
            if (player == null || data == null) return count;
            (string itemId, int count)[] bag = BagOf(player);
            int perSlot = data.isStackable ? data.maxStackSize : 1;
            for (int pass = 0; pass < 2 && count > 0; pass++)
            {
                for (int i = 0; i < bag.Length && count > 0; i++)
                {
                    bool same = bag[i].itemId == itemId;
                    if (pass == 0 ? !same : bag[i].itemId != null) continue;
                    int put = Math.Min(count, perSlot - (same ? bag[i].count : 0));
                    if (put <= 0) continue;
                    bag[i] = (itemId, (same ? bag[i].count : 0) + put);
                    count -= put;
                }
            }
            Changed(player);
            return count;
        }

        public static bool TryGetItems(FirstPersonController player, List<(int, string, int)> into)
        {
            if (player == null || into == null) return false;
            into.Clear();
            (string itemId, int count)[] bag = BagOf(player);
            for (int i = 0; i < bag.Length; i++)
                if (bag[i].itemId != null) into.Add((i, bag[i].itemId, bag[i].count));
            return true;
        }

        public static bool TryRemove(FirstPersonController player, int slot, string itemId, int count)
        {
            if (player == null || slot < 0 || slot >= Slots) return false;
            (string itemId, int count)[] bag = BagOf(player);
            if (bag[slot].itemId != itemId || bag[slot].count < count || count <= 0) return false;
            bag[slot] = bag[slot].count == count ? default : (itemId, bag[slot].count - count);
            Changed(player);
            return true;
        }

        public static bool TryGetLocalItems(List<(int, string, int)> into)
        {
            return GameManager.Instance != null && TryGetItems(GameManager.Instance.LocalPlayer, into);
        }

        private static (string itemId, int count)[] BagOf(FirstPersonController player)
        {
            if (!Bags.TryGetValue(player, out (string itemId, int count)[] bag)) Bags[player] = bag = new (string, int)[Slots];
            return bag;
        }

        private static void Changed(FirstPersonController player)
        {
            if (GameManager.Instance != null && GameManager.Instance.LocalPlayer == player) LocalChanged?.Invoke();
        }
    }
}
