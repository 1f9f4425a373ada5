using System;
using System.Collections.Generic;
using Digger.Core;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Seller gnome: takes sellable ore from the Stash and feeds it to the Forge, one feed cycle at a time,
    /// while the Forge is not blocked. Every few trips it also takes weapons from the Stash to the Fairy
    /// for team candies.
    /// </summary>
    internal class SellerBrain : GnomeWorker
    {
        public override GnomeKind Kind => GnomeKind.Seller;

        /// <summary>
        /// Highest ore rarity that may be sold: the Forge level's sell tier, capped by the gnome's
        /// collect rarity. -1 means none.
        /// </summary>
        public int MaxSellRarity
        {
            get
            {
                // -1 means the Forge level has no sell tier. Otherwise the tier is capped by the
                // collect rarity: tier 3 with a collect cap of 2 gives 2.
                int tier = SellerConfig.MaxSellRarity(SellerForge.DisplayedLevel(), SellerConfig.SellTierLevels);
                if (tier >= 0)
                {
                    return Mathf.Min(tier, CollectRarityForLevel(Level));
                }
                return -1;
            }
        }

        /// <summary>Whether this rarity is within the gnome's collect cap and the Forge level's sell tier.</summary>
        private bool SellsRarity(int rarity) => rarity <= CollectRarityForLevel(Level)
            && SellerConfig.Sells(rarity, SellerForge.DisplayedLevel(), SellerConfig.SellTierLevels);

        /// <summary>Same cap as the collectors.</summary>
        private static int CollectRarityForLevel(int level) =>
            GnomeBrain.CollectRarityForLevel(level);

        public readonly List<StashInventory.Stack> Carried = new List<StashInventory.Stack>();

        public override int CarriedCount => Carried.Count;

        /// <summary>Slots for the level (never below Plugin.LevelSpeedBaseLevel), plus Backpacks.</summary>
        public override int CarrySlots => GnomeBrain.SlotsForLevel(Mathf.Max(Level, Plugin.LevelSpeedBaseLevel)) + ExtraSlots;

        /// <summary>Movement speed for the level.</summary>
        public override float LevelSpeedMultiplier => SellerConfig.MoveSpeedFor(Level);

        /// <summary>
        /// The ore the blacksmith is walking to the Forge to sell — shows up as an icon on the client.
        /// </summary>
        public override string CarriedItemId => Carried.Count > 0 ? Carried[Carried.Count - 1].Id : null;

        /// <summary>
        /// True only once the gnome stands at the Stash (_stashWait &gt;= 0) on a Stash leg: taking
        /// ore, returning ore, or taking weapons. The walk to the Fairy is excluded by
        /// !_weaponsToFairy.
        /// </summary>
        public override bool IsDepositing => _stashWait >= 0f && (State == GnomeState.Walking || State == GnomeState.Returning || (State == GnomeState.SellingWeapons && !_weaponsToFairy));

        /// <summary>Seconds spent at the Stash; -1 while still walking there.</summary>
        private float _stashWait = -1f;

        private readonly List<Vector3> _spots = new List<Vector3>();

        private readonly List<string> _takeIds = new List<string>();

        private float _nextScan;
        private int _spotIndex;
        private bool _probing;
        private Vector3 _forgeSpot;
        private bool _atForge;
        private float _feedTimer;
        private int _stuckCount;
        private float _forgeUnreachableUntil;
        private float _nextUnreachableNotice;
        private bool _wasBlocked;
        private bool _returnOnlyExcluded;
        private bool _filterBlocked;
        private bool _weaponsToFairy;
        private string _lastXpId;
        private int _lastXp;

        private const int MaxVisualsPerFeed = 4;

        private void Start()
        {
            _nextScan = Time.time + 1f; // don't even look before the Stash is around
        }

        protected override void TickWork(float dt)
        {
            switch (State)
            {
                case GnomeState.Idle: TickIdle(dt); break;
                case GnomeState.Walking: TickTakeFromStash(dt); break;
                case GnomeState.Selling: TickSelling(dt); break;
                case GnomeState.Returning: TickReturning(dt); break;
                case GnomeState.SellingWeapons: TickSellingWeapons(dt); break;
                default: SetState(GnomeState.Idle); break;
            }
        }

        /// <summary>
        /// Every state change wipes the per-leg progress below. Callers that need a flag for the
        /// new state (BeginReturn, BeginWeaponDelivery) must set it after this call, or it is lost.
        /// </summary>
        public override void SetState(GnomeState state)
        {
            base.SetState(state);
            _stashWait = -1f;
            _atForge = false;
            _stuckCount = 0;
            _wasBlocked = false;
            _returnOnlyExcluded = false;
            _weaponsToFairy = false;
            _weaponHandTimer = -1f;
            // The Forge spot claim is kept only while selling; any other state gives it back so
            // other gnomes can use it.
            if (state != GnomeState.Selling)
            {
                WorkSpots.Forge.Release(GetInstanceID());
            }
            // A path probe runs only while idle, so leaving Idle cancels it. Entering Idle keeps
            // _filterBlocked for the idle reason.
            if (state != GnomeState.Idle)
            {
                CancelForgeProbe();
                _filterBlocked = false;
            }
        }

        private void BeginReturn(bool onlyExcluded)
        {
            SetState(GnomeState.Returning);
            // Set after SetState, which clears it.
            _returnOnlyExcluded = onlyExcluded;
        }

        protected override void OnKnockedOut()
        {
            base.OnKnockedOut();
            _probing = false;
            _stashWait = -1f;
            _atForge = false;
            WorkSpots.Forge.Release(GetInstanceID());
            // Rescan on the next idle tick instead of waiting out the interval.
            _nextScan = 0f;
        }

        protected override void OnCombatStarted()
        {
            base.OnCombatStarted();
            _probing = false;
            _stashWait = -1f;
            _atForge = false;
            WorkSpots.Forge.Release(GetInstanceID());
            _nextScan = 0f;
        }

        /// <summary>
        /// Sends why the gnome is idle (only while idle and not checking a path) and whether Sell Platinum is on.
        /// </summary>
        public override void FillState(ref GnomeStateMsg msg)
        {
            // The idle reason is sent only while idle and not probing. On the other branch
            // WantedArg and WantedArg2 are not written and keep what msg held.
            msg.WantedReason = State == GnomeState.Idle && !_probing
                ? CurrentIdleReason(out msg.WantedArg, out msg.WantedArg2)
                : IdleReason.None;
            msg.SellPlatinum = SellPlatinum;
        }

        public override void FillBackpack(BackpackContent content) =>
            content.AddStacks(Carried, CarrySlots);

        /// <summary>Why an idle blacksmith is idle — see <see cref="IdleReason"/>.</summary>
        private IdleReason CurrentIdleReason(out byte arg, out byte arg2)
        {
            // Checks run in priority order and the first match wins. A missing sell tier outranks
            // a missing Forge.
            arg = arg2 = 0;
            // No rarity cap: either no tier at all or a tier that needs a higher Forge level — say which one.
            if (MaxSellRarity < 0)
            {
                int next = SellerConfig.NextSellTier(SellerForge.DisplayedLevel(), SellerConfig.SellTierLevels, out int needLevel);
                if (next < 0)
                {
                    return IdleReason.SellerNoTier;
                }
                // The needed level is clamped to fit the byte field. A level above 255 is sent as
                // 255.
                arg = (byte)Mathf.Clamp(needLevel, 0, 255);
                // arg2 carries the next tier, kept within 0..4.
                arg2 = (byte)Mathf.Clamp(next, 0, 4);
                return IdleReason.SellerForgeLevel;
            }
            if (SellerForge.Find() == null || !SellerForge.ManagerReady)
            {
                return IdleReason.SellerNoForge;
            }
            if (SellerForge.IsMaxLevel())
            {
                return IdleReason.SellerForgeMaxed;
            }
            if (Time.time < _forgeUnreachableUntil)
            {
                return IdleReason.SellerNoPath;
            }
            // Forge ore still in hands: either blocked by a full Stash or already heading back, so
            // the filter reasons below don't apply.
            if (HasForgeCarried())
            {
                if (!StashHasRoomForCarried())
                {
                    return IdleReason.SellerStashFull; // nowhere to return — keeps what he carries
                }
                return IdleReason.None; // on his way back to return it
            }
            if (GnomeFilters.SellerSelectsNone)
            {
                return IdleReason.SellerNoOreMarked;
            }
            // _filterBlocked is set only by the idle scan, when the Forge is usable but nothing in
            // the Stash is sellable.
            return _filterBlocked ? IdleReason.SellerNoOreInStash : IdleReason.None;
        }

        /// <summary>What the blacksmith can sell right now: the level allows it and the filter selects it.</summary>
        private bool IsSellable(Forge forge, string itemId) =>
            LevelAllows(forge, itemId) && GnomeFilters.SellerAllows(itemId);

        private bool LevelAllows(Forge forge, string itemId)
        {
            if (forge == null || string.IsNullOrEmpty(itemId))
            {
                return false;
            }
            ItemDataSO info = ItemInfo.Get(itemId);
            if (info == null || !SellsRarity((int)info.Rarity))
            {
                return false;
            }
            return SellerForge.IsPlaceable(forge, itemId); // the Forge accepts it
        }

        private static bool IsExcluded(string itemId) => !GnomeFilters.SellerAllows(itemId);

        /// <summary>Weapons belong to the Fairy — the exchange handles them, not the Forge.</summary>
        private static bool IsWeaponId(string itemId) => IsWeapon(ItemInfo.Get(itemId));

        /// <summary>A stack the Forge will receive: an ore, not a weapon.</summary>
        private static bool IsForgeStack(StashInventory.Stack s)
        {
            // Empty stacks and weapons never count as Forge ore. Weapons go only to the Fairy.
            return s.Count > 0 && !IsWeaponId(s.Id);
        }

        private bool HasForgeCarried()
        {
            for (int i = 0; i < Carried.Count; i++)
                if (IsForgeStack(Carried[i]))
                    return true;
            return false;
        }

        private bool HasSellableCarried()
        {
            for (int i = 0; i < Carried.Count; i++)
                if (IsForgeStack(Carried[i]) && !IsExcluded(Carried[i].Id))
                    return true;
            return false;
        }

        /// <summary>Something the blacksmith carries that shouldn't feed the Forge — returned to the Stash (or later).</summary>
        private bool HasExcludedCarried()
        {
            for (int i = 0; i < Carried.Count; i++)
                if (IsForgeStack(Carried[i]) && IsExcluded(Carried[i].Id))
                    return true;
            return false;
        }

        private bool StashHasRoomForExcluded()
        {
            if (Stash == null || Stash.Inventory == null)
            {
                return false;
            }
            for (int i = 0; i < Carried.Count; i++)
            {
                // One excluded stack that fits is enough to make the trip worth it. The rest may
                // stay in hands.
                if (IsForgeStack(Carried[i]) && IsExcluded(Carried[i].Id) && Stash.Inventory.HasRoomFor(Carried[i].Id))
                    return true;
            }
            return false;
        }

        /// <summary>Ore in the Stash the level allows but the filter excludes — shown as the idle reason.</summary>
        private bool StashHasFilteredOut(Forge forge)
        {
            if (Stash == null || Stash.Inventory == null || forge == null)
            {
                return false;
            }
            List<StashInventory.Stack> stacks = Stash.Inventory.Stacks;
            for (int i = 0; i < stacks.Count; i++)
                if (stacks[i].Count > 0 && IsExcluded(stacks[i].Id) && LevelAllows(forge, stacks[i].Id))
                    return true;
            return false;
        }

        private bool StashHasSellable(Forge forge)
        {
            if (Stash == null || Stash.Inventory == null || forge == null)
            {
                return false;
            }
            List<StashInventory.Stack> stacks = Stash.Inventory.Stacks;
            for (int i = 0; i < stacks.Count; i++)
                if (stacks[i].Count > 0 && IsSellable(forge, stacks[i].Id))
                    return true;
            return false;
        }

        /// <summary>Is there at least one carried stack that still fits in the Stash — otherwise the gnome stays with what he has.</summary>
        private bool StashHasRoomForCarried()
        {
            if (Stash == null || Stash.Inventory == null)
            {
                return false;
            }
            for (int i = 0; i < Carried.Count; i++)
                if (IsForgeStack(Carried[i]) && Stash.Inventory.HasRoomFor(Carried[i].Id))
                    return true;
            return false;
        }

        /// <summary>There's a Forge, it's usable now and the level is not maxed (maxed = leave at the Forge).</summary>
        private bool ForgeUsable(out Forge forge)
        {
            forge = SellerForge.Find();
            if (forge == null || !SellerForge.ManagerReady)
            {
                return false;
            }
            if (SellerForge.IsMaxLevel())
            {
                if (!_maxLevelNoticed)
                {
                    _maxLevelNoticed = true;
                    GnomeNet.NotifyAll("Forja no nível máximo: " + GnomeNet.KindName(Kind)
                        + " parou de vender.", "Forge at max level: " + GnomeNet.KindName(Kind) + " stopped selling.");
                }
                return false;
            }
            return Time.time >= _forgeUnreachableUntil;
        }

        private void TickIdle(float dt)
        {
            // A path is being checked — this can span several ticks, so nothing else re-decides meanwhile.
            if (_probing)
            {
                ContinueForgeProbe();
                return;
            }
            // Rescan the Stash and the hands at the configured interval.
            if (Unlocked && Time.time >= _nextScan)
            {
                _nextScan = Time.time + SellerConfig.RescanSeconds;
                _filterBlocked = false;
                // Weapons already in hand are always delivered before any other decision.
                if (HasCarriedWeapons())
                {
                    BeginWeaponDelivery(); // weapons in hand: deliver them to the Fairy first
                    return;
                }
                bool weaponTrip = CanStartWeaponTrip();
                // A forced weapon trip needs empty hands and WeaponTripEvery delivering Forge
                // trips since the last one. Otherwise weapons wait as a fallback below.
                if (weaponTrip && Carried.Count == 0 && _forgeTripsSinceWeapons >= SellerConfig.WeaponTripEvery)
                {
                    BeginWeaponTrip();
                    return;
                }
                bool forgeUsable = ForgeUsable(out Forge forge);
                if (HasForgeCarried())
                {
                    bool sellable = HasSellableCarried();
                    if (HasExcludedCarried() && StashHasRoomForExcluded())
                    {
                        // Only excluded ore goes back when sellable ore can still be fed
                        // afterwards. Otherwise everything Forge-bound goes back.
                        BeginReturn(onlyExcluded: forgeUsable && sellable); // put it back and go feed the Forge
                    }
                    else if (sellable)
                    {
                        if (forgeUsable)
                        {
                            StartForgeProbe(forge);
                        }
                        else if (StashHasRoomForCarried())
                        {
                            SetState(GnomeState.Returning); // maxed or no Forge: up to the Stash
                        }
                        // Nowhere to go: just stay put.
                    }
                    else if (forgeUsable && StashHasSellable(forge)
                          && (Carried.Count < CarrySlots || FindSwap(forge, out _, out _)))
                    {
                        StartForgeProbe(forge); // empty slot, or room to swap the excluded ore for a sellable one
                    }
                }
                else if (forgeUsable && StashHasSellable(forge))
                {
                    StartForgeProbe(forge);
                }
                else if (forgeUsable)
                {
                    _filterBlocked = StashHasFilteredOut(forge); // nothing sellable: is it the filter's doing?
                }
                // Any branch above that changed state or started a probe ends this scan.
                if (State != GnomeState.Idle || _probing)
                {
                    return; // en route to the Forge or the Stash
                }
                // Reached only when nothing Forge-bound started, so weapons never delay ore.
                if (weaponTrip)
                {
                    BeginWeaponTrip(); // nothing for the Forge — take weapons to the Fairy
                    return;
                }
            }
            IdleAtHome(dt);
        }

        /// <summary>
        /// Begins checking whether the blacksmith can reach a Forge spot, measured from the Stash
        /// where he goes first.
        /// </summary>
        private void StartForgeProbe(Forge forge)
        {
            // Spots are ranked from the Stash because an empty-handed trip visits the Stash first.
            Vector3 origin = Stash != null ? Stash.transform.position : transform.position;
            SellerForge.FindSpots(forge, origin, _spots);
            WorkSpots.Forge.SortFreeFirst(GetInstanceID(), _spots, WorkSpots.Spacing); // tries a place nobody has claimed first
            _spotIndex = 0;
            ProbeCurrentSpot();
        }

        private void ProbeCurrentSpot()
        {
            // At most four spots are tried. An empty spot list goes straight to the unreachable
            // cooldown.
            if (_spotIndex >= _spots.Count || _spotIndex >= 4)
            {
                _probing = false;
                Mover.CancelProbe();
                ForgeUnreachable();
                return;
            }
            _probing = true;
            Mover.BeginProbe(_spots[_spotIndex]);
            // A probe answered at once recurses through ProbeResult to the next spot. The
            // four-spot cap bounds the depth.
            if (Mover.Probe != GnomeMover.ProbeState.Running)
            {
                ProbeResult(Mover.Probe == GnomeMover.ProbeState.Reachable); // answered within the query's budget, no tick needed
            }
        }

        private void ContinueForgeProbe()
        {
            if (SellerForge.Find() == null)
            {
                CancelForgeProbe();
                return; // the Forge went away mid-probe; the scan run resumes idle once it's back
            }
            if (Mover.Probe == GnomeMover.ProbeState.Running)
            {
                return;
            }
            ProbeResult(Mover.Probe == GnomeMover.ProbeState.Reachable);
        }

        private void ProbeResult(bool reachable)
        {
            _probing = false;
            Mover.CancelProbe(); // no query left running, checked or not
            if (!reachable)
            {
                _spotIndex++;
                ProbeCurrentSpot();
                return;
            }
            _forgeSpot = _spots[_spotIndex];
            // Sellable ore already in hand goes straight to the Forge. Otherwise the Stash comes
            // first.
            if (HasSellableCarried())
            {
                SetState(GnomeState.Selling);
            }
            else
            {
                SetState(GnomeState.Walking); // empty hands: up to the Stash
            }
        }

        /// <summary>Stops an in-flight Forge-spot check (the trip went elsewhere before it finished).</summary>
        private void CancelForgeProbe()
        {
            if (_probing)
            {
                Mover.CancelProbe();
            }
            _probing = false;
        }

        private void ForgeUnreachable()
        {
            // ForgeUsable reports false until this time passes, so the idle scan stops retrying
            // the path meanwhile.
            _forgeUnreachableUntil = Time.time + SellerConfig.UnreachableRetrySeconds;
            Plugin.Log.LogInfo($"Gnomes: ferreiro sem caminho até a Forja ({_spots.Count} pontos testados), tenta de novo em {SellerConfig.UnreachableRetrySeconds:0} s.");
            // Said in the gnomes chat — at most every 3 minutes.
            if (Time.time >= _nextUnreachableNotice)
            {
                _nextUnreachableNotice = Time.time + 180f;
                GnomeNet.NotifyAll(GnomeNet.KindName(Kind) + " não encontra caminho até a Forja.",
                    GnomeNet.KindName(Kind) + " can't find a path to the Forge.");
            }
            // Carrying ore and able to leave it: put it back.
            if (HasForgeCarried() && StashHasRoomForCarried())
            {
                SetState(GnomeState.Returning);
                return;
            }
            // Reached from Selling after repeated give-ups. From Idle there is nothing to change.
            if (State != GnomeState.Idle)
            {
                SetState(GnomeState.Idle); // give up, the cooldown retries later
            }
        }

        // ---- Gather -> Feed ------------------------------------------------

        private void TickTakeFromStash(float dt)
        {
            if (Stash == null || Stash.Inventory == null)
            {
                SetState(GnomeState.Idle);
                return;
            }
            if (_stashWait < 0f)
            {
                if (Mover.MoveTo(ReserveStashSpot(), 0.6f, dt, true))
                {
                    _stashWait = 0f;
                }
                return;
            }
            _stashWait += dt;
            MarkUsingStash(); // he's at the chest: others keep their distance
            Mover.FaceTowards(Stash.transform.position);
            // The wait runs only after arrival. Taking happens once it elapses, not on arrival.
            if (_stashWait < StashWaitFor(SellerConfig.StashWaitSeconds))
            {
                return;
            }
            Forge forge = SellerForge.Find();
            // Excluded ore goes in first so its slots are free for the take.
            int returned = ReturnToStash(onlyExcluded: true); // drops that had no room when he went back
            int taken = forge != null ? TakeFromStash(forge) : 0;
            // The take may have filled the hands. Excluded stacks still carried get another try
            // now that stacks left the Stash.
            if (HasExcludedCarried()) // the chest was too full to take just sellables
            {
                returned += ReturnToStash(onlyExcluded: true);
            }
            // A swap is tried only when the take produced nothing sellable, e.g. hands full of
            // excluded ore.
            if (forge != null && !HasSellableCarried() && SwapWithStash(forge, out int swapTaken, out int swapBack))
            {
                taken += swapTaken;
                returned += swapBack;
                if (HasExcludedCarried()) // got a full hand before swapping them all: deliver the rest
                {
                    returned += ReturnToStash(onlyExcluded: true);
                }
            }
            if (HasSellableCarried())
            {
                if (Plugin.VerboseLog)
                {
                    Plugin.Log.LogInfo($"Gnomes: ferreiro pegou {taken} minérios do baú ({Carried.Count}/{CarrySlots} espaços)"
                        + (returned > 0 ? $" e devolveu {returned} desmarcados." : "."));
                }
                SetState(GnomeState.Selling);
            }
            else
            {
                SetState(GnomeState.Idle); // nothing sellable came out: rescan later
                // Set after SetState so the idle scan waits the full interval.
                _nextScan = Time.time + SellerConfig.RescanSeconds;
            }
        }

        /// <summary>
        /// Moves sellable ore from the Stash to the hands — most valuable stacks first (by Forge value),
        /// up to the room left in the hands.
        /// </summary>
        private int TakeFromStash(Forge forge)
        {
            StashInventory inv = Stash.Inventory;
            int slots = CarrySlots;
            int taken = 0;

            // Distinct sellable ids in the Stash.
            _takeIds.Clear();
            // Each id once, and only ids sellable now by level, filter and Forge.
            for (int i = 0; i < inv.Stacks.Count; i++)
            {
                string id = inv.Stacks[i].Id;
                if (inv.Stacks[i].Count <= 0 || _takeIds.Contains(id) || !IsSellable(forge, id))
                    continue;
                _takeIds.Add(id);
            }
            // Best stacks first (insertion sort, a couple of ids).
            for (int i = 1; i < _takeIds.Count; i++)
            {
                string id = _takeIds[i];
                int v = SellerForge.ForgeValue(id);
                int j = i - 1;
                while (j >= 0 && SellerForge.ForgeValue(_takeIds[j]) < v)
                {
                    _takeIds[j + 1] = _takeIds[j];
                    j--;
                }
                _takeIds[j + 1] = id;
            }
            foreach (string id in _takeIds)
            {
                // RoomFor reads Carried.Count each time, so earlier ids use up the free slots
                // later ids would get.
                int room = RoomFor(id, slots);
                if (room <= 0)
                    continue;
                // Never asks the Stash for more than it holds of this id.
                int want = Mathf.Min(room, inv.CountOf(id));
                if (want <= 0)
                    continue;
                int got = inv.Remove(id, want);
                if (got > 0)
                {
                    AddCarried(id, got);
                    taken += got;
                }
            }

            // Only a take that moved ore restarts the delivered count.
            if (taken > 0)
                _deliveredThisTrip = 0; // new trip (swap / leftover take)
            return taken;
        }

        /// <summary>
        /// Finds an excluded carried stack to give back and a sellable Stash stack to take in its place.
        /// </summary>
        private bool FindSwap(Forge forge, out int carriedIndex, out string sellId)
        {
            carriedIndex = -1;
            sellId = null;
            if (Stash == null || Stash.Inventory == null || forge == null)
            {
                return false;
            }
            StashInventory inv = Stash.Inventory;
            // Newest carried stack first. It must fit in a single Stash stack (Count <= StackSize)
            // to be given back whole.
            for (int i = Carried.Count - 1; i >= 0; i--)
            {
                if (IsForgeStack(Carried[i]) && Carried[i].Count <= inv.StackSize && IsExcluded(Carried[i].Id))
                {
                    carriedIndex = i; // excluded stack that fits a Stash slot
                    break;
                }
            }
            if (carriedIndex < 0)
            {
                return false;
            }
            for (int s = inv.Stacks.Count - 1; s >= 0; s--)
            {
                StashInventory.Stack st = inv.Stacks[s];
                // The last Stash stack of the id must fit one hand stack. Then taking it out whole
                // never needs more than one slot.
                if (st.Count > 0 && IsSellable(forge, st.Id) && LastStackCount(inv, st.Id) <= StackLimitFor(st.Id))
                {
                    sellId = st.Id;
                    return true;
                }
            }
            // Without a sellable partner the excluded stack is not reported either, so callers see
            // both or neither.
            carriedIndex = -1;
            return false;
        }

        /// <summary>Count of the last stack of a type.</summary>
        private static int LastStackCount(StashInventory inv, string id)
        {
            for (int i = inv.Stacks.Count - 1; i >= 0; i--)
            {
                if (inv.Stacks[i].Id == id)
                    return inv.Stacks[i].Count;
            }
            return 0;
        }

        /// <summary>Puts one excluded carried stack in and takes one sellable stack out in its place.</summary>
        private bool SwapWithStash(Forge forge, out int taken, out int returned)
        {
            taken = returned = 0;
            if (!HasExcludedCarried() || !FindSwap(forge, out int give, out string sellId))
            {
                return false;
            }
            StashInventory inv = Stash.Inventory;
            int stashCount = LastStackCount(inv, sellId);
            // The sellable units come out before the excluded stack goes in, so the slot they
            // leave can take it.
            int removed = inv.Remove(sellId, stashCount);
            if (removed <= 0)
            {
                return false;
            }
            StashInventory.Stack excluded = Carried[give];
            int left = inv.Add(excluded.Id, excluded.Count);
            // Only what the Stash took counts as returned. The rest stays in the same hand slot.
            returned = excluded.Count - left;
            if (left <= 0)
            {
                Carried.RemoveAt(give);
            }
            else
            {
                excluded.Count = left;
                Carried[give] = excluded;
            }
            int toCarry = Mathf.Min(RoomFor(sellId, CarrySlots), removed);
            if (toCarry > 0)
            {
                AddCarried(sellId, toCarry);
            }
            taken = toCarry;
            // Sellable units the hands can't hold go back to the Stash.
            int back = removed - toCarry; // couldn't carry all of it: back to the Stash
            if (back > 0)
            {
                // Units the Stash can't take back stay in the hands rather than being lost.
                int notStored = inv.Add(sellId, back);
                if (notStored > 0)
                {
                    AddCarried(sellId, notStored);
                    taken += notStored;
                }
            }
            if (taken > 0)
            {
                _deliveredThisTrip = 0;
            }
            // Success means anything moved in either direction, even if only the give-back worked.
            return taken > 0 || returned > 0;
        }

        /// <summary>How many (more) units of <paramref name="id"/> the blacksmith can carry, given <paramref name="slots"/>.</summary>
        private int RoomFor(string id, int slots)
        {
            int limit = StackLimitFor(id);
            // Kept in long so free slots times a large stack limit can't overflow before the cap.
            long room = 0;
            for (int i = 0; i < Carried.Count; i++)
                if (Carried[i].Id == id && Carried[i].Count < limit)
                    room += limit - Carried[i].Count;
            // Headroom in partial stacks of the id plus a full stack per free slot. With limit 20,
            // one carried stack of 15 of it, 3 slots and 2 carried: 5 + 1 × 20 = 25.
            room += (long)Mathf.Max(0, slots - Carried.Count) * limit; // new stack, at most the stack limit in it
            // Capped at 2^30 so the result fits an int.
            return (int)Mathf.Min(room, 1073741824L);
        }

        /// <summary>Puts <paramref name="count"/> units into the hands: fills existing stacks of the same type before opening new ones.</summary>
        private void AddCarried(string id, int count)
        {
            int limit = StackLimitFor(id);
            // Tops up partial stacks before opening new ones, never going past the stack limit.
            // With limit 20, a stack of 15 and 30 more: 15→20, then new stacks of 20 and 5.
            for (int i = 0; i < Carried.Count && count > 0; i++)
            {
                if (Carried[i].Id != id || Carried[i].Count >= limit)
                    continue;
                StashInventory.Stack st = Carried[i];
                int n = Mathf.Min(limit - st.Count, count);
                st.Count += n;
                count -= n;
                Carried[i] = st;
            }
            // Slots are not checked here. Callers size count with RoomFor.
            while (count > 0) // new stacks
            {
                int n = Mathf.Min(limit, count);
                Carried.Add(new StashInventory.Stack { Id = id, Count = n });
                count -= n;
            }
        }

        /// <summary>Whether the max-level notice was already sent.</summary>
        private bool _maxLevelNoticed;

        /// <summary>
        /// Walks to the Forge spot and, once there and the Forge isn't blocked, runs a feed cycle every
        /// <see cref="SellerConfig.FeedIntervalFor"/> seconds — see <see cref="FeedOne"/>.
        /// </summary>
        private void TickSelling(float dt)
        {
            // Checked first, so a trip whose ore was all fed or excluded ends before any Forge
            // lookup.
            if (!HasSellableCarried())
            {
                FinishTrip();
                return;
            }
            Forge forge = SellerForge.Find();
            if (forge == null)
            {
                Plugin.Log.LogInfo("Gnomes: a Forja sumiu, o ferreiro vai devolver os minérios ao baú.");
                EndTripAndReturn();
                return;
            }
            // Reaching max level mid-trip ends the trip. Leftover ore goes to the Stash if it
            // fits.
            if (SellerForge.IsMaxLevel())
            {
                ForgeUsable(out _); // notice (once) that he stopped selling
                EndTripAndReturn(); // leave what's left at the Stash
                return;
            }

            WorkSpots.Forge.Take(GetInstanceID(), _forgeSpot); // keeps his claim on the Forge spot fresh

            if (!_atForge)
            {
                if (Mover.MoveTo(_forgeSpot, 0.7f, dt, false))
                {
                    _atForge = true;
                    _stuckCount = 0;
                    _feedTimer = 0f; // starts feeding once it gets there
                }
                else if (Mover.GaveUp) // the mover gave up on the path
                {
                    _stuckCount++;
                    Mover.ResetPath();
                    // Three path give-ups in a row end the trip. Units already fed are reported
                    // before the unreachable cooldown starts.
                    if (_stuckCount >= 3)
                    {
                        NoticeDelivered();
                        ForgeUnreachable(); // back off, return what he carries
                    }
                }
                return;
            }

            // Near enough? Keep facing the Forge.
            Vector3 gap = _forgeSpot - transform.position;
            gap.y = 0f;
            // Compares squared horizontal distance: more than 2 units away counts as drifted.
            if (gap.sqrMagnitude > 4f)
            {
                _atForge = false; // drifted off — just close in again
                Mover.ResetPath();
                return;
            }
            Mover.FaceTowards(SellerForge.LookPoint(forge));

            // The Forge is blocked (e.g. an upgrade choice is open): doesn't count as stuck — wait it out.
            if (SellerForge.IsBlocked())
            {
                if (!_wasBlocked && Plugin.VerboseLog)
                {
                    Plugin.Log.LogInfo("Gnomes: ferreiro esperando a escolha de melhorias terminar.");
                }
                _wasBlocked = true;
                return;
            }
            if (_wasBlocked)
            {
                _wasBlocked = false;
                // The timer restarts at 0, so the next tick feeds instead of finishing an interval
                // from before the block.
                _feedTimer = 0f; // free again: goes on feeding right away
            }

            _feedTimer -= dt;
            if (_feedTimer > 0f)
            {
                return;
            }
            // The interval is set before feeding, so a cycle that ends the trip leaves no stale
            // timer for the next one.
            _feedTimer = SellerConfig.FeedIntervalFor(SellSpeedLevel);
            FeedOne(forge);
        }

        /// <summary>
        /// One feed cycle: credits one unit to the Forge (several with Sell Platinum), taken from the most
        /// recent sellable stack. Stops early when the Forge becomes blocked or reaches max level; if the
        /// Forge refuses an item or a credit fails, the trip ends and the rest goes back to the Stash.
        /// </summary>
        private void FeedOne(Forge forge)
        {
            // Sell Platinum feeds several units per cycle.
            int units = SellPlatinum ? UpgradeConfig.SellPlatinumUnits : 1;
            int fed = 0;
            int xp = 0;
            bool preBlocked = false;

            // Forge multiplier bonus, in hundredths above 1x; fractions are kept in _forgeCarry.
            int forgeMultiplierHundredths = UpgradeConfig.ForgeMultiplierHundredths(ForgeMultLevel);
            // Bonus in hundredths above 1x: a multiplier of 150 gives 50, one of 100 or less gives
            // 0.
            int bonusHundredths = forgeMultiplierHundredths > 100 ? forgeMultiplierHundredths - 100 : 0;
            Quaternion faceYaw = Quaternion.Euler(0f, Mover.Yaw, 0f); // animation — strictly visual, no balance effect
            Vector3 visualOrigin = transform.position + Vector3.up * 0.9f + faceYaw * new Vector3(0f, 0f, 0.35f);
            // Several stacks may be used in one cycle until `units` are fed. A block or max level
            // stops both loops.
            while (fed < units && !preBlocked)
            {
                int ci = -1;
                // Newest sellable stack first. Excluded stacks are skipped but stay in hand.
                for (int i = Carried.Count - 1; i >= 0; i--)
                {
                    if (IsForgeStack(Carried[i]) && !IsExcluded(Carried[i].Id))
                    {
                        ci = i; // most recent stack first — the one just taken out
                        break;
                    }
                }
                if (ci < 0)
                {
                    break;
                }
                StashInventory.Stack st = Carried[ci];
                if (!SellerForge.IsPlaceable(forge, st.Id))
                {
                    Plugin.Log.LogWarning($"Gnomes: a Forja recusou {st.Id}; o ferreiro vai devolver ao baú.");
                    // Units fed earlier in this cycle are credited before the trip ends.
                    ApplyFeedResult(fed, xp);
                    EndTripAndReturn();
                    return;
                }

                string id = st.Id;
                int unitXp = XpPerUnit(id);
                // Bonus per unit, in hundredths; only whole degrees are paid, the rest stays in the carry.
                int bonus = bonusHundredths > 0 ? SellerForge.ForgeValue(id) * bonusHundredths : 0;

                while (fed < units && st.Count > 0)
                {
                    int prevCarry = _forgeCarry;
                    if (bonus > 0)
                        _forgeCarry = (int)Math.Min((long)_forgeCarry + bonus, 1073741823L);
                    // Credits one unit plus the whole bonus degrees from the carry.
                    if (!SellerForge.CreditOne(id, _forgeCarry / 100, out int whole))
                    {
                        // The failed unit is neither paid nor removed. Only units already credited
                        // leave the hands.
                        _forgeCarry = prevCarry;                 // didn't run — balance unchanged
                        Carried[ci] = st;                        // units already used still leave the hands
                        ApplyFeedResult(fed, xp);
                        // Also blocks the idle scan from picking the Forge again until the
                        // cooldown ends.
                        _forgeUnreachableUntil = Time.time + SellerConfig.UnreachableRetrySeconds;
                        EndTripAndReturn();
                        return;
                    }
                    // Only what CreditOne reports as paid leaves the carry. The remainder carries
                    // into later units and trips.
                    _forgeCarry -= whole * 100;
                    st.Count--;
                    fed++;
                    xp += unitXp;
                    _forgeBonusThisTrip += whole;

                    // At most MaxVisualsPerFeed animations per cycle, however many units Sell
                    // Platinum feeds.
                    if (SellerConfig.ShowForgeAnimation && fed <= MaxVisualsPerFeed)
                        SellerForge.PlayVisual(forge, visualOrigin, faceYaw, id);

                    if (SellerForge.IsBlocked() || SellerForge.IsMaxLevel())
                    {
                        preBlocked = true;      // no second cycle stacking on top of the round that just finished
                        break;
                    }
                }

                // An emptied stack is dropped so the next pass finds the next newest sellable
                // stack.
                if (st.Count <= 0)
                {
                    Carried.RemoveAt(ci);
                }
                else
                {
                    Carried[ci] = st;
                }
            }
            ApplyFeedResult(fed, xp);

            if (!HasSellableCarried())
            {
                FinishTrip();
            }
        }

        /// <summary>Credits a feed cycle's result — also called before the early trip end, so no sale goes uncounted.</summary>
        private void ApplyFeedResult(int delivered, int xp)
        {
            if (delivered <= 0)
            {
                return;
            }
            _deliveredThisTrip += delivered;
            AddXp(xp);
        }

        /// <summary>XP per fed unit: ore XP by rarity, 0 for anything else; cached for the last id.</summary>
        private int XpPerUnit(string itemId)
        {
            // One-entry cache: consecutive units of the same id skip the item lookup.
            if (itemId != _lastXpId)
            {
                ItemDataSO info = ItemInfo.Get(itemId);
                _lastXpId = itemId;
                bool isOre = info != null && CollectorCategories.Of(info) == CollectorCategory.Ores;
                _lastXp = isOre ? SellerConfig.XpForOre(info.Rarity) : 0;
            }
            return _lastXp;
        }

        /// <summary>
        /// Ends a Forge trip: a trip that delivered counts towards the next weapon trip (when the Stash has
        /// sellable weapons), then excluded ore goes back to the Stash or the gnome goes idle.
        /// </summary>
        private void FinishTrip()
        {
            // Read before NoticeDelivered zeroes the counter.
            bool delivered = _deliveredThisTrip > 0;
            NoticeDelivered();
            // Trips count towards a weapon trip only while the Stash holds weapons the seller may
            // sell, so the count can't build up with nothing to fetch.
            if (delivered && StashHasSellableWeapon())
            {
                _forgeTripsSinceWeapons++;
            }
            // Drop empty stacks.
            Carried.RemoveAll(c => c.Count <= 0);
            if (HasForgeCarried() && StashHasRoomForCarried())
            {
                BeginReturn(onlyExcluded: true); // excluded ore back to the Stash
            }
            else
            {
                SetState(GnomeState.Idle);
                // Set after SetState: rescan on the next tick.
                _nextScan = 0f; // more ore may be waiting in the Stash: don't rest out the full interval
            }
        }

        private void EndTripAndReturn()
        {
            NoticeDelivered(); // the units already fed count, the ones still carried come back
            // Returning here clears _returnOnlyExcluded, so all Forge ore goes back, not just
            // excluded ore.
            SetState(HasForgeCarried() && StashHasRoomForCarried() ? GnomeState.Returning : GnomeState.Idle);
            _nextScan = Time.time + SellerConfig.RescanSeconds;
        }

        /// <summary>Units delivered since the last notice — counted no matter which way the feed cycle ends.</summary>
        private int _deliveredThisTrip;

        /// <summary>Forge multiplier bonus carried over, in hundredths of a degree.</summary>
        private int _forgeCarry;

        /// <summary>Whole multiplier bonus degrees paid this trip — 0 without the multiplier.</summary>
        private int _forgeBonusThisTrip;

        /// <summary>
        /// Reports a finished trip: the multiplier bonus goes to the verbose log, and a chat notice is sent
        /// only when at least <see cref="SellerConfig.NoticeMinUnits"/> units were delivered.
        /// </summary>
        private void NoticeDelivered()
        {
            int n = _deliveredThisTrip;
            _deliveredThisTrip = 0;
            int bonus = _forgeBonusThisTrip;
            _forgeBonusThisTrip = 0;
            if (bonus > 0 && Plugin.VerboseLog)
            {
                Plugin.Log.LogInfo($"Gnomes: ferreiro entregou {n} minérios com o multiplicador de venda "
                    + $"{UpgradeConfig.ForgeMultText(UpgradeConfig.ForgeMultiplierFor(ForgeMultLevel))}: +{bonus} graus "
                    + $"(guardado para depois: {_forgeCarry / 100f:0.00} graus).");
            }
            // NoticeMinUnits at 0 or below turns the chat notice off. The verbose log above still
            // runs.
            if (SellerConfig.NoticeMinUnits <= 0 || n < SellerConfig.NoticeMinUnits)
            {
                return;
            }
            GnomeNet.NotifyAll($"{GnomeNet.KindName(Kind)} entregou {(n == 1 ? "1 minério" : $"{n} minérios")} na Forja.",
                $"{GnomeNet.KindName(Kind)} delivered {(n == 1 ? "1 ore" : $"{n} ore")} to the Forge.");
        }

        /// <summary>Walks to the Stash and puts back the carried ore (only the excluded ore, or all of it).</summary>
        private void TickReturning(float dt)
        {
            // With nothing left to put back the leg ends before walking, and a rescan follows at
            // once.
            bool nothingToReturn = _returnOnlyExcluded ? !HasExcludedCarried() : !HasForgeCarried();
            if (nothingToReturn || Stash == null || Stash.Inventory == null)
            {
                SetState(GnomeState.Idle);
                _nextScan = 0f;
                return;
            }
            if (_stashWait < 0f)
            {
                if (Mover.MoveTo(ReserveStashSpot(), 0.6f, dt, true))
                {
                    _stashWait = 0f;
                }
                return;
            }
            _stashWait += dt;
            MarkUsingStash();
            Mover.FaceTowards(Stash.transform.position);
            if (_stashWait < StashWaitFor(SellerConfig.StashWaitSeconds))
            {
                return;
            }
            bool onlyExcluded = _returnOnlyExcluded;
            int returned = ReturnToStash(onlyExcluded);
            bool kept = onlyExcluded ? HasExcludedCarried() : HasForgeCarried();
            if (Plugin.VerboseLog)
            {
                Plugin.Log.LogInfo($"Gnomes: ferreiro devolveu {returned} minérios {(onlyExcluded ? "desmarcados " : "")}ao baú"
                    + (kept ? $"; baú cheio, ficou com {Carried.Count} pilhas na mochila." : "."));
            }
            SetState(GnomeState.Idle);
            // After an excluded-only return the rescan comes in 0.3 s, so sellable ore still in
            // hand goes to the Forge promptly.
            _nextScan = Time.time + (onlyExcluded ? 0.3f : SellerConfig.RescanSeconds);
        }

        /// <summary>Puts carried non-weapon stacks into the Stash (only excluded ones if asked); returns the units stored.</summary>
        private int ReturnToStash(bool onlyExcluded)
        {
            if (Stash == null || Stash.Inventory == null)
            {
                return 0;
            }
            int returned = 0;
            // Walks backwards so RemoveAt doesn't skip the next stack. Empty stacks are dropped on
            // the way.
            for (int i = Carried.Count - 1; i >= 0; i--)
            {
                StashInventory.Stack st = Carried[i];
                if (st.Count <= 0)
                {
                    Carried.RemoveAt(i);
                    continue;
                }
                // Weapons always stay in hand. They leave only through the Fairy exchange.
                if (IsWeaponId(st.Id) || (onlyExcluded && !IsExcluded(st.Id)))
                    continue;
                int left = Stash.Inventory.Add(st.Id, st.Count);
                returned += st.Count - left;
                if (left <= 0)
                {
                    Carried.RemoveAt(i);
                }
                else
                {
                    st.Count = left;
                    Carried[i] = st;
                }
            }
            return returned;
        }

        // ---- Weapons -> Fairy ---------------------------------------------

        /// <summary>Whether the gnome's level allows weapon trips.</summary>
        private bool SellsWeaponsNow => SellerConfig.WeaponsFromLevel > 0 && Level >= SellerConfig.WeaponsFromLevel;

        private bool HasCarriedWeapons()
        {
            for (int i = 0; i < Carried.Count; i++)
                if (Carried[i].Count > 0 && IsWeaponId(Carried[i].Id))
                    return true;
            return false;
        }

        private bool StashHasSellableWeapon()
        {
            if (!SellsWeaponsNow || Stash == null || Stash.Inventory == null)
                return false;
            List<StashInventory.Stack> stacks = Stash.Inventory.Stacks;
            for (int i = 0; i < stacks.Count; i++)
                if (stacks[i].Count > 0 && SellerConfig.SellsWeapon(ItemInfo.Get(stacks[i].Id)))
                    return true;
            return false;
        }

        /// <summary>
        /// Starts with empty hands, or with Forge ore the Stash can't take back while a slot is
        /// still free for weapons.
        /// </summary>
        private bool CanStartWeaponTrip() => !HasCarriedWeapons() && StashHasSellableWeapon()
            && (Carried.Count == 0 || (Carried.Count < CarrySlots && HasForgeCarried() && !StashHasRoomForCarried()));

        private void BeginWeaponTrip()
        {
            SetState(GnomeState.SellingWeapons);
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: ferreiro vai buscar armas no baú para a fada ({_forgeTripsSinceWeapons} viagens da Forja desde a última).");
        }

        private void BeginWeaponDelivery()
        {
            SetState(GnomeState.SellingWeapons);
            _weaponsToFairy = true;
        }

        private void TickSellingWeapons(float dt)
        {
            if (!_weaponsToFairy)
            {
                TickTakeWeapons(dt);
                return;
            }
            // — walk to the Fairy spot and hand them over —
            if (!HasCarriedWeapons())
            {
                SetState(GnomeState.Idle);
                _nextScan = 0f;
                return;
            }
            if (_weaponHandTimer < 0f)
            {
                // The Fairy hand-off happens at the gnome's home spot plus its offset, not at the
                // Fairy itself.
                if (Mover.MoveTo(Mover.Home + HomeOffset(), 0.5f, dt, true))
                    _weaponHandTimer = 0f;
                return;
            }
            FairyEntity fairy = GnomeDirector.Instance != null ? GnomeDirector.Instance.Fairy : null;
            if (fairy != null)
                Mover.FaceTowards(fairy.transform.position);
            _weaponHandTimer += dt;
            if (_weaponHandTimer < SellerConfig.WeaponHandSeconds)
                return;
            ExchangeWeapons();
        }

        private void TickTakeWeapons(float dt)
        {
            if (Stash == null || Stash.Inventory == null)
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
            if (_stashWait < StashWaitFor(SellerConfig.StashWaitSeconds))
                return;
            int taken = SellsWeaponsNow ? TakeWeaponsFromStash() : 0;
            // No weapons taken: the trip ends and any Forge ore stays in hand.
            if (taken <= 0)
            {
                SetState(GnomeState.Idle);
                _nextScan = Time.time + SellerConfig.RescanSeconds;
                return;
            }
            // Forge ore is put back only after weapons were actually taken. The freed slots then
            // take more weapons.
            int dropped = HasForgeCarried() ? ReturnToStash(onlyExcluded: false) : 0; // carrying Forge ore: put it back
            if (dropped > 0)
                taken += TakeWeaponsFromStash(); // new room: more weapons along
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: ferreiro pegou {taken} armas do baú para a fada ({Carried.Count}/{CarrySlots} espaços)"
                    + (dropped > 0 ? $" e guardou {dropped} minérios que estavam na mochila." : "."));
            BeginWeaponDelivery();
        }

        /// <summary>Weapons the seller may sell, most valuable stacks first.</summary>
        private int TakeWeaponsFromStash()
        {
            StashInventory inv = Stash.Inventory;
            int slots = CarrySlots;
            int taken = 0;
            _takeIds.Clear();
            for (int i = 0; i < inv.Stacks.Count; i++)
            {
                string id = inv.Stacks[i].Id;
                if (inv.Stacks[i].Count <= 0 || _takeIds.Contains(id) || !SellerConfig.SellsWeapon(ItemInfo.Get(id)))
                    continue;
                _takeIds.Add(id);
            }
            for (int i = 1; i < _takeIds.Count; i++)
            {
                string id = _takeIds[i];
                int v = WeaponValue(id);
                int j = i - 1;
                while (j >= 0 && WeaponValue(_takeIds[j]) < v)
                {
                    _takeIds[j + 1] = _takeIds[j];
                    j--;
                }
                _takeIds[j + 1] = id;
            }
            foreach (string id in _takeIds)
            {
                int room = RoomFor(id, slots);
                if (room <= 0)
                    continue;
                int want = Mathf.Min(room, inv.CountOf(id));
                if (want <= 0)
                    continue;
                int got = inv.Remove(id, want);
                if (got > 0)
                {
                    AddCarried(id, got);
                    taken += got;
                }
            }
            return taken;
        }

        /// <summary>Candies the Fairy pays for one weapon of this item's rarity.</summary>
        private static int WeaponValue(string id)
        {
            ItemDataSO info = ItemInfo.Get(id);
            return info == null ? 0 : TeamProgress.WeaponCandies(info.Rarity);
        }

        /// <summary>Hands the carried weapons to the Fairy for team candies.</summary>
        private void ExchangeWeapons()
        {
            // Without a team nothing is exchanged and the weapons stay in hand.
            if (Team == null)
            {
                SetState(GnomeState.Idle);
                return;
            }
            int units = 0;
            int candies = 0;
            // SoldByRarity is static and shared by all sellers. It holds only this exchange's
            // counts between this clear and SoldText below.
            Array.Clear(SoldByRarity, 0, SoldByRarity.Length);
            // Backwards so RemoveAt keeps the indices valid. Non-weapon stacks stay in hand.
            for (int i = Carried.Count - 1; i >= 0; i--)
            {
                StashInventory.Stack st = Carried[i];
                if (st.Count <= 0)
                {
                    Carried.RemoveAt(i);
                    continue;
                }
                ItemDataSO info = ItemInfo.Get(st.Id);
                if (!IsWeapon(info))
                    continue;
                units += st.Count;
                candies += TeamProgress.WeaponCandies(info.Rarity) * st.Count;
                // Rarity is clamped into the table, so an out-of-range rarity is counted in the
                // nearest end bucket.
                SoldByRarity[Mathf.Clamp((int)info.Rarity, 0, SoldByRarity.Length - 1)] += st.Count;
                Carried.RemoveAt(i);
            }
            // The counter resets even when no weapon was handed over.
            _forgeTripsSinceWeapons = 0;
            if (units > 0)
            {
                string kind = GnomeNet.KindName(Kind);
                string pt = units == 1 ? "1 arma" : $"{units} armas";
                string en = units == 1 ? "1 weapon" : $"{units} weapons";
                Team.AddCandies(candies, $"{kind} vendeu {pt}", $"{kind} sold {en}", false);
                GnomeNet.NotifyAll($"{kind} vendeu {pt}: +{candies} doces", $"{kind} sold {en}: +{candies} candies", NoticeStyle.Success);
                Plugin.Log.LogInfo($"Gnomes: ferreiro vendeu {units} armas na fada por {candies} doces ({SoldText()}).");
                if (GnomeDirector.Instance != null)
                    GnomeDirector.Instance.BroadcastTeamSoon();
            }
            SetState(GnomeState.Idle);
            _nextScan = 0f; // more weapons may be waiting in the chest
        }

        private static readonly int[] SoldByRarity = new int[5];

        private static readonly string[] SoldNames = { "comuns", "incomuns", "raras", "épicas", "lendárias" };

        private static string SoldText()
        {
            string sold = null;
            for (int r = 0; r < SoldByRarity.Length && r < SoldNames.Length; r++)
            {
                if (SoldByRarity[r] <= 0)
                    continue;
                string part = $"{SoldNames[r]} {SoldByRarity[r]}";
                sold = sold == null ? part : $"{sold}, {part}";
            }
            // With no counts at all the text is the fixed word for none.
            return sold ?? "nenhuma";
        }
        /// <summary>
        /// Seconds spent at the Fairy spot; -1 while still walking there.
        /// </summary>
        private float _weaponHandTimer = -1f;

        /// <summary>
        /// Forge trips since the last weapon trip; a weapon trip with empty hands starts once it reaches
        /// <see cref="SellerConfig.WeaponTripEvery"/>.
        /// </summary>
        private int _forgeTripsSinceWeapons;

        /// <summary>When set, each feed cycle puts in <see cref="UpgradeConfig.SellPlatinumUnits"/> units.</summary>
        public bool SellPlatinum;
    }
}
