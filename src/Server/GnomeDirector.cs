/*
 * Runs the gnome match on the host. When a level is ready, it places the fairy, the gnome chest
 * and the gnome workers around a fairy anchor found for the map; when the level goes away, it
 * destroys them and resets the static helpers. Each frame, Update calls Tick, which drives the
 * per-frame subsystems, a half-second slow tick, and throttled broadcasts of filters, worker
 * states, team state, weapon shop and chest contents through GnomeNet.SendToModded. Client
 * requests arrive through GnomeNet events subscribed in Awake; handlers check the sender, distance
 * and state, charge team candies through TeamProgress, then zero a broadcast timer so the change
 * goes out on the next Tick. On a pure client it only sends the hello, warns when the host never
 * confirms it, and clears ClientState when the connection or the fairy disappears.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Localization.Settings;

namespace Gnomes.Server
{
    /// <summary>
    /// Dono da partida dos gnomos: um por host (no cliente só guarda as posições recebidas por rede).
    /// </summary>
    internal class GnomeDirector : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the last director that woke up; the static VersionMismatchNotice reads
        /// its flags through it.
        /// </summary>
        public static GnomeDirector Instance { get; private set; }

        /// <summary>
        /// Every worker spawned for the current level, in spawn order. Workers are added only after
        /// a successful network spawn in SpawnWorker and cleared in ResetLevel. FindWorker returns
        /// the first entry of a kind.
        /// </summary>
        readonly List<GnomeWorker> _workers = new List<GnomeWorker>();
        /// <summary>
        /// One TeamProgress for the whole life of the director. SpawnForLevel calls Reset on it
        /// instead of replacing it, so workers, the lambdas in Awake and the handlers all keep
        /// pointing at the same object.
        /// </summary>
        readonly TeamProgress _team = new TeamProgress();
        /// <summary>
        /// Instance id of the LevelManager the spawned objects belong to. Zero means no match is
        /// live. Tick compares it with the current LevelManager every frame to detect a new level,
        /// and many handlers return early on zero.
        /// </summary>
        int _levelKey;
        /// <summary>
        /// The collector is always spawned at level start, even while locked, so during a match
        /// this is set and HandleShopAction can require it.
        /// </summary>
        GnomeBrain _collector;
        StashEntity _stash;
        FairyEntity _fairy;
        /// <summary>
        /// Anchor for every spot of the match: each local offset is rotated by _fairyRot and added
        /// to _fairyPos, so the layout turns with the fairy.
        /// </summary>
        Vector3 _fairyPos;
        Quaternion _fairyRot = Quaternion.identity;
        /// <summary>
        /// _home, _depositSpot and _summonSpot are computed once per level in SpawnForLevel. Each
        /// one is snapped to the NavMesh when a point lies within the sampling radius; otherwise
        /// the raw position is kept.
        /// </summary>
        Vector3 _home;
        Vector3 _depositSpot;
        /// <summary>
        /// Rebuilt by BuildStashSpots for each level and handed to each worker in SpawnWorker.
        /// Index 0 is always the deposit spot.
        /// </summary>
        readonly List<Vector3> _stashSpots = new List<Vector3>();
        Vector3 _summonSpot;

        // posições relativas à fada, em metros (x = à direita da fada)
        static readonly Vector3 HatFallbackLocal = new Vector3(-1.6f, 0f, -2.6f);
        /// <summary>
        /// Added to FairyPlacement.StashLocal before rotation, so this offset is measured from the
        /// chest: 1.2 m along the fairy's negative z from it.
        /// </summary>
        static readonly Vector3 DepositSpotLocal = new Vector3(0f, 0f, -1.2f);
        /// <summary>
        /// Each kind value shifts its hat fallback spot 0.55 m further along the fairy's negative
        /// x, so the three fallback spots do not overlap.
        /// </summary>
        const float HatFallbackSpacing = 0.55f;

        /// <summary>
        /// Candidate unloading spots around the chest. BuildStashSpots tests them in this order, so
        /// when two lie closer than 0.8 m, the earlier one is kept.
        /// </summary>
        static readonly Vector3[] StashSpotsLocal =
        {
            new Vector3(1.2f, 0f, -0.75f),
            new Vector3(1.35f, 0f, 0.35f),
            new Vector3(0.15f, 0f, 1.45f),
            new Vector3(-1.3f, 0f, 0.45f),
        };
        /// <summary>
        /// One NavMeshPath reused by every ShortPath call, so no path is allocated per candidate;
        /// each CalculatePath overwrites its corners.
        /// </summary>
        static readonly NavMeshPath StashSpotPath = new NavMeshPath();
        /// <summary>
        /// Remembers the EnemyManager that got the wave handler, so ResetLevel unsubscribes from
        /// that same manager even after LevelManager has changed.
        /// </summary>
        EnemyManager _subscribedEnemyManager;
        /// <summary>
        /// Delegate created once in Awake, so the += in SpawnForLevel and the -= in ResetLevel use
        /// the same object.
        /// </summary>
        Action _onEndWave;
        /// <summary>
        /// Deadlines in Time.unscaledTime. Setting one to 0 makes the matching block in the next
        /// Tick fire at once; this is how handlers ask for a prompt broadcast.
        /// </summary>
        float _nextStateBroadcast, _nextTeamBroadcast, _nextStashBroadcast, _nextFilterBroadcast, _nextWeaponShopBroadcast, _nextSlowTick, _nextErrorLog;
        /// <summary>
        /// Starts at -1 and is set to the current difficulty in SpawnForLevel, so CheckDifficulty
        /// only logs changes that happen during a match.
        /// </summary>
        int _difficultySeen = -1;
        /// <summary>
        /// Hello handshake state on a pure client: whether the hello went out, and when, for the
        /// 10-second timeout in Tick.
        /// </summary>
        bool _helloSent;
        float _helloSentAt;
        /// <summary>
        /// Set once per connection when the host never confirms the protocol. VersionMismatchNotice
        /// exposes it, and it is cleared whenever this process is not a pure client.
        /// </summary>
        bool _versionWarned;
        /// <summary>
        /// Previous-frame values, so client handlers, server handlers and state clearing react only
        /// on transitions, not every frame.
        /// </summary>
        bool _clientWasConnected, _clientHadFairy, _serverWasActive;

        // buffers reaproveitados entre broadcasts (evita alocação por segundo no host)
        static readonly int[] SellTiersBuffer = new int[5];
        /// <summary>
        /// Five entries, one per rarity index 0..4. BuildTeamState fills it and passes this same
        /// array in every TeamStateMsg.
        /// </summary>
        static readonly int[] WeaponCandiesBuffer = new int[5];
        /// <summary>
        /// The three kinds the chest stack upgrade requires, checked by StashStackAvailable and
        /// listed by StashStackMissing.
        /// </summary>
        static readonly GnomeKind[] AllKinds = { GnomeKind.Collector, GnomeKind.Seller, GnomeKind.ChestRunner };

        /// <summary>
        /// Cleared at the start of each SellWeapons call. A slot already present in a set is
        /// skipped, so a request that repeats a slot sells from it only once.
        /// </summary>
        readonly HashSet<int> _soldSlots = new HashSet<int>();
        readonly HashSet<int> _soldBagSlots = new HashSet<int>();
        /// <summary>
        /// Snapshot of the player's backpack (slot, item, count), loaded once per SellWeapons call
        /// and searched by BagItem.
        /// </summary>
        readonly List<(int slot, string itemId, int count)> _bagItems = new List<(int slot, string itemId, int count)>();

        public IReadOnlyList<GnomeWorker> Workers => _workers;
        public TeamProgress Team => _team;
        public StashEntity Stash => _stash;
        public FairyEntity Fairy => _fairy;
        public GnomeBrain Collector => _collector;

        static string VersionMismatchText => Catedral.Lang.T(
            "O host tem outra versão do Gnomes (a sua: v0.7.0 p28). Atualizem o mod.",
            "The host has another version of Gnomes (yours: v0.7.0 p28). Update the mod.");

        /// <summary>
        /// Null unless this client timed out waiting for the host's answer to the hello, so callers
        /// can treat null as "no notice".
        /// </summary>
        public static string VersionMismatchNotice =>
            Instance != null && Instance._versionWarned ? VersionMismatchText : null;

        /// <summary>
        /// Each link of the chain is null-checked, so this reads false outside a level instead of
        /// throwing.
        /// </summary>
        public static bool GateDestroyed =>
            LevelManager.Instance != null && LevelManager.Instance.Wall != null &&
            LevelManager.Instance.Wall.Stats != null && LevelManager.Instance.Wall.Stats.IsDestroyed;

        void Awake()
        {
            // Handlers are subscribed here once for the life of the director; each handler checks
            // the match state itself instead of being attached and detached per level.
            Instance = this;
            ClientState.Init();
            GnomeNet.OnStashRequest += HandleStashRequest;
            GnomeNet.OnStashTake += HandleStashTake;
            GnomeNet.OnStashManage += HandleStashManage;
            GnomeNet.OnShopAction += HandleShopAction;
            GnomeNet.OnRevive += HandleRevive;
            GnomeNet.OnFilter += HandleFilter;
            // entrou um cliente com o mod durante a partida: manda o estado atual
            // (filtros, loja de armas, mochilas e escudo do Rei) sem esperar o próximo broadcast
            GnomeNet.OnModdedClientJoined += conn =>
            {
                // Sends nothing outside a live host match. The weapon shop is sent only once it
                // has rolled, the same condition Tick uses for its own shop broadcast.
                if (!NetworkServer.active || _levelKey == 0 || conn == null) return;
                conn.Send(GnomeFilters.BuildState());
                if (WeaponShop.Roll > 0) conn.Send(WeaponShop.BuildMessage());
                BackpackBroadcast.SendAllTo(conn);
                conn.Send(KingShield.BuildMessage(KingShieldEvent.None));
            };
            // Both events come from static TeamProgress members; the guard counts them only on the
            // host during a match.
            TeamProgress.WeaponChestOpened += rarity =>
            {
                if (NetworkServer.active && _levelKey != 0) _team.OnWeaponChestOpened(rarity);
            };
            TeamProgress.ForgeLevelUp += () =>
            {
                if (NetworkServer.active && _levelKey != 0)
                {
                    // The forge level is read again right away, and the team timer is zeroed so
                    // clients see the new level within a frame instead of up to 0.5 s later.
                    _team.TrackForgeLevel(SellerForge.DisplayedLevel());
                    _nextTeamBroadcast = 0f;
                }
            };
            GnomeNet.OnHatPickup += HandleHatPickup;
            _onEndWave = OnEndWave;
        }

        void OnEndWave()
        {
            // Two separate try blocks, so an error while giving candies and XP does not skip the
            // King shield's end-of-wave step.
            try
            {
                if (!NetworkServer.active || _levelKey == 0 || _subscribedEnemyManager == null) return;
                // The wave index comes from the manager this director subscribed to, and it is
                // passed both to the team candy logic and to the XP log.
                var wave = _subscribedEnemyManager.CurrentWaveIndex;
                _team.OnWaveCompleted(wave);
                GiveWaveXp(wave);
            }
            catch (Exception e) { Plugin.Log.LogError("Gnomes: erro ao dar doces e XP da wave: " + e); }
            try
            {
                // escudo do Rei no fim da wave
                if (NetworkServer.active && _levelKey != 0) KingShield.OnWaveEnded();
            }
            catch (Exception e) { KingShield.LogError("escudo do Rei no fim da wave", e); }
        }

        void GiveWaveXp(int wave)
        {
            // A configured XP of 0 or less disables wave XP entirely. Example: 20 XP with only the
            // collector unlocked gives it +20, count is 1, and the log uses the singular "gnomo".
            int xp = Plugin.WaveXpPerGnome;
            if (xp <= 0) return;
            int count = 0;
            foreach (var w in _workers)
            {
                if (w == null || !w.Unlocked) continue;
                w.AddXp(xp);
                count++;
            }
            if (count > 0)
            {
                Plugin.Log.LogInfo($"Gnomes: wave {wave} vencida: +{xp} XP para {count} {(count == 1 ? "gnomo" : "gnomos")}.");
                // Levels and XP bars are part of each worker state, so the state timer is zeroed
                // only when somebody actually gained XP.
                _nextStateBroadcast = 0f;
            }
        }

        /// <summary>
        /// Let other code request an immediate team or state broadcast without touching the timers
        /// directly.
        /// </summary>
        public void BroadcastTeamSoon() => _nextTeamBroadcast = 0f;
        public void BroadcastStatesSoon() => _nextStateBroadcast = 0f;

        // lugarzinhos na frente do baú onde os trabalhadores descarregam
        void BuildStashSpots(Vector3 stashPos)
        {
            // A candidate passes only if: the NavMesh has a point within 0.8 m of it, that point
            // is at most 1 m above or below the deposit spot, CapsuleFits accepts it, it lies at
            // least 0.8 m (flat) from every spot already kept and from the three home points, and
            // ShortPath reaches it from the deposit spot.
            _stashSpots.Clear();
            // o primeiro é o ponto de descarga; os outros valem se têm chão, cabe o gnomo,
            // ficam longe dos já escolhidos e da casa, e o caminho até eles é curto
            _stashSpots.Add(_depositSpot);
            // Compared against squared flat distances, so 0.8 m becomes 0.64 and no square root is
            // needed.
            float minSq = 0.8f * 0.8f;
            foreach (var local in StashSpotsLocal)
            {
                if (!NavMesh.SamplePosition(stashPos + _fairyRot * local, out var hit, 0.8f, NavMesh.AllAreas)) continue;
                var p = hit.position;
                if (Mathf.Abs(p.y - _depositSpot.y) > 1f) continue;
                if (!PhysicsUtil.CapsuleFits(p, 0.13f, 0.3f, 1f)) continue;
                bool close = false;
                for (int i = 0; i < _stashSpots.Count && !close; i++)
                    close = FlatSqrDistance(_stashSpots[i], p) < minSq;
                // The three home points sit at -0.9, 0 and +0.9 m along the fairy's x axis from
                // _home (i - 1 gives -1, 0, 1), so unloading spots keep clear of the gnome bunks.
                for (int i = 0; i < 3 && !close; i++)
                    close = FlatSqrDistance(_home + _fairyRot * new Vector3((i - 1) * 0.9f, 0f, 0f), p) < minSq;
                if (close || !ShortPath(_depositSpot, p)) continue;
                _stashSpots.Add(p);
            }
            // The +1 counts the deposit spot already in the list. Example: 4 candidates with 3
            // kept gives Count 4 and a reported 4 + 1 - 4 = 1 rejected.
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {_stashSpots.Count} lugarzinhos na frente do baú " +
                                   $"({StashSpotsLocal.Length + 1 - _stashSpots.Count} sem chão/caminho).");
        }

        // caminho curto de verdade: se o NavMesh faz uma volta grande para chegar lá (atrás de uma
        // prateleira), o lugarzinho não vale
        static bool ShortPath(Vector3 from, Vector3 to)
        {
            // A failed or partial path counts as too long. Otherwise the length is summed corner
            // to corner: corners (0,0,0), (3,0,0), (3,0,3) add up to 6 m, which is over the 5 m
            // limit, so that spot is rejected.
            if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, StashSpotPath) ||
                StashSpotPath.status != NavMeshPathStatus.PathComplete) return false;
            var corners = StashSpotPath.corners;
            float len = 0f;
            for (int i = 1; i < corners.Length; i++) len += Vector3.Distance(corners[i - 1], corners[i]);
            return len <= 5f;
        }

        // distância no plano
        static float FlatSqrDistance(Vector3 a, Vector3 b)
        {
            // Vector3 is a struct, so these are copies and zeroing y does not touch the caller's
            // values. The result is squared, to be compared with squared thresholds.
            a.y = 0f;
            b.y = 0f;
            return (a - b).sqrMagnitude;
        }

        // ---------- vida ----------
        void Update()
        {
            // An exception ends the rest of that frame's Tick. The log is throttled to one error
            // per 10 s of unscaled time, so an error that repeats every frame does not flood it.
            try { Tick(); }
            catch (Exception e) { if (Time.unscaledTime >= _nextErrorLog) { _nextErrorLog = Time.unscaledTime + 10f; Plugin.Log.LogError("Gnomes: " + e); } }
        }

        void Tick()
        {
            // Runs on every process, host or client, before any of the early returns below.
            GnomeFilters.Tick();
            // The server's handlers are registered once per server session, when it starts.
            if (NetworkServer.active && !_serverWasActive) GnomeNet.RegisterServerHandlers();
            _serverWasActive = NetworkServer.active;
            // Pure client only (the host's own client also has NetworkServer.active, so it skips
            // this).
            if (NetworkClient.active && !NetworkServer.active)
            {
                // The hello goes out once per connection, only after the client is ready and
                // already sees a gnome, the chest or the fairy, so it is not sent for sessions
                // without them.
                if (!_helloSent && NetworkClient.isConnected && NetworkClient.ready &&
                    (GnomeEntity.All.Count > 0 || StashEntity.Current != null || FairyEntity.Current != null))
                {
                    NetworkClient.Send(new GnomeHelloMsg { Version = GnomeNet.HelloVersion });
                    _helloSent = true;
                    _helloSentAt = Time.unscaledTime;
                }
                // já passou tempo de sobra da resposta ao HELLO e não veio: host de outra versão do
                // mod, que descarta o HELLO — os gnomos ficam invisíveis aqui
                else if (_helloSent && !_versionWarned && !GnomeNet.ServerCompatible &&
                         Time.unscaledTime - _helloSentAt > 10f)
                {
                    _versionWarned = true;
                    Plugin.Log.LogWarning("Gnomes: o host não confirmou o protocolo do mod " +
                        "(outra versão do Gnomes). Os gnomos ficam desligados nesta tela.");
                    GnomeNet.ShowLocalNotice(VersionMismatchText, NoticeStyle.Normal);
                }
            }
            else
            {
                // On the host or offline both flags are cleared, so the next client session
                // repeats the handshake from scratch.
                _helloSent = false;
                _versionWarned = false;
            }
            // Runs before the server check, so the host's own client also clears its state and
            // registers client handlers.
            TickClientState();
            if (!NetworkServer.active)
            {
                // Without a server, any match left from a host session is torn down, and nothing
                // else runs.
                if (_levelKey != 0) ResetLevel();
                return;
            }

            var lm = LevelManager.Instance;
            // Every condition must hold for a match: a King, an initialized GameManager in a LEVEL
            // scene, and a generated dig level. Any failure tears down the current match.
            if (lm == null || lm.King == null || GameManager.Instance == null || !GameManager.Instance.IsInitialized ||
                GameManager.Instance.SceneType != GameSceneType.LEVEL || DiggingManager.Instance == null ||
                !DiggingManager.Instance.isLevelGenerated)
            {
                if (_levelKey != 0) ResetLevel();
                return;
            }

            // A different LevelManager instance means a new level: ResetLevel destroys the old
            // objects before the new key is stored and everything is spawned again.
            int key = lm.GetInstanceID();
            if (key != _levelKey)
            {
                ResetLevel();
                _levelKey = key;
                SpawnForLevel(lm);
            }

            // Per-frame systems that run only on the host during a match, in this fixed order.
            TeamTomes.Tick();
            WeaponShop.Tick();
            PlayerDrops.Tick();
            GnomeHorn.Tick(_workers);
            // The King shield gets its own try block, so an error there does not stop the rest of
            // the Tick.
            try { KingShield.Tick(); } catch (Exception e) { KingShield.LogError("escudo do Rei", e); }
            FairyDifficulty.Sync();

            // Rebuilt each frame from unlocked, standing workers before ItemScanner.Tick reads it;
            // a knocked-out gnome is left out.
            ItemScanner.GnomePositions.Clear();
            foreach (var w in _workers)
                if (w != null && w.Unlocked && w.State != GnomeState.KnockedOut)
                    ItemScanner.GnomePositions.Add(w.transform.position);
            // Scanning is enabled when a chest runner exists or when the chests-players-saw option
            // is on.
            ItemScanner.Tick(FindWorker(GnomeKind.ChestRunner) != null || ChestRunnerConfig.OnlyChestsPlayersSaw);
            GroundMerger.Tick();
            DigWorld.Tick();

            if (Time.unscaledTime >= _nextSlowTick)
            {
                // Slow work every 0.5 s: kill tracking, chest growth, difficulty check, forge
                // level, ores and hats.
                _nextSlowTick = Time.unscaledTime + 0.5f;
                _team.TrackKills();
                GrowStash();
                CheckDifficulty();
                _team.TrackForgeLevel(SellerForge.DisplayedLevel());
                GnomeFilters.RefreshOres();
                GnomeHats.Tick();
            }

            // A handler can force the filter list out by setting BroadcastPending; otherwise it is
            // resent every 10 s.
            if (GnomeFilters.BroadcastPending || Time.unscaledTime >= _nextFilterBroadcast)
            {
                GnomeFilters.BroadcastPending = false;
                _nextFilterBroadcast = Time.unscaledTime + 10f;
                GnomeNet.SendToModded(GnomeFilters.BuildState());
            }

            if (Time.unscaledTime >= _nextStateBroadcast)
            {
                // Worker states go out every 0.125 s, eight times a second; stale connections are
                // pruned first.
                _nextStateBroadcast = Time.unscaledTime + 0.125f;
                GnomeNet.PruneConnections();
                foreach (var w in _workers)
                    if (w != null) BroadcastWorker(w);
            }

            // Team state goes out every 0.5 s, or at once when some code has zeroed
            // _nextTeamBroadcast.
            if (Time.unscaledTime >= _nextTeamBroadcast)
            {
                _nextTeamBroadcast = Time.unscaledTime + 0.5f;
                GnomeNet.SendToModded(BuildTeamState());
            }

            // Nothing is sent before the shop has rolled. After that, it is sent on change (Dirty)
            // or every 10 s.
            if (WeaponShop.Roll > 0 && (WeaponShop.Dirty || Time.unscaledTime >= _nextWeaponShopBroadcast))
            {
                WeaponShop.Dirty = false;
                _nextWeaponShopBroadcast = Time.unscaledTime + 10f;
                GnomeNet.SendToModded(WeaponShop.BuildMessage());
            }

            BackpackBroadcast.Tick(_workers);

            // Chest contents are sent only when something changed, at most every 0.25 s. Dirty is
            // cleared before the send, so a later change sets it again and goes out on a following
            // tick.
            if (_stash != null && _stash.Inventory != null && _stash.Inventory.Dirty &&
                Time.unscaledTime >= _nextStashBroadcast)
            {
                _nextStashBroadcast = Time.unscaledTime + 0.25f;
                _stash.Inventory.Dirty = false;
                GnomeNet.SendToModded(_stash.Inventory.ToMessage(_stash.NetId));
            }
        }

        // cliente: quando a conexão cai ou a fada some, os dados da partida são apagados,
        // senão a tela seguinte reaproveita as posições velhas
        void TickClientState()
        {
            // Counts as connected only when the client is both active and connected.
            bool connected = NetworkClient.active && NetworkClient.isConnected;
            // Once per client session (the host's own client too), when it connects.
            if (connected && !_clientWasConnected) GnomeNet.RegisterClientHandlers();
            // On the disconnect edge, cached match data and the client handshake are cleared, so
            // the next connection starts fresh.
            if (_clientWasConnected && !connected)
            {
                ClientState.Clear();
                GnomeNet.ResetClientHandshake();
            }
            _clientWasConnected = connected;
            bool hasFairy = FairyEntity.Current != null;
            // The fairy vanishing (for example on a scene change) clears the cached data even
            // while the connection stays up.
            if (_clientHadFairy && !hasFairy) ClientState.Clear();
            _clientHadFairy = hasFairy;
        }

        void SpawnForLevel(LevelManager lm)
        {
            // Static caches from the previous level are reset first, because the spots and spawns
            // below read some of them.
            GnomeFactory.ResetCaches();
            ItemScanner.Reset();
            DigWorld.Reset();
            ClientState.Clear();
            _team.Reset();
            _team.TrackForgeLevel(SellerForge.DisplayedLevel());
            GnomeHorn.Reset();
            // Starting from the current difficulty keeps CheckDifficulty from logging at the start
            // of a match.
            _difficultySeen = DifficultyScaling.Level;
            GnomeFilters.ResetOres();
            GnomeFilters.RefreshOres();
            CollectorCategories.ResetCache();
            WeaponShop.Reset();
            BackpackBroadcast.Reset();
            PlayerDrops.Reset(true);
            FairyLevel.Reset(true);
            KingShield.Reset();
            FairyDifficulty.Reset();
            _nextWeaponShopBroadcast = 0f;
            // Find gives the fairy anchor and a source label; the label only goes to the log
            // below.
            FairyPlacement.Find(lm, out _fairyPos, out _fairyRot, out var source);
            // Home, deposit and summon spots move to the nearest NavMesh point when one is within
            // 2 m, 1.5 m and 2 m respectively.
            _home = SampleOrSelf(_fairyPos + _fairyRot * FairyPlacement.HomeFrontLocal, 2f);
            var stashPos = _fairyPos + _fairyRot * FairyPlacement.StashLocal;
            // The chest keeps its x and z and only takes the NavMesh height, unlike the other
            // spots, which move to the sampled point.
            if (NavMesh.SamplePosition(stashPos, out var stashHit, 1.5f, NavMesh.AllAreas))
                stashPos.y = stashHit.position.y;
            _depositSpot = SampleOrSelf(_fairyPos + _fairyRot * (FairyPlacement.StashLocal + DepositSpotLocal), 1.5f);
            _summonSpot = SampleOrSelf(_fairyPos + _fairyRot * FairyPlacement.SummonLocal, 2f);
            // Work spots and chest users are cleared before the unloading spots are rebuilt and
            // before any worker exists.
            WorkSpots.ResetAll();
            GnomeWorker.ResetStashUsers();
            BuildStashSpots(stashPos);

            var fairyGo = GnomeFactory.CreateFairy(_fairyPos, _fairyRot);
            _fairy = fairyGo.GetComponent<FairyEntity>();
            // ForceShown makes Mirror show the object to every observer, whatever the interest
            // management says; the chest and every worker get the same setting.
            fairyGo.GetComponent<NetworkIdentity>().visibility = Visibility.ForceShown;
            NetworkServer.Spawn(fairyGo, 1196314374u);

            var stashGo = GnomeFactory.CreateStash(stashPos, _fairyRot);
            _stash = stashGo.GetComponent<StashEntity>();
            // The chest starts at stash tier 0 and the configured stack size; GrowStash and
            // UpgradeStashStack raise both later.
            _stash.Inventory = new StashInventory(StashTiers.SlotsAt(0), Plugin.StashStackSize);
            stashGo.GetComponent<NetworkIdentity>().visibility = Visibility.ForceShown;
            NetworkServer.Spawn(stashGo, 1196314370u);

            // With the debug option, the collector starts unlocked at home; otherwise it waits
            // locked at the summon spot for its hat. The cast holds because Collector takes the
            // GnomeBrain arm in SpawnWorker.
            bool unlocked = Plugin.DebugStartUnlocked;
            _collector = (GnomeBrain)SpawnWorker(GnomeKind.Collector, unlocked ? _home : _summonSpot, unlocked);
            _collector.Level = StartLevel(Plugin.DebugStartLevel);
            if (Plugin.DebugStartWithAllGnomes)
            {
                // Debug option only: the seller and the chest runner start unlocked at home at the
                // extra-gnome start level.
                SpawnWorker(GnomeKind.Seller, _home, true).Level = StartLevel(Plugin.ExtraGnomeStartLevel);
                SpawnWorker(GnomeKind.ChestRunner, _home, true).Level = StartLevel(Plugin.ExtraGnomeStartLevel);
            }

            // Runs after the workers are spawned, so the mask reflects who is already unlocked.
            GnomeHats.Reset(UnlockedMask());
            _subscribedEnemyManager = lm.EnemyManager;
            // Wave handler attached to this level's EnemyManager; ResetLevel removes it from the
            // same one.
            if (_subscribedEnemyManager != null) _subscribedEnemyManager.OnEndWave += _onEndWave;

            Plugin.Log.LogInfo($"Gnomes: mapa {FairyPlacement.MapKey}, fada em ({_fairyPos.x:0.0}, {_fairyPos.y:0.0}, {_fairyPos.z:0.0}) rot {_fairyRot.eulerAngles.y:0} [{source}], " +
                               $"coletor nível {_collector.Level} {(_collector.Unlocked ? "invocado" : "esperando o chapéu")}, " +
                               $"baú com {_stash.Inventory.Slots} espaços.");
        }

        GnomeWorker SpawnWorker(GnomeKind kind, Vector3 position, bool unlocked)
        {
            // Every component is added and configured before NetworkServer.Spawn, so it is all in
            // place when the object goes out to clients.
            var go = GnomeFactory.CreateGnome(kind, position, _fairyRot);
            GnomeWorker w;
            try
            {
                var mover = go.AddComponent<GnomeMover>();
                mover.Home = _home;
                mover.HomeRotation = _fairyRot;
                mover.Yaw = _fairyRot.eulerAngles.y + 180f; // olhando de frente para a fada
                AddVitalsAndCombat(go, kind);
                // Seller and ChestRunner get their own brains; Collector, and any other value, get
                // the plain GnomeBrain.
                w = kind switch
                {
                    GnomeKind.Seller => go.AddComponent<SellerBrain>(),
                    GnomeKind.ChestRunner => go.AddComponent<ChestRunnerBrain>(),
                    _ => go.AddComponent<GnomeBrain>(),
                };
                w.Team = _team;
                w.Stash = _stash;
                w.DepositSpot = _depositSpot;
                w.StashSpots = _stashSpots;
                // The bunk index is the kind's numeric value, so each kind uses a fixed bunk.
                w.BunkIndex = (byte)kind;
                w.Unlocked = unlocked;
                w.SummonSpot = _summonSpot;
                go.GetComponent<NetworkIdentity>().visibility = Visibility.ForceShown;
                NetworkServer.Spawn(go, GnomeNet.AssetIdFor(kind));
            }
            catch
            {
                // já registrado na rede: destrói pela rede; senão, só localmente
                var identity = go != null ? go.GetComponent<NetworkIdentity>() : null;
                // A nonzero netId means Spawn already registered the object, so it must be
                // destroyed over the network; otherwise a local Destroy is enough.
                if (identity != null && identity.netId != 0 && NetworkServer.active) NetworkServer.Destroy(go);
                else if (go != null) UnityEngine.Object.Destroy(go);
                // Rethrown after cleanup, so the caller sees the failure; GiveHat catches it and
                // then checks Summoned.
                throw;
            }
            // Added only after a successful spawn, so _workers never holds a half-built worker.
            _workers.Add(w);
            return w;
        }

        static void AddVitalsAndCombat(GameObject go, GnomeKind kind)
        {
            // Every kind gets vitals, combat, potion, reviver and yield components; the only
            // difference is that the seller gets SellerHealThrow where the others get GnomeDigger.
            go.AddComponent<GnomeVitals>();
            go.AddComponent<GnomeCombat>();
            go.AddComponent<GnomePotion>();
            go.AddComponent<GnomeReviver>();
            if (kind == GnomeKind.Seller)
                go.AddComponent<SellerHealThrow>();
            else
                go.AddComponent<GnomeDigger>();
            go.AddComponent<GnomeYield>();
        }

        void ResetLevel()
        {
            // Can run when nothing is spawned: every step null-checks or just clears. Zeroing the
            // key first marks the match as over for the handlers.
            _levelKey = 0;
            if (_subscribedEnemyManager != null) _subscribedEnemyManager.OnEndWave -= _onEndWave;
            _subscribedEnemyManager = null;
            // Networked objects are destroyed only while the server is active; without it, the
            // references are simply dropped below.
            if (NetworkServer.active)
            {
                foreach (var w in _workers) if (w != null) NetworkServer.Destroy(w.gameObject);
                if (_stash != null) NetworkServer.Destroy(_stash.gameObject);
                if (_fairy != null) NetworkServer.Destroy(_fairy.gameObject);
            }

            // Resets the static subsystems that SpawnForLevel set up, so none of them carries data
            // into the next level.
            GnomeHats.ResetLevel();
            GnomeHorn.Reset();
            _workers.Clear();
            _collector = null;
            _stash = null;
            _fairy = null;
            _stashSpots.Clear();
            WorkSpots.ResetAll();
            GnomeWorker.ResetStashUsers();
            ItemScanner.Reset();
            DigWorld.Reset();
            TeamTomes.Reset();
            WeaponShop.Reset();
            BackpackBroadcast.Reset();
            PlayerDrops.Reset(false);
            FairyLevel.Reset(false);
            KingShield.Reset();
            FairyDifficulty.Reset();
        }

        /// <summary>
        /// Example: a configured 0 becomes 1, and anything above MaxLevel becomes MaxLevel.
        /// </summary>
        static int StartLevel(int configured) => Mathf.Clamp(configured, 1, GnomeWorker.MaxLevel);

        /// <summary>
        /// Invocação vista por todos: o gnomo aparece no ponto de invocação olhando para a fada. Só no host.
        /// </summary>
        public void PlaySummon(GnomeWorker worker)
        {
            // Host only, during a match, with a worker.
            if (!NetworkServer.active || worker == null || _levelKey == 0) return;
            try
            {
                var spot = _summonSpot;
                // The worker moves to the summon spot, turns to face the fairy, and is held still
                // for charge plus appear time: 1.1 + 1.1 = 2.2 s.
                worker.Mover?.PlaceAt(spot);
                if (worker.Mover != null)
                {
                    // olha para a fada
                    var lookAt = _fairyPos - spot;
                    lookAt.y = 0f;
                    // When the fairy is within 0.1 m horizontally of the spot (0.01 squared), the
                    // yaw is left as it is, since there is no usable direction to look along.
                    if (lookAt.sqrMagnitude > 0.01f)
                        worker.Mover.Yaw = Quaternion.LookRotation(lookAt.normalized).eulerAngles.y;
                    worker.Mover.HoldStillUntil = Time.time + GnomeDirector.SummonChargeSeconds + GnomeDirector.SummonAppearSeconds;
                }
                // NetId is 0 when the worker has no entity. The fairy position comes from the live
                // transform when the fairy exists, otherwise from the anchor.
                GnomeNet.SendToModded(new GnomeSummonMsg
                {
                    NetId = worker.Entity != null ? worker.Entity.NetId : 0,
                    Kind = worker.Kind,
                    Fairy = _fairy != null ? _fairy.transform.position : _fairyPos,
                    Spot = spot,
                    Charge = SummonChargeSeconds,
                    Appear = SummonAppearSeconds,
                });
                // Zeroing the state timer sends the new position and unlocked flag right after the
                // summon message.
                _nextStateBroadcast = 0f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Gnomes: erro ao invocar o gnomo: " + e);
            }
        }

        /// <summary>
        /// Shared timing for the summon: sent to clients in GnomeSummonMsg and added together for
        /// HoldStillUntil.
        /// </summary>
        public const float SummonChargeSeconds = 1.1f;
        public const float SummonAppearSeconds = 1.1f;

        static Vector3 SampleOrSelf(Vector3 pos, float radius)
        {
            // Falls back to the input point when no NavMesh lies within the radius, so the result
            // is never undefined.
            return NavMesh.SamplePosition(pos, out var hit, radius, NavMesh.AllAreas) ? hit.position : pos;
        }

        // ---------- termos da missão (consultados pelos patches) ----------
        public bool InMatch => _levelKey != 0 && NetworkServer.active;

        /// <summary>
        /// The spot where summoned gnomes appear and where a locked collector waits, fixed for the
        /// level.
        /// </summary>
        public Vector3 SummonSpot => _summonSpot;

        public Vector3 HatFallbackSpot(GnomeKind kind)
        {
            // Kind values are clamped to 0..2. Example: value 2 gives local (-1.6 - 1.1, 0, -2.6)
            // = (-2.7, 0, -2.6) before rotation and NavMesh sampling.
            var local = HatFallbackLocal + new Vector3(-HatFallbackSpacing * Mathf.Clamp((int)kind, 0, 2), 0f, 0f);
            return SampleOrSelf(_fairyPos + _fairyRot * local, 1.5f);
        }

        public byte UnlockedMask()
        {
            // ORs KindBit for each unlocked worker; a locked collector adds nothing.
            byte mask = 0;
            foreach (var w in _workers)
                if (w != null && w.Unlocked) mask |= GnomeNet.KindBit(w.Kind);
            return mask;
        }

        void CheckDifficulty()
        {
            int current = DifficultyScaling.Level;
            // Logs only on a change, then zeroes both timers so clients get the new difficulty and
            // costs.
            if (current == _difficultySeen) return;
            _difficultySeen = current;
            Plugin.Log.LogInfo($"Gnomes: dificuldade do mapa agora {DifficultyScaling.LevelName(current)}: Tarsda traz uma arma {DifficultyScaling.WakeRarity}; " +
                               $"além do chapéu, Tarsda custa {TeamProgress.BuyCost(GnomeKind.Collector)} doces, Toarsda {TeamProgress.BuyCost(GnomeKind.Seller)} e Tiarsda {TeamProgress.BuyCost(GnomeKind.ChestRunner)}.");
            _nextStateBroadcast = 0f;
            _nextTeamBroadcast = 0f;
        }

        // ---------- estado ----------
        public GnomeWorker FindWorker(GnomeKind kind)
        {
            // Linear scan that returns the first worker of the kind, or null when none exists.
            foreach (var w in _workers)
                if (w != null && w.Kind == kind) return w;
            return null;
        }

        void BroadcastWorker(GnomeWorker w)
        {
            // Entity, Vitals, Combat and Potion are each null-checked below, with neutral
            // defaults, so a half-destroyed worker still produces a message.
            var entity = w.Entity;
            // entity == null: o gnomo está sendo destruído — sai sem id em vez de estourar
            // NullReferenceException no Update do host
            var vitals = w.Vitals;
            var msg = new GnomeStateMsg
            {
                NetId = entity != null ? entity.NetId : 0,
                Kind = w.Kind,
                Position = w.transform.position,
                Yaw = w.Mover.Yaw,
                State = w.State,
                Level = w.Level,
                Xp = w.Xp,
                XpNext = w.XpNext,
                Unlocked = w.Unlocked,
                Carried = w.CarriedCount,
                CarrySlots = w.CarrySlots,
                CarriedItemId = w.CarriedItemId,
                TeleportCount = w.Mover.TeleportCount,
                Hopping = w.Mover.Hopping,
                Depositing = w.IsDepositing,
                Hp = vitals != null ? vitals.Hp : 1f,
                MaxHp = vitals != null ? vitals.MaxHp : 1f,
                ReviveProgress = vitals != null ? vitals.ReviveProgress : 0f,
                Angry = w.Combat != null && w.Combat.IsAngry,
                WeaponItemId = w.WeaponItemId,
                ActionProgress = w.Potion != null ? w.Potion.ActionProgress : (byte)0,
                ActionSeconds = w.Potion != null ? w.Potion.ActionSeconds : 0f,
                CarriedPotions = (byte)Mathf.Clamp(w.CarriedPotions, 0, 255),
                ReviveTargetKind = ReviveTargetKindOf(w),
                Maxed = w.Maxed,
                Dps = w.Combat != null ? w.Combat.EstimatedDps : 0f,
            };
            // Upgrade data is filled in first, then the worker's own FillState, so the worker can
            // add to or overwrite those fields.
            UpgradeConfig.FillState(w, ref msg);
            w.FillState(ref msg);
            GnomeNet.SendToModded(msg, 1);
        }
        static byte ReviveTargetKindOf(GnomeWorker w)
        {
            // 255 = sem gnomo sendo revivido
            if (w.State != GnomeState.RevivingGnome || w.Reviver == null) return 255;
            var target = w.Reviver.Target;
            var worker = target != null ? target.Worker : null;
            return worker != null ? (byte)worker.Kind : (byte)255;
        }

        TeamStateMsg BuildTeamState()
        {
            // Seller and chest runner are looked up once and used for the owned flags and levels.
            var seller = FindWorker(GnomeKind.Seller);
            var chestRunner = FindWorker(GnomeKind.ChestRunner);
            int forgeLevel = SellerForge.DisplayedLevel();
            var tiers = SellerConfig.SellTierLevels;
            // Tier levels are copied into the fixed five-entry buffer, with missing ones padded as
            // zero. Example: tiers {3, 6, 9} give {3, 6, 9, 0, 0}; tiers past the fifth are
            // dropped.
            for (int i = 0; i < SellTiersBuffer.Length; i++)
                SellTiersBuffer[i] = i < tiers.Length ? tiers[i] : 0;
            var msg = new TeamStateMsg
            {
                Candies = _team.Candies,
                KillPoints = _team.KillPoints,
                StashLevel = _team.StashLevel,
                StashSlots = _stash != null && _stash.Inventory != null ? _stash.Inventory.Slots : 0,
                StashUpgradeCost = StashTiers.NextKills(_team.StashLevel),
                UnlockWave = 0,
                Difficulty = (byte)DifficultyScaling.Level,
                WakeRarity = (byte)Mathf.Clamp((int)DifficultyScaling.WakeRarity, 0, 4),
                ForgeLevel = forgeLevel,
                // campos antigos, sempre zerados
                SellerUnlockForgeLevel = 0,
                ChestsOpened = 0,
                RunnerUnlockChests = 0,
                SellerAvailable = false,
                RunnerAvailable = false,
                SellTierForgeLevels = SellTiersBuffer,
                AllyHealOn = PotionConfig.AllyHealEnabled,
                AllyHealThreshold = (byte)Mathf.Clamp(Mathf.RoundToInt(PotionConfig.AllyHealThresholdPercent), 0, 100),
                AllyHealPercent = (byte)Mathf.Clamp(Mathf.RoundToInt(PotionConfig.AllyHealPercent), 0, 100),
                SellerOwned = seller != null,
                RunnerOwned = chestRunner != null,
                SellerCost = TeamProgress.BuyCost(GnomeKind.Seller),
                RunnerCost = TeamProgress.BuyCost(GnomeKind.ChestRunner),
                SellerLevel = seller != null ? seller.Level : 0,
                RunnerLevel = chestRunner != null ? chestRunner.Level : 0,
                GateDestroyed = GateDestroyed,
                MaxGnomeLevel = GnomeWorker.MaxLevel,
                UpgradeUnlockCost = UpgradeConfig.UnlockCostValue,
                // valores negativos saem zerados
                ExtraLevelDamage = Mathf.Max(0f, Plugin.ExtraLevelDamagePercent),
                ExtraLevelHealth = Mathf.Max(0f, Plugin.ExtraLevelHealthPercent),
                SellPlatinumCost = UpgradeConfig.SellPlatinumCostValue,
                StashStackSize = _stash != null && _stash.Inventory != null ? _stash.Inventory.StackSize : UpgradeConfig.StashStackSizeAt(0),
                StashStackNextSize = UpgradeConfig.StashStackCost(_team.StashStackLevel) >= 0 ? UpgradeConfig.StashStackSizeAt(_team.StashStackLevel + 1) : 0,
                StashStackCost = UpgradeConfig.StashStackCost(_team.StashStackLevel),
                StashStackUnlocked = StashStackAvailable(),
                StashStackUnlockLevel = UpgradeConfig.RareTierLevel,
                PotionCost = PotionConfig.Cost,
                PotionCapacity = (byte)PotionConfig.Capacity,
                UpgradeMaxLevels = UpgradeConfig.MaxLevelsForTeamState(),
                WeaponCandies = WeaponCandiesBuffer,
                ForgeMultMaxLevel = (byte)Mathf.Clamp(UpgradeConfig.MaxLevel(UpgradeTrack.ForgeMultiplier), 0, 255),
                ForgeMultUnlockCost = UpgradeConfig.ForgeMultUnlockCostValue,
                WeaponShopSecondsLeft = WeaponShop.Roll > 0 ? WeaponShop.SecondsLeft : -1f,
                MergeChances = WeaponMerge.ChancesForTeamState(),
                HatsOnGround = GnomeHats.OnGroundMask,
                HatsOwned = GnomeHats.OwnedMask,
                GnomesUnlocked = UnlockedMask(),
                CollectorCost = TeamProgress.BuyCost(GnomeKind.Collector),
                FairyLevel = (byte)Mathf.Clamp(FairyLevel.Level, 0, 255),
                FairyXp = FairyLevel.Xp,
                FairyXpNext = FairyLevel.XpNext,
                FairyXpPerKill = (byte)Mathf.Clamp(5, 0, 255),
                MonsterBonusPercent = (byte)Mathf.Clamp(FairyLevel.MonsterBonusPercent, 0, 255),
                ShieldPercent = FairyLevel.ShieldPercent,
                SellerWeaponsLevel = (byte)Mathf.Clamp(SellerConfig.WeaponsFromLevel, 0, 255),
                SellerWeaponsMaxRarity = (byte)Mathf.Clamp((int)SellerConfig.WeaponsMaxRarity, 0, 4),
                BackpackSell = BackpackBridge.HostReady,
                DoubleMaxLevel = (byte)Mathf.Clamp(UpgradeConfig.MaxLevel(UpgradeTrack.DoubleCollect), 0, 255),
            };
            // Filled after the initializer, but the message holds a reference to this same array,
            // so the values are in place when msg is returned.
            for (int i = 0; i < WeaponCandiesBuffer.Length; i++)
                WeaponCandiesBuffer[i] = TeamProgress.WeaponCandies((Rarity)i);
            // TeamTomes adds its own fields to the same message before it is returned.
            TeamTomes.FillTeamState(ref msg);
            return msg;
        }

        // ---------- mensagens online ----------
        static bool TryGetPlayer(NetworkConnectionToClient conn, out FirstPersonController player)
        {
            // Output is null on failure. Success needs the mod on the connection, a player
            // identity on it, and a FirstPersonController component.
            player = null;
            // só quem tem o mod pode mexer nas coisas dos gnomos: no Mirror a
            // mensagem chega em qualquer conexão pronta, e baú/Forja são de todos
            return GnomeNet.HasMod(conn) && conn.identity != null &&
                   conn.identity.TryGetComponent(out player);
        }

        void HandleStashRequest(NetworkConnectionToClient conn, StashRequestMsg msg)
        {
            // Checks only the mod, not distance, so opening the chest window from anywhere gets
            // the current contents.
            if (!GnomeNet.HasMod(conn)) return;
            if (_stash != null && _stash.Inventory != null)
                conn.Send(_stash.Inventory.ToMessage(_stash.NetId));
            // a lista de filtro também é mandada na abertura
            if (_levelKey != 0) conn.Send(GnomeFilters.BuildState());
        }

        void HandleStashTake(NetworkConnectionToClient conn, StashTakeMsg msg)
        {
            // Requires the chest, its inventory and a modded player within 8 m of the chest.
            if (_stash == null || _stash.Inventory == null || !TryGetPlayer(conn, out var player)) return;
            if (Vector3.Distance(player.transform.position, _stash.transform.position) > 8f)
            {
                GnomeNet.Notify(conn, "Chegue mais perto do baú.", "Get closer to the gnome chest.");
                return;
            }

            // Full is only reported when nothing at all was taken; a partial take reports nothing.
            if (_stash.Inventory.TakeInto(player, msg.Slot, msg.ItemId, msg.Amount, out bool full) <= 0 && full)
                GnomeNet.Notify(conn, "Inventário cheio!", "Inventory is full!");
            // Marked dirty even on failure, so the taker's list gets corrected on the next chest
            // broadcast.
            _stash.Inventory.Dirty = true; // confirma na lista de quem pegou
        }

        void HandleStashManage(NetworkConnectionToClient conn, StashManageMsg msg)
        {
            if (_stash == null || _stash.Inventory == null || !TryGetPlayer(conn, out var player)) return;
            if (Vector3.Distance(player.transform.position, _stash.transform.position) > 8f)
            {
                GnomeNet.Notify(conn, "Chegue mais perto do baú.", "Get closer to the gnome chest.");
                return;
            }

            switch (msg.Action)
            {
                case StashAction.Sort:
                    // Sort returns false when nothing moved, and the player is told it was already
                    // sorted; the list is resent either way.
                    if (_stash.Inventory.Sort())
                        Plugin.Log.LogInfo($"Gnomes: {PlayerName(player, true)} organizou o baú ({_stash.Inventory.Stacks.Count} pilhas).");
                    else
                        GnomeNet.Notify(conn, "O baú já estava organizado.", "The gnome chest was already sorted.");
                    _stash.Inventory.Dirty = true;
                    break;
                case StashAction.Discard:
                    HandleStashDiscard(conn, player, in msg);
                    break;
            }
        }

        // joga fora o que foi marcado no modo seleção: vale o que bate com a lista do cliente
        // (slot + quantidade + item); se a opção estiver ligada, todo mundo recebe o aviso
        void HandleStashDiscard(NetworkConnectionToClient conn, FirstPersonController player, in StashManageMsg msg)
        {
            // Discard removes only the entries that still match slot, item and count, and returns
            // how many stacks went. Zero stacks means the chest changed after the client selected
            // them.
            int stacks = _stash.Inventory.Discard(msg.Slots, msg.ItemIds, msg.Counts, out int totalItems, out string notifyItemId, out int notifyCount);
            _stash.Inventory.Dirty = true; // confirma na lista de todo mundo
            if (stacks <= 0)
            {
                GnomeNet.Notify(conn, "Nada foi jogado fora: o baú mudou.", "Nothing was thrown away: the gnome chest changed.");
                return;
            }

            string name = PlayerName(player, true);
            string nameEn = PlayerName(player, false);
            // uma pilha: o item e a quantidade; várias: o resumo
            string what = stacks == 1
                ? $"{notifyCount}x {ItemInfo.Name(notifyItemId)}"
                : $"{stacks} pilhas ({totalItems} {(totalItems == 1 ? "item" : "itens")})";
            Plugin.Log.LogInfo($"Gnomes: {name} jogou fora {what} do baú.");
            // The log line above is always written; the notice to everyone depends on the option.
            if (!Plugin.StashDiscardNotice) return;
            // With one stack, the item id goes with the {i} placeholder; with several there is no
            // single item, so null is passed.
            GnomeNet.NotifyAll(
                stacks == 1
                    ? $"{name} jogou fora {notifyCount}x {{i}} do baú."
                    : $"{name} jogou fora {stacks} pilhas ({totalItems} {(totalItems == 1 ? "item" : "itens")}) do baú.",
                stacks == 1
                    ? $"{nameEn} threw away {notifyCount}x {{i}} from the gnome chest."
                    : $"{nameEn} threw away {stacks} stacks ({totalItems} {(totalItems == 1 ? "item" : "items")}) from the gnome chest.",
                NoticeStyle.Normal,
                stacks == 1 ? notifyItemId : null);
        }

        // avisa quantos doces faltam
        static void NotifyMissingCandies(NetworkConnectionToClient conn, int missing) =>
            GnomeNet.Notify(conn, TeamProgress.MissingCandiesText(missing, true) + ".",
                                 TeamProgress.MissingCandiesText(missing, false) + ".");

        // ---------- nome do jogador ----------
        internal static string PlayerName(FirstPersonController player) => PlayerName(player, Catedral.Lang.Pt);
        internal static string PlayerName(FirstPersonController player, bool pt)
        {
            // A null player or a blank name gives the generic "Alguém" / "Someone".
            if (player == null || string.IsNullOrWhiteSpace(player.playerName))
                return pt ? "Alguém" : "Someone";
            return player.playerName;
        }

        void HandleRevive(NetworkConnectionToClient conn, ReviveGnomeMsg msg)
        {
            // o servidor confere o alvo (perto) antes de marcar quem revive
            if (!TryGetPlayer(conn, out var player)) return;
            // Finds the worker whose entity NetId matches the request. An unknown NetId does
            // nothing, and a player over 6 m away is ignored.
            foreach (var w in _workers)
            {
                if (w == null || w.Entity == null || w.Entity.NetId != msg.NetId) continue;
                if (Vector3.Distance(player.transform.position, w.transform.position) > 6f) return;
                if (w.Vitals == null) return;
                // The reviver and the hold flag go to the worker's vitals, which track the revive
                // itself.
                w.Vitals.SetReviver(player, msg.Holding);
                return;
            }
        }

        void HandleFilter(NetworkConnectionToClient conn, GnomeFilterMsg msg)
        {
            // Filters change only within 9 m of the fairy; a rejected request still rebroadcasts,
            // so the client rolls its list back.
            if (_fairy == null || !TryGetPlayer(conn, out var player)) return;
            // a lista só se mexe junto da fada (mesma tolerância da janela do cliente)
            if (Vector3.Distance(player.transform.position, _fairy.transform.position) > 9f)
            {
                GnomeNet.Notify(conn, "Chegue mais perto da fada.", "Get closer to the fairy.");
                GnomeFilters.BroadcastPending = true; // manda de novo: o cliente corrige a lista dele
                return;
            }

            // Apply returns false for an invalid request and reports through changed whether
            // anything actually differed; only a real change is logged and triggers a state
            // broadcast.
            if (!GnomeFilters.Apply(msg, out bool changed))
            {
                if (Plugin.VerboseLog) Plugin.Log.LogInfo($"Gnomes: pedido de filtro inválido ({msg.Field}, \"{msg.ItemId}\", {msg.Rarity}).");
            }
            else if (changed)
            {
                Plugin.Log.LogInfo($"Gnomes: filtro mudado por {PlayerName(player, true)}: {GnomeFilters.Describe(msg)}.");
                _nextStateBroadcast = 0f; // os estados acompanham no próximo broadcast
            }
            // Set in every outcome, so every client's list matches the host after each request.
            GnomeFilters.BroadcastPending = true; // manda a lista de volta para todo mundo
        }

        void HandleShopAction(NetworkConnectionToClient conn, ShopActionMsg msg)
        {
            // Every shop action needs the fairy, the collector and a modded player within 9 m of
            // the fairy.
            if (_fairy == null || _collector == null || !TryGetPlayer(conn, out var player)) return;
            if (Vector3.Distance(player.transform.position, _fairy.transform.position) > 9f)
            {
                GnomeNet.Notify(conn, "Chegue mais perto da fada.", "Get closer to the fairy.");
                return;
            }

            switch (msg.Action)
            {
                case ShopAction.GiveHat:
                    GiveHat(conn, player, msg.Target);
                    break;
                case ShopAction.SellWeapons:
                    SellWeapons(conn, player, in msg);
                    break;
                case ShopAction.EquipWeaponSlot:
                    // a arma de um slot do inventário
                    if (msg.Slots != null && msg.Slots.Length > 0 && msg.ItemIds != null && msg.ItemIds.Length > 0)
                        EquipFromSlot(conn, player, msg.Target, msg.Slots[0], msg.ItemIds[0]);
                    break;
                case ShopAction.BuyPotion:
                    BuyPotion(conn, msg.Target);
                    break;
                case ShopAction.EquipWeapon:
                    EquipWeapon(conn, player, msg.Target);
                    break;
                case ShopAction.UnequipWeapon:
                    UnequipWeapon(conn, player, msg.Target);
                    break;
                case ShopAction.UpgradeSpeed:
                    UpgradeGnome(conn, msg.Target, UpgradeTrack.Speed, msg.ExpectedLevel);
                    break;
                case ShopAction.UpgradeStack:
                    UpgradeGnome(conn, msg.Target, UpgradeTrack.Stack, msg.ExpectedLevel);
                    break;
                case ShopAction.UpgradeSlots:
                    UpgradeGnome(conn, msg.Target, UpgradeTrack.Slots, msg.ExpectedLevel);
                    break;
                case ShopAction.UpgradeChestCapacity:
                    UpgradeGnome(conn, msg.Target, UpgradeTrack.ChestCapacity, msg.ExpectedLevel);
                    break;
                case ShopAction.UpgradeSellSpeed:
                    UpgradeGnome(conn, msg.Target, UpgradeTrack.SellSpeed, msg.ExpectedLevel);
                    break;
                case ShopAction.UnlockUpgrade:
                    // Track values of 7 and up are dropped before the cast to UpgradeTrack.
                    if (msg.Track < 7)
                        UnlockUpgrade(conn, msg.Target, (UpgradeTrack)msg.Track);
                    break;
                case ShopAction.SellPlatinum:
                    BuySellPlatinum(conn);
                    break;
                case ShopAction.MergeWeapons:
                    WeaponMerge.TryMerge(conn, player, in msg);
                    break;
                case ShopAction.BuyShopWeapon:
                    BuyShopWeapon(conn, player, in msg);
                    break;
                case ShopAction.UpgradeForgeMultiplier:
                    UpgradeGnome(conn, msg.Target, UpgradeTrack.ForgeMultiplier, msg.ExpectedLevel);
                    break;
                case ShopAction.UpgradeDoubleCollect:
                    UpgradeGnome(conn, msg.Target, UpgradeTrack.DoubleCollect, msg.ExpectedLevel);
                    break;
                case ShopAction.UpgradeStashStack:
                    UpgradeStashStack(conn);
                    break;
            }
        }

        // compra da loja de armas: confere a vaga e o item, cobra os doces e entrega a arma
        // (cai aos pés do jogador se o inventário estiver cheio). Todo mundo fica sabendo pelo anúncio.
        void BuyShopWeapon(NetworkConnectionToClient conn, FirstPersonController player, in ShopActionMsg msg)
        {
            // A missing slot or item becomes -1 or null, which the checks below reject.
            int slotIndex = msg.Slots != null && msg.Slots.Length > 0 ? msg.Slots[0] : -1;
            string wanted = msg.ItemIds != null && msg.ItemIds.Length > 0 ? msg.ItemIds[0] : null;
            ItemDataSO def = null;
            // Rejected if the slot is empty, the item differs from what the client saw, or the
            // item has no definition; def is assigned inside the condition for the rarity check
            // later.
            if (!WeaponShop.TryGetSlot(slotIndex, out var itemId, out int price) || string.IsNullOrEmpty(wanted) || itemId != wanted ||
                (def = ItemInfo.Get(itemId)) == null)
            {
                // a loja mudou entre o olhar e o comprar: avisa e manda a loja atual de volta
                GnomeNet.Notify(conn, "Essa arma já saiu da loja.", "That weapon is gone from the shop.");
                if (WeaponShop.Roll > 0) conn.Send(WeaponShop.BuildMessage());
                return;
            }
            // Candies are spent before the slot is taken, so a player short on candies leaves the
            // shop unchanged.
            if (!_team.TrySpendCandies(price))
            {
                NotifyMissingCandies(conn, price - _team.Candies);
                return;
            }
            WeaponShop.TakeSlot(slotIndex);
            bool inBag = GiveOrDrop(player, itemId);
            // Legendary and higher rarities get the legendary notice style.
            var style = def.Rarity >= Rarity.Legendary ? NoticeStyle.Legendary : NoticeStyle.Success;
            GnomeNet.Notify(conn, inBag ? "{i} no seu inventário." : "{i} caiu aos seus pés: inventário cheio.",
                                 inBag ? "{i} in your inventory." : "{i} dropped at your feet: inventory full.",
                                 style, itemId);
            Plugin.Log.LogInfo($"Gnomes: {PlayerName(player, true)} comprou {itemId} na loja de armas (vaga {slotIndex + 1}) por {price} doces" +
                               (inBag ? "." : " (inventário cheio: caiu no chão)."));
            _nextTeamBroadcast = 0f;
        }

        void BuySellPlatinum(NetworkConnectionToClient conn)
        {
            // The pattern match also rejects a Seller entry that is not a SellerBrain.
            if (!(FindWorker(GnomeKind.Seller) is SellerBrain seller))
            {
                GnomeNet.Notify(conn, "Vocês ainda não têm esse gnomo.", "You don't have that gnome yet.");
                return;
            }
            // Already platinum: the player is told, and states are resent so a stale client shows
            // the real flag.
            if (seller.SellPlatinum)
            {
                GnomeNet.Notify(conn, UpgradeConfig.TrackName(UpgradeTrack.SellSpeed, true) + " de " + GnomeNet.KindName(GnomeKind.Seller) + " já está platinada.",
                                      GnomeNet.KindName(GnomeKind.Seller) + "'s " + UpgradeConfig.TrackName(UpgradeTrack.SellSpeed, false) + " is already platinum.");
                _nextStateBroadcast = 0f;
                return;
            }
            // Platinum needs the sell speed track at its maximum first.
            if (!UpgradeConfig.IsMax(seller, UpgradeTrack.SellSpeed))
            {
                GnomeNet.Notify(conn, UpgradeConfig.TrackName(UpgradeTrack.SellSpeed, true) + " precisa chegar ao máximo antes de platinar.",
                                      UpgradeConfig.TrackName(UpgradeTrack.SellSpeed, false) + " must be maxed before going platinum.");
                return;
            }
            int price = UpgradeConfig.SellPlatinumCostValue;
            if (!_team.TrySpendCandies(price))
            {
                NotifyMissingCandies(conn, price - _team.Candies);
                return;
            }
            // The flag is set only after the candies are spent.
            seller.SellPlatinum = true;
            GnomeNet.NotifyAll(GnomeNet.KindName(GnomeKind.Seller) + " platinou " + UpgradeConfig.TrackName(UpgradeTrack.SellSpeed, true) + ": entrega a pilha inteira na Forja.",
                               GnomeNet.KindName(GnomeKind.Seller) + " went platinum on " + UpgradeConfig.TrackName(UpgradeTrack.SellSpeed, false) + ": he delivers the whole stack to the Forge.",
                               NoticeStyle.Legendary);
            Plugin.Log.LogInfo($"Gnomes: Velocidade de venda platinada por {price} doces.");
            _nextStateBroadcast = 0f;
            _nextTeamBroadcast = 0f;
        }

        // o baú empilha mais: os três gnomos no nível do Rare, pago com doces
        void UpgradeStashStack(NetworkConnectionToClient conn)
        {
            // Blocked until all three gnomes are unlocked and at the rare-tier level; the notice
            // lists what is missing.
            if (!StashStackAvailable())
            {
                string missing = StashStackMissing();
                GnomeNet.Notify(conn, "Para o baú empilhar mais falta: " + missing + ".",
                                      "For the chest to stack more it still needs: " + missing + ".");
                return;
            }
            // A negative cost means no further stack level exists.
            int price = UpgradeConfig.StashStackCost(_team.StashStackLevel);
            if (price < 0)
            {
                GnomeNet.Notify(conn, "As pilhas do baú já estão no máximo.", "The chest's stacks are already maxed.");
                return;
            }
            if (!_team.TrySpendCandies(price))
            {
                NotifyMissingCandies(conn, price - _team.Candies);
                return;
            }
            // The level goes up first, then the chest's stack size is read for that new level and
            // the contents are marked for resend.
            _team.StashStackLevel++;
            _stash.Inventory.StackSize = UpgradeConfig.StashStackSizeAt(_team.StashStackLevel);
            _stash.Inventory.Dirty = true;
            GnomeNet.NotifyAll($"Baú dos gnomos: pilhas de {_stash.Inventory.StackSize}.",
                               $"Gnome chest: stacks of {_stash.Inventory.StackSize}.", NoticeStyle.Success);
            Plugin.Log.LogInfo($"Gnomes: baú com pilhas de {_stash.Inventory.StackSize} por {price} doces.");
            _nextTeamBroadcast = 0f;
        }

        // o baú sobe de nível conforme os abates do time
        void GrowStash()
        {
            if (_stash == null || _stash.Inventory == null) return;
            int start = _team.StashLevel;
            // Can climb several tiers in one slow tick. Example: at level 0, with kill points
            // above the next two thresholds, it ends at level 2 and sends one notice.
            while (!StashTiers.IsMax(_team.StashLevel) && _team.KillPoints >= StashTiers.NextKills(_team.StashLevel))
                _team.StashLevel++;
            // Without a new tier, nothing is resent or announced.
            if (_team.StashLevel == start) return;
            _stash.Inventory.Slots = StashTiers.SlotsAt(_team.StashLevel);
            _stash.Inventory.Dirty = true; // a contagem de espaços atualiza no cliente
            GnomeNet.NotifyAll($"Baú dos gnomos: {_stash.Inventory.Slots} espaços.",
                               $"Gnome chest: {_stash.Inventory.Slots} slots.", NoticeStyle.Success);
            Plugin.Log.LogInfo($"Gnomes: baú no nível {_team.StashLevel} ({_stash.Inventory.Slots} espaços) com {_team.KillPoints} abates.");
            _nextTeamBroadcast = 0f;
        }

        /// <summary>O baú pode empilhar mais? Só com os três gnomos liberados e todos no nível do Rare.</summary>
        bool StashStackAvailable()
        {
            // Each of the three kinds must exist, be unlocked and be at least at the rare-tier
            // level; any one failing blocks the upgrade.
            int need = UpgradeConfig.RareTierLevel;
            foreach (var kind in AllKinds)
            {
                var worker = FindWorker(kind);
                if (worker == null || !worker.Unlocked || worker.Level < need) return false;
            }
            return true;
        }

        // o que falta para o baú empilhar mais, em lista por gnomo
        string StashStackMissing()
        {
            // Returns null when nothing is missing. Example output: "o <hat name>, <name> no nível
            // 12/20", listing a hat for each absent or locked gnome and a level for each gnome
            // below the gate.
            string missing = null;
            var need = UpgradeConfig.RareTierLevel;
            foreach (var kind in AllKinds)
            {
                var worker = FindWorker(kind);
                string part = worker == null || !worker.Unlocked
                    ? ("o " + GnomeNet.HatName(kind))
                    : worker.Level < need ? $"{GnomeNet.KindName(kind)} no nível {worker.Level}/{need}"
                    : null;
                if (part != null) missing = missing == null ? part : missing + ", " + part;
            }
            return missing;
        }

        // libera uma melhoria de um gnomo, paga com doces
        void UnlockUpgrade(NetworkConnectionToClient conn, GnomeKind kind, UpgradeTrack track)
        {
            // Kinds outside the three are ignored silently.
            if (kind != GnomeKind.Collector && kind != GnomeKind.Seller && kind != GnomeKind.ChestRunner) return;
            var w = FindWorker(kind);
            if (w == null)
            {
                GnomeNet.Notify(conn, "Vocês ainda não têm esse gnomo.", "You don't have that gnome yet.");
                return;
            }
            if (!w.Unlocked)
            {
                GnomeNet.Notify(conn, GnomeNet.KindName(kind) + " ainda não chegou.", GnomeNet.KindName(kind) + " hasn't arrived yet.");
                return;
            }
            // A track that does not apply to this kind is ignored silently, since the client never
            // offers it.
            if (!UpgradeConfig.Applies(kind, track)) return;
            if (UpgradeConfig.IsUnlocked(w, track))
            {
                GnomeNet.Notify(conn, UpgradeConfig.TrackName(track, true) + " de " + GnomeNet.KindName(kind) + " já está liberada.",
                                      GnomeNet.KindName(kind) + "'s " + UpgradeConfig.TrackName(track, false) + " is already unlocked.");
                // The state timer is zeroed so a client that still shows it as locked gets
                // corrected.
                _nextStateBroadcast = 0f; // o cliente recebe o estado atual
                return;
            }
            // A negative price means the track has no unlock price for this gnome.
            int price = UpgradeConfig.UnlockCostFor(w, track);
            if (price < 0)
            {
                GnomeNet.Notify(conn, UpgradeConfig.TrackName(track, true) + " não vale para " + GnomeNet.KindName(kind) + ".",
                                      UpgradeConfig.TrackName(track, false) + " doesn't apply to " + GnomeNet.KindName(kind) + ".");
                return;
            }
            if (!_team.TrySpendCandies(price))
            {
                NotifyMissingCandies(conn, price - _team.Candies);
                return;
            }
            // Unlocked only after the candies are paid.
            UpgradeConfig.Unlock(w, track);
            GnomeNet.NotifyAll(GnomeNet.KindName(kind) + ": " + UpgradeConfig.TrackName(track, true) + " liberada.",
                               GnomeNet.KindName(kind) + ": " + UpgradeConfig.TrackName(track, false) + " unlocked.",
                               NoticeStyle.Success);
            Plugin.Log.LogInfo($"Gnomes: {kind} liberou a melhoria {track} por {price} doces.");
            _nextStateBroadcast = 0f;
            _nextTeamBroadcast = 0f;
        }

        void UpgradeGnome(NetworkConnectionToClient conn, GnomeKind kind, UpgradeTrack track, byte expectedLevel)
        {
            if (kind != GnomeKind.Collector && kind != GnomeKind.Seller && kind != GnomeKind.ChestRunner) return;
            var w = FindWorker(kind);
            // Describes the track's current value in either language. It is only called after the
            // checks below have confirmed w is not null.
            string ValueText(bool pt)
            {
                switch (track)
                {
                    case UpgradeTrack.Speed: return UpgradeConfig.SpeedText(w.BaseWorkSpeed, pt);
                    case UpgradeTrack.Stack: return UpgradeConfig.StackBonusText(Mathf.RoundToInt(UpgradeConfig.StackBonusFor(w.StackLevel) * 100f));
                    case UpgradeTrack.ChestCapacity: return UpgradeConfig.ChestCapacityText(UpgradeConfig.ChestCapacityFor(w.ChestCapacityLevel), pt);
                    case UpgradeTrack.SellSpeed: return UpgradeConfig.SpeedText(UpgradeConfig.SellSpeedMultiplier(w.SellSpeedLevel), pt);
                    case UpgradeTrack.ForgeMultiplier: return UpgradeConfig.ForgeMultText(UpgradeConfig.ForgeMultiplierFor(w.ForgeMultLevel), pt);
                    case UpgradeTrack.DoubleCollect: return UpgradeConfig.DoubleChanceText(UpgradeConfig.DoubleChanceFor(w.DoubleLevel), pt);
                    default: return UpgradeConfig.SlotsText(w.ExtraSlots);
                }
            }
            if (w == null)
            {
                GnomeNet.Notify(conn, "Vocês ainda não têm esse gnomo.", "You don't have that gnome yet.");
                return;
            }
            if (!w.Unlocked)
            {
                GnomeNet.Notify(conn, GnomeNet.KindName(kind) + " ainda não chegou.", GnomeNet.KindName(kind) + " hasn't arrived yet.");
                return;
            }
            if (!UpgradeConfig.Applies(kind, track)) return; // o cliente não oferece; aqui para o pedido forjado

            // a melhoria tem que estar liberada
            if (!UpgradeConfig.IsUnlocked(w, track))
            {
                GnomeNet.Notify(conn, "Libere " + UpgradeConfig.TrackName(track, true) + " de " + GnomeNet.KindName(kind) + " primeiro " +
                                      $"({UpgradeConfig.UnlockPrice(track)} doces).",
                                      "Unlock " + GnomeNet.KindName(kind) + "'s " + UpgradeConfig.TrackName(track, false) + " first " +
                                      $"({UpgradeConfig.UnlockPrice(track)} candies).");
                _nextStateBroadcast = 0f;
                return;
            }

            // o preço é o do nível em que a melhoria está agora; o cliente tem que pedir o mesmo nível
            int cost = UpgradeConfig.NextCost(w, track);
            if (cost < 0)
            {
                GnomeNet.Notify(conn, UpgradeConfig.TrackName(track, true) + " de " + GnomeNet.KindName(kind) + " já está no máximo.",
                                      GnomeNet.KindName(kind) + "'s " + UpgradeConfig.TrackName(track, false) + " is already maxed.");
                return;
            }
            // The client sends the level it saw. If two requests race (a double click, or two
            // players), the first raises the level and the second is rejected here instead of
            // being charged at a price its sender never saw.
            if (UpgradeConfig.LevelOf(w, track) != expectedLevel)
            {
                GnomeNet.Notify(conn, UpgradeConfig.TrackName(track, true) + " de " + GnomeNet.KindName(kind) + " acabou de mudar de preço.",
                                      GnomeNet.KindName(kind) + "'s " + UpgradeConfig.TrackName(track, false) + " just changed price.");
                _nextStateBroadcast = 0f; // o pacote novo do cliente já mostra o preço vigente
                return;
            }
            // mais níveis exigem o gnomo no próximo degrau de nível
            if (UpgradeConfig.AtTierCap(w, track))
            {
                // The gate is the start level of the next rarity tier above the gnome's current
                // one, given in the notice.
                int gate = GnomeWorker.TierStartLevel(GnomeWorker.RarityForLevel(w.Level) + 1);
                GnomeNet.Notify(conn, $"{UpgradeConfig.TrackName(track, true)} de {GnomeNet.KindName(kind)}: mais níveis no nível {gate}.",
                                      $"{GnomeNet.KindName(kind)}'s {UpgradeConfig.TrackName(track, false)}: more levels at level {gate}.");
                _nextStateBroadcast = 0f;
                return;
            }

            // Candies are spent only after every check has passed.
            if (!_team.TrySpendCandies(cost))
            {
                NotifyMissingCandies(conn, cost - _team.Candies);
                return;
            }

            UpgradeConfig.Apply(w, track);
            // Read after Apply, so the notice and the log show the new value.
            var ptValue = ValueText(true);
            GnomeNet.NotifyAll(GnomeNet.KindName(kind) + ": " + UpgradeConfig.TrackName(track, true) + " " + ptValue,
                               GnomeNet.KindName(kind) + ": " + UpgradeConfig.TrackName(track, false) + " " + ValueText(false),
                               NoticeStyle.Success);
            Plugin.Log.LogInfo($"Gnomes: {kind} melhorou {track} para o nível {UpgradeConfig.LevelOf(w, track)} ({ptValue}) por {cost} doces.");
            _nextStateBroadcast = 0f;
            _nextTeamBroadcast = 0f;
        }

        void HandleHatPickup(NetworkConnectionToClient conn, GnomeHatPickupMsg msg)
        {
            if (!InMatch || !TryGetPlayer(conn, out var player)) return;
            // The team timer is zeroed only when the pickup succeeded, so the hat masks update.
            if (GnomeHats.TryPickup(conn, player, msg.NetId)) _nextTeamBroadcast = 0f;
        }

        void GiveHat(NetworkConnectionToClient conn, FirstPersonController player, GnomeKind kind)
        {
            if (kind != GnomeKind.Collector && kind != GnomeKind.Seller && kind != GnomeKind.ChestRunner) return;
            // For the collector, "summoned" means unlocked; for the others it means the worker
            // exists.
            if (Summoned(kind))
            {
                GnomeNet.Notify(conn, GnomeNet.KindName(kind) + " já está com vocês.", GnomeNet.KindName(kind) + " is already with you.");
                _nextTeamBroadcast = 0f; // o cliente ainda mostra o chapéu; corrige na rede
                return;
            }
            if (!GnomeHats.IsOwned(kind))
            {
                GnomeNet.Notify(conn, $"Falta o {GnomeNet.HatName(kind, true)}.", $"The {GnomeNet.HatName(kind, false)} is missing.");
                _nextTeamBroadcast = 0f;
                return;
            }

            int price = TeamProgress.BuyCost(kind);
            // Candies are only checked here; they are spent after the summon is confirmed, so a
            // failed summon costs nothing.
            if (_team.Candies < price)
            {
                NotifyMissingCandies(conn, price - _team.Candies);
                return;
            }

            var playerName = PlayerName(player, true);
            var kindName = GnomeNet.KindName(kind);
            string weaponItem = null;
            try
            {
                // The collector already exists and is only unlocked; the seller and chest runner
                // are spawned at the summon spot and play the summon.
                if (kind == GnomeKind.Collector)
                {
                    weaponItem = _collector.WeaponItemId;
                    _collector.Unlock(playerName + " entregou o " + GnomeNet.HatName(kind, true) + "; arma " + (weaponItem ?? "nenhuma"),
                                      "A fada invocou " + kindName + "!", "The fairy summoned " + kindName + "!");
                }
                else
                {
                    var worker = SpawnWorker(kind, _summonSpot, true);
                    worker.Level = StartLevel(Plugin.ExtraGnomeStartLevel);
                    PlaySummon(worker);
                    GnomeNet.NotifyAll("A fada invocou " + kindName + "!", "The fairy summoned " + kindName + "!", NoticeStyle.Legendary);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Gnomes: erro ao invocar {kindName} com o chapéu: {e}");
            }

            // Success is judged again with Summoned rather than by the absence of an exception. On
            // failure, the collector's weapon is cleared if it still matches the one noted before
            // the attempt.
            if (!Summoned(kind))
            {
                if (weaponItem != null && _collector != null && _collector.WeaponItemId == weaponItem)
                    _collector.WeaponItemId = null;
                GnomeNet.Notify(conn, $"A fada não conseguiu invocar {kindName}.", $"The fairy couldn't summon {kindName}.");
                _nextTeamBroadcast = 0f;
                return;
            }

            // Paid, then the hat is marked delivered; both timers are zeroed so clients see the
            // new gnome and the new candy total.
            _team.TrySpendCandies(price);
            GnomeHats.Deliver(kind);
            Plugin.Log.LogInfo($"Gnomes: {playerName} entregou o {GnomeNet.HatName(kind, true)} na fada" +
                               (price > 0 ? $" com {price} doces (restam {_team.Candies})" : "") + $": {kindName} invocado.");
            _nextTeamBroadcast = 0f;
            _nextStateBroadcast = 0f;
        }

        // o coletor existe desde o começo da partida: só conta depois de liberado
        bool Summoned(GnomeKind kind)
        {
            var w = FindWorker(kind);
            // A locked collector exists from the start of the level, so for it only the unlocked
            // flag counts.
            return kind == GnomeKind.Collector ? (w != null && w.Unlocked) : w != null;
        }

        // ---------- troca de arma ----------
        void EquipWeapon(NetworkConnectionToClient conn, FirstPersonController player, GnomeKind kind)
        {
            var pe = player.PlayerEquipment;
            if (pe == null) return;
            // The weapon must be the item in the player's hand; the hand-over itself goes through
            // EquipFromSlot with the current slot.
            string id = pe.GetCurrentEquippedItemID();
            if (!GnomeWorker.IsWeapon(ItemInfo.Get(id)))
            {
                GnomeNet.Notify(conn, "Segure na mão a arma que quer dar.", "Hold the weapon you want to give.");
                return;
            }
            EquipFromSlot(conn, player, kind, pe.CurrentSlot, id);
        }

        // passa a arma do slot do inventário para a mão do gnomo (a antiga volta para o inventário)
        void EquipFromSlot(NetworkConnectionToClient conn, FirstPersonController player, GnomeKind kind, int slot, string itemId)
        {
            var w = FindWorker(kind);
            var inv = player.InventorySystem;
            if (w == null || inv == null || inv.InventoryEntries == null) return;
            if (!w.Unlocked)
            {
                GnomeNet.Notify(conn, GnomeNet.KindName(kind) + " ainda não chegou.", GnomeNet.KindName(kind) + " hasn't arrived yet.");
                return;
            }
            // The slot must be a normal one and still hold at least one of the same weapon;
            // otherwise the client's view is out of date.
            if (!GnomeWorker.IsNormalSlot(inv, slot) || string.IsNullOrEmpty(itemId) ||
                inv.InventoryEntries[slot].itemID != itemId || inv.InventoryEntries[slot].count <= 0 ||
                !GnomeWorker.IsWeapon(ItemInfo.Get(itemId)))
            {
                GnomeNet.Notify(conn, "Essa arma não está mais nesse espaço.", "That weapon is no longer in that slot.");
                return;
            }
            // Exactly one item leaves the slot before the gnome gets it, and the old weapon goes
            // back only after that removal succeeded.
            if (!inv.ServerRemoveItemFromSlot(slot, 1)) return;
            var old = w.WeaponItemId;
            w.WeaponItemId = itemId;
            // a antiga é devolvida sempre (no chão no pior caso)
            if (!string.IsNullOrEmpty(old)) GiveOrDrop(player, old);
            _nextStateBroadcast = 0f;
            GnomeNet.Notify(conn, GnomeNet.KindName(kind) + " agora usa {i}.", GnomeNet.KindName(kind) + " now uses {i}.", NoticeStyle.Success, itemId);
        }

        // vende as armas marcadas, do inventário e da mochila; cada pedido só vale se o slot
        // ainda tiver o mesmo item
        void SellWeapons(NetworkConnectionToClient conn, FirstPersonController player, in ShopActionMsg msg)
        {
            var inv = player.InventorySystem;
            // Only indices present in all three arrays are read. Example: 3 slots, 3 ids and 2
            // counts give n = 2.
            int n = msg.Slots != null && msg.ItemIds != null && msg.Counts != null
                ? Mathf.Min(msg.Slots.Length, Mathf.Min(msg.ItemIds.Length, msg.Counts.Length))
                : 0;
            if (n == 0) return;
            // o que no pedido é da mochila e o que é do inventário (para o aviso apontar o certo)
            bool anyInv = false, anyBag = false;
            // Classifies the request first, so the failure notices can name the inventory, the
            // backpack, or both.
            for (int i = 0; i < n; i++)
                if (FromBackpack(in msg, i)) anyBag = true; else anyInv = true;
            bool invOk = inv != null && inv.InventoryEntries != null;
            // The backpack snapshot is loaded only when some entry comes from it; without a
            // snapshot, every backpack entry is skipped.
            bool bagOk = anyBag && BackpackBridge.TryGetItems(player, _bagItems);
            int sold = 0, candies = 0, bagSold = 0;
            _soldSlots.Clear();
            _soldBagSlots.Clear();
            for (int i = 0; i < n; i++)
            {
                int slot = msg.Slots[i];
                string itemId = msg.ItemIds[i];
                if (string.IsNullOrEmpty(itemId)) continue;
                if (FromBackpack(in msg, i))
                {
                    if (!bagOk || !_soldBagSlots.Add(slot)) continue; // sem o pacote ou slot repetido no pedido
                    if (!BagItem(slot, out string bagId, out int bagCount) || bagId != itemId) continue;
                    var def = ItemInfo.Get(bagId);
                    // Never sells more than the slot holds or than was asked for.
                    int fromBag = Mathf.Min(bagCount, msg.Counts[i]);
                    if (!GnomeWorker.IsWeapon(def) || fromBag <= 0 || !BackpackBridge.TryRemove(player, slot, bagId, fromBag)) continue;
                    sold += fromBag;
                    bagSold += fromBag;
                    // Candies are the rarity's price times the count. Example: a price of 10 with
                    // 3 sold adds 30.
                    candies += TeamProgress.WeaponCandies(def.Rarity) * fromBag;
                }
                else
                {
                    if (!invOk || !GnomeWorker.IsNormalSlot(inv, slot) || !_soldSlots.Add(slot)) continue;
                    var entry = inv.InventoryEntries[slot];
                    // The slot must still hold the requested item, or the entry is skipped.
                    if (entry.IsEmpty || entry.itemID != itemId) continue; // o inventário mudou
                    var def = ItemInfo.Get(entry.itemID);
                    int fromInv = Mathf.Min(entry.count, msg.Counts[i]);
                    if (!GnomeWorker.IsWeapon(def) || fromInv <= 0 || !inv.ServerRemoveItemFromSlot(slot, fromInv)) continue;
                    sold += fromInv;
                    candies += TeamProgress.WeaponCandies(def.Rarity) * fromInv;
                }
            }
            if (sold == 0)
            {
                GnomeNet.Notify(conn, anyInv && anyBag ? "Nenhuma arma vendida: o inventário e a mochila mudaram."
                                    : anyBag ? "Nenhuma arma vendida: a mochila mudou."
                                    : "Nenhuma arma vendida: o inventário mudou.",
                                      anyInv && anyBag ? "No weapon sold: the inventory and the backpack changed."
                                    : anyBag ? "No weapon sold: the backpack changed."
                                    : "No weapon sold: the inventory changed.");
                return;
            }
            // se uma parte vendeu e a outra não, avisa a parte que ficou
            if (anyBag && bagSold == 0)
                GnomeNet.Notify(conn, "As armas da mochila não saíram: a mochila mudou.", "The backpack weapons weren't sold: the backpack changed.");
            else if (anyInv && sold - bagSold == 0)
                GnomeNet.Notify(conn, "As armas do inventário não saíram: o inventário mudou.", "The inventory weapons weren't sold: the inventory changed.");
            Plugin.Log.LogInfo($"Gnomes: {PlayerName(player, true)} vendeu {sold} armas ({bagSold} da mochila) por {candies} doces.");
            // The candies are added once for the whole request, with the totals in the message.
            _team.AddCandies(candies, $"{PlayerName(player, true)} vendeu {sold} {(sold == 1 ? "arma" : "armas")}",
                $"{PlayerName(player, false)} sold {sold} {(sold == 1 ? "weapon" : "weapons")}", true);
            _nextTeamBroadcast = 0f;
        }

        // o item do pedido vem da mochila
        static bool FromBackpack(in ShopActionMsg msg, int i) =>
            msg.FromBackpack != null && i < msg.FromBackpack.Length && msg.FromBackpack[i];

        // o item do slot no pacote atual da mochila
        bool BagItem(int slot, out string itemId, out int count)
        {
            // Looks up the slot in the backpack snapshot loaded earlier in this request; no match
            // gives null and 0.
            foreach (var (s, id, c) in _bagItems)
                if (s == slot) { itemId = id; count = c; return true; }
            itemId = null;
            count = 0;
            return false;
        }

        // compra uma poção com doces para o gnomo guardar (até a capacidade)
        void BuyPotion(NetworkConnectionToClient conn, GnomeKind kind)
        {
            if (kind != GnomeKind.Collector && kind != GnomeKind.Seller && kind != GnomeKind.ChestRunner) return;
            var w = FindWorker(kind);
            if (w == null)
            {
                GnomeNet.Notify(conn, "Vocês ainda não têm esse gnomo.", "You don't have that gnome yet.");
                return;
            }
            if (!w.Unlocked)
            {
                GnomeNet.Notify(conn, GnomeNet.KindName(kind) + " ainda não chegou.", GnomeNet.KindName(kind) + " hasn't arrived yet.");
                return;
            }
            int cap = PotionConfig.Capacity;
            if (w.CarriedPotions >= cap) // cheio: bloqueia antes de cobrar
            {
                GnomeNet.Notify(conn, GnomeNet.KindName(kind) + ": " + PotionConfig.CountText(w.CarriedPotions, cap, true) + ".",
                                      GnomeNet.KindName(kind) + ": " + PotionConfig.CountText(w.CarriedPotions, cap, false) + ".");
                _nextStateBroadcast = 0f; // o cliente fica sabendo que está cheio
                return;
            }
            // The price is charged only after the gnome is known to exist, be unlocked, and have
            // room.
            int price = PotionConfig.Cost;
            if (!_team.TrySpendCandies(price))
            {
                NotifyMissingCandies(conn, price - _team.Candies);
                return;
            }
            // One potion per purchase; the cap check above keeps the count at or below the
            // capacity.
            w.CarriedPotions++;
            GnomeNet.NotifyAll(GnomeNet.KindName(kind) + ": " + PotionConfig.CountText(w.CarriedPotions, cap, true) + ".",
                               GnomeNet.KindName(kind) + ": " + PotionConfig.CountText(w.CarriedPotions, cap, false) + ".", NoticeStyle.Success);
            Plugin.Log.LogInfo($"Gnomes: {kind} ganhou uma poção por {price} doces ({w.CarriedPotions}/{cap}).");
            _nextStateBroadcast = 0f;
            _nextTeamBroadcast = 0f;
        }

        // tira a arma da mão do gnomo: ela volta para o inventário (se não couber, cai no chão)
        void UnequipWeapon(NetworkConnectionToClient conn, FirstPersonController player, GnomeKind kind)
        {
            var w = FindWorker(kind);
            // Does nothing, without a notice, when the gnome is missing, locked, or unarmed.
            if (w == null || !w.Unlocked || string.IsNullOrEmpty(w.WeaponItemId)) return;
            string id = w.WeaponItemId;
            // The weapon is cleared from the gnome before being given back.
            w.WeaponItemId = null;
            GiveOrDrop(player, id);
            _nextStateBroadcast = 0f;
            GnomeNet.Notify(conn, "{i} de volta no seu inventário.", "{i} back in your inventory.", NoticeStyle.Normal, id);
        }

        // coloca o item no inventário do jogador; se não couber, deixa no chão aos pés dele
        internal static bool GiveOrDrop(FirstPersonController player, string itemId)
        {
            var def = ItemInfo.Get(itemId);
            if (def == null || player == null) return false;
            // ServerAddItem returns how many did not fit. With no inventory system, left is 1, so
            // the item is dropped.
            int left = player.InventorySystem != null ? player.InventorySystem.ServerAddItem(def, 1) : 1;
            if (left > 0 && ItemManager.Instance != null)
            {
                // The drop is bracketed by BeginPlayerDrop and EndPlayerDrop, and finally makes
                // End run even if instantiation throws.
                PlayerDrops.BeginPlayerDrop();
                try { ItemManager.Instance.ServerInstantiatePickableItem(itemId, left, player.transform.position + Vector3.up * 0.5f, true); }
                finally { PlayerDrops.EndPlayerDrop(); }
            }
            // True only when everything went into the inventory. If ItemManager is missing,
            // nothing is dropped and false is returned.
            return left <= 0;
        }
    }
}
