using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>Tipos de baú: de tomos ou de armas/itens.</summary>
    internal static class ChestKinds
    {
        // data -> é de tomos?
        private static readonly Dictionary<ChestDataSO, bool> TomeByData =
            new Dictionary<ChestDataSO, bool>();

        /// <summary>
        /// Se o baú é de tomos — pelo nome/id/prefab (no data e no baú) e,
        /// em último caso, pelo que ele sorteia.
        /// </summary>
        public static bool IsTomeChest(TreasureChest chest)
        {
            if (chest == null) return false;

            var data = chest.ChestDataSO;
            // With no data on the chest, the scanner's resolved data is tried. If the result is
            // not a ChestDataSO, it counts as no data.
            if (data == null) data = ChestScanner.ResolveData(chest) as ChestDataSO;
            if (data != null && IsTome(data)) return true;

            // Name and sync id are checked even when data exists but isn't a tome chest, so an
            // "upgrade" name alone makes it a tome chest.
            var name = chest.gameObject.name ?? "";
            var id = chest.SyncCarriableID ?? "";
            return HasUpgrade(name) || HasUpgrade(id);
        }

        /// <summary>Se o data é de tomos (resultado guardado por data).</summary>
        public static bool IsTome(ChestDataSO data)
        {
            if (data == null) return false;
            if (TomeByData.TryGetValue(data, out bool known)) return known;

            bool result;
            try
            {
                // A drop-pool match needs level 1 to hold only tomes. Level 2 may be absent, but
                // if present it must also hold only tomes.
                result = HasUpgrade(data.Id) || HasUpgrade(data.name)
                         || (data.CarriableObjectPrefab != null
                             && HasUpgrade(data.CarriableObjectPrefab.name))
                         || (OnlyTomes(data.level1DropPoolSO)
                             && (data.level2DropPoolSO == null || OnlyTomes(data.level2DropPoolSO)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gnomes: erro ao ver o tipo do baú "
                                      + data.Id + ": " + e.Message);
                // Errors are not cached, so the same data is checked again on the next call.
                return false;
            }

            // Cached per data asset for the life of the process. Later changes to the data are not
            // seen.
            TomeByData[data] = result;
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo(string.Format(
                    "Gnomes: baú {0} ({1}, raridade {2}) = {3}.",
                    data.Id, data.name, data.Rarity,
                    result ? "tomos" : "armas/itens"));
            return result;
        }

        private static bool HasUpgrade(string text)
        {
            return !string.IsNullOrEmpty(text)
                   && text.IndexOf("upgrade", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool OnlyTomes(ItemDropPoolSO pool)
        {
            // An empty or missing pool never counts as a tome pool, and neither does a pool with
            // any null or non-upgrade entry.
            if (pool == null || pool.DropEntries == null || pool.DropEntries.Count == 0)
                return false;
            foreach (var entry in pool.DropEntries)
                if (entry == null || entry.Item == null
                    || !(entry.Item.pickableItemPrefab is PickableUpgrade))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Os baús do Caçador: pega só se der para alcançar encostando no
    /// alcance de pegar, então vai até o lugar certo em pé.
    /// </summary>
    internal sealed class ChestRoutes : RouteVerifier<TreasureChest>
    {
        public ChestRoutes(Transform gnome, GnomeMover mover)
            : base(gnome, mover, new ChestRouteRules(gnome),
                   NavConfig.Jobs, NavConfig.ChestCandidates, NavConfig.ChestVerifyAhead,
                   NavConfig.NearFlood, NavConfig.FarJobs, NavConfig.FarStartCooldown,
                   NavConfig.ChestSearchBudget, NavConfig.PocketMemory,
                   NavConfig.LookAheadMaxDistance)
        {
        }
    }

    internal sealed class ChestRouteRules : RouteTargetRules<TreasureChest>
    {
        // Alcance do jogo para abrir baú: perto e na mesma altura.
        public const float PickupReach = 1.5f;
        public const float PickupHeight = 1.6f;

        // Corpo de gnomo em pé.
        private const float Radius = 0.13f;
        private const float Bottom = 0.30f;
        private const float Headroom = 0.8f;
        private const int Directions = 12;
        private const int MaxReachOptions = 4;

        // Anéis em volta do baú, do mais perto ao mais longe.
        private static readonly float[] Rings = { 0.75f, 0.95f, 1.15f };
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        // sem lugar agora? tenta de novo em pouco tempo, não no segundo seguinte
        private const float NoReachRetrySeconds = 10f;
        private const float ReachValidSeconds = 12f;

        private readonly Transform _gnome;
        private readonly Dictionary<uint, ReachInfo> _reach =
            new Dictionary<uint, ReachInfo>();

        private struct ReachInfo
        {
            public Vector3 ChestPos;
            public float MeasuredAt;
            public int Fails;
            public bool Ok;
            public Vector3 Reach;
        }

        public ChestRouteRules(Transform gnome)
        {
            _gnome = gnome;
        }

        // lugares do lado ainda livres, medidos agora — entre quem tem o
        // baú à vista, o que está mais livre.
        private readonly Vector3[] _options = new Vector3[MaxReachOptions];
        private readonly int[] _optionOpen = new int[MaxReachOptions];

        public override TreasureChest[] All => ChestScanner.Chests;

        public override void GetCandidates(Vector3 from, int maxRarity,
                                           List<TreasureChest> result, int max,
                                           Predicate<TreasureChest> filter)
        {
            ChestScanner.GetCandidates(from, maxRarity, result, max, filter);
        }

        public override ItemScanner.Availability Check(TreasureChest target,
                                                       int maxRarity, bool mine)
        {
            return ChestScanner.Check(target, maxRarity, mine);
        }

        // a sonda de navegação é o lugar de pegar, não o baú
        public override Vector3 NavProbePoint(Vector3 targetPos, Vector3 reach)
        {
            return reach;
        }

        public override void OnNoReach(TreasureChest target)
        {
            // The chest is put off for 10 s rather than failed, since terrain may open a spot
            // later.
            ChestScanner.MarkRetryLater(target, NoReachRetrySeconds);
            ChestScanner.NoteNoReach(target);
            if (Plugin.VerboseLog && target != null)
                Plugin.Log.LogInfo(string.Format(
                    "Gnomes: baú {0} sem lugar livre do lado para o Caçador pegar; tenta de novo em {1:0} s.",
                    target.SyncCarriableID, NoReachRetrySeconds));
        }

        public override int FailCount(TreasureChest target)
        {
            return ChestScanner.FailCount(target);
        }

        public override float MarkUnreachable(TreasureChest target)
        {
            return ChestScanner.MarkUnreachable(target,
                ChestRunnerConfig.UnreachableRetrySeconds);
        }

        public override void MarkRetryLater(TreasureChest target, float seconds)
        {
            ChestScanner.MarkRetryLater(target, seconds);
        }

        public override string Label(TreasureChest target)
        {
            return "baú " + target.SyncCarriableID;
        }

        public override float TakeReach => PickupReach;

        public override float TakeBelow(TreasureChest target)
        {
            return PickupHeight;
        }

        public override bool CanTakeFrom(Vector3 feet, TreasureChest chest)
        {
            // Being in reach is not enough. The standing capsule must also fit at these feet.
            return CanPickUpFrom(feet, chest)
                   && PhysicsUtil.CapsuleFits(feet, Radius, Bottom, Headroom, _gnome);
        }

        // medição nova só quando muda o baú, o jeito dele (falhas) ou já se
        // passou tempo — mesma localização, uma medição.
        public override bool TryGetReach(TreasureChest chest, out Vector3 reach)
        {
            reach = Vector3.zero;
            if (chest == null) return false;

            var chestPos = chest.transform.position;
            uint key = chest.netId;
            float now = Time.time;
            int fails = ChestScanner.FailCount(chest);

            if (_reach.TryGetValue(key, out var info))
            {
                var drift = info.ChestPos - chestPos;
                // Reuse only if the chest moved less than 0.1 m and the fail count is unchanged,
                // since the fail count picks which stored spot is returned.
                if (drift.sqrMagnitude < 0.1f * 0.1f && info.Fails == fails)
                {
                    // ok dura bem; negativo repete logo porque o chão pode
                    // ter passado a existir onde antes não havia — espalhado
                    // por baú, para não medir todos juntos
                    float ttl = (info.Ok ? ReachValidSeconds : 5f)
                                + (key % 8u) * 0.25f;
                    float terrainChangedAt = ChestScanner.TerrainChangedAt(key);
                    // terreno mudou desde a medição: reconsiderar já
                    bool stale = terrainChangedAt > info.MeasuredAt && now >= terrainChangedAt;
                    if (now - info.MeasuredAt < ttl && !stale)
                    {
                        reach = info.Reach;
                        return info.Ok;
                    }
                }
            }

            // Crude size cap: once more than 128 chests are stored, everything is dropped and
            // re-measured on demand.
            if (_reach.Count > 128) _reach.Clear();
            bool ok = MeasureReach(chest, chestPos, fails, out reach);
            _reach[key] = new ReachInfo
            {
                ChestPos = chestPos,
                MeasuredAt = now,
                Fails = fails,
                Ok = ok,
                Reach = reach
            };
            return ok;
        }

        /// <summary>
        /// Mede os lugares de pegar na hora: acha o chão sob o baú, varre os
        /// anéis em volta dele (chão em altura parecida, cápsula livre,
        /// alcance e linha de visão até o baú), guarda até 4, os mais
        /// abertos primeiro, e escolhe pelo número de falhas — a cada nova
        /// tentativa, outro lugar.
        /// </summary>
        private bool MeasureReach(TreasureChest chest, Vector3 chestPos, int fails,
                                  out Vector3 reach)
        {
            reach = chestPos;
            var ignore = chest.transform;

            // altura dos pés do baú
            float y;
            Vector3 hit;
            // The chest's own colliders are skipped so its floor is found, not its lid. With no
            // ground within 3 m, the chest's own height is used.
            y = GroundUnderIgnoring(chestPos + Vector3.up * 0.5f, 3f, ignore, out hit)
                ? hit.y : chestPos.y;
            var chestFloor = new Vector3(chestPos.x, y, chestPos.z);

            var facing = ignore.forward;
            facing.y = 0f;
            // Fallback for when the chest's forward points almost straight up or down and has no
            // usable flat direction.
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            facing.Normalize();

            int count = 0;
            float sweepStep = 30f; // passo de ângulo entre as direções do anel
            // Rings run from nearest to farthest and all lie inside PickupReach, so nearer spots
            // fill the 4 slots first.
            for (int ring = 0; ring < Rings.Length && count < MaxReachOptions; ring++)
            {
                float radius = Rings[ring];
                for (int i = 0; i < Directions && count < MaxReachOptions; i++)
                {
                    // Fans out from the chest's front: i = 0, 1, 2, 3 ... 11 gives 0, +30, -30,
                    // +60 ... +180 degrees, so all 12 directions are distinct and the front is
                    // tried first.
                    int k = (i + 1) / 2;
                    float angle = (i % 2 == 1 ? k : -k) * sweepStep;
                    var dir = Quaternion.Euler(0f, angle, 0f) * facing;
                    var guess = chestFloor + dir * radius;

                    Vector3 ground;
                    // Casts from 0.9 m above the chest's floor over 2 m, so only ground between
                    // 0.9 m above and 1.1 m below it can be found.
                    if (!ItemScanner.GroundUnder(
                            new Vector3(guess.x, y + 0.9f, guess.z), 2f, out ground))
                        continue; // sem chão
                    float drop = ground.y - y;
                    if (drop > 0.6f || drop < -1f)
                        continue; // degrau alto demais ou buraco
                    bool twinned = false;
                    for (int o = 0; o < count && !twinned; o++)
                        twinned = FlatDistance(_options[o], ground) < 0.6f;
                    if (twinned) continue; // quase o mesmo lugar de outro já guardado
                    if (!PhysicsUtil.CapsuleFits(ground, Radius, Bottom, Headroom, _gnome))
                        continue; // bloqueado no chão
                    if (!CanPickUpFrom(ground, chest))
                        continue; // fora do alcance ou sem linha de visão até o baú

                    // _options and _optionOpen are reused by every call on this instance, so
                    // results are only valid until the next MeasureReach.
                    _options[count] = ground;
                    _optionOpen[count] = OpenNeighbors(ground);
                    count++;
                }
            }
            if (count == 0) return false;

            // mais abertos primeiro
            for (int i = 1; i < count; i++)
            {
                var ground = _options[i];
                int open = _optionOpen[i];
                int j = i - 1;
                for (; j >= 0 && _optionOpen[j] < open; j--)
                {
                    _options[j + 1] = _options[j];
                    _optionOpen[j + 1] = _optionOpen[j];
                }
                _options[j + 1] = ground;
                _optionOpen[j + 1] = open;
            }
            // cada falha passa para o próximo lugar
            reach = _options[Mathf.Max(0, fails) % count];
            return true;
        }

        /// <summary>
        /// Quantas das 8 direções saem andando de um lugar de pegar: chão a
        /// até 0,5 m de diferença e passagem livre de 0,85 m a meia altura.
        /// </summary>
        private int OpenNeighbors(Vector3 ground)
        {
            int score = 0;
            var eye = ground + Vector3.up * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 45f * Mathf.Deg2Rad;
                var step = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                var probe = ground + step * 0.5f;

                Vector3 near;
                // Ground is searched from head height (0.8 m) down to 0.6 m below the spot, 0.5 m
                // out in each of 8 directions.
                if (!ItemScanner.GroundUnder(
                        new Vector3(probe.x, ground.y + Headroom, probe.z), 1.4f, out near))
                    continue;
                if (Mathf.Abs(near.y - ground.y) > 0.5f) continue; // buraco / parede
                if (PhysicsUtil.IsBlocked(eye, eye + step * 0.85f, _gnome)) continue;

                score++;
            }
            return score;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>Se destes pés dá para abrir o baú (alcance, altura e linha de visão).</summary>
        public static bool CanPickUpFrom(Vector3 feet, TreasureChest chest)
        {
            if (chest == null) return false;
            var chestPos = chest.transform.position;
            float dx = chestPos.x - feet.x;
            float dz = chestPos.z - feet.z;
            // Horizontal reach is compared squared to avoid a square root: within 1.5 m flat, and
            // the chest between 1.6 m below and 1.6 m above the feet.
            if (dx * dx + dz * dz > PickupReach * PickupReach) return false;
            float height = chestPos.y - feet.y;
            if (height > PickupHeight || height < -1.6f) return false;

            var eye = feet + Vector3.up * 0.7f;
            var target = chestPos + Vector3.up * 0.4f;
            var ignore = chest.transform;
            // Cast both ways because a ray does not hit a collider it starts inside. This catches
            // walls hugging either the eye or the chest.
            return !PhysicsUtil.IsBlocked(eye, target, ignore)
                   && !PhysicsUtil.IsBlocked(target, eye, ignore);
        }

        private static bool GroundUnderIgnoring(Vector3 origin, float length,
                                                Transform ignore, out Vector3 ground)
        {
            ground = Vector3.zero;
            // The hits array holds 16, so extra hits are dropped. The hits are not in distance
            // order, so the nearest is tracked by hand.
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, Hits, length,
                                            Physics.DefaultRaycastLayers,
                                            QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // A surface steeper than about 63 degrees from flat (normal.y < 0.45) is not
                // ground.
                if (Hits[i].normal.y < 0.45f) continue; // parede inclinada não conta
                if (!PhysicsUtil.IsSolid(Hits[i].collider, ignore)) continue;
                if (Hits[i].distance < best)
                {
                    best = Hits[i].distance;
                    ground = Hits[i].point;
                }
            }
            return best < float.MaxValue;
        }
    }
}
