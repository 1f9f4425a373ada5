/*
 * Keeps each unlocked gnome's backpack in sync on clients that have the mod. Tick checks every
 * gnome at most once a quarter second. SendIfChanged fills one shared BackpackContent from the
 * worker, compares it with the last message sent for that netId, and sends a reliable message only
 * when something differs. The last message per gnome is kept, so SendAllTo can bring a new
 * connection up to date, and Reset discards all of them.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.Server;

// A mochila de cada gnomo, mandada para todo mundo que tem o mod. A lista continua
// só no servidor: o cliente mostra o que chega aqui, sem inventar nada.
internal sealed class BackpackContent
{
    public GnomeKind Kind;
    public int Slots;
    public readonly List<string> Ids = new();
    public readonly List<int> Counts = new();
    public readonly List<byte> Rarities = new();
    public readonly List<bool> TomeChests = new();

    public int Count => Ids.Count;

    public void Clear()
    {
        Kind = GnomeKind.Collector;
        Slots = 0;
        Ids.Clear();
        Counts.Clear();
        Rarities.Clear();
        TomeChests.Clear();
    }

    public void Add(string id, int count, Rarity rarity, bool tomeChest)
    {
        // Entries after the 64th are dropped without notice. A null id becomes empty, a negative
        // count becomes 0, and the rarity is clamped to 0..4 so it fits in a byte.
        if (Ids.Count >= 64) return;
        Ids.Add(id ?? "");
        Counts.Add(Mathf.Max(0, count));
        Rarities.Add((byte)Mathf.Clamp((int)rarity, 0, 4));
        TomeChests.Add(tomeChest);
    }

    public void AddStacks(List<StashInventory.Stack> stacks, int slots)
    {
        for (var i = 0; i < stacks.Count; i++)
        {
            var stack = stacks[i];
            // Stacks that are empty or have no id are skipped. An item with no ItemInfo data is
            // added with the default rarity.
            if (stack.Count <= 0 || string.IsNullOrEmpty(stack.Id)) continue;
            var data = ItemInfo.Get(stack.Id);
            Add(stack.Id, stack.Count, data != null ? data.Rarity : default, false);
        }
        // Slots is never lower than the number of entries: 10 slots with 12 entries reports 12.
        Slots = Mathf.Max(slots, Ids.Count);
    }

    // Mesma lista de quando a última mensagem foi mandada? Então não tem nada novo para falar.
    public bool SameAs(in GnomeBackpackMsg m)
    {
        var n = Ids.Count;
        // Null arrays or different lengths count as different, which lets the loop below index all
        // four arrays safely. Ids are compared ordinally.
        if (m.Kind != Kind || m.Slots != Slots
            || m.ItemIds == null || m.ItemIds.Length != n
            || m.Counts == null || m.Counts.Length != n
            || m.Rarities == null || m.Rarities.Length != n
            || m.TomeChests == null || m.TomeChests.Length != n) return false;
        for (var i = 0; i < n; i++)
            if (m.Counts[i] != Counts[i] || m.Rarities[i] != Rarities[i] || m.TomeChests[i] != TomeChests[i]
                || !string.Equals(m.ItemIds[i], Ids[i], StringComparison.Ordinal)) return false;
        return true;
    }

    public GnomeBackpackMsg ToMessage(uint netId)
        => new()
        {
            NetId = netId,
            Kind = Kind,
            Slots = Slots,
            ItemIds = Ids.ToArray(),
            Counts = Counts.ToArray(),
            Rarities = Rarities.ToArray(),
            TomeChests = TomeChests.ToArray()
        };
}

internal static class BackpackBroadcast
{
    private sealed class Sent
    {
        public GnomeBackpackMsg Last;
        public float NextCheckAt;
    }

    /// <summary>
    /// Entries are keyed by the netId of the gnome's entity and stay until Reset.
    /// </summary>
    private static readonly Dictionary<uint, Sent> ByGnome = new();
    /// <summary>
    /// One buffer is reused for every gnome, so its contents only hold between Clear and ToMessage
    /// in SendIfChanged.
    /// </summary>
    private static readonly BackpackContent Content = new();
    private static float _nextErrorLog;
    // Um quarto de segundo entre olhadas.
    private const float Interval = 0.25f;

    public static void Reset()
    {
        ByGnome.Clear();
    }

    // Manda o que está no ar para quem entrou agora.
    public static void SendAllTo(NetworkConnectionToClient? conn)
    {
        if (conn == null || !GnomeNet.HasMod(conn)) return;
        // A null ItemIds marks a gnome that has never been sent, so there is nothing to replay for
        // it.
        foreach (var sent in ByGnome.Values)
            if (sent.Last.ItemIds != null) conn.Send(sent.Last);
    }

    public static void Tick(IReadOnlyList<GnomeWorker>? workers)
    {
        if (workers == null) return;
        var now = Time.unscaledTime;
        for (var i = 0; i < workers.Count; i++)
        {
            var worker = workers[i];
            if (worker == null || !worker.Unlocked || worker.Entity == null) continue;
            var netId = worker.Entity.NetId;
            if (netId == 0) continue;

            if (!ByGnome.TryGetValue(netId, out var sent)) ByGnome[netId] = sent = new Sent();
            // Each gnome has its own timer. A new entry starts at 0 and is checked right away, and
            // the next check comes 0.25 s later.
            if (now < sent.NextCheckAt) continue;
            sent.NextCheckAt = now + Interval;

            SendIfChanged(worker, netId, sent);
        }
    }

    private static void SendIfChanged(GnomeWorker worker, uint netId, Sent sent)
    {
        try
        {
            Content.Clear();
            Content.Kind = worker.Kind;
            worker.FillBackpack(Content);
            if (sent.Last.ItemIds != null && Content.SameAs(sent.Last)) return;

            // ToMessage copies the lists into arrays, so the stored message stays the same when
            // Content is cleared for the next gnome.
            sent.Last = Content.ToMessage(netId);
            GnomeNet.SendToModded(sent.Last, Channels.Reliable);
        }
        catch (Exception e)
        {
            // Errors are logged at most once every 10 seconds, and that limit is shared by all
            // gnomes.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro ao mandar a mochila do gnomo: " + e);
        }
    }
}
