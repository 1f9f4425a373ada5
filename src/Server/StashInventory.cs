using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.Server;

/// <summary>
/// The stash's persistent contents: ordered stacks of item ids, the cap
/// (slots and stack size) and the operations players and gnomes perform on
/// them.
/// </summary>
internal class StashInventory
{
    public int Slots;
    public int StackSize;
    public readonly List<Stack> Stacks = new List<Stack>();
    /// <summary>
    /// Every call that actually changes the contents sets this; nothing in this class clears it.
    /// </summary>
    public bool Dirty = true;

    public StashInventory(int slots, int stackSize)
    {
        Slots = slots;
        StackSize = stackSize;
    }

    /// <summary>
    /// Fills existing stacks of the item with room first, in order, then opens new stacks while
    /// slots remain. Returns what did not fit; for example StackSize 20 and one stack at 15 given
    /// 30 gives 5 + 20 + 5 when two slots are free.
    /// </summary>
    public int Add(string id, int count)
    {
        if (string.IsNullOrEmpty(id) || count <= 0) return 0;
        int startedWith = count;
        for (int i = 0; i < Stacks.Count && count > 0; i++)
        {
            Stack s = Stacks[i];
            if (s.Id != id || s.Count >= StackSize) continue;
            int put = Mathf.Min(StackSize - s.Count, count);
            s.Count += put;
            count -= put;
            Stacks[i] = s;
        }
        while (count > 0 && Stacks.Count < Slots)
        {
            int put = Mathf.Min(StackSize, count);
            Stacks.Add(new Stack { Id = id, Count = put });
            count -= put;
        }
        // Marks the stash dirty only if at least one unit was placed.
        if (count != startedWith) Dirty = true;
        return count;
    }

    /// <summary>Total units of one item across every stack.</summary>
    public int CountOf(string id)
    {
        int total = 0;
        if (string.IsNullOrEmpty(id)) return 0;
        for (int i = 0; i < Stacks.Count; i++)
        {
            // A negative count adds nothing.
            if (Stacks[i].Id == id) total += Mathf.Max(0, Stacks[i].Count);
        }
        return total;
    }

    /// <summary>Whether <see cref="Add"/> of <paramref name="id"/> can place
    /// at least one unit right now, without mutating anything: a free slot
    /// or an existing stack of that item with headroom.</summary>
    public bool HasRoomFor(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        if (Stacks.Count < Slots) return true;
        for (int i = 0; i < Stacks.Count; i++)
        {
            if (Stacks[i].Id == id && Stacks[i].Count < StackSize) return true;
        }
        return false;
    }

    /// <summary>Removes up to <paramref name="count"/> units of one item
    /// across the stacks, newest stacks first; returns what was actually
    /// removed.</summary>
    public int Remove(string id, int count)
    {
        if (string.IsNullOrEmpty(id) || count <= 0) return 0;
        int removed = 0;
        // Goes newest first, so older stacks are emptied last, and walking backwards keeps indices
        // valid after RemoveAt.
        for (int i = Stacks.Count - 1; i >= 0 && removed < count; i--)
        {
            Stack s = Stacks[i];
            if (s.Id != id) continue;
            int take = Mathf.Clamp(count - removed, 0, Mathf.Max(0, s.Count));
            s.Count -= take;
            removed += take;
            if (s.Count <= 0) Stacks.RemoveAt(i);
            else Stacks[i] = s;
        }
        if (removed > 0) Dirty = true;
        return removed;
    }

