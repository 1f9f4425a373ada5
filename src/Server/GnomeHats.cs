using System;
using System.Reflection;
using System.Text;
using Gnomes.Net;
using Gnomes.World;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace Gnomes.Server
{
    /// <summary>
    /// Gnome Hats, server side. A killed monster rolls for one of the three hats
    /// that has not dropped yet in this match. A boss rolls with a high chance,
    /// and elites and normal monsters roll with a small one. A dropped hat is
    /// spawned on walkable ground under the death spot. If no such ground is
    /// there, it goes beside the fairy. It lies there until a player within
    /// 6 m picks it up for the team.
    /// </summary>
    internal static class GnomeHats
    {
        // one throw, per enemy class
        public const int BossChancePercent = 80;
        public const int EliteChancePercent = 5;
        public const int NormalChancePercent = 1;
        public const float PickupMaxDistance = 6f;

        private const float GroundRayUp = 1f;
        private const float GroundRayLength = 40f;
        // nav radius for the spot under the hat
        private const float GroundNavRadius = 3f;
        // nav radius when the ray finds no ground
        private const float NoHitNavRadius = 10f;
        private const int KindCount = 3;
        /// <summary>
        /// With KindCount 3 this is (1 &lt;&lt; 3) - 1 = 7, bits 0 to 2.
        /// </summary>
        private const byte AllBits = (byte)((1 << KindCount) - 1);

        // Hat bits: dropped once it has fallen in this match, owned once a
        // player picked it up
        private static byte _dropped;
        private static byte _owned;
        private static readonly GameObject[] OnGround = new GameObject[KindCount];
        private static readonly uint[] OnGroundNetId = new uint[KindCount];

        // server-side log throttles
        private static float _nextErrorLog;
        private static int _groundMask;
        private static int _playerLimitsLayer = -2;
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly GnomeKind[] Candidates = new GnomeKind[KindCount];

        public static byte OnGroundMask
        {
            get
            {
                byte m = 0;
                for (int i = 0; i < KindCount; i++)
                    if (OnGround[i] != null)
                        m |= GnomeNet.KindBit((GnomeKind)i);
                return m;
            }
        }
        public static byte OwnedMask { get { return _owned; } }
        public static bool IsOwned(GnomeKind kind) { return (_owned & GnomeNet.KindBit(kind)) != 0; }

        public static void Deliver(GnomeKind kind)
        {
            byte bit = GnomeNet.KindBit(kind);
            // A delivered hat stays marked as dropped, so it does not drop again in this match.
            // StateText shows it as "entregue".
            _owned &= (byte)~bit;
            _dropped |= bit;
        }

        /// <summary>Fresh give; the HUD is reset separately by the director.</summary>
        public static void Reset(byte unlockedMask)
        {
            ClearGround();
            // Hats already unlocked count as dropped, so they never drop again in this match.
            // Masking with AllBits ignores bits above the three kinds.
            _dropped = (byte)(unlockedMask & AllBits);
            _owned = 0;
        }

        /// <summary>Match over: ground hats gone, nobody wears one.</summary>
        public static void ResetLevel()
        {
            ClearGround();
            // Unlike Reset, all three kinds can drop again in the next match.
            _dropped = 0;
            _owned = 0;
        }

        private static void ClearGround()
        {
            for (int i = 0; i < KindCount; i++)
            {
                GameObject hat = OnGround[i];
                if (hat != null && NetworkServer.active)
                    NetworkServer.Destroy(hat);
                OnGround[i] = null;
                OnGroundNetId[i] = 0;
            }
        }

        /// <summary>A ground hat that disappeared with nobody picking it up is
        /// spawned again beside the fairy while in a match. If that fails, its
        /// dropped bit is cleared so a later kill can still drop it.</summary>
        public static void Tick()
        {
            GnomeDirector director = GnomeDirector.Instance;
            for (int i = 0; i < KindCount; i++)
            {
                // A set id with a null object means the hat object was destroyed without
                // TryPickup. TryPickup clears both fields, so a pickup never shows up here.
                if (OnGroundNetId[i] == 0 || OnGround[i] != null)
                    continue;
                GnomeKind kind = (GnomeKind)i;
                // The id is zeroed before the match check, so each vanished hat is handled only
                // once, even outside a match.
                OnGroundNetId[i] = 0;
                if (director == null || !director.InMatch)
                    continue;
                Vector3 fallback = director.HatFallbackSpot(kind);
                bool respawned = Spawn(kind, fallback);
                Plugin.Log.LogWarning("Gnomes: o " + GnomeNet.HatName(kind, true) + " sumiu do chão sem ninguém pegar; " +
                    (respawned ? "voltou ao lado da fada em " + Vec(fallback) + "." : "não deu para criar de novo."));
                if (!respawned)
                    _dropped &= (byte)~GnomeNet.KindBit(kind);
                director.BroadcastTeamSoon();
            }
        }

        /// <summary>A monster just died on the server. Roll the drop chance for
        /// its class, then pick a hat that has not dropped yet.</summary>
        public static void OnEnemyKilled(EnemyController enemy)
        {
            GnomeDirector director = GnomeDirector.Instance;
            // Kills outside a match roll nothing.
            if (director == null || !director.InMatch || enemy == null)
                return;
            EnemyDataSO data = enemy.EnemyDataSO;
            if (data == null)
                return;
            DamageableType enemyType = data.EnemyType;
            int chance = enemyType == DamageableType.Boss ? BossChancePercent :
                enemyType == DamageableType.Elite ? EliteChancePercent : NormalChancePercent;
            // Any debug value of 0 or more replaces the class chance. A value of 0 turns drops off
            // through the check below.
            if (Plugin.DebugHatDropChancePercent >= 0)
                chance = Plugin.DebugHatDropChancePercent;
            if (chance <= 0)
                return;
            string who = (enemyType == DamageableType.Boss ? "chefe " :
                enemyType == DamageableType.Elite ? "elite " : "monstro ") + data.ID;
            // Only kinds whose dropped bit is clear are candidates. For example, dropped = 0b101
            // leaves only kind 1.
            int remaining = 0;
            for (int i = 0; i < KindCount; i++)
            {
                if ((_dropped & GnomeNet.KindBit((GnomeKind)i)) != 0)
                    continue;
                Candidates[remaining++] = (GnomeKind)i;
            }
            if (remaining == 0)
            {
                // All three hats already dropped, so this kill drops nothing
                if (Plugin.VerboseLog)
                    Plugin.Log.LogInfo("Gnomes: " + who + " morreu; os três chapéus já caíram nesta partida.");
                return;
            }
            // The int Range excludes 100, so the roll is 0 to 99 and roll < chance drops with
            // exactly chance percent. Bosses drop on rolls 0 to 79. A chance of 100 or more always
            // drops.
            int roll = UnityEngine.Random.Range(0, 100);
            bool dropped = roll < chance;
            // A drop is always logged, a miss only with the verbose log
            if (dropped || Plugin.VerboseLog)
                Plugin.Log.LogInfo("Gnomes: " + who + " morreu: sorteio do chapéu " + roll + " (cai abaixo de " + chance +
                    "; faltam " + remaining + "): " +
                    (dropped ? "caiu." : "não caiu."));
            if (!dropped)
                return;
            // Each remaining kind is equally likely.
            Drop(Candidates[UnityEngine.Random.Range(0, remaining)], enemy.transform.position, who, director);
        }

        /// <summary>Spawns the hat on the ground under the death spot (or beside
        /// the fairy), marks it dropped and tells everyone.</summary>
        private static void Drop(GnomeKind kind, Vector3 deathPos, string who, GnomeDirector director)
        {
            string source;
            Vector3 spot = FindGround(deathPos, kind, director, out source);
            // Spawn already logs a failure. Do not set the dropped bit
            if (!Spawn(kind, spot))
                return;

            // The bit is set only after a successful spawn, so a failed spawn leaves the kind
            // droppable.
            _dropped |= GnomeNet.KindBit(kind);
            GnomeNet.NotifyAll("Caiu o " + GnomeNet.HatName(kind, true) + "!",
                "The " + GnomeNet.HatName(kind, false) + " dropped!",
                NoticeStyle.Legendary);
            Plugin.Log.LogInfo("Gnomes: " + who + " derrubou o " + GnomeNet.HatName(kind, true) +
                " em " + Vec(spot) + " (" + source + "; morreu em " + Vec(deathPos) + "). Chapéus: " + StateText() + ".");
            director.BroadcastTeamSoon();
        }

        /// <summary>Creates the hat with a random facing and spawns it on the
        /// network. False on any failure; the caller leaves the state bits
        /// alone.</summary>
        private static bool Spawn(GnomeKind kind, Vector3 spot)
        {
            int slot = (byte)kind;
            // Keeps the array index in range for any kind value outside 0 to 2.
            if (slot < 0 || slot >= KindCount)
                return false;
            GameObject hat = null;
            try
            {
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                hat = GnomeFactory.CreateHat(kind, spot, rot);
                NetworkIdentity identity = hat.GetComponent<NetworkIdentity>();
                // ForceShown makes Mirror show the hat to every client, regardless of interest
                // management.
                identity.visibility = Visibility.ForceShown;
                NetworkServer.Spawn(hat, GnomeNet.HatAssetIdFor(kind));
                OnGround[slot] = hat;
                // NetworkServer.Spawn assigns the netId, so it is read only after the spawn.
                OnGroundNetId[slot] = identity.netId;
                return true;
            }
            catch (Exception ex)
            {
                if (hat != null)
                    UnityEngine.Object.Destroy(hat);
                LogError("criar o " + GnomeNet.HatName(kind), ex);
                return false;
            }
        }

        /// <summary>Where does the hat go: the solid a ray down from the death
        /// point hits, else the navmesh near the body, else the fairy's
        /// fallback spot, which also replaces a spot behind the map's
        /// invisible wall.</summary>
        private static Vector3 FindGround(Vector3 deathPos, GnomeKind kind, GnomeDirector director, out string source)
        {
            Vector3 spot;
            if (TryGroundBelow(deathPos, out spot, out source) ||
                TryNavmeshNear(deathPos, out spot, out source))
            {
                if (!BeyondPlayerLimits(spot, director))
                    return spot;
                source = source + ", atrás da parede invisível do mapa: ao lado da fada";
            }
            else
            {
                source = "sem chão por perto: ao lado da fada";
            }
            return director.HatFallbackSpot(kind);
        }

        /// <summary>Casts down from just above the death point. The nearest
        /// solid with walkable navmesh near it wins; otherwise the nearest
        /// solid itself. False when nothing solid is below.</summary>
        private static bool TryGroundBelow(Vector3 deathPos, out Vector3 spot, out string source)
        {
            spot = default(Vector3);
            source = null;
            // The ray starts 1 m above the death point, so it reaches 39 m below it. At most 16
            // hits fit, and extra hits are lost.
            int count = Physics.RaycastNonAlloc(deathPos + Vector3.up * GroundRayUp, Vector3.down,
                Hits, GroundRayLength, GroundMask, QueryTriggerInteraction.Ignore);
            try
            {
                // sort the hits by distance
                for (int i = 1; i < count; i++)
                {
                    RaycastHit hit = Hits[i];
                    int j = i - 1;
                    for (; j >= 0 && Hits[j].distance > hit.distance; j--)
                        Hits[j + 1] = Hits[j];
                    Hits[j + 1] = hit;
                }
                bool fallenPast = false;
                Vector3 fallen = default(Vector3);
                for (int i = 0; i < count; i++)
                {
                    Collider solid = Hits[i].collider;
                    if (solid == null || IsPlayerLimits(solid) || !PhysicsUtil.IsSolid(solid))
                        continue;
                    NavMeshHit nh;
                    // The nearest solid may have no navmesh of its own; the
                    // ground under it counts then.
                    if (NavMesh.SamplePosition(Hits[i].point, out nh, GroundNavRadius, NavMesh.AllAreas))
                    {
                        spot = nh.position;
                        source = fallenPast ? "chão andável embaixo de outro sólido" : "chão andável";
                        return true;
                    }
                    // Only the nearest solid without navmesh is remembered. It is used if no solid
                    // below it has navmesh within 3 m.
                    if (!fallenPast)
                    {
                        fallenPast = true;
                        fallen = Hits[i].point;
                    }
                }
                // No walkable ground: the nearest solid still takes the hat
                if (!fallenPast)
                    return false;
                spot = fallen;
                source = "chão sem navmesh";
                return true;
            }
            finally
            {
                // do not keep the colliders referenced
                Array.Clear(Hits, 0, count);
            }
        }

        /// <summary>No solid below the death point: the navmesh within 10 m
        /// still catches it.</summary>
        private static bool TryNavmeshNear(Vector3 deathPos, out Vector3 spot, out string source)
        {
            source = "navmesh perto, sem chão embaixo";
            NavMeshHit nh;
            if (NavMesh.SamplePosition(deathPos, out nh, NoHitNavRadius, NavMesh.AllAreas))
            {
                spot = nh.position;
                return true;
            }
            spot = default(Vector3);
            return false;
        }

        /// <summary>Every layer except Ignore Raycast and the player, enemy,
        /// hitbox, pickup, projectile, "Player Limits" and companion layers.</summary>
        private static int GroundMask
        {
            get
            {
                // Zero doubles as "not computed yet". Layer 2 is Ignore Raycast. GetMask adds
                // nothing for layer names the project lacks.
                if (_groundMask == 0)
                {
                    int blocked = LayerMask.GetMask("Player", "PlayerHitbox",
                        "Enemy", "EnemyHitbox", "PickableItem", "Projectile",
                        "AttackHitbox", "IgnoreProjectile", "Player Limits",
                        "Companion");
                    // never empty
                    _groundMask = ~(1 << 2) & ~blocked;
                    // If every other layer is blocked, this keeps the cached mask from being zero,
                    // which would read as "not computed" again.
                    if (_groundMask == 0) _groundMask = ~(1 << 2);
                }
                return _groundMask;
            }
        }
        private static int PlayerLimitsLayer
        {
            get
            {
                // NameToLayer returns -1 for a missing layer, so -2 marks "not looked up" and a
                // cached -1 means the layer is absent.
                if (_playerLimitsLayer == -2)
                    _playerLimitsLayer = LayerMask.NameToLayer("Player Limits");
                return _playerLimitsLayer;
            }
        }
        private static bool IsPlayerLimits(Collider c)
        {
            return PlayerLimitsLayer >= 0 &&
                c.gameObject.layer == PlayerLimitsLayer;
        }

        /// <summary>True when the map's invisible "Player Limits" wall sits
        /// between the spot and the fairy's summon spot. Cast in both
        /// directions.</summary>
        private static bool BeyondPlayerLimits(Vector3 spot, GnomeDirector director)
        {
            int limitLayer = PlayerLimitsLayer;
            if (limitLayer < 0 || director == null)
                return false;
            int wall = 1 << limitLayer;
            Vector3 from = spot + Vector3.up * 0.5f;
            Vector3 to = director.SummonSpot + Vector3.up * 0.5f;
            // A cast that starts inside a collider does not hit it, so the line is cast from each
            // end.
            return Physics.Linecast(from, to, wall, QueryTriggerInteraction.Ignore) ||
                Physics.Linecast(to, from, wall, QueryTriggerInteraction.Ignore);
        }

        /// <summary>A player asks to pick up the ground hat with this object
        /// id. Only within PickupMaxDistance.</summary>
        public static bool TryPickup(NetworkConnectionToClient conn, FirstPersonController player, uint netId)
        {
            if (netId == 0 || player == null)
                return false;
            int slot = -1;
            // Stops at the first slot with this id. An id whose hat object is gone does not match.
            for (int i = 0; i < KindCount && slot < 0; i++)
                if (OnGroundNetId[i] == netId && OnGround[i] != null)
                    slot = i;
            if (slot < 0)
                return false;

            GameObject hat = OnGround[slot];
            GnomeKind kind = (GnomeKind)slot;
            float dist = Vector3.Distance(player.transform.position, hat.transform.position);
            // Full 3D distance, so height counts toward the 6 m.
            if (dist > PickupMaxDistance)
            {
                GnomeNet.Notify(conn, "Chegue mais perto do chapéu.", "Get closer to the hat.", NoticeStyle.Normal);
                return false;
            }
            // The slot is cleared before Destroy, so Tick never takes this pickup for a vanished
            // hat and respawns it.
            OnGround[slot] = null;
            OnGroundNetId[slot] = 0;
            _owned |= GnomeNet.KindBit(kind);
            if (NetworkServer.active)
                NetworkServer.Destroy(hat);

            string who = GnomeDirector.PlayerName(player, true);
            GnomeNet.NotifyAll(who + " pegou o " + GnomeNet.HatName(kind, true) + ".",
                GnomeDirector.PlayerName(player, false) + " picked up the " + GnomeNet.HatName(kind, false) + ".",
                NoticeStyle.Success);
            Plugin.Log.LogInfo("Gnomes: " + who + " pegou o " + GnomeNet.HatName(kind, true) +
                " a " + dist.ToString("0.0") + " m. Chapéus: " + StateText() + ".");
            return true;
        }

        /// <summary>Per kind, its name and where its hat is.</summary>
        private static string StateText()
        {
            string text = null;
            for (int i = 0; i < KindCount; i++)
            {
                GnomeKind kind = (GnomeKind)i;
                byte bit = GnomeNet.KindBit(kind);
                // Ground takes precedence over owned, and owned over dropped. "entregue" means
                // dropped, delivered and not held.
                string state = OnGround[i] != null ? "no chão" :
                    (_owned & bit) != 0 ? "com o time" :
                    (_dropped & bit) != 0 ? "entregue" : "ainda não caiu";
                string part = GnomeNet.KindName(kind) + " " + state;
                text = text == null ? part : text + ", " + part;
            }
            return text;
        }

        private static string Vec(Vector3 v)
        {
            return "(" + v.x.ToString("0.0") + ", " + v.y.ToString("0.0") + ", " + v.z.ToString("0.0") + ")";
        }

        internal static void LogError(string what, Exception ex)
        {
            // At most one error line per 10 s of unscaled time. Errors in between are dropped.
            // EnemyDeathHatPatch shares this throttle.
            if (Time.unscaledTime < _nextErrorLog)
                return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro (" + what + "): " + ex);
        }
    }

    /// <summary>A monster's real death: patches EnemyController's
    /// UserCode_ServerApplyDamage. A monster that was alive before the call and
    /// is dead after it rolls for a hat and gives the fairy its XP.</summary>
    [HarmonyPatch]
    internal static class EnemyDeathHatPatch
    {
        static MethodBase TargetMethod()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(EnemyController)))
                if (m.Name.StartsWith("UserCode_ServerApplyDamage"))
                    return m;
            Plugin.Log.LogWarning("Gnomes: EnemyController.UserCode_ServerApplyDamage não encontrado (os chapéus dos gnomos não caem).");
            return null;
        }

        /// <summary>
        /// When the method is not found, Harmony skips this patch instead of failing.
        /// </summary>
        static bool Prepare() { return TargetMethod() != null; }

        static void Prefix(EnemyController __instance, out bool __state)
        {
            __state = false;
            try
            {
                // If the read throws, the state stays false, so neither the hat roll nor the XP
                // runs for this call.
                __state = __instance != null && !__instance.isDead;
            }
            catch {}
        }

        static void Postfix(EnemyController __instance, bool __state)
        {
            // Only an alive-to-dead change counts. Damage to an already dead monster rolls
            // nothing.
            if (!__state)
                return;
            try
            {
                if (NetworkServer.active && __instance != null && __instance.isDead)
                    GnomeHats.OnEnemyKilled(__instance);
            }
            catch (Exception ex)
            {
                GnomeHats.LogError("chapéu na morte do monstro", ex);
            }
            // A separate try, so a hat error does not cost the fairy its XP.
            try
            {
                if (NetworkServer.active && __instance != null && __instance.isDead)
                    FairyLevel.OnEnemyKilled(__instance);
            }
            catch (Exception ex)
            {
                GnomeHats.LogError("XP da fada na morte do monstro", ex);
            }
        }
    }

    /// <summary>The Gnome Trumpet: when the wall's gate falls after standing
    /// long enough, up to eight gnomes on their feet blow the horn. Their
    /// starts are spread over 0.4 s, and each turns toward the nearest gate.
    /// Short down/up flickers are counted and skipped.</summary>
    internal static class GnomeHorn
    {
        public const float BlowSeconds = 2f;
        // Minimum time the gate must stay up before the horn can fire. Resetting
        // this whenever the gate goes back up rejects stale "gate just fell"
        // readings across destroy/repair/rebuild sequences.
        public const float MinStandSeconds = 10f;
        // Minimum gap between two falls that blow the horn, to catch rapid
        // down/up flicker.
        public const float MinFallGapSeconds = 25f;
        private const float Jitter = 0.03f;
        private const float Spread = 0.4f;

        private static int _gateSeen = -1;
        private static int _lastFrame = -1;
        private static float _gateUpSince = float.NegativeInfinity;
        private static float _lastFallAt = float.NegativeInfinity;
        private static int _shortFalls;
        private static float _nextErrorLog;
        private static bool _gatesRead;
        private static readonly System.Collections.Generic.List<UnityEngine.Vector3> Gates = new System.Collections.Generic.List<UnityEngine.Vector3>();
        private static readonly System.Collections.Generic.List<GnomeWorker> Blowers = new System.Collections.Generic.List<GnomeWorker>();
        private static readonly System.Collections.Generic.List<int> Slots = new System.Collections.Generic.List<int>();
        private static readonly System.Collections.Generic.List<uint> BlowIds = new System.Collections.Generic.List<uint>();
        private static readonly System.Collections.Generic.List<float> BlowDelays = new System.Collections.Generic.List<float>();

        /// <summary>Whether the gate has stayed up for at least
        /// MinStandSeconds.</summary>
        public static bool GateBackUp
        {
            // False until the gate has been seen standing and has stood at least 10 s since it
            // last came up.
            get { return _gateSeen == 0 && UnityEngine.Time.time - _gateUpSince >= MinStandSeconds; }
        }

        public static void Reset()
        {
            _gateSeen = -1;
            _lastFrame = -1;
            _gateUpSince = float.NegativeInfinity;
            _lastFallAt = float.NegativeInfinity;
            _shortFalls = 0;
            _gatesRead = false;
            Gates.Clear();
            Blowers.Clear();
            Slots.Clear();
            BlowIds.Clear();
            BlowDelays.Clear();
        }

        public static void Tick(System.Collections.Generic.IReadOnlyList<GnomeWorker> workers)
        {
            int frame = UnityEngine.Time.frameCount;
            // Runs at most once per frame, however many callers tick it.
            if (frame == _lastFrame)
                return;
            _lastFrame = frame;
            try
            {
                float now = UnityEngine.Time.time;
                int seen = GnomeDirector.GateDestroyed ? 1 : 0;
                int last = _gateSeen;
                _gateSeen = seen;
                if (seen == 0)
                {
                    // _gateSeen starts at -1, so the first reading of a standing gate also starts
                    // the stand clock.
                    if (last != 0)
                        _gateUpSince = now;
                    return;
                }
                // Only the up-to-down edge blows. A gate already down on the first reading (last =
                // -1) never blows, and neither does a gate that stays down.
                if (last != 0)
                    return;
                // Gate fell (transition edge). Screen the stand time window and a
                // cooldown that catches a tight down/up/down flicker.
                if (now - _gateUpSince < MinStandSeconds && now - _lastFallAt < MinFallGapSeconds)
                {
                    _shortFalls++;
                    return;
                }
                // Only falls that blow move this mark. Skipped flickers do not push the cooldown
                // further out.
                _lastFallAt = now;
                int quietFlickers = _shortFalls;
                _shortFalls = 0;
                Blow(workers, quietFlickers);
            }
            catch (Exception ex)
            {
                LogError("berrante", ex);
            }
        }

        /// <summary>A worker can blow when it is active, unlocked, able to move,
        /// not in the bag, not knocked out, not already mid blow, and has a
        /// network id.</summary>
        private static bool CanBlow(GnomeWorker w)
        {
            if (w == null || !w.isActiveAndEnabled || !w.Unlocked || w.Mover == null)
                return false;
            if (w.State == GnomeState.None || w.State == GnomeState.KnockedOut || UnityEngine.Time.time < w.HornUntil)
                return false;
            if (w.Vitals != null && w.Vitals.IsKnockedOut)
                return false;
            return w.Entity != null && w.Entity.NetId != 0u;
        }

        /// <summary>Up to eight gnomes that can blow start the horn. Their
        /// starts are spread evenly across the 0.4 s with a little jitter,
        /// in random order. One gnome's failure does not lose the blow for the
        /// rest; the start error is logged the throttled way.</summary>
        private static void Blow(System.Collections.Generic.IReadOnlyList<GnomeWorker> workers, int quietFlickers)
        {
            string flickerNote = quietFlickers <= 0 ? "" :
                quietFlickers == 1 ? " (1 queda curta sem berrante antes desta)" :
                " (" + quietFlickers + " quedas curtas sem berrante antes desta)";
            Blowers.Clear();
            if (workers != null)
            {
                // Takes the first eight eligible workers in list order, not the nearest eight.
                for (int i = 0; i < workers.Count && Blowers.Count < 8; i++)
                {
                    GnomeWorker w = workers[i];
                    if (CanBlow(w))
                        Blowers.Add(w);
                }
            }
            if (Blowers.Count == 0)
            {
                Plugin.Log.LogInfo("Gnomes: o portão caiu; nenhum gnomo invocado e de pé para tocar o berrante" + flickerNote + ".");
                return;
            }
            // Each gnome's slot along the 0.4 s plus a little jitter
            int count = Blowers.Count;
            // For example, 5 blowers give a step of 0.4 / 4 = 0.1 s and a jitter of (0.1 - 0.1) *
            // 0.5 = 0. Three blowers give a step of 0.2 s and a jitter of 0.05, clamped to 0.03.
            // Jitter is non-zero only when the step exceeds 0.1 s, that is with 2 to 4 blowers, so
            // neighbours never swap places.
            float step = count > 1 ? Spread / (count - 1) : 0f;
            float jitter = count > 1 ? UnityEngine.Mathf.Clamp((step - 0.1f) * 0.5f, 0f, Jitter) : 0f;
            Slots.Clear();
            for (int i = 0; i < count; i++)
                Slots.Add(i);
            // Shuffle the slots so the order of the blowers is random
            for (int i = count - 1; i > 0; --i)
            {
                // Fisher-Yates shuffle. The int Range excludes its top, so i + 1 lets a slot stay
                // in place.
                int j = UnityEngine.Random.Range(0, i + 1);
                int t = Slots[i];
                Slots[i] = Slots[j];
                Slots[j] = t;
            }
            ReadGates();
            BlowIds.Clear();
            BlowDelays.Clear();
            StringBuilder names = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                GnomeWorker w = Blowers[i];
                float delay = Slots[i] * step + (jitter > 0f ? UnityEngine.Random.Range(-jitter, jitter) : 0f);
                // Keeps jitter from pushing the first start below 0 or the last past 0.4 s.
                delay = UnityEngine.Mathf.Clamp(delay, 0f, Spread);
                try
                {
                    w.BeginHorn(delay, NearestGate(w.transform.position));
                }
                catch (Exception ex)
                {
                    // Undoes a half-started horn. This gnome is left out of the message and the
                    // log line.
                    w.CancelHorn();
                    LogError("começar o berrante de " + GnomeNet.KindName(w.Kind), ex);
                    continue;
                }
                // BlowIds and BlowDelays are parallel. Index i in both describes the same gnome.
                BlowIds.Add(w.Entity.NetId);
                BlowDelays.Add(delay);
                if (names.Length > 0) names.Append(", ");
                names.Append(GnomeNet.KindName(w.Kind)).Append(" +").Append(delay.ToString("0.00")).Append(" s");
            }
            Blowers.Clear();
            if (BlowIds.Count == 0)
            {
                Plugin.Log.LogInfo("Gnomes: o portão caiu; nenhum gnomo conseguiu tocar o berrante (erro no log)" + flickerNote + ".");
                return;
            }
            GnomeHornMsg msg = new GnomeHornMsg();
            msg.Seconds = BlowSeconds;
            msg.NetIds = BlowIds.ToArray();
            msg.Delays = BlowDelays.ToArray();
            BlowIds.Clear();
            BlowDelays.Clear();
            GnomeNet.SendToModded(msg);
            GnomeDirector director = GnomeDirector.Instance;
            if (director != null) director.BroadcastStatesSoon();
            GnomeCombat.AnnounceRage();
            Plugin.Log.LogInfo("Gnomes: o portão caiu: berrante de " + names +
                " (sopro " + BlowSeconds.ToString("0.#") + " s; parados até " +
                GnomeHornMsg.HoldSeconds(Spread, BlowSeconds).ToString("0.00") + " s)" + flickerNote + ".");
        }

        private static void LogError(string what, Exception ex)
        {
            if (UnityEngine.Time.unscaledTime < _nextErrorLog)
                return;
            _nextErrorLog = UnityEngine.Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro (" + what + "): " + ex);
        }

        /// <summary>The gate tiles (WallDoorTrigger components, one per door),
        /// the whole wall's center as a fallback for maps whose doors carry no
        /// trigger component.</summary>
        private static void ReadGates()
        {
            if (_gatesRead)
                return;
            // Set before the read, so a failed read is not retried until Reset. With Gates empty,
            // NearestGate returns the gnome's own position.
            _gatesRead = true;
            Gates.Clear();
            try
            {
                LevelManager lm = LevelManager.Instance;
                Wall wall = lm != null ? lm.Wall : null;
                WallStats stats = wall != null ? wall.Stats : null;
                WallDoorTrigger[] doors = stats != null ? stats.WallDoorTriggers : null;
                if (doors != null)
                    foreach (WallDoorTrigger d in doors)
                        if (d != null)
                            Gates.Add(d.transform.position);
                if (Gates.Count == 0 && wall != null)
                    Gates.Add(wall.transform.position);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Gnomes: não deu para ler os portões da muralha (os gnomos tocam o berrante sem virar): " + ex.Message);
            }
        }

        private static UnityEngine.Vector3 NearestGate(UnityEngine.Vector3 from)
        {
            UnityEngine.Vector3 best = from;
            float bestD = float.MaxValue;
            foreach (UnityEngine.Vector3 gate in Gates)
            {
                // Squared distance is enough for comparing. On a tie the first gate in the list
                // wins.
                float d = (gate - from).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = gate;
                }
            }
            return best;
        }
    }
}
