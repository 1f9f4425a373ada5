using System;
using System.Collections.Generic;
using Gnomes.Net;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Chest runner (Tiarsda): fetches the treasure chests the players have seen, as many at a time
    /// as its Chest capacity allows, and carries them to the dwarf's table, where they are opened one
    /// after another.
    /// </summary>
    internal class ChestRunnerBrain : GnomeWorker
    {
        public override GnomeKind Kind => GnomeKind.ChestRunner;

        private const float LookHeight = 0.4f;
        /// <summary>
        /// Carried chests wait this far below the world: ChestScanner never offers a chest under
        /// y = -100, and nobody sees it there while the gnome shows it on its head.
        /// </summary>
        private const float ParkY = -500f;
        // The runner sets the chest down standing this far in front of the dwarf's table.
        private const float StandDistance = 1.5f;
        private static readonly Predicate<TreasureChest> Gone = c => c == null;

        private readonly List<TreasureChest> _carried = new List<TreasureChest>();
        private ChestRoutes _routes;
        private GnomeNav<TreasureChest> _nav;
        private GnomeNav<TreasureChest>.TakeFrom _takeFrom;
        private Predicate<TreasureChest> _extraFits;

        private TreasureChest _target;
        private uint _targetId;
        private Vector3 _reach;
        private bool _approaching;
        private float _nextScan;
        private float _lookUntil;
        private float _nextDiagnostic;

        /// <summary>True while at least one chest rides on its head.</summary>
        public bool IsCarrying => _carried.Count > 0;
        /// <summary>Chests it takes in one trip.</summary>
        private int Capacity => UpgradeConfig.ChestCapacityFor(ChestCapacityLevel);
        public override int CarriedCount => _carried.Count;
        /// <summary>The carried chests' ids, comma-separated, for the miniatures on its head.</summary>
        public override string CarriedItemId =>
            _carried.Count > 0 ? string.Join(",", _carried.ConvertAll(c => c.SyncCarriableID)) : null;
        public override float LevelSpeedMultiplier => ChestRunnerConfig.LevelSpeedMultiplier(Level);
        protected override float TemporarySpeedMultiplier => IsCarrying ? ChestRunnerConfig.CarrySpeedMultiplier : 1f;
        private int MaxRarity => RarityForLevel(Level);

        protected override void Awake()
        {
            base.Awake();
            _routes = new ChestRoutes(transform, Mover);
            _nav = new GnomeNav<TreasureChest>(this, _routes);
            _takeFrom = (feet, verifiedEnd) => _routes.Rules.CanTakeFrom(feet, _target) && PickUp(_target);
            _extraFits = ExtraFits;
        }

        protected override void TickWork(float dt)
        {
            _routes.Tick();
            _carried.RemoveAll(Gone);
            switch (State)
            {
                case GnomeState.Idle: TickIdle(dt); break;
                case GnomeState.FetchingChest: TickFetching(dt); break;
                case GnomeState.CarryingChest:
                case GnomeState.WaitingChest: TickDelivering(dt); break;
                default: SetState(GnomeState.Idle); break;
            }
        }

        /// <summary>Every state change gives back the reserved chest and forgets the approach.</summary>
        public override void SetState(GnomeState state)
        {
            base.SetState(state);
            Release();
        }

        /// <summary>Knocked out: the load falls where it lies, and is fetched again whatever the filter says.</summary>
        protected override void OnKnockedOut()
        {
            base.OnKnockedOut();
            Release();
            _routes.Cancel();
            Vector3 at = transform.position;
            int n = _carried.Count;
            for (int i = 0; i < n; i++)
            {
                TreasureChest chest = _carried[i];
                if (chest == null)
                    continue;
                Vector3 spot = n > 1 ? at + Quaternion.Euler(0f, i * 360f / n, 0f) * Vector3.forward * 0.7f : at;
                if (ItemScanner.GroundUnder(spot + Vector3.up, 3f, out Vector3 ground))
                    spot = ground;
                chest.transform.position = spot;
                ChestScanner.MarkRunnerDropped(chest.netId);
            }
            if (n > 0)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} caiu e deixou {n} baú(s) no chão.");
            _carried.Clear();
            _nextScan = 0f;
        }

        protected override void OnCombatStarted()
        {
            base.OnCombatStarted();
            Release();
            _routes.Cancel();
        }

        public override void FillState(ref GnomeStateMsg msg)
        {
            msg.WantedReason = State != GnomeState.Idle ? IdleReason.None
                : GnomeFilters.RunnerSelectsNothing ? IdleReason.RunnerNoChestMarked
                : GnomeFilters.RunnerHasRarityUpTo(MaxRarity) ? IdleReason.None : IdleReason.RarityAboveLevel;
        }

        public override void FillBackpack(BackpackContent content)
        {
            foreach (TreasureChest chest in _carried)
            {
                CarriableDataSO data = ChestScanner.ResolveData(chest);
                content.Add(chest.SyncCarriableID, 1, data != null ? data.Rarity : default, ChestKinds.IsTomeChest(chest));
            }
            content.Slots = Capacity;
        }

        // ---- Dig hooks ----------------------------------------------------

        public override bool CanStartDig(DigKind kind) => GnomeNav<TreasureChest>.CanStartDig(this, kind, new NavPolicy.Facts
        {
            Free = State == GnomeState.Idle,
            GoingHome = State == GnomeState.CarryingChest,
            Walking = State == GnomeState.FetchingChest,
        });

        /// <summary>A backed-off chest (Blocked) is just what a dig is for.</summary>
        public override bool IsDigTargetValid(NetworkBehaviour target)
            => target is TreasureChest chest && ChestScanner.Check(chest, MaxRarity, false) != ItemScanner.Availability.Invalid;

        public override bool DigTargetHasRoute(NetworkBehaviour target)
            => target is TreasureChest chest && _routes.TryGetReach(chest, out Vector3 reach) && Mover.HasRouteTo(reach);

        public override void OnPassageOpened(NetworkBehaviour target)
        {
            if (!(target is TreasureChest chest))
                return;
            ChestScanner.ClearUnreachable(chest.netId);
            _routes.Forget(chest);
        }

        public override bool WantsReach(NetworkBehaviour target, DigPlanner.Context pocket, int budgetLeft, out string why)
        {
            if (!IsDigTargetValid(target))
            {
                why = "o baú não serve mais para o Caçador";
                return false;
            }
            return _nav.ReachGate((TreasureChest)target, budgetLeft, out why);
        }

        // ---- Idle: choose a chest -----------------------------------------

        private void TickIdle(float dt)
        {
            if (IsCarrying)
            {
                BeginCarry();
                return;
            }
            // Without the dwarf there is nowhere to take a chest (FindNpc looks again every 5 s).
            if (Time.time >= _nextScan && ChestScanner.FindNpc() != null)
            {
                _nextScan = Time.time + ChestRunnerConfig.ScanInterval;
                if (_routes.TryPick(MaxRarity, null, out TreasureChest chest, out _))
                {
                    BeginFetch(chest);
                    return;
                }
            }
            IdleAtHome(dt);
            Diagnose();
        }

        private void BeginFetch(TreasureChest chest)
        {
            SetState(GnomeState.FetchingChest);
            _target = chest;
            _targetId = chest.netId;
            ChestScanner.Reserved.Add(_targetId);
            _routes.TryGetReach(chest, out _reach);
            _routes.Apply(chest);
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} vai buscar o baú {chest.SyncCarriableID}"
                    + (IsCarrying ? $" ({_carried.Count}/{Capacity} na cabeça)." : "."));
        }

        private void Release()
        {
            if (_targetId != 0)
                ChestScanner.Reserved.Remove(_targetId);
            _targetId = 0;
            _target = null;
            _approaching = false;
            _nav?.ResetApproach();
        }

        /// <summary>Every RunnerDiagnosticSeconds while idle (verbose log): why each chest on the ground is left.</summary>
        private void Diagnose()
        {
            if (!Plugin.VerboseLog || NavConfig.RunnerDiagnosticSeconds <= 0f || Time.time < _nextDiagnostic)
                return;
            _nextDiagnostic = Time.time + NavConfig.RunnerDiagnosticSeconds;
            foreach (TreasureChest chest in ChestScanner.Chests)
            {
                // Gone: opened, held, on the table or on its head.
                ChestScanner.Reason reason = ChestScanner.Explain(chest, MaxRarity, out float retryIn, out int fails);
                if (reason == ChestScanner.Reason.Gone)
                    continue;
                float noReach = ChestScanner.NoReachAgo(chest.netId);
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} e o baú {chest.SyncCarriableID}: {reason}"
                    + (reason == ChestScanner.Reason.Backoff ? $" (de novo em {retryIn:0} s, {fails} falhas)" : "")
                    + (noReach >= 0f ? $"; sem lugar do lado há {noReach:0} s" : "") + ".");
            }
        }

        // ---- Fetching: reach and pick up ------------------------------------

        private void TickFetching(float dt)
        {
            TreasureChest chest = _target;
            if (_targetId != 0 && (chest == null || !ChestScanner.IsTakeable(chest, MaxRarity, true)))
                Release();
            if (_targetId == 0)
            {
                LookForExtra();
                return;
            }
            if (!_approaching)
            {
                if (_routes.TryGetReach(chest, out Vector3 reach) && (reach - _reach).sqrMagnitude > 0.25f)
                    _reach = reach;
                bool arrived = Mover.MoveTo(_reach, NavConfig.EndClearance, dt, false);
                if (Mover.GaveUp)
                {
                    Missed(chest, "desistiu do caminho");
                    return;
                }
                if (!_nav.ApproachArrived(chest, _reach, arrived))
                    return;
                _approaching = true;
            }
            Vector3 at = chest.transform.position;
            Mover.FaceTowards(at);
            switch (_nav.FinishApproach(chest, _reach, at, LookHeight, _takeFrom, dt))
            {
                case GnomeNav<TreasureChest>.ApproachResult.Took:
                    // Room for more: a short look for another chest close by before the trip.
                    SetState(GnomeState.FetchingChest);
                    _lookUntil = Time.time + ChestRunnerConfig.ExtraLookSeconds;
                    break;
                case GnomeNav<TreasureChest>.ApproachResult.Failed:
                    Missed(chest, "não alcançou de perto");
                    break;
            }
        }

        /// <summary>With chests on its head: another one within reach of the way, or off to the dwarf.</summary>
        private void LookForExtra()
        {
            if (!IsCarrying)
            {
                SetState(GnomeState.Idle);
                return;
            }
            bool room = _carried.Count < Capacity && Time.time < _lookUntil;
            if (room && _routes.TryPick(MaxRarity, _extraFits, out TreasureChest chest, out _))
                BeginFetch(chest);
            else if (!room)
                BeginCarry();
        }

        /// <summary>Near the runner, and not more than ExtraDetour out of the way to the dwarf.</summary>
        private bool ExtraFits(TreasureChest chest)
        {
            Vector3 here = transform.position;
            Vector3 at = chest.transform.position;
            if ((at - here).sqrMagnitude > ChestRunnerConfig.ExtraNear * ChestRunnerConfig.ExtraNear)
                return false;
            TreasureChestNPC npc = ChestScanner.FindNpc();
            if (npc == null)
                return true;
            Vector3 table = npc.transform.position;
            return Vector3.Distance(here, at) + Vector3.Distance(at, table) - Vector3.Distance(here, table)
                <= ChestRunnerConfig.ExtraDetour;
        }

        private void Missed(TreasureChest chest, string why)
        {
            _routes.Missed(chest, Kind, why);
            SetState(IsCarrying ? GnomeState.FetchingChest : GnomeState.Idle);
        }

        /// <summary>Lifts the chest onto its head: out of the world until it is set down.</summary>
        private bool PickUp(TreasureChest chest)
        {
            if (chest == null || !ChestScanner.IsTakeable(chest, MaxRarity, true))
                return false;
            uint netId = chest.netId;
            ChestScanner.Reserved.Remove(netId);
            ChestScanner.ForgetRunnerDropped(netId);
            ChestScanner.ClearUnreachable(netId);
            _routes.Forget(chest);
            Vector3 p = chest.transform.position;
            chest.transform.position = new Vector3(p.x, ParkY, p.z);
            _carried.Add(chest);
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} pegou o baú {chest.SyncCarriableID} ({_carried.Count}/{Capacity}).");
            return true;
        }

        // ---- Delivering: to the dwarf's table ---------------------------------

        private void BeginCarry()
        {
            SetState(GnomeState.CarryingChest);
            TreasureChestNPC npc = ChestScanner.FindNpc();
            if (npc != null)
                _routes.RouteTo(StandSpot(npc));
        }

        /// <summary>
        /// Walks to the table and sets the chests down one at a time: each waits until the one on the
        /// table is opened (by a player, or by ChestScanner's force-open).
        /// </summary>
        private void TickDelivering(float dt)
        {
            if (!IsCarrying)
            {
                SetState(GnomeState.Idle);
                return;
            }
            TreasureChestNPC npc = ChestScanner.FindNpc();
            if (npc == null)
                return;
            if (State == GnomeState.CarryingChest)
            {
                if (!Mover.MoveTo(StandSpot(npc), 0.8f, dt, true))
                    return;
                State = GnomeState.WaitingChest;
            }
            Mover.FaceTowards(npc.transform.position);
            TreasureChest onTable = npc.NetworkcurrentChest;
            if (onTable != null && !onTable.NetworkisOpened)
                return;
            SetDown(npc);
        }

        private void SetDown(TreasureChestNPC npc)
        {
            TreasureChest chest = _carried[0];
            _carried.RemoveAt(0);
            // On the table: the top surface over the dwarf's spot.
            Vector3 top = npc.transform.position;
            chest.transform.position = ItemScanner.GroundUnder(top + Vector3.up * 2f, 3f, out Vector3 surface) ? surface : top;
            npc.NetworkcurrentChest = chest;
            ChestScanner.EnsureOwner(npc);
            ChestScanner.TrackDelivered(npc);
            CarriableDataSO data = ChestScanner.ResolveData(chest);
            Rarity rarity = data != null ? data.Rarity : default;
            AddXp(ChestRunnerConfig.XpForChest(rarity));
            Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} entregou o baú {chest.SyncCarriableID} ao anão.");
            if (ChestRunnerConfig.AnnounceDeliveries)
                GnomeNet.NotifyAllRarity($"{GnomeNet.KindName(Kind)} levou um baú {{r}} ao anão.",
                    $"{GnomeNet.KindName(Kind)} brought a {{r}} chest to the dwarf.", rarity);
            if (!IsCarrying)
            {
                SetState(GnomeState.Idle);
                _nextScan = 0f;
            }
        }

        private static Vector3 StandSpot(TreasureChestNPC npc)
        {
            Vector3 f = npc.transform.forward;
            f.y = 0f;
            return npc.transform.position + (f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward) * StandDistance;
        }
    }
}