    /// <summary>
    /// Hands items to a player: what fits is added and the rest stays.
    /// <paramref name="slot"/> locates the stack of the entry the player
    /// clicked; <paramref name="expectedId"/> guards the snapshot, so when
    /// that slot no longer holds the item, the first stack still holding it
    /// is used instead -- or nothing, when none does. A player inventory
    /// that takes nothing is reported through
    /// <paramref name="inventoryFull"/>. Returns the fitted amount.
    /// </summary>
    public int TakeInto(FirstPersonController player, int slot, string expectedId,
                        int amount, out bool inventoryFull)
    {
        inventoryFull = false;
        if (player == null || player.InventorySystem == null || string.IsNullOrEmpty(expectedId)) return 0;
        if (slot < 0 || slot >= Stacks.Count || Stacks[slot].Id != expectedId || Stacks[slot].Count <= 0)
        {
            // The stack may have moved since the click; fall back to the
            // first stack that still holds the expected item.
            slot = -1;
            for (int i = 0; i < Stacks.Count; i++)
            {
                if (Stacks[i].Id != expectedId || Stacks[i].Count <= 0) continue;
                slot = i;
                break;
            }
            if (slot < 0) return 0;
        }
        Stack s = Stacks[slot];
        ItemDataSO item = ItemInfo.Get(s.Id);
        if (item == null) return 0;
        // Takes at least one unit and never more than the stack holds.
        int want = Mathf.Clamp(amount, 1, s.Count);
        int notFitted = player.InventorySystem.ServerAddItem(item, want);
        // ServerAddItem returns the part that did not fit; that part stays in the stash.
        int fitted = want - notFitted;
        // inventoryFull is set only when nothing at all fitted.
        if (fitted <= 0)
        {
            inventoryFull = true;
            return 0;
        }
        s.Count -= fitted;
        if (s.Count <= 0) Stacks.RemoveAt(slot);
        else Stacks[slot] = s;
        Dirty = true;
        return fitted;
    }

    /// <summary>Sort: every item group to the front. Order: category
    /// (<see cref="CollectorCategories.Of"/>) first, then rarity DESCENDING,
    /// then display name, then an ordinal comparison of the ids to keep the
    /// order deterministic. Totals are summed first and stacks rebuilt from
    /// them; a group larger than <see cref="StackSize"/> splits into
    /// consecutive stacks of the same item id.</summary>
    public bool Sort()
    {
        // A single stack is not rebuilt, even when it is under the stack cap.
        if (Stacks.Count <= 1) return false;
        SortTotals.Clear();
        SortIds.Clear();
        // The scratch collections are static and shared by every stash, so two sorts must never
        // run at once.
        SortBackup.Clear();
        // Kept so a sort that would change the contents can be undone.
        // Stacks with an empty id or no units are dropped from the totals.
        SortBackup.AddRange(Stacks);
        for (int i = 0; i < Stacks.Count; i++)
        {
            Stack s = Stacks[i];
            if (string.IsNullOrEmpty(s.Id) || s.Count <= 0) continue;
            int t;
            if (SortTotals.TryGetValue(s.Id, out t)) SortTotals[s.Id] = t + s.Count;
            else
            {
                SortTotals[s.Id] = s.Count;
                SortIds.Add(s.Id);
            }
        }
        // Partial stacks of one item merge; for example 15 + 10 with StackSize 20 become 20 + 5.
        SortIds.Sort(CompareItems);
        Stacks.Clear();
        for (int g = 0; g < SortIds.Count; g++)
        {
            string id = SortIds[g];
            int left = SortTotals[id];
            while (left > 0)
            {
                int put = Mathf.Min(StackSize, left);
                Stacks.Add(new Stack { Id = id, Count = put });
                left -= put;
            }
        }
        // A result that needs more stacks than the stash held or has slots
        // for, or whose totals differ, is refused and the old contents are
        // restored unchanged.
        if (Stacks.Count > Mathf.Max(Slots, SortBackup.Count) || !TotalsMatch())
        {
            Plugin.Log.LogWarning("Gnomes: organizar o baú mudaria o conteúdo (" +
                                  SortBackup.Count + " pilhas antes, " + Stacks.Count +
                                  " depois, " + Slots + " espaços); nada foi alterado.");
            Stacks.Clear();
            Stacks.AddRange(SortBackup);
            SortBackup.Clear();
            return false;
        }
        bool changed = Stacks.Count != SortBackup.Count;
        // Reports a change only if some position differs in id or count.
        for (int i = 0; !changed && i < Stacks.Count; i++)
        {
            changed = Stacks[i].Id != SortBackup[i].Id || Stacks[i].Count != SortBackup[i].Count;
        }
        SortBackup.Clear();
        if (changed) Dirty = true;
        return changed;
    }

    /// <summary>Each item's sum over the rebuilt stacks is exactly what the
    /// totals map holds, and no rebuilt stack exceeds its cap.</summary>
    private bool TotalsMatch()
    {
        SortCheck.Clear();
        for (int s = 0; s < Stacks.Count; s++)
        {
            Stack st = Stacks[s];
            // Each rebuilt stack must also be non-empty, named and within the cap.
            if (string.IsNullOrEmpty(st.Id) || st.Count <= 0 || st.Count > StackSize) return false;
            int t;
            SortCheck.TryGetValue(st.Id, out t);
            SortCheck[st.Id] = t + st.Count;
        }
        // Every item in the totals map, and no extra one, must appear in the rebuilt stacks.
        if (SortCheck.Count != SortTotals.Count) return false;
        foreach (KeyValuePair<string, int> pair in SortTotals)
        {
            int got;
            if (!SortCheck.TryGetValue(pair.Key, out got) || got != pair.Value) return false;
        }
        return true;
    }

