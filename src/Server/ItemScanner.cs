using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Finds the pickable items in the world (a throttled FindObjectsByType), filters them
    /// for safety, rarity and reachability, and remembers which ones the gnomes failed to reach.
    /// </summary>
    internal static class ItemScanner
    {
        /// <summary>
        /// Invalid never qualifies, Blocked is held by reservation, backoff or no stand, and
        /// Waiting clears with time.
        /// </summary>
        public enum Availability { Invalid, Blocked, Waiting, Ready }

        /// <summary>
        /// Times start at -10 so the first Tick runs both scans at once.
        /// </summary>
        private static PickableItem[] _items = System.Array.Empty<PickableItem>();
        private static float _itemsTime = -10f;
        private static float _chestTime = -10f;

        public static PickableItem[] Items => _items;

        // When the scan first saw each item, by netId — items must age before the gnomes go for them
        private static readonly Dictionary<uint, float> FirstSeen = new Dictionary<uint, float>();
        // Quando cada item foi descoberto (visto por um player ou por um gnomo)
        private static readonly Dictionary<uint, float> DiscoveredAt = new Dictionary<uint, float>();
        // Itens já descobertos — só esses podem ser coletados
        private static readonly HashSet<uint> Discovered = new HashSet<uint>();
        private static readonly HashSet<uint> SeenNow = new HashSet<uint>();
        private static readonly List<uint> ToRemove = new List<uint>();
        private static readonly HashSet<uint> Taken = new HashSet<uint>();
        // Posições dos gnomos, usadas para a descoberta por visão
        public static readonly List<Vector3> GnomePositions = new List<Vector3>();
        /// <summary>
        /// Items claimed for one collector; others get Blocked. Trimmed to items still present on
        /// each scan.
        /// </summary>
        public static readonly HashSet<uint> Reserved = new HashSet<uint>();
        /// <summary>Items the gnomes failed to reach, with a retry time (exponential backoff).</summary>
        private static readonly Dictionary<uint, Backoff> Unreachable = new Dictionary<uint, Backoff>();
        private struct Backoff
        {
            public float RetryAt;        // bloqueado até
            public int Fails;            // falhas seguidas, comandando o recuo
            public Vector3 Pos;          // onde, caso o item se mova
            public float DigResetAt;     // último adiantamento do retry provocado por escavação
            public float FailedAt;       // quando a última falha foi registrada
        }
        private static int _lastDigNoticeFrame = -1;
        private static Vector3 _lastDigNoticePoint;
        /// <summary>Onde ficar em pé para alcançar cada item — cacheado porque as raycasts
        /// custam caro. Escavação por perto marca o dado como velho para ser medido de novo.</summary>
        private static readonly Dictionary<uint, StandInfo> Stands = new Dictionary<uint, StandInfo>();
        private struct StandInfo
        {
            public Vector3 ItemPos;
            public float CheckedAt;
            public bool Ok;
            public Vector3 Stand;
            public bool Jump;
            public bool Logged;       // já logado como fora de alcance
            public float StaleAt;     // a partir daqui o dado precisa ser medido de novo
            public float LastDigAt;   // última escavação perto do item
        }
        /// <summary>
        /// RaycastNonAlloc fills at most 16 hits; any beyond that are not seen.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        /// <summary>Altura máxima (m) acima do chão que um gnomo alcança pulando.</summary>
        public static float JumpReach => Mathf.Max(GnomeReach, Plugin.JumpGrabHeight);
        /// <summary>Altura máxima (m) acima do chão que um gnomo alcança em pé.</summary>
        public const float GnomeReach = 2.4f;
        public static int JumpGrabbed;
        private const float ItemsInterval = 0.5f;
        private const float ItemsIntervalFast = 0.25f;
        /// <summary>Until this time the item scan runs at the fast interval</summary>
        public static float FastScanUntil;
        private const float ChestInterval = 0.5f;

        /// <summary>Tempo mínimo desde a última falha antes de um item em backoff voltar a ser
        /// candidato em GetBackedOffNear.</summary>
        private const float BackedOffRecheckSeconds = 6f;
        /// <summary>A partir deste número de falhas o item não volta mais por GetBackedOffNear.</summary>
        private const int BackedOffRecheckMaxFails = 4;
        /// <summary>Escavação perto de um item inalcançável recalcula o ponto dele e antecipa o
        /// retry do backoff para depois deste atraso.</summary>
        internal const float DigRemeasureDelay = 1.5f;
        private static readonly Vector3[] RecentDigPoints = new Vector3[256];
        private static readonly float[] RecentDigTimes = new float[256];
        private static int _recentDigNext;
        /// <summary>Janela após uma escavação em que uma medição ainda pode ver o terreno antigo</summary>
        private const float DigApplySeconds = 0.75f;

        /// <summary>Distâncias ao quadrado, paralelas à lista de candidatos</summary>
        private static readonly System.Collections.Generic.List<float> CandidateDistances = new System.Collections.Generic.List<float>();
        /// <summary>
        /// Scratch lists reused across calls; callers must not nest these queries.
        /// </summary>
        private static readonly List<int> NearIndices = new List<int>();
        private static readonly List<int> BackedOffIndices = new List<int>();

        /// <summary>
        /// The diagonals use 0.7071 (about 1/sqrt 2), so every probe lies at the ring distance.
        /// </summary>
        private static readonly Vector2[] StandDirs =
        {
            new Vector2(1f, 0f), new Vector2(-1f, 0f), new Vector2(0f, 1f), new Vector2(0f, -1f),
            new Vector2(0.7071f, 0.7071f), new Vector2(-0.7071f, 0.7071f),
            new Vector2(0.7071f, -0.7071f), new Vector2(-0.7071f, -0.7071f)
        };

        #region Backoff
        /// <summary>Registra uma falha de alcance e agenda o retry com backoff exponencial;
        /// devolve o atraso aplicado.</summary>
        public static float MarkUnreachable(PickableItem item)
        {
            if (item == null || item.netId == 0) return 0f;
            Unreachable.TryGetValue(item.netId, out Backoff b);
            // Delay doubles per prior failure from firstRetry and is capped at max(firstRetry,
            // UnreachableRetryMaxSeconds). Example with 2 s and 30 s: 2, 4, 8, 16, 30, 30... The
            // exponent stops at 10 so Pow stays bounded.
            float firstRetry = Mathf.Max(1f, Plugin.UnreachableRetrySeconds);
            float delay = Mathf.Min(Mathf.Max(firstRetry, Plugin.UnreachableRetryMaxSeconds),
                                    firstRetry * Mathf.Pow(2f, Mathf.Min(b.Fails, 10)));
            // Fails is raised after the delay, so the first failure waits exactly firstRetry.
            b.Fails++;
            b.RetryAt = Time.time + delay;
            b.Pos = item.transform.position;
            b.FailedAt = Time.time;
            Unreachable[item.netId] = b;
            return delay;
        }

        /// <summary>Adia o item sem contar como falha.</summary>
        public static void MarkRetryLater(PickableItem item, float seconds)
        {
            if (item == null || item.netId == 0) return;
            Unreachable.TryGetValue(item.netId, out Backoff b);
            // Fails and FailedAt are left alone. A fresh entry has Fails 0 and FailedAt 0, so
            // GetBackedOffNear may offer it while it is still deferred.
            b.RetryAt = Time.time + Mathf.Max(0.1f, seconds);
            b.Pos = item.transform.position;
            Unreachable[item.netId] = b;
        }

        public static int FailCount(PickableItem item)
        {
            if (item == null) return 0;
            return Unreachable.TryGetValue(item.netId, out Backoff b) ? b.Fails : 0;
        }

        /// <summary>Coleta confirmada — esquece o histórico de falhas.</summary>
        public static void ClearUnreachable(PickableItem item)
        {
            if (item != null) Unreachable.Remove(item.netId);
        }

        /// <summary>Para diagnóstico: estado do backoff de um item.</summary>
        public static bool BackoffInfo(PickableItem item, out float retryIn, out int fails)
        {
            retryIn = 0f; fails = 0;
            if (item == null || !Unreachable.TryGetValue(item.netId, out Backoff b)) return false;
            fails = b.Fails;
            retryIn = Mathf.Max(0f, b.RetryAt - Time.time);
            // Goes through IsBackedOff, so this diagnostic also drops the entry if the item moved.
            return IsBackedOff(item, item.transform.position);
        }

        private static bool IsBackedOff(PickableItem item, Vector3 pos)
        {
            if (!Unreachable.TryGetValue(item.netId, out Backoff b)) return false;
            // The limit 0.25 is 0.5 m squared, so an item counts as moved beyond 0.5 m. Its whole
            // backoff entry, fail count included, is then dropped.
            if ((pos - b.Pos).sqrMagnitude > 0.25f)
            { Unreachable.Remove(item.netId); return false; }   // o item se moveu
            return Time.time < b.RetryAt;
        }
        #endregion

        public static bool TryGetStand(PickableItem item, out Vector3 stand)
            => TryGetStand(item, out stand, out _);

        /// <summary>Ponto em pé de onde um gnomo alcança o item; measuredAt é o instante da medição.</summary>
        public static bool TryGetStand(PickableItem item, out Vector3 stand, out float measuredAt)
        {
            Vector3 pos = item.transform.position;
            uint id = item.netId;
            // A failed lookup still fills cached, so Logged and LastDigAt carry over to the new
            // measurement even after the item moved.
            if (Stands.TryGetValue(id, out StandInfo cached)
                && (cached.ItemPos - pos).sqrMagnitude < 0.25f * 0.25f
                && Time.time - cached.CheckedAt < 10f + (id % 20) * 0.25f)
            {
                // Escavação por perto agenda StaleAt — até lá o cache vale
                if (cached.StaleAt <= 0f || Time.time < cached.StaleAt)
                { stand = cached.Stand; measuredAt = cached.CheckedAt; return cached.Ok; }
            }

            // Item resting on terrain or on a block top: a walk stand needs reachable ground below
            float reach = JumpReach;
            // The second ray starts 1 m up to catch a surface the 0.3 m origin may already be
            // under. Both reach jumpReach below the item.
            bool found = GroundUnder(pos + Vector3.up * 0.3f, reach + 0.3f, out Vector3 under)
                      || GroundUnder(pos + Vector3.up * 1f, reach + 1f, out under);
            // Standing reach allows ground at most 2.4 m below the item, or the item up to 1 m
            // below the ground.
            bool ok = found && pos.y - under.y <= GnomeReach && under.y - pos.y <= 1.0f;

            // Fora do alcance em pé: procura um ponto de onde o gnomo agarra pulando
            bool jump = false;
            bool probeDeferred = false;
            if (!ok && reach > GnomeReach)
                ok = jump = TryJumpStand(pos, found, under, reach, ref under, out probeDeferred);

            // Loga uma vez por item; uma sondagem adiada não conta como fora de alcance
            if (!ok && !probeDeferred && !cached.Logged && Plugin.VerboseLog)
            { cached.Logged = true;
                Plugin.Log.LogInfo($"Gnomes: {item.SyncItemID} fora de alcance (flutuando a mais de {reach:0.0} m de qualquer chão " +
                    $"onde o gnomo caiba em pé), o gnomo ignora."); }

            cached.ItemPos = pos; cached.CheckedAt = Time.time;
            // Escavação recente: mede de novo depois que o terreno assentar
            cached.StaleAt = cached.LastDigAt > 0f && Time.time - cached.LastDigAt < DigApplySeconds
                ? cached.LastDigAt + DigRemeasureDelay
                : 0f;
            // Takes the earlier of a pending dig re-measure and now + 0.2 s.
            if (probeDeferred)   // sondagem adiada: nova checagem em 0.2 s
                cached.StaleAt = cached.StaleAt > 0f
                    ? Mathf.Min(cached.StaleAt, Time.time + 0.2f)
                    : Time.time + 0.2f;
            // When unreachable, Stand holds the item position itself.
            cached.Ok = ok; cached.Jump = jump; cached.Stand = ok ? under : pos;
            Stands[id] = cached;
            stand = cached.Stand; measuredAt = cached.CheckedAt;
            return ok;
        }

        /// <summary>Item que só é alcançado pulando</summary>
        public static bool IsJumpGrab(PickableItem item)
            => item != null && Stands.TryGetValue(item.netId, out var s) && s.Ok && s.Jump;

        /// <summary>Limite de subida para o item: para itens agarrados pulando, pelo menos JumpReach</summary>
        public static float RiseLimit(PickableItem item, float standing)
            => IsJumpGrab(item) ? Mathf.Max(standing, JumpReach) : standing;

        private static int _jumpProbeFrame = -1;
        private static int _jumpProbesLeft;
        /// <summary>
        /// Six jump-stand searches per frame, shared by all items. The direct check at the top of
        /// TryJumpStand does not use up this budget.
        /// </summary>
        private const int JumpProbesPerFrame = 6;

        private static bool TryJumpStand(Vector3 pos, bool found, Vector3 under, float jumpReach,
                                         ref Vector3 stand, out bool deferred)
        {
            deferred = false;
            if (found && pos.y - under.y <= jumpReach && under.y - pos.y <= 1f && CanStandFor(under, pos))
            { stand = under; return true; }
            // Sondagens são caras: no máximo algumas por frame, o resto fica para o próximo
            if (Time.frameCount != _jumpProbeFrame) { _jumpProbeFrame = Time.frameCount; _jumpProbesLeft = JumpProbesPerFrame; }
            if (_jumpProbesLeft <= 0) { deferred = true; return false; }
            _jumpProbesLeft--;

            // Pontos ao redor do item, do mais perto ao limite do alcance de coleta
            for (float dist = 0.6f, maxDist = Mathf.Max(0.6f, Mathf.Min(2f, Plugin.CollectRadius) - 0.1f); dist <= maxDist + 0.01f; dist += 0.3f)
            foreach (var dir in StandDirs)
            {
                Vector3 p = pos + new Vector3(dir.x, 0, dir.y) * dist;
                if (!GroundUnder(new Vector3(p.x, pos.y + 0.6f, p.z), jumpReach + 0.6f, out Vector3 g)) continue;
                float rise = pos.y - g.y;
                // Ground may sit up to 1 m above the item but no more than jumpReach below it.
                if (rise <= jumpReach && rise >= -1f && CanStandFor(g, pos)) { stand = g; return true; }
            }
            return false;
        }

        /// <summary>A cápsula do gnomo em pé cabe no ponto e há visão livre entre ele e o item.</summary>
        private static bool CanStandFor(Vector3 ground, Vector3 itemPos)
            => PhysicsUtil.CapsuleFits(ground, 0.13f, 0.30f, 0.8f)
            && PhysicsUtil.IsClearBothWays(ground + Vector3.up * 0.7f, itemPos + Vector3.up * 0.25f);

        /// <summary>Topo sólido mais perto abaixo de ORIGEM, a no máximo LENGTH;
        /// inclinações quase verticais (paredes de bloco) não contam como chão.</summary>
        public static bool GroundUnder(Vector3 origin, float length, out Vector3 ground)
        {
            ground = default;
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, length, -5, QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc returns hits in no set order, so the closest qualifying hit is
            // searched for. normal.y >= 0.45 accepts slopes up to about 63 degrees.
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
                if (Hits[i].normal.y >= 0.45f && PhysicsUtil.IsSolid(Hits[i].collider) && Hits[i].distance < best)
                    { best = Hits[i].distance; ground = Hits[i].point; }
            return best < float.MaxValue;
        }

        /// <summary>O terreno mudou em POINT (escavação/construção): registra o ponto e
        /// invalida backoffs e pontos em pé cacheados por perto.</summary>
        public static void NoteTerrainChanged(Vector3 point)
        {
            // Notices in the same frame within 0.5 m of the last one are dropped as duplicates.
            if (Time.frameCount == _lastDigNoticeFrame
                && (point - _lastDigNoticePoint).sqrMagnitude < 0.25f) return;
            _lastDigNoticeFrame = Time.frameCount;
            _lastDigNoticePoint = point;

            RecentDigPoints[_recentDigNext] = point;
            RecentDigTimes[_recentDigNext] = Time.time;
            // Ring of 256 records; the oldest is overwritten. A time of 0 marks an empty slot.
            _recentDigNext = (_recentDigNext + 1) % RecentDigPoints.Length;

            const float r2 = 8f * 8f;
            float now = Time.time;

            ChestScanner.NoteTerrainChanged(point);

            // Backoff: se o trabalho aconteceu perto do item, o chão pode ter aberto
            // o alcance — adianta o retry em vez de esperar o backoff expirar.
            ToRemove.Clear();
            // At most one dig-driven advance per item per 10 s, and only when the retry is later
            // than now + 1.5 s. Keys are gathered first so the dictionary is not changed while
            // enumerated.
            foreach (var kv in Unreachable)
                if ((kv.Value.Pos - point).sqrMagnitude < r2
                    && now - kv.Value.DigResetAt >= 10f
                    && kv.Value.RetryAt > now + DigRemeasureDelay)
                    ToRemove.Add(kv.Key);
            foreach (uint id in ToRemove)
            {
                var b = Unreachable[id];
                b.RetryAt = now + DigRemeasureDelay;
                b.DigResetAt = now;
                Unreachable[id] = b;
            }

            // Cache de stand por item: se o chão perto mudou, o stand cacheado pode ser lixo.
            ToRemove.Clear();
            foreach (var kv in Stands)
                if ((kv.Value.ItemPos - point).sqrMagnitude < r2)
                    ToRemove.Add(kv.Key);
            foreach (uint id in ToRemove)
            {
                var s = Stands[id];
                s.LastDigAt = now;
                // A pending StaleAt is kept, so repeated digs do not keep pushing the re-measure
                // later. Entries stay cached until StaleAt.
                if (s.StaleAt <= 0f) s.StaleAt = now + DigRemeasureDelay;
                Stands[id] = s;
            }
        }

        /// <summary>Houve mudança de terreno em [min..max] (com tolerância) desde SINCE?
        /// Se todos os registros são recentes demais para cobrir SINCE, responde que sim
        /// por segurança quando o buffer já deu a volta.</summary>
        public static bool TerrainChangedNear(Vector3 min, Vector3 max, float since)
        {
            const float tol = 1.5f;
            int cleared = 0;
            for (int i = 0; i < RecentDigPoints.Length; i++)
                {
                    float t = RecentDigTimes[i];
                    if (t <= 0f)
                        continue;
                    if (t < since) { cleared++; continue; }
                    var p = RecentDigPoints[i];
                    // The box grows 1.5 m on each side, and 2 m more upward.
                    if (p.x >= min.x - tol && p.x <= max.x + tol
                        && p.y >= min.y - tol && p.y <= max.y + tol + 2f
                        && p.z >= min.z - tol && p.z <= max.z + tol)
                        return true;
                }
            // The buffer has wrapped inside the window when no record predates SINCE but the next
            // slot to overwrite, which is the oldest, is filled and not older than SINCE. Older
            // changes may then have been overwritten, so this answers yes. With all slots still
            // empty it answers no.
            return cleared == 0
                && RecentDigTimes[_recentDigNext] >= since
                && RecentDigTimes[_recentDigNext] > 0f;
        }

        public static void MarkTaken(PickableItem item)
        {
            if (item != null && item.netId != 0) Taken.Add(item.netId);
        }

        #region Diagnóstico
        /// <summary>O item já foi tirado do mundo.</summary>
        internal static bool IsTakenNow(uint netId) => Taken.Contains(netId);
        /// <summary>Segundos desde que o scan viu o item pela primeira vez; -1 se não conhecido.</summary>
        internal static float AgeOf(uint netId)
            => FirstSeen.TryGetValue(netId, out float t) ? Time.time - t : -1f;

        /// <summary>Ninguém vai atrás deste item: flutua fora de alcance ou falhou repetidamente.</summary>
        internal static bool IsStuck(PickableItem item, out string why)
        {
            why = null;
            if (item == null || item.netId == 0) return false;
            Vector3 pos = item.transform.position;
            // 0.0625 is 0.25 m squared.
            if (Stands.TryGetValue(item.netId, out var s) && !s.Ok && (s.ItemPos - pos).sqrMagnitude < 0.0625f)
            { why = "flutuando fora de alcance"; return true; }
            // Two or more failures without the item moving beyond 0.5 m, whatever RetryAt says.
            if (Unreachable.TryGetValue(item.netId, out var b) && b.Fails >= 2 && (pos - b.Pos).sqrMagnitude <= 0.25f)
            { why = $"sem caminho ({b.Fails} falhas)"; return true; }
            return false;
        }
        #endregion


        #region scanner loop
        /// <summary>Marks the item as discovered right away, without waiting for the next scan.</summary>
        public static void MarkDiscovered(PickableItem item)
        {
            if (item == null || item.netId == 0) return;
            Discovered.Add(item.netId);
            DiscoveredAt[item.netId] = Time.time;
        }

        /// <summary>Forgets all scan state.</summary>
        public static void Reset()
        {
            _items = System.Array.Empty<PickableItem>();
            ItemGrid.Clear();
            GroundMerger.Reset();
            _itemsTime = _chestTime = -10f;
            FirstSeen.Clear(); DiscoveredAt.Clear(); Discovered.Clear(); FastScanUntil = 0f;
            Reserved.Clear();
            Unreachable.Clear();
            Stands.Clear();
            JumpGrabbed = 0;
            Taken.Clear();
            System.Array.Clear(RecentDigTimes, 0, RecentDigTimes.Length);
            _recentDigNext = 0;
            ChestScanner.Reset();
        }

        /// <summary>
        /// Runs the chest scan and the throttled item scan: new items start aging, items seen
        /// by a player or a gnome become discovered, and vanished items are forgotten.
        /// chestScan=false skips the chest scan.
        /// </summary>
        public static void Tick(bool chestScan = true)
        {
            // The chest scan waits if the item scan ran in the last 0.1 s, so both rarely land in
            // one frame.
            if (chestScan && Time.time - _chestTime >= ChestInterval && Time.time - _itemsTime >= 0.1f)
            {
                _chestTime = Time.time;
                ChestScanner.Tick();
            }

            float itemsInterval = Time.time < FastScanUntil ? ItemsIntervalFast : ItemsInterval;
            if (Time.time - _itemsTime < itemsInterval) return;
            _itemsTime = Time.time;
            _items = Object.FindObjectsByType<PickableItem>(FindObjectsSortMode.None);
            // The grid is rebuilt from this scan, so its indices follow ItemGrid.Items.
            ItemGrid.Rebuild(_items);
            SeenNow.Clear();
            foreach (var it in _items)
            {
                // Items without a netId never enter FirstSeen, so Check always rejects them.
                if (it == null || it.netId == 0) continue;
                uint id = it.netId;
                SeenNow.Add(id);
                if (!FirstSeen.ContainsKey(id)) FirstSeen[id] = Time.time;   // seen for the first time — aging starts here
                // Descoberto quando um player ou um gnomo o vê
                if (!Discovered.Contains(id) && (PlayerCanSee(it.transform.position) || GnomeCanSee(it.transform.position)))
                { Discovered.Add(id); DiscoveredAt[id] = Time.time; }
            }
            // Itens que sumiram do mundo são esquecidos
            ToRemove.Clear();
            // Vanished items lose all their state, backoff and stand included.
            foreach (var id in FirstSeen.Keys) if (!SeenNow.Contains(id)) ToRemove.Add(id);
            foreach (var id in ToRemove) { FirstSeen.Remove(id); DiscoveredAt.Remove(id); Discovered.Remove(id); Unreachable.Remove(id); Stands.Remove(id); }
            Reserved.IntersectWith(SeenNow);
            // Taken keeps destroyed items until the scan no longer finds them, so an item still
            // being despawned is not handed out again.
            Taken.IntersectWith(SeenNow);
        }
        #endregion


        #region Mercadoria no mundo
        public static Availability Check(PickableItem item, int maxRarity, bool mine, bool nearby = false, bool ignoreBackoff = false)
        {
            if (item == null || !item.isActiveAndEnabled || item.netId == 0 || Taken.Contains(item.netId))
                return Availability.Invalid;
            // Upgrades, thrown or stuck bombs and stuck lamps are never collected
            if (item is PickableUpgrade) return Availability.Invalid;
            if (item is PickableBomb bomb && (bomb.hasBeenThrown || bomb.isStuck)) return Availability.Invalid;
            if (item is PickableLamp lamp && lamp.isStuck) return Availability.Invalid;
            if (item.SyncPlayerID != 0 || item.isMerging) return Availability.Invalid;
            Vector3 pos = item.transform.position;
            if (pos.y < -100f) return Availability.Invalid;

            if (!FirstSeen.TryGetValue(item.netId, out float seenAt)) return Availability.Invalid;
            if (!Discovered.Contains(item.netId)) return Availability.Invalid;   // ainda não descoberto
            var data = ResolveProduced(item);
            if (data == null || (int)data.Rarity > maxRarity) return Availability.Invalid;
            if (!mine && Reserved.Contains(item.netId)) return Availability.Blocked;
            // nearby skips both the backoff and the stand measurement. TryGetStand below may write
            // the stand cache.
            if (!nearby && !ignoreBackoff && IsBackedOff(item, pos)) return Availability.Blocked;   // comprovadamente inalcançável — retry agendado
            if (!nearby && !TryGetStand(item, out _)) return Availability.Blocked;
            float age = Time.time - seenAt;

            // Below the minimum age an item still passes once it is 0.2 s old and settled.
            if (age < Plugin.ItemMinAgeSeconds)
            {
                // Antes da idade mínima, só vale se já tem 0.2 s e está parado
                if (age < 0.2f || !IsSettled(item)) return Availability.Waiting;
            }

            // Uses the more recent of first sight and discovery, so an old item discovered next to
            // a player still waits PlayerSafeSeconds.
            float playerAge = PlayerAge(item.netId, age);
            if (playerAge < Plugin.PlayerSafeSeconds && IsNearPlayer(pos, Plugin.PlayerSafeRadius))
                return Availability.Waiting;

            return Availability.Ready;
        }

        /// <summary>Age of the item for the player-safety guard: the shorter of its scan age and the time since discovery.</summary>
        private static float PlayerAge(uint id, float age)
            => DiscoveredAt.TryGetValue(id, out float discoveredAt) ? Mathf.Min(age, Time.time - discoveredAt) : age;

        /// <summary>Segundos até Check virar Ready por tempo (0 = não depende do tempo).</summary>
        public static float ReadyIn(PickableItem item)
        {
            if (item == null || !FirstSeen.TryGetValue(item.netId, out float seenAt)) return 0f;
            float age = Time.time - seenAt;
            float wait = 0f;
            if (age < Plugin.ItemMinAgeSeconds && (age < 0.2f || !IsSettled(item)))
                wait = Mathf.Max(0.2f - age, Mathf.Min(Plugin.ItemMinAgeSeconds - age, 0.5f));
            float playerAge = PlayerAge(item.netId, age);
            if (playerAge < Plugin.PlayerSafeSeconds && IsNearPlayer(item.transform.position, Plugin.PlayerSafeRadius))
                wait = Mathf.Max(wait, Plugin.PlayerSafeSeconds - playerAge);
            return Mathf.Max(0f, wait);
        }

        public static bool IsCollectable(PickableItem item, int maxRarity, bool allowReserved)
            => Check(item, maxRarity, allowReserved) == Availability.Ready;

        /// <summary>Item parado: sem gravidade, sem Rigidbody ativo, ou movendo-se a menos de 0.3 m/s.</summary>
        private static bool IsSettled(PickableItem item)
        {
            if (!item.NetworkgravityEnabled) return true;
            // 0.09 is 0.3 m/s squared.
            if (item.TryGetComponent<Rigidbody>(out var rb) && !rb.isKinematic && !rb.IsSleeping() && rb.linearVelocity.sqrMagnitude >= 0.09f) return false;
            return true;
        }

        /// <summary>
        /// The item really produced: a scrap item yields its itemProduced instead of itself.
        /// </summary>
        public static ItemDataSO ResolveProduced(PickableItem item)
        {
            // Without an ItemDataSO the data is looked up by SyncItemID.
            var data = item.ItemDataSO != null ? item.ItemDataSO : Gnomes.World.ItemInfo.Get(item.SyncItemID);
            if (data != null && item is ScrapPickableItem && data.isScrapItem && data.itemProduced != null)
                return data.itemProduced;
            return data;
        }
        #endregion


        #region consulta e coleta de itens
        /// <summary>
        /// Nearest first. With <paramref name="maxDistance"/> the search is a real radius:
        /// only items inside it pass.
        /// </summary>
        public static void GetCandidates(Vector3 from, int maxRarity, List<PickableItem> result, int max, System.Predicate<PickableItem> filter, float maxDistance = float.PositiveInfinity, PickableItem own = null)
        {
            result.Clear();
            CandidateDistances.Clear();

            float maxSqr = float.IsPositiveInfinity(maxDistance) ? float.PositiveInfinity : maxDistance * maxDistance;
            int count = BeginNear(from, maxDistance);
            for (int i = 0; i < count; i++)
            {
                var it = NearItem(i);
                if (it == null) continue;
                // Distância primeiro: o que não entra na lista nem passa pelo Check completo
                float sqr = (it.transform.position - from).sqrMagnitude;
                // Grid cells can hold items beyond the radius, so the exact distance is rechecked.
                if (sqr > maxSqr) continue;
                // When the list is full, an item not closer than the current farthest skips the
                // full Check.
                if (result.Count >= max && sqr >= CandidateDistances[result.Count - 1]) continue;
                // Only the own item is checked with mine, so its reservation does not block it.
                if (Check(it, maxRarity, own != null && it == own) is not (Availability.Ready or Availability.Waiting)) continue;
                if (filter != null && !filter(it)) continue;
                int insertAt = CandidateDistances.Count;
                while (insertAt > 0 && CandidateDistances[insertAt - 1] > sqr) insertAt--;
                result.Insert(insertAt, it);
                CandidateDistances.Insert(insertAt, sqr);
                if (result.Count > max) { result.RemoveAt(max); CandidateDistances.RemoveAt(max); }
            }
        }

        /// <summary>
        /// Set by BeginNear and read by NearItem, so BeginNear must run first.
        /// </summary>
        private static bool _nearFromGrid;

        /// <summary>Com raio finito os vizinhos de <paramref name="from"/> saem da grade espacial; sem raio, todos os <c>_items</c>.</summary>
        private static int BeginNear(Vector3 from, float maxDistance)
        {
            _nearFromGrid = !float.IsPositiveInfinity(maxDistance) && maxDistance > 0f;
            if (!_nearFromGrid) return _items.Length;
            ItemGrid.Query(from, maxDistance, NearIndices);
            return NearIndices.Count;
        }
        private static PickableItem NearItem(int k)
        {
            if (!_nearFromGrid) return _items[k];
            int i = NearIndices[k];
            var arr = ItemGrid.Items;
            return i >= 0 && i < arr.Length ? arr[i] : null;
        }

        /// <summary>
        /// Itens em backoff perto de <paramref name="from"/> que já podem ser tentados de novo:
        /// poucas falhas, a última há tempo suficiente, e de resto coletáveis. Mais perto primeiro.
        /// </summary>
        /// <param name="filter">Filtro extra opcional</param>
        /// <param name="radius">Raio horizontal da busca</param>
        public static void GetBackedOffNear(Vector3 from, float radius, int maxRarity, List<PickableItem> result, int max, System.Predicate<PickableItem> filter)
        {
            result.Clear();
            CandidateDistances.Clear();
            float r2 = radius * radius;
            float now = Time.time;
            // The query radius sqrt(r² + 16) covers the horizontal radius plus the 4 m height
            // band. Example: radius 3 gives 5.
            ItemGrid.Query(from, Mathf.Sqrt(r2 + 16f), BackedOffIndices);
            var arr = ItemGrid.Items;
            foreach (int bi in BackedOffIndices)
            {
                var it = bi >= 0 && bi < arr.Length ? arr[bi] : null;
                if (it == null || it.netId == 0) continue;
                // Four or more failures, or less than 6 s since the last one, exclude the item.
                if (!Unreachable.TryGetValue(it.netId, out var bo) || bo.Fails >= BackedOffRecheckMaxFails) continue;
                if (now - bo.FailedAt < BackedOffRecheckSeconds) continue;
                Vector3 p = it.transform.position;
                float dx = p.x - from.x, dz = p.z - from.z;
                float sqr = dx * dx + dz * dz;
                if (sqr > r2 || Mathf.Abs(p.y - from.y) > 4f) continue;
                if (result.Count >= max && sqr >= CandidateDistances[result.Count - 1]) continue;
                // Can remove the entry when the item moved; expired backoffs are left to the
                // normal search.
                if (!IsBackedOff(it, p)) continue;   // moved, or backoff expired
                // Its own backoff is ignored, but a stand is still required.
                var avail = Check(it, maxRarity, false, nearby: false, ignoreBackoff: true);
                if ((avail == Availability.Ready || avail == Availability.Waiting)
                    && (filter == null || filter(it)))
                {
                    int i = CandidateDistances.Count;
                    while (i > 0 && CandidateDistances[i - 1] > sqr) i--;
                    result.Insert(i, it);
                    CandidateDistances.Insert(i, sqr);
                    if (result.Count > max) { result.RemoveAt(max); CandidateDistances.RemoveAt(max); }
                }
            }
        }
        #endregion


        #region Motivo de rejeição
        /// <summary>
        /// Which check rejects the item first — for diagnosis.
        /// </summary>
        public static Reason Explain(PickableItem item, int maxRarity, bool mine)
        {
            if (item == null || !item.isActiveAndEnabled || item.netId == 0 || Taken.Contains(item.netId)
                || item.transform.position.y < -100f) return Reason.Gone;
            bool special = item is PickableUpgrade
                || (item is PickableBomb bomb && (bomb.hasBeenThrown || bomb.isStuck))
                || (item is PickableLamp lamp && lamp.isStuck);
            if (special) return Reason.Special;
            if (item.SyncPlayerID != 0 || item.isMerging) return Reason.Gone;
            if (!FirstSeen.TryGetValue(item.netId, out float seenAt) || !Discovered.Contains(item.netId)) return Reason.Unseen;
            var data = ResolveProduced(item);
            if (data == null || (int)data.Rarity > maxRarity) return Reason.Rarity;
            Vector3 ip = item.transform.position;
            if (!mine && Reserved.Contains(item.netId)) return Reason.Reserved;
            // Reads the backoff without removing it, using the same 0.5 m move limit as
            // IsBackedOff.
            if (Unreachable.TryGetValue(item.netId, out var ubo) && (ip - ubo.Pos).sqrMagnitude <= 0.25f && Time.time < ubo.RetryAt) return Reason.Backoff;
            // An item with no cached stand is not measured here, so it can reach later reasons
            // that Check would block.
            if (Stands.TryGetValue(item.netId, out var sinfo) && !sinfo.Ok && (sinfo.ItemPos - ip).sqrMagnitude < 0.0625f) return Reason.Floating;
            // Só lê os caches, sem escrever neles
            float age = Time.time - seenAt;
            if (age < Plugin.ItemMinAgeSeconds && (age < 0.2f || !IsSettled(item))) return Reason.Settling;
            float playerAge = PlayerAge(item.netId, age);
            if (playerAge < Plugin.PlayerSafeSeconds && IsNearPlayer(ip, Plugin.PlayerSafeRadius)) return Reason.NearPlayer;
            return Reason.Ready;
        }

        public enum Reason { Gone, Special, Unseen, Rarity, Reserved, Backoff, Floating, Settling, NearPlayer, Ready }
        #endregion


        #region Coleta pelo gnomo
        /// <summary>
        /// Quantos itens a coleta deve render; para sucata, o mínimo da faixa do item produzido.
        /// </summary>
        public static int EstimateCount(PickableItem item)
        {
            if (item == null) return 0;

            var data = item.ItemDataSO != null ? item.ItemDataSO : Gnomes.World.ItemInfo.Get(item.SyncItemID);
            if (data != null && item is ScrapPickableItem && data.isScrapItem && data.itemProduced != null)
                return Mathf.Max(1, data.countRange.x);
            return Mathf.Max(1, item.GetItemCount());
        }

        /// <summary>
        /// Removes a pickable item from the world on the server and returns the item id and
        /// count the gnome receives (scrap yields its produced item with a random count).
        /// </summary>
        public static bool TakeFromWorld(PickableItem item, out string itemId, out int count)
        {
            itemId = null;
            count = 0;
            if (item == null || !NetworkServer.active || item.netId == 0 || Taken.Contains(item.netId)) return false;

            var data = item.ItemDataSO != null ? item.ItemDataSO : Gnomes.World.ItemInfo.Get(item.SyncItemID);
            if (data == null) return false;
            itemId = data.itemID;
            count = Mathf.Max(1, item.GetItemCount());
            if (item is ScrapPickableItem scrap && data.isScrapItem && data.itemProduced != null)
            { itemId = data.itemProduced.itemID;
                // The int Random.Range upper bound is exclusive, hence +1. Example: range (2, 4)
                // with bonus 1 yields 3 to 5.
                count = Mathf.Max(1, Random.Range(data.countRange.x, data.countRange.y + 1) + scrap.scrapItemBonus); }

            // Marked before destroying, so Check rejects the item until the scan stops finding it.
            MarkTaken(item);
            Reserved.Remove(item.netId);
            // Exceptions here are swallowed so the destroy below still runs.
            try { item.CleanupMergingItems(); } catch { /* ok */ }
            item.ReturnParticleToPool();
            NetworkServer.Destroy(item.gameObject);
            return true;
        }
        #endregion


        #region Item mais próximo
        /// <summary>O item coletável mais perto dentro de maxDistance, ou null.</summary>
        public static PickableItem FindNearest(Vector3 from, float maxDistance, int maxRarity)
        {
            PickableItem best = null;
            // Strict < keeps items at exactly maxDistance out. The bound shrinks so only closer
            // items reach IsCollectable.
            float bestSqr = maxDistance * maxDistance;
            // Só as células da grade dentro do raio
            ItemGrid.Query(from, maxDistance, BackedOffIndices);
            var arr = ItemGrid.Items;
            foreach (int bi in BackedOffIndices)
            {
                var it = bi >= 0 && bi < arr.Length ? arr[bi] : null;
                if (it == null) continue;
                float sqr = (it.transform.position - from).sqrMagnitude;
                if (sqr >= bestSqr) continue;
                if (IsCollectable(it, maxRarity, false)) { best = it; bestSqr = sqr; }
            }
            return best;
        }
        #endregion

        #region Visibilidade

        /// <summary>Algum player local vivo vê o item: muito perto, ou dentro do campo de visão com linha livre.</summary>
        internal static bool PlayerCanSee(Vector3 itemPos, Transform ignoreRoot = null)
        {
            float r = Plugin.DiscoverRadius;
            float maxSqr = r * r;
            Vector3 itemWaistPos = itemPos + Vector3.up * 0.25f;
            foreach (var player in FirstPersonController.LocalPlayers)
            {
                if (player == null) continue;
                if (player.PlayerStats != null && player.PlayerStats.isDead) continue;
                Vector3 playerEye = player.transform.position + Vector3.up * 1.6f;
                Vector3 toItem = itemWaistPos - playerEye;
                float sqrDist = toItem.sqrMagnitude;
                if (sqrDist > maxSqr) continue;

                // Within 1.5 m (2.25 squared) a player sees the item regardless of view or walls.
                if (sqrDist < 2.25f) return true;
                else if (InFieldOfView(player, toItem) && !PhysicsUtil.IsBlocked(playerEye, itemWaistPos, ignoreRoot) && !PhysicsUtil.IsBlocked(itemWaistPos, playerEye, ignoreRoot))
                    return true;
            }
            return false;
        }

        /// <summary>Algum gnomo, dentro do raio de visão, tem linha livre até o item.</summary>
        internal static bool GnomeCanSee(Vector3 itemPos, Transform ignoreRoot = null)
        {
            // Gnome eyes sit 0.8 m up; a radius of 0 or less disables gnome discovery.
            float radius = Plugin.GnomeSightRadius;          // 0 = desligar
            if (radius <= 0f) return false;
            Vector3 itemWaistPos = itemPos + Vector3.up * 0.25f;
            foreach (var gp in GnomePositions)
            {
                Vector3 eye = gp + Vector3.up * 0.8f;
                if ((eye - itemWaistPos).sqrMagnitude > radius * radius) continue;
                if (!PhysicsUtil.IsBlocked(eye, itemWaistPos, ignoreRoot)
                    && !PhysicsUtil.IsBlocked(itemWaistPos, eye, ignoreRoot))
                    return true;
            }
            return false;
        }

        private static bool InFieldOfView(FirstPersonController player, Vector3 toItem)
        {
            Vector3 look = (player.fpsCameraTarget != null ? player.fpsCameraTarget : player.transform).forward;
            // Player local com câmera: cone de 55° em torno da direção da câmera
            if (player.fpsCameraTarget != null && player.isLocalPlayer)
                return Vector3.Angle(look, toItem) <= 55f;
            // Caso contrário só a direção horizontal conta, com cone de 60°
            look.y = 0f;
            Vector3 dir = toItem;
            dir.y = 0f;
            // With under 0.1 m of horizontal separation, or a vertical look, the item counts as in
            // view.
            if (dir.sqrMagnitude < 0.01f || look.sqrMagnitude < 0.01f) return true;   // on the heels of the player
            return Vector3.Angle(look, dir) <= 60f;
        }
        #endregion

        /// <summary>Qualquer player vivo dentro do raio.</summary>
        internal static bool IsNearPlayer(Vector3 pos, float radius)
        {
            // A radius of 0 or less turns the player guard off.
            if (radius <= 0f) return false;
            float maxSqr = radius * radius;
            foreach (var player in FirstPersonController.LocalPlayers)
            {
                if (player == null) continue;
                if (player.PlayerStats != null && player.PlayerStats.isDead) continue;
                if ((player.transform.position - pos).sqrMagnitude < maxSqr) return true;
            }
            return false;
        }
    }
}
