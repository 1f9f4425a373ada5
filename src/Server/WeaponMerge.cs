using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Joining weapons: three weapons in, one out. One of the three is drawn; by its rarity's chance
    /// it comes back as a weapon of the same family one rarity up, otherwise it comes back as it was.
    /// </summary>
    internal static class WeaponMerge
    {
        /// <summary>Fixed size: three in, one out.</summary>
        public const int WeaponsPerMerge = 3;

        /// <summary>Up chance per rarity (Common, Uncommon, Rare, Epic, Legendary).</summary>
        private static readonly int[] UpChances = { 50, 35, 20, 10, 0 };

        /// <summary>The up chance for a weapon of this rarity.</summary>
        public static int UpChancePercent(Rarity rarity) => UpChances[Mathf.Clamp((int)rarity, 0, UpChances.Length - 1)];

        /// <summary>Every rarity's chance, for the panel (index = Rarity; reused buffer, copied by the caller).</summary>
        public static byte[] ChancesForTeamState()
        {
            // Index is the Rarity value. Values past the table clamp to its last entry, and each
            // value is kept within 0..100 so it fits a byte.
            for (int i = 0; i < ChancesBuffer.Length; i++) ChancesBuffer[i] = (byte)Mathf.Clamp(UpChancePercent((Rarity)i), 0, 100);
            return ChancesBuffer;
        }
        /// <summary>
        /// The same array is returned on every call, so a caller that keeps it sees later writes.
        /// </summary>
        private static readonly byte[] ChancesBuffer = new byte[5];

        /// <summary>Three weapons out, one back, one rarity up by chance. A request that doesn't match the inventory does nothing.</summary>
        public static void TryMerge(NetworkConnectionToClient conn, FirstPersonController player, in ShopActionMsg msg)
        {
            InventorySystem inv = player != null ? player.InventorySystem : null;
            if (inv == null || inv.InventoryEntries == null) return;
            // All three arrays must be exactly three long before any slot is read.
            if (msg.Slots == null || msg.ItemIds == null || msg.Counts == null
                || msg.Slots.Length != WeaponsPerMerge || msg.ItemIds.Length != WeaponsPerMerge || msg.Counts.Length != WeaponsPerMerge) { NothingHappened(conn); return; }
            // A slot may appear only once. Otherwise one stack could be named three times and pass
            // the count checks.
            UsedSlots.Clear();
            for (int i = 0; i < WeaponsPerMerge; i++)
            {
                int slot = msg.Slots[i]; string id = msg.ItemIds[i];
                // Every check runs before anything is removed, so a rejected request leaves the
                // inventory as it was.
                if (!GnomeWorker.IsNormalSlot(inv, slot) || !UsedSlots.Add(slot) || string.IsNullOrEmpty(id) || msg.Counts[i] < 1) { NothingHappened(conn); return; }
                InventorySystem.InventoryEntry entry = inv.InventoryEntries[slot];
                ItemDataSO item = entry.IsEmpty || entry.itemID != id || entry.count < 1 ? null : Gnomes.World.ItemInfo.Get(entry.itemID);
                // Legendary has no rung above it, so it can't go in.
                if (!GnomeWorker.IsWeapon(item) || item.Rarity < Rarity.Common || item.Rarity >= Rarity.Legendary) { NothingHappened(conn); return; }
                Picked[i] = entry.itemID; PickedRarity[i] = item.Rarity;
            }
            for (int i = 0; i < WeaponsPerMerge; i++)
            {
                // A failed removal hands back the weapons already taken from earlier slots, then
                // aborts.
                if (inv.ServerRemoveItemFromSlot(msg.Slots[i], 1)) continue;
                for (int r = 0; r < i; r++) GnomeDirector.GiveOrDrop(player, Picked[r]);
                NothingHappened(conn); return;
            }
            // Only the drawn weapon's rarity sets the chance. With Common, Common and Epic in,
            // there is a 2/3 chance of 50% and a 1/3 chance of 10%.
            int drawn = Random.Range(0, WeaponsPerMerge);
            string weaponId = Picked[drawn]; Rarity weaponRarity = PickedRarity[drawn];
            int chance = UpChancePercent(weaponRarity);
            // Range yields 0..99, so a chance of 50 succeeds on 50 of 100 values and a chance of 0
            // never does.
            bool up = Random.Range(0, 100) < chance;
            string outId = weaponId;
            if (up)
            {
                outId = WeaponFamilies.PickWeapon(WeaponFamilies.FamilyOf(weaponId), weaponRarity + 1);
                // No weapon exists one rarity up: the drawn weapon returns and the merge counts as
                // not up.
                if (string.IsNullOrEmpty(outId)) { Plugin.Log.LogWarning("Gnomes: juntar armas: nenhuma arma " + (weaponRarity + 1) + " no jogo; " + weaponId + " volta."); outId = weaponId; up = false; }
            }
            // False is the case the log reports as the weapon falling to the ground.
            bool ok = GnomeDirector.GiveOrDrop(player, outId);
            if (up) Net.GnomeNet.Notify(conn, "Deu certo: {i}!", "It worked: {i}!", (int)(weaponRarity + 1) >= (int)Rarity.Legendary ? NoticeStyle.Legendary : NoticeStyle.Success, outId);
            else Net.GnomeNet.Notify(conn, "Não subiu. {i} voltou.", "No luck. {i} came back.", NoticeStyle.Normal, outId);
            Plugin.Log.LogInfo("Gnomes: " + GnomeDirector.PlayerName(player, true) + " juntou " + Picked[0] + ", " + Picked[1] + " e " + Picked[2] + ": sorteada " + weaponId + " (" + weaponRarity + ", " + chance + "%), " + (up ? "subiu para " + outId : "não subiu") + (ok ? "." : " (inventário cheio: caiu no chão)."));
        }

        private static void NothingHappened(NetworkConnectionToClient conn) => Net.GnomeNet.Notify(conn, "Nada aconteceu: o inventário mudou.", "Nothing happened: the inventory changed.", NoticeStyle.Normal, null);

        private static readonly System.Collections.Generic.HashSet<int> UsedSlots = new System.Collections.Generic.HashSet<int>();
        private static readonly string[] Picked = new string[WeaponsPerMerge];
        private static readonly Rarity[] PickedRarity = new Rarity[WeaponsPerMerge];
    }
}