    private static int CompareItems(string a, string b)
    {
        ItemDataSO ia = ItemInfo.Get(a);
        ItemDataSO ib = ItemInfo.Get(b);
        int ca = (int)CollectorCategories.Of(ia);
        int cb = (int)CollectorCategories.Of(ib);
        if (ca != cb) return ca.CompareTo(cb);
        // Items with no data rank as rarity 0.
        int ra = ia != null ? (int)ia.Rarity : 0;
        int rb = ib != null ? (int)ib.Rarity : 0;
        // The arguments are reversed on purpose so that higher rarity sorts first.
        if (ra != rb) return rb.CompareTo(ra);
        // Names compare case-insensitively; equal names fall back to ids so the order never
        // depends on input order.
        int byName = string.Compare(ItemInfo.Name(a), ItemInfo.Name(b),
                                    StringComparison.InvariantCultureIgnoreCase);
        return byName != 0 ? byName : string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Removes, from specific stacks, the amounts the player chose -- no
    /// other stack is touched. <paramref name="slots"/>/<paramref name="expectedIds"/>/
    /// <paramref name="expectedCounts"/> are parallel: the slot, item id and
    /// count the client observed when it clicked. A slot that no longer
    /// holds the expected item is skipped. <paramref name="items"/> is the
    /// number of units removed; <paramref name="lastId"/>/
    /// <paramref name="lastCount"/> describe the last removal. Returns the
    /// number of stacks touched.
    /// </summary>
    public int Discard(int[] slots, string[] expectedIds, int[] expectedCounts,
                       out int items, out string lastId, out int lastCount)
    {
        items = 0;
        lastId = null;
        lastCount = 0;
        if (slots == null || expectedIds == null || expectedCounts == null) return 0;
        // Only the length of the shortest array is read; extra entries are ignored.
        int count = Mathf.Min(slots.Length, Mathf.Min(expectedIds.Length, expectedCounts.Length));
        if (count <= 0) return 0;
        int stacksTouched = 0;
        // Slots refer to the layout the client saw. Walking backwards keeps the lower indices
        // valid while stacks are removed.
        for (int i = Stacks.Count - 1; i >= 0; i--)
        {
            int want = 0;
            string id = null;
            for (int k = 0; k < count; k++)
            {
                if (slots[k] != i) continue;
                want = expectedCounts[k];
                id = expectedIds[k];
                // Only the first entry for a slot counts; later duplicates are ignored.
                break;
            }
            if (want <= 0 || string.IsNullOrEmpty(id)) continue;
            Stack s = Stacks[i];
            if (s.Id != id || s.Count <= 0) continue;
            // Removes at most what the stack holds, even if the client asked for more.
            int removed = Mathf.Min(s.Count, want);
            s.Count -= removed;
            if (s.Count <= 0) Stacks.RemoveAt(i);
            else Stacks[i] = s;
            items += removed;
            stacksTouched++;
            lastId = id;
            // Because the walk is descending, the last values kept come from the lowest slot
            // touched.
            lastCount = removed;
        }
        if (items > 0) Dirty = true;
        return stacksTouched;
    }

    public StashContentsMsg ToMessage(uint netId)
    {
        StashContentsMsg msg = new StashContentsMsg {
            NetId = netId, Slots = Slots,
            ItemIds = new string[Stacks.Count], Counts = new int[Stacks.Count]
        };
        // Positions in the message match stack indices, which is what TakeInto and Discard receive
        // as slots.
        for (int i = 0; i < Stacks.Count; i++)
        {
            msg.ItemIds[i] = Stacks[i].Id;
            msg.Counts[i] = Stacks[i].Count;
        }
        return msg;
    }

    private static readonly Dictionary<string, int> SortTotals =
        new Dictionary<string, int>(StringComparer.Ordinal);
    private static readonly Dictionary<string, int> SortCheck =
        new Dictionary<string, int>(StringComparer.Ordinal);
    private static readonly List<string> SortIds = new List<string>();
    private static readonly List<Stack> SortBackup = new List<Stack>();

    public struct Stack
    {
        public string Id;
        public int Count;
    }
}
