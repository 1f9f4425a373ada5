using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace Gnomes.Server
{
    /// <summary>
    /// Collector gnome (Tarsda): sleeps at the summon spot until its hat is delivered, then picks up
    /// the items found on the ground that its filter and level allow, clears clusters of them, and
    /// carries everything to the Stash.
    /// </summary>
    internal class GnomeBrain : GnomeWorker
    {
        public override GnomeKind Kind => GnomeKind.Collector;

        /// <summary>Same cap as the UI's rarity tier, so server and clients agree.</summary>
        public static int CollectRarityForLevel(int level) => RarityForLevel(level);

        /// <summary>CarryBaseSlots, plus CarrySlotsPerStep every CarrySlotEveryLevels levels, up to CarryMaxSlots.</summary>
        public static int SlotsForLevel(int level)
        {
            int steps = Mathf.Max(0, level) / Mathf.Max(1, Plugin.CarrySlotEveryLevels);
            return Mathf.Clamp(Plugin.CarryBaseSlots + steps * Plugin.CarrySlotsPerStep, 1, Mathf.Max(1, Plugin.CarryMaxSlots));
        }

        /// <summary>
        /// Units of an item in one backpack stack: the game's stack size times the gnome's stack
        /// multiplier and the team's tome bonus. Items that don't stack go one per slot.
        /// </summary>
        public static int StackLimit(string itemId, float multiplier)
        {
            ItemDataSO data = ItemInfo.Get(itemId);
            if (data == null || !data.isStackable)
                return 1;
            return Mathf.Max(1, Mathf.FloorToInt(Mathf.Max(1, data.maxStackSize) * multiplier * TeamTomes.StackMultiplier));
        }

        /// <summary>A weapon a gnome can wield.</summary>
        public static bool IsFeedableWeapon(ItemDataSO item) => IsWeapon(item);

        /// <summary>XP for one ore picked off the ground.</summary>
        public static float OreXp(Rarity rarity)
        {
            int[] tenths = Plugin.CollectorXpTenthsPerOreByRarity;
            return tenths == null || tenths.Length == 0 ? 0f : TeamProgress.ByRarity(tenths, rarity) / 10f;
        }

        private const float StashWaitSeconds = 0.9f;
        private const float LookHeight = 0.25f;

        private readonly List<StashInventory.Stack> _carried = new List<StashInventory.Stack>();

        public override int CarriedCount => _carried.Count;
        public override int CarrySlots => BackpackSlots;
        public override string CarriedItemId => _carried.Count > 0 ? _carried[_carried.Count - 1].Id : null;
        /// <summary>Only once it stands at the Stash putting the load in: the lid opens.</summary>
        public override bool IsDepositing => State == GnomeState.Returning && _stashWait >= 0f;
        public override PickableItem CurrentItemTarget => _target;

        private CollectorRoutes _routes;
        private GnomeNav<PickableItem> _nav;
        private GnomeNav<PickableItem>.TakeFrom _takeFrom;
        private Predicate<PickableItem> _fits, _inCluster, _inMemory, _takeable, _takeableFits;
        private readonly List<PickableItem> _counted = new List<PickableItem>();

        private PickableItem _target;
        private uint _targetId;
        private Vector3 _reach;
        private bool _approaching;
        private bool _grabbed;
        /// <summary>Seconds spent at the Stash; -1 while still walking there.</summary>
        private float _stashWait = -1f;
        private float _lingerUntil;
        private int _xpTenths;

        // Cluster being cleared, and one remembered for after the trip to the Stash.
        private bool _clearing;
        private Vector3 _clusterAt;
        private float _holdSince = -1f;
        private Vector3 _memoryAt;
        private float _memoryUntil;

        private Vector3 _followAt;
        private float _nextWeaponPick;
        private float _nextDiagnostic;
        private static readonly int[] ReasonCounts = new int[(int)ItemScanner.Reason.Ready + 1];

        protected override void Awake()
        {
            base.Awake();
            _routes = new CollectorRoutes(transform, Mover);
            _nav = new GnomeNav<PickableItem>(this, _routes);
            _takeFrom = (feet, verifiedEnd) => _routes.Rules.CanTakeFrom(feet, _target) && Take(_target);
            _fits = Fits;
            _inCluster = item => Fits(item) && Within(item, _clusterAt);
            _inMemory = item => Fits(item) && Within(item, _memoryAt);
            _takeable = GnomeFilters.CollectorAllows;
            _takeableFits = item => GnomeFilters.CollectorAllows(item) && Fits(item);
        }

        /// <summary>The hat was delivered: wakes up with the summon seen by everyone.</summary>
        public void Unlock(string log, string noticePt, string noticeEn)
        {
            Unlocked = true;
            SetState(GnomeState.Idle);
            Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} acordou: {log}.");
            if (GnomeDirector.Instance != null)
                GnomeDirector.Instance.PlaySummon(this);
            GnomeNet.NotifyAll(noticePt, noticeEn, NoticeStyle.Legendary);
        }

        protected override void TickWork(float dt)
        {
            if (!Unlocked)
            {
                TickAsleep();
                return;
            }
            _routes.Tick();
            switch (State)
            {
                case GnomeState.Idle: TickIdle(dt); break;
                case GnomeState.Walking: TickWalking(dt); break;
                case GnomeState.Returning: TickReturning(dt); break;
                case GnomeState.StashFull: TickStashFull(dt); break;
                default: SetState(GnomeState.Idle); break;
            }
        }

        /// <summary>Every state change gives back the reserved item and the Stash leg's progress.</summary>
        public override void SetState(GnomeState state)
        {
            base.SetState(state);
            _stashWait = -1f;
            Release();
        }

        protected override void OnKnockedOut()
        {
            base.OnKnockedOut();
            Release();
            _routes.Cancel();
            _clearing = false;
        }

        protected override void OnCombatStarted()
        {
            base.OnCombatStarted();
            Release();
            _routes.Cancel();
        }

        public override void FillState(ref GnomeStateMsg msg)
        {
            msg.WantedReason = State == GnomeState.Idle && !MarksRarityWithinLevel() ? IdleReason.RarityAboveLevel : IdleReason.None;
            msg.WantedItemId = _target != null ? _target.SyncItemID : null;
        }

        public override void FillBackpack(BackpackContent content) =>
            content.AddStacks(_carried, CarrySlots);

        // ---- Dig hooks ----------------------------------------------------

        public override bool CanStartDig(DigKind kind) => GnomeNav<PickableItem>.CanStartDig(this, kind, new NavPolicy.Facts
        {
            Free = State == GnomeState.Idle,
            GoingHome = State == GnomeState.Returning,
            Walking = State == GnomeState.Walking,
        });

        public override bool IsDigTargetValid(NetworkBehaviour target)
        {
            var item = target as PickableItem;
            // A backed-off item (Blocked) is just what a dig is for.
            return item != null && Fits(item)
                && _routes.Rules.Check(item, CollectRarityForLevel(Level), item.netId == _targetId) != ItemScanner.Availability.Invalid;
        }

        public override bool DigTargetHasRoute(NetworkBehaviour target)
            => target is PickableItem item && _routes.TryGetReach(item, out Vector3 reach) && Mover.HasRouteTo(reach);

        public override void OnPassageOpened(NetworkBehaviour target)
        {
            if (!(target is PickableItem item))
                return;
            _routes.Rules.ClearUnreachable(item);
            _routes.Forget(item);
        }

        public override bool WantsReach(NetworkBehaviour target, DigPlanner.Context pocket, int budgetLeft, out string why)
        {
            if (!IsDigTargetValid(target))
            {
                why = "o item não serve mais para o coletor";
                return false;
            }
            return _nav.ReachGate((PickableItem)target, budgetLeft, out why);
        }

        // ---- Asleep -------------------------------------------------------

        /// <summary>
        /// Locked: stays put, and holds the weapon it wakes with, of the rarity the map's difficulty
        /// gives (the director logs it when the hat is delivered).
        /// </summary>
        private void TickAsleep()
        {
            State = GnomeState.Sleeping;
            if (Time.time < _nextWeaponPick)
                return;
            _nextWeaponPick = Time.time + 1f;
            Rarity rarity = DifficultyScaling.WakeRarity;
            ItemDataSO current = ItemInfo.Get(WeaponItemId);
            if ((current == null || current.Rarity != rarity) && WeaponFamilies.PickRandomWeapon(rarity, out _, out string id))
                WeaponItemId = id;
        }

        // ---- Idle: choose the next item ---------------------------------------

        private void TickIdle(float dt)
        {
            int rarity = CollectRarityForLevel(Level);
            bool room = HasRoom();
            bool pending = false;
            if (room && PickTarget(rarity, out pending))
                return;
            if (_carried.Count > 0 && Stash != null)
            {
                // Lingers a moment where it picked while something collectable lies close or is
                // still being checked, then takes the load home.
                if (room && Time.time < _lingerUntil
                    && (pending || ItemScanner.FindNearest(transform.position, Plugin.NearCheckRadius, rarity) != null))
                    return;
                BeginReturn();
                return;
            }
            // Routes are checked from where it stands: it waits for them before going anywhere.
            if (pending)
                return;
            FollowOrIdle(dt);
            Diagnose(rarity);
        }

        /// <summary>True when it set off for an item or holds for the rest of a cluster.</summary>
        private bool PickTarget(int rarity, out bool pending)
        {
            PickableItem item;
            pending = false;
            if (_clearing)
            {
                bool routed = _routes.TryPick(rarity, _inCluster, out item, out bool clusterPending);
                switch (NavPolicy.ClusterNext(routed, clusterPending, _holdSince, Time.time, NavConfig.ClusterHoldSeconds))
                {
                    case NavPolicy.ClusterStep.Follow:
                        BeginFetch(item);
                        return true;
                    case NavPolicy.ClusterStep.Hold:
                        // Items the pickup uncovered are scanned sooner while it waits.
                        ItemScanner.FastScanUntil = Mathf.Max(ItemScanner.FastScanUntil, _holdSince + NavConfig.ClusterHoldSeconds);
                        return true;
                }
                _clearing = false;
            }
            if (_memoryUntil > 0f)
            {
                if (!NavPolicy.MemoryActive(Time.time, _memoryUntil, CountNear(_memoryAt, true)))
                    _memoryUntil = 0f;
                else if (_routes.TryPick(rarity, _inMemory, out item, out _))
                {
                    _memoryUntil = 0f;
                    BeginFetch(item);
                    return true;
                }
            }
            if (!_routes.TryPick(rarity, _fits, out item, out pending))
                return false;
            BeginFetch(item);
            return true;
        }

        private void BeginFetch(PickableItem item)
        {
            if (!_clearing)
            {
                _clusterAt = item.transform.position;
                _clearing = NavPolicy.ClusterStarts(CountNear(_clusterAt, true), NavConfig.ClusterMinItems);
                _holdSince = Time.time;
            }
            SetState(GnomeState.Walking);
            _target = item;
            _targetId = item.netId;
            ItemScanner.Reserved.Add(_targetId);
            _routes.TryGetReach(item, out _reach);
            _routes.Apply(item);
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} vai buscar {item.SyncItemID}"
                    + (_clearing ? " (grupo de itens)." : "."));
        }

        /// <summary>Gives back the reserved item and forgets the approach.</summary>
        private void Release()
        {
            if (_targetId != 0)
                ItemScanner.Reserved.Remove(_targetId);
            _targetId = 0;
            _target = null;
            _approaching = false;
            _grabbed = false;
            _nav?.ResetApproach();
        }

        /// <summary>
        /// Nothing to fetch and empty hands: follows the nearest player digging down in the cave,
        /// keeping out of the spot where items near a player wait; otherwise stays home.
        /// </summary>
        private void FollowOrIdle(float dt)
        {
            if (Plugin.FollowMinersWhenIdle && FindMiner(out Vector3 miner))
            {
                float keep = Plugin.PlayerSafeRadius;
                if ((miner - _followAt).sqrMagnitude > keep * keep)
                    _followAt = miner;
                Mover.MoveTo(_followAt, keep, dt, true);
                return;
            }
            IdleAtHome(dt);
        }

        /// <summary>A living player with a digging tool in hand, off the NavMesh (in the cave).</summary>
        private bool FindMiner(out Vector3 at)
        {
            at = default;
            float best = float.MaxValue;
            foreach (var p in FirstPersonController.LocalPlayers)
            {
                if (p == null || p.PlayerEquipment == null || (p.PlayerStats != null && p.PlayerStats.isDead))
                    continue;
                Vector3 pos = p.transform.position;
                float d = (pos - transform.position).sqrMagnitude;
                if (d >= best || !(ItemInfo.Get(p.PlayerEquipment.GetCurrentEquippedItemID()) is DiggingToolDataSO)
                    || NavMesh.SamplePosition(pos, out _, 1.5f, NavMesh.AllAreas))
                    continue;
                best = d;
                at = pos;
            }
            return best < float.MaxValue;
        }

        /// <summary>Every CollectorDiagnosticSeconds while idle (verbose log): why the items on the ground are left.</summary>
        private void Diagnose(int rarity)
        {
            if (!Plugin.VerboseLog || Plugin.CollectorDiagnosticSeconds <= 0f || Time.time < _nextDiagnostic)
                return;
            _nextDiagnostic = Time.time + Plugin.CollectorDiagnosticSeconds;
            Array.Clear(ReasonCounts, 0, ReasonCounts.Length);
            foreach (var item in ItemScanner.Items)
            {
                if (item != null)
                    ReasonCounts[(int)ItemScanner.Explain(item, rarity, false)]++;
            }
            string text = null;
            for (int r = 0; r < ReasonCounts.Length; r++)
            {
                if (ReasonCounts[r] > 0)
                    text = (text == null ? "" : text + ", ") + $"{(ItemScanner.Reason)r} {ReasonCounts[r]}";
            }
            if (text != null)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} sem item para buscar; no chão: {text}.");
        }

        // ---- Walking: reach and take ------------------------------------------

        private void TickWalking(float dt)
        {
            PickableItem item = _target;
            if (item == null || !Fits(item) || _routes.Rules.Check(item, CollectRarityForLevel(Level), true)
                    is ItemScanner.Availability.Invalid or ItemScanner.Availability.Blocked)
            {
                SetState(GnomeState.Idle);
                return;
            }
            if (!_approaching)
            {
                // The stand follows an item that rolled.
                if (_routes.TryGetReach(item, out Vector3 reach) && (reach - _reach).sqrMagnitude > 0.25f)
                    _reach = reach;
                bool arrived = Mover.MoveTo(_reach, NavConfig.EndClearance, dt, false);
                if (Mover.GaveUp)
                {
                    Missed(item, "desistiu do caminho");
                    return;
                }
                if (!_nav.ApproachArrived(item, _reach, arrived))
                    return;
                _approaching = true;
            }
            Vector3 at = item.transform.position;
            // Too high to reach standing: jumps and grabs it.
            if (ItemScanner.IsJumpGrab(item) && !_grabbed)
            {
                if (!Mover.TryStartGrabHop(at.y - transform.position.y))
                    return;
                _grabbed = true;
                ItemScanner.JumpGrabbed++;
            }
            Mover.FaceTowards(at);
            switch (_nav.FinishApproach(item, _reach, at, LookHeight, _takeFrom, dt))
            {
                case GnomeNav<PickableItem>.ApproachResult.Took:
                    AfterTake(at);
                    break;
                case GnomeNav<PickableItem>.ApproachResult.Failed:
                    Missed(item, "não alcançou de perto");
                    break;
            }
        }

        private void Missed(PickableItem item, string why)
        {
            _routes.Missed(item, Kind, why);
            SetState(GnomeState.Idle);
        }

        /// <summary>
        /// Takes the item off the ground into the backpack: double-collect roll within the room left,
        /// XP per unit except the units a player dropped.
        /// </summary>
        private bool Take(PickableItem item)
        {
            uint netId = item.netId;
            if (!ItemScanner.TakeFromWorld(item, out string id, out int count))
                return false;
            int extra = UnityEngine.Random.value < UpgradeConfig.DoubleChanceFor(DoubleLevel)
                ? Mathf.Clamp(RoomFor(id) - count, 0, count) : 0;
            AddCarried(id, count + extra);
            ItemDataSO data = ItemInfo.Get(id);
            int tenths = data == null ? 0 : NavPolicy.PickupXpTenths(IsWeapon(data), CollectorCategories.Of(data) == CollectorCategory.Ores,
                (int)data.Rarity, Plugin.CollectorXpPerWeaponByRarity, Plugin.CollectorXpTenthsPerOreByRarity);
            _xpTenths += tenths * NavPolicy.XpUnits(count, PlayerDrops.Take(netId));
            AddXp(_xpTenths / 10);
            _xpTenths %= 10;
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} pegou {count} {id}" + (extra > 0 ? $" (+{extra} em dobro)" : "")
                    + $" ({_carried.Count}/{CarrySlots} espaços).");
            return true;
        }

        /// <summary>After a pickup the cluster rules say whether to clear on, remember the spot, or stop.</summary>
        private void AfterTake(Vector3 at)
        {
            _lingerUntil = Time.time + Plugin.LingerSeconds;
            switch (NavPolicy.AfterPickup(_clearing, HasRoom(), CountNear(at, true), CountNear(at, false), NavConfig.ClusterMinItems))
            {
                case NavPolicy.ClusterPickup.Clear:
                    _clearing = true;
                    _clusterAt = at;
                    _holdSince = Time.time;
                    break;
                case NavPolicy.ClusterPickup.Remember:
                    _clearing = false;
                    _memoryAt = at;
                    _memoryUntil = Time.time + NavConfig.ClusterMemorySeconds;
                    break;
                default:
                    _clearing = false;
                    break;
            }
            SetState(GnomeState.Idle);
        }

        // ---- Returning: into the Stash ------------------------------------------

        private void BeginReturn()
        {
            SetState(GnomeState.Returning);
            _routes.RouteTo(ReserveStashSpot());
        }

        private void TickReturning(float dt)
        {
            if (_carried.Count == 0 || Stash == null || Stash.Inventory == null)
            {
                SetState(GnomeState.Idle);
                return;
            }
            if (_stashWait < 0f)
            {
                if (Mover.MoveTo(ReserveStashSpot(), 0.6f, dt, true))
                    _stashWait = 0f;
                return;
            }
            _stashWait += dt;
            MarkUsingStash();
            Mover.FaceTowards(Stash.transform.position);
            if (_stashWait < StashWaitFor(StashWaitSeconds))
                return;
            int stored = StoreCarried();
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} guardou {stored} itens no baú.");
            if (_carried.Count == 0)
            {
                SetState(GnomeState.Idle);
                return;
            }
            SetState(GnomeState.StashFull);
            Plugin.Log.LogInfo($"Gnomes: baú dos gnomos cheio; {GnomeNet.KindName(Kind)} espera com {_carried.Count} pilhas na mochila.");
        }

        /// <summary>Waits at the Stash until some of the load fits again.</summary>
        private void TickStashFull(float dt)
        {
            if (_carried.Count == 0 || Stash == null || Stash.Inventory == null)
            {
                SetState(GnomeState.Idle);
                return;
            }
            foreach (var st in _carried)
            {
                if (Stash.Inventory.HasRoomFor(st.Id))
                {
                    SetState(GnomeState.Returning);
                    return;
                }
            }
            Mover.MoveTo(ReserveStashSpot(), 0.6f, dt, true);
        }

        /// <summary>Puts every carried stack in the Stash, as far as it fits; returns the units stored.</summary>
        private int StoreCarried()
        {
            int stored = 0;
            for (int i = 0; i < _carried.Count;)
            {
                StashInventory.Stack st = _carried[i];
                int left = Stash.Inventory.Add(st.Id, st.Count);
                stored += st.Count - left;
                if (left <= 0)
                {
                    _carried.RemoveAt(i);
                    continue;
                }
                st.Count = left;
                _carried[i] = st;
                i++;
            }
            return stored;
        }

        // ---- Backpack -----------------------------------------------------

        private bool HasRoom()
        {
            if (_carried.Count < CarrySlots)
                return true;
            foreach (var st in _carried)
            {
                if (st.Count < StackLimitFor(st.Id))
                    return true;
            }
            return false;
        }

        /// <summary>The whole pile fits in the backpack now.</summary>
        private bool Fits(PickableItem item)
        {
            ItemDataSO data = ItemScanner.ResolveProduced(item);
            return data != null && RoomFor(data.itemID) >= ItemScanner.EstimateCount(item);
        }

        /// <summary>Units of the item the backpack still takes: headroom in its stacks plus a full stack per free slot.</summary>
        private int RoomFor(string id)
        {
            int limit = StackLimitFor(id);
            long room = 0;
            foreach (var st in _carried)
            {
                if (st.Id == id && st.Count < limit)
                    room += limit - st.Count;
            }
            room += (long)Mathf.Max(0, CarrySlots - _carried.Count) * limit;
            return (int)Math.Min(room, 1073741824L);
        }

        /// <summary>Fills stacks of the same item before opening new ones.</summary>
        private void AddCarried(string id, int count)
        {
            int limit = StackLimitFor(id);
            for (int i = 0; i < _carried.Count && count > 0; i++)
            {
                StashInventory.Stack st = _carried[i];
                if (st.Id != id || st.Count >= limit)
                    continue;
                int n = Mathf.Min(limit - st.Count, count);
                st.Count += n;
                count -= n;
                _carried[i] = st;
            }
            while (count > 0)
            {
                int n = Mathf.Min(limit, count);
                _carried.Add(new StashInventory.Stack { Id = id, Count = n });
                count -= n;
            }
        }

        // ---- Clusters and filters -------------------------------------------

        /// <summary>Items within the cluster radius of a point that the collector may take (and that fit, if asked).</summary>
        private int CountNear(Vector3 at, bool fitsOnly)
        {
            ItemScanner.GetCandidates(at, CollectRarityForLevel(Level), _counted, NavConfig.ItemCandidates,
                fitsOnly ? _takeableFits : _takeable, NavConfig.ClusterRadius);
            return _counted.Count;
        }

        private static bool Within(PickableItem item, Vector3 at)
            => (item.transform.position - at).sqrMagnitude <= NavConfig.ClusterRadius * NavConfig.ClusterRadius;

        private bool MarksRarityWithinLevel()
        {
            int max = CollectRarityForLevel(Level);
            for (int r = 0; r <= max; r++)
            {
                if (GnomeFilters.CollectorAllowsRarity((Rarity)r))
                    return true;
            }
            return false;
        }
    }
}
