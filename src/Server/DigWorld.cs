/*
 * Gives the server's gnome AI a view of the cave's voxel terrain and decides where gnomes may walk
 * and dig. Tick keeps the static indexes current. It feeds the manager's growing list of dig hits
 * into a hit index, a set of player-known air cells and a list of cube holes, marks open cells
 * next to living players, and maps generated rooms from the scene's digging patterns. Queries such
 * as Knowledge, IsEvidenceCell and CheckDigCell combine these indexes with trilinear samples of
 * the voxel chunks and physics casts. BreakCell then digs through the manager's own dig command
 * with GnomeScope set, so the hit it adds is recorded as a gnome's and not as player knowledge.
 * All state is shared statics: IsReady binds it, Reset drops it, and it is rebuilt when the
 * manager changes or its hit list shrinks.
 */
using System.Collections.Generic;
using Digger.Modules.Core.Sources;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// A view of the cave's voxel terrain, built entirely from things the server already had: the
    /// <see cref="DiggingManager"/> patterns and the holes the players dug. A gnome may only dig a
    /// block the players would also be able to reach from a place they already know is open air.
    /// </summary>
    internal static class DigWorld
    {
        /// <summary>
        /// The bound manager. IsReady rebinds whenever DiggingManager.Instance is a different
        /// object, and a change of manager also clears every index.
        /// </summary>
        private static DiggingManager _manager;
        /// <summary>
        /// The voxel terrain system of the bound level; its transform defines the local space in
        /// which voxel coordinates are measured.
        /// </summary>
        private static DiggerSystem _digger;
        private static Transform _diggerTransform;
        /// <summary>
        /// Chunks keyed by chunk coordinates, that is voxel index floor-divided by _sizeOfMesh;
        /// read by TryVoxel.
        /// </summary>
        private static Dictionary<Vector3i, Chunk> _chunks;
        /// <summary>
        /// Voxel spacing per local axis. Bind requires each component to be above 0.01 before
        /// queries are allowed.
        /// </summary>
        private static Vector3 _voxelScale = Vector3.one;
        /// <summary>
        /// Voxels per chunk edge, kept at least 1 so FloorDiv never divides by zero.
        /// </summary>
        private static int _sizeOfMesh = 16;
        /// <summary>
        /// Side of the dig grid in metres, taken from the dig settings' diggSize. CellOf and
        /// CenterOf divide and multiply by it.
        /// </summary>
        private static float _cell = 1f;
        /// <summary>
        /// True only when _cell lies in 0.5–2 m and the voxel scale is usable. IsReady stays false
        /// otherwise, so no gnome digging happens on that map.
        /// </summary>
        private static bool _cellOk;
        private static Terrain _terrain;
        /// <summary>
        /// Shared ray buffer for GroundBelow, SolidBetween and TrySurfaceHit. Each call overwrites
        /// it, and any hits past 16 are dropped.
        /// </summary>
        private static readonly RaycastHit[] Hits16 = new RaycastHit[16];
        /// <summary>
        /// Capsule cast results for CanWalkStraight, kept apart from Hits16 because that method
        /// calls GroundBelow and SolidBetween in the same query.
        /// </summary>
        private static readonly RaycastHit[] CastHits = new RaycastHit[16];

        /// <summary>
        /// Slack added around hit spheres and room boxes when deciding whether a point is known
        /// air. It is also the bottom of the headroom check in CanWalkStraight.
        /// </summary>
        private const float KnownMargin = 0.1f;
        /// <summary>
        /// Minimum sampled value for a point to count as air. Values in 0 to 0.05 count as neither
        /// air nor solid.
        /// </summary>
        private const float AirMargin = 0.05f;
        /// <summary>
        /// CheckVoxels looks at every voxel within this radius of a cell centre. Solid ones must be
        /// breakable and air ones known; the solid test uses only the inner SolidScanRadius.
        /// </summary>
        private const float VoxelScanRadius = 1.25f;
        private const float SolidScanRadius = 0.75f;
        /// <summary>
        /// Caps how many manager hits Tick records per frame, so a long backlog after joining a
        /// level is spread over several frames.
        /// </summary>
        private const int MaxConsumePerFrame = 2000;
        private const string PickaxeItemId = "PickaxeTool";
        /// <summary>
        /// Bucket sizes in metres for the hit and room spatial hashes. A query point looks only in
        /// its own bucket, which is why each entry is registered in every bucket its bounds touch.
        /// </summary>
        private const float HitBucketSize = 2f;
        private const float RoomBucketSize = 4f;

        /// <summary>
        /// Unscaled time before which LogError stays silent.
        /// </summary>
        private static float _nextErrorLog;

        // ------------------------------------------------------------------ readiness

        private static bool _badSettingsLogged;

        /// <summary>
        /// Gate for every query: false off the server, before the level is generated, or while any
        /// settings object is missing. It also performs the binding lazily, so the first read after
        /// a level change rebuilds profiles and clears stale indexes.
        /// </summary>
        public static bool IsReady
        {
            get
            {
                if (!NetworkServer.active) return false;
                try
                {
                    var dm = DiggingManager.Instance;
                    var lm = LevelManager.Instance;
                    if (dm == null || !dm.isLevelGenerated || lm == null
                        || lm.DiggerSystem == null || dm.DiggingSettingsSO == null
                        || dm.CaveLevelGenerator == null || dm.CaveLevelGenerator.caveLevelGenerationSO == null)
                        return false;
                    // Rebinding depends on object identity. The same manager with a new digger
                    // system still rebinds, but ClearIndex inside Bind runs only when the manager
                    // itself changed.
                    if (dm != _manager || lm.DiggerSystem != _digger) Bind(dm, lm);
                    // The chunk dictionary can be absent at bind time; it is picked up on a later
                    // read without a full rebind.
                    if (_chunks == null && _digger != null) _chunks = _digger.chunks;
                    return _chunks != null && _cellOk && _diggerTransform != null;
                }
                catch (System.Exception e)
                {
                    // The exception is swallowed and logged at most once every 10 s; callers see
                    // only a false.
                    LogError("ler o terreno", e);
                    return false;
                }
            }
        }

        public static float CellSize => _cell;

        private static void Bind(DiggingManager dm, LevelManager lm)
        {
            // Skipped on the very first bind, when _manager is still null, so nothing is cleared
            // needlessly.
            if (_manager != null && dm != _manager) ClearIndex();
            _manager = dm;
            _digger = lm.DiggerSystem;
            _diggerTransform = _digger.transform;
            _chunks = _digger.chunks;
            _voxelScale = _digger.HeightmapScale;
            _sizeOfMesh = Mathf.Max(1, _digger.SizeOfMesh);
            _terrain = lm.Terrain;
            // Forces TryVoxel to reload its cached chunk, because voxel arrays from the previous
            // system must not be read.
            _lastChunkFrame = -1;

            var s = dm.DiggingSettingsSO;
            _cell = s.diggSize;
            // Example: diggSize 1 with voxel scale (0.25, 0.25, 0.25) passes; diggSize 3 fails,
            // and IsReady then stays false for this binding.
            _cellOk = _cell >= 0.5f && _cell <= 2f
                      && _voxelScale.x > 0.01f && _voxelScale.y > 0.01f && _voxelScale.z > 0.01f;
            if (!_cellOk && !_badSettingsLogged)
            {
                // This flag survives Reset, so the warning is written at most once however many
                // maps are loaded.
                _badSettingsLogged = true;
                Plugin.Log.LogWarning($"Gnomes: tamanho do bloco ({_cell:0.###} m) ou do voxel ({_voxelScale}) fora do " +
                    "esperado; os gnomos não cavam passagens neste mapa.");
            }

            // Must run after ClearIndex above, which empties ProfileByIndex; the reverse order
            // would leave no profiles.
            BuildProfiles(s);

            var gen = dm.CaveLevelGenerator != null ? dm.CaveLevelGenerator.caveLevelGenerationSO : null;
            if (gen != null)
            {
                // The same box CheckDigCell later expands by twice BoundsMargin; here it is only
                // logged.
                var box = new Bounds(gen.StartingCavePosition + gen.BoundsOffset, gen.BoundsSize);
                Plugin.Log.LogInfo($"Gnomes: limites das passagens: caixa da geração de " +
                    $"({box.min.x:0}, {box.min.y:0}, {box.min.z:0}) a " +
                    $"({box.max.x:0}, {box.max.y:0}, {box.max.z:0}) + margem {DigConfig.BoundsMargin:0} m; " +
                    $"lado da caverna x < {gen.StartingCavePosition.x - 3f:0}; bloco dos jogadores {_cell:0.##} m.");
            }
            if (Plugin.VerboseLog)
            {
                var p = _diggerTransform.position;
                Plugin.Log.LogInfo($"Gnomes: terreno cavável em ({p.x:0.0}, {p.y:0.0}, {p.z:0.0}), " +
                    $"voxel {_voxelScale.y:0.######} m, pedaço de {_sizeOfMesh} voxels, bloco dos jogadores " +
                    $"{_cell:0.##} m (opacidade {s.digOpacity:0.##}), " +
                    $"{(s.digMatterProfiles != null ? s.digMatterProfiles.Length : 0)} perfis de terreno.");
            }
        }

        /// <summary>
        /// Drops every reference to the level. The next IsReady read binds from scratch, and the
        /// next DiggableMask read asks a player again.
        /// </summary>
        public static void Reset()
        {
            ClearIndex();
            _manager = null;
            _digger = null;
            _diggerTransform = null;
            _chunks = null;
            _terrain = null;
            _cellOk = false;
            _lastChunkFrame = -1;
            _pickaxe = null;
            _pickaxeCheckAt = -10f;
            _diggableMask = 0;
        }

        /// <summary>
        /// Clears both per-level indexes and the state that only makes sense for one manager: gnome
        /// hit flags, recent player swings, drop pity counters, the break cooldown, the chest cache
        /// and the profile table.
        /// </summary>
        private static void ClearIndex()
        {
            ClearLevelIndex();
            GnomeHitIndices.Clear();
            _nextVisitedAt = 0;
            System.Array.Clear(RecentDigTimes, 0, RecentDigTimes.Length);
            _recentDigNext = 0;
            GnomeFailCounters.Clear();
            LastBreakAt = -100f;
            _chestCache = System.Array.Empty<TreasureChest>();
            _chestCacheAt = -100f;
            System.Array.Clear(ProfileByIndex, 0, ProfileByIndex.Length);
            _fallbackProfile = null;
        }

        /// <summary>
        /// What the hits of one level built: the hit index, the cells the players know and the
        /// rooms. Emptied when the manager changes and when the level is regenerated under it.
        /// </summary>
        private static void ClearLevelIndex()
        {
            // Each collection listed here is refilled only by Consume, SampleVisited and
            // BuildRooms. _consumed set to 0 makes Consume replay the manager's list from its
            // first entry.
            Hits.Clear();
            HitBuckets.Clear();
            PlayerAirCells.Clear();
            GnomeDugCells.Clear();
            _consumed = 0;
            Visited.Clear();
            Rooms.Clear();
            RoomBuckets.Clear();
            RoomHitBoxes.Clear();
            _roomsBuilt = false;
            _nextRoomsTry = 0;
        }

        // ------------------------------------------------------------------ sampling

        /// <summary>
        /// Follows the players' hits (the only place the server hears about them) and
        /// samples, once in a while, which cells a player can touch.
        /// </summary>
        public static void Tick()
        {
            // Does nothing until IsReady has bound a level, so _manager is non-null in everything
            // below.
            if (!DigConfig.IsEnabled || !IsReady) return;
            try
            {
                // Consume runs first because BuildRooms returns early until every existing hit has
                // been recorded.
                Consume(MaxConsumePerFrame);
                // A failed or deferred room build is retried no sooner than _nextRoomsTry, which
                // BuildRooms sets 2 s ahead.
                if (!_roomsBuilt && Time.time >= _nextRoomsTry) BuildRooms();
                if (Time.time >= _nextVisitedAt)
                {
                    // Player surroundings are sampled twice a second rather than every frame.
                    _nextVisitedAt = Time.time + 0.5f;
                    SampleVisited();
                }
            }
            catch (System.Exception e)
            {
                LogError("rastrear o terreno", e);
            }
        }

        /// <summary>Grid cell under a world point: the same grid the diggers use (centers multiple of <see cref="CellSize"/>).</summary>
        public static Vector3Int CellOf(Vector3 p)
        {
            // Rounds to the nearest cell centre. With a 1 m cell, (2.4, -0.6, 1.7) gives (2, -1,
            // 2). Mathf.RoundToInt rounds exact halves to even, so 0.5 goes to cell 0.
            return new Vector3Int(Mathf.RoundToInt(p.x / _cell), Mathf.RoundToInt(p.y / _cell), Mathf.RoundToInt(p.z / _cell));
        }

        public static Vector3 CenterOf(Vector3Int c) => new Vector3(c.x * _cell, c.y * _cell, c.z * _cell);

        /// <summary>Cell of a creature's body (its feet are at <paramref name="feet"/>).</summary>
        public static Vector3Int BodyCellOf(Vector3 feet) => CellOf(new Vector3(feet.x, feet.y + 0.55f, feet.z));

        public static long KeyOf(Vector3Int c)
        {
            // Packs 21 bits per axis into one long. Negative coordinates wrap through the mask,
            // for example y = -1 becomes 0x1FFFFF. Keys stay distinct only while each coordinate
            // spans fewer than 2^21 cells.
            return ((long)(c.x & 0x1FFFFF) << 42) | ((long)(c.y & 0x1FFFFF) << 21) | (long)(c.z & 0x1FFFFF);
        }

        /// <summary>Real voxels on the domain grid: 0 at the chunk surface, negative underground, positive in the air.</summary>
        public static bool IsAirCell(Vector3Int c)
        {
            // Fails when any of the eight voxels around the centre is not loaded, so unknown
            // terrain never counts as air.
            return TrySampleValue(CenterOf(c), out var v) && v >= AirMargin;
        }

        public static bool IsSolidCell(Vector3Int c)
        {
            // Strictly negative only. Values between 0 and AirMargin are reported as neither air
            // nor solid.
            return TrySampleValue(CenterOf(c), out var v) && v < 0f;
        }

        /// <summary>
        /// A cell a player could know is open air: a cell a player's own hole opened, a cell next to
        /// a player's body that is actually empty, or the inside of a room the players discovered.
        /// A cell a gnome dug never counts.
        /// </summary>
        public static bool IsEvidenceCell(Vector3Int c)
        {
            // The gnome check comes first, so a cell a player also knows stops counting once a
            // gnome has dug it.
            long key = KeyOf(c);
            if (GnomeDugCells.Contains(key)) return false; // a gnome's own dig breaks the trust
            if (PlayerAirCells.Contains(key) || Visited.Contains(key)) return true;
            // airOnly shrinks each room box by one voxel layer, so the room's carved shell is not
            // taken as open air.
            return InDiscoveredRoom(CenterOf(c), 0f, airOnly: true);
        }

        public static bool IsGnomeDug(Vector3Int c) => GnomeDugCells.Contains(KeyOf(c));

        /// <summary>
        /// Where a creature would stand in <paramref name="cell"/>: on the floor under the cell,
        /// with its head under the roof. False when the passage is too low for it.
        /// </summary>
        public static bool TryStandInCell(Vector3Int cell, Transform ignore, out Vector3 stand)
        {
            var center = CenterOf(cell);
            stand = center;
            float half = _cell * 0.5f;
            // The ray starts just under the top of the cell and reaches about 0.55 m below its
            // bottom. That is exactly far enough to find a floor whose feet height lands inside
            // the cell.
            if (!GroundBelow(center + Vector3.up * (half - AirMargin), _cell + 0.6f, ignore, out var ground)) return false;
            float feet = ground.y + 0.55f;
            // Example with a 1 m cell centred at y = 3: the cell spans 2.5–3.5, so the ground must
            // lie between 1.95 and 2.95.
            if (feet < center.y - half || feet > center.y + half) return false; // the floor under the cell isn't walkable there
            if (!PhysicsUtil.CapsuleFits(ground, 0.13f, 0.30f, 0.8f, ignore)) return false;
            stand = ground;
            return true;
        }

        /// <summary>Nearest solid surface straight down from <paramref name="origin"/>.</summary>
        public static bool GroundBelow(Vector3 origin, float length, Transform ignore, out Vector3 ground)
        {
            ground = default;
            // Trigger colliders are ignored. At most 16 hits are examined, and the loop picks the
            // nearest qualifying one, not the first returned.
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, Hits16, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Surfaces with normal.y below 0.45 (steeper than about 63°) are walls, not floor.
                if (Hits16[i].normal.y < 0.45f) continue;
                if (!PhysicsUtil.IsSolid(Hits16[i].collider, ignore)) continue;
                if (Hits16[i].distance < best)
                {
                    best = Hits16[i].distance;
                    ground = Hits16[i].point;
                }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// True when a capsule of the gnome's size can walk from one point to another in a
        /// straight line: nothing solid in between and the floor doesn't drop or climb too much.
        /// </summary>
        public static bool CanWalkStraight(Vector3 from, Vector3 to, Transform ignore)
        {
            // A height difference over 1.2 m fails before any cast. The later per-step test allows
            // at most 0.6 m per half metre.
            if (Mathf.Abs(to.y - from.y) > 1.2f) return false;
            var horizontal = to - from;
            horizontal.y = 0f;
            float distance = horizontal.magnitude;
            // Points at almost the same horizontal spot count as walkable without any cast.
            if (distance < AirMargin) return true;
            var dir = horizontal / distance;

            // The capsule has radius 0.13 and spans 0.30 to 0.80 m above the higher endpoint, the
            // same body CapsuleFits checks in TryStandInCell.
            float foot = Mathf.Max(from.y, to.y);
            var p0 = new Vector3(from.x, foot + 0.30f + 0.13f, from.z);
            var p1 = new Vector3(from.x, foot + 0.80f - 0.13f, from.z);
            // Don't let trigger-only volumes block the sweep.
            int n = Physics.CapsuleCastNonAlloc(p0, p1, 0.13f, dir, CastHits,
                                                distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (!PhysicsUtil.IsSolid(CastHits[i].collider, ignore)) continue;
                // The only solid hit tolerated is an initial overlap (distance ≤ 0) with an
                // upward-facing surface, which is the floor the capsule already touches.
                if (!(CastHits[i].distance <= 0f && CastHits[i].normal.y > 0.6f)) return false;
            }

            // Follow the floor along the way: no step, hole or cliff can be bigger than the gnome.
            float floor = from.y;
            // Floor samples every 0.5 m, with the last one clamped to the end. For 1.3 m that is
            // three samples, at 0.5, 1.0 and 1.3.
            int steps = Mathf.CeilToInt(distance / 0.5f);
            for (int i = 1; i <= steps; i++)
            {
                var p = from + dir * Mathf.Min(distance, i * 0.5f);
                // Each ray starts 0.9 m above the higher of the last floor and the target, and
                // reaches 2.2 m down, so it sees floors up to 1.3 m below that start.
                if (!GroundBelow(new Vector3(p.x, Mathf.Max(floor, to.y) + 0.9f, p.z), 2.2f,
                                 ignore, out var g)) return false;
                if (Mathf.Abs(g.y - floor) > 0.6f) return false;
                if (SolidBetween(g + Vector3.up * KnownMargin, g + Vector3.up * 0.8f, ignore)) return false; // can't stand there
                floor = g.y;
            }
            // The floor followed along the way must end within 0.6 m of the target height.
            return Mathf.Abs(floor - to.y) < 0.6f;
        }

        /// <summary>Anything solid on the straight line between two points.</summary>
        public static bool SolidBetween(Vector3 from, Vector3 to, Transform ignore)
        {
            var d = to - from;
            float len = d.magnitude;
            // Coincident points report nothing solid, because a zero-length direction cannot be
            // cast.
            if (len < 0.01f) return false;
            d /= len;
            int n = Physics.RaycastNonAlloc(from, d, Hits16, len, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (PhysicsUtil.IsSolid(Hits16[i].collider, ignore)) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ voxel grid (cached per chunk)

        private static int _lastChunkFrame = -1;

        /// <summary>
        /// Floor division for negatives: FloorDiv(-1, 16) = -1, FloorDiv(-16, 16) = -1,
        /// FloorDiv(-17, 16) = -2, while plain C# division would give 0, -1 and -1.
        /// </summary>
        private static int FloorDiv(int a, int b)
        {
            return a < 0 ? -((-a + b - 1) / b) : a / b;
        }

        /// <summary>
        /// Reads one voxel by global voxel index. It keeps the last chunk's array for the rest of
        /// the current frame, so the eight-corner samples and the voxel scans reuse one lookup. A
        /// missing chunk or an index outside the array returns false.
        /// </summary>
        private static bool TryVoxel(int ix, int iy, int iz, out Voxel voxel)
        {
            voxel = default;
            int size = _sizeOfMesh;
            int cx = FloorDiv(ix, size), cy = FloorDiv(iy, size), cz = FloorDiv(iz, size);
            // The cache expires every frame, so arrays replaced by a dig in an earlier frame are
            // fetched again.
            if (_lastChunkFrame != Time.frameCount || cx != _lastCx || cy != _lastCy || cz != _lastCz || _lastArray == null)
            {
                // Invalidated before the lookup, so an early return cannot leave the cache
                // pointing at the previous chunk's coordinates.
                _lastChunkFrame = -1;
                if (_chunks == null || !_chunks.TryGetValue(new Vector3i(cx, cy, cz), out var chunk) || chunk == null) return false;
                var vc = chunk.VoxelChunk;
                if (vc == null || !vc.IsLoaded)
                {
                    // Unloaded chunks are loaded on demand; a chunk that still has no voxel array
                    // afterwards makes the read fail.
                    chunk.LazyLoad();
                    vc = chunk.VoxelChunk;
                }
                if (vc == null || vc.VoxelArray == null || vc.VoxelArray.Length == 0) return false;
                _lastArray = vc.VoxelArray;
                _lastSizeVox = vc.SizeVox;
                _lastVoxelPos = chunk.VoxelPosition;
                _lastCx = cx;
                _lastCy = cy;
                _lastCz = cz;
                _lastChunkFrame = Time.frameCount; // only after everything above is in place: a partial swap would read the old data
            }
            int s = _lastSizeVox;
            int lx = ix - _lastVoxelPos.x, ly = iy - _lastVoxelPos.y, lz = iz - _lastVoxelPos.z;
            if (lx < 0 || ly < 0 || lz < 0 || lx >= s || ly >= s || lz >= s) return false;
            // The array is x-major: with s = 17, local (1, 2, 3) is index 1·289 + 2·17 + 3 = 326.
            int i = lx * s * s + ly * s + lz;
            if (i >= _lastArray.Length) return false;
            voxel = _lastArray[i];
            return true;
        }

        private static int _lastCx, _lastCy, _lastCz;
        private static Voxel[] _lastArray;
        private static int _lastSizeVox;
        private static Vector3i _lastVoxelPos;

        /// <summary>Trilinear sample of the surface value at a world point (negative inside solid, positive in air).</summary>
        public static bool TrySampleValue(Vector3 world, out float value)
        {
            value = 0f;
            if (_diggerTransform == null) return false;
            // Sampling happens in the digger's local space, so a moved or rotated terrain object
            // is handled. The voxel lattice points lie at integer multiples of _voxelScale there.
            var local = _diggerTransform.InverseTransformPoint(world);
            float fx = local.x / _voxelScale.x;
            float fy = local.y / _voxelScale.y;
            float fz = local.z / _voxelScale.z;
            int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy), iz = Mathf.FloorToInt(fz);
            float tx = fx - ix, ty = fy - iy, tz = fz - iz;

            // All eight corners must load; a point on a chunk border whose neighbour is missing
            // yields no value rather than a partial blend.
            if (!TryVoxel(ix, iy, iz, out var c000)
                || !TryVoxel(ix + 1, iy, iz, out var c100)
                || !TryVoxel(ix, iy + 1, iz, out var c010)
                || !TryVoxel(ix + 1, iy + 1, iz, out var c110)
                || !TryVoxel(ix, iy, iz + 1, out var c001)
                || !TryVoxel(ix + 1, iy, iz + 1, out var c101)
                || !TryVoxel(ix, iy + 1, iz + 1, out var c011)
                || !TryVoxel(ix + 1, iy + 1, iz + 1, out var c111)) return false;

            // Trilinear interpolation of the eight corners.
            float xz00 = Mathf.Lerp(c000.Value, c100.Value, tx);
            // Example: local x = 2.6 with a 0.5 voxel gives fx = 5.2, ix = 5 and tx ≈ 0.2, so the
            // blend leans 80 % toward the voxels at index 5.
            float xz10 = Mathf.Lerp(c010.Value, c110.Value, tx);
            float xz01 = Mathf.Lerp(c001.Value, c101.Value, tx);
            float xz11 = Mathf.Lerp(c011.Value, c111.Value, tx);
            value = Mathf.Lerp(Mathf.Lerp(xz00, xz10, ty), Mathf.Lerp(xz01, xz11, ty), tz);
            return true;
        }

        /// <summary>
        /// Picks the lower texture index among the two blended textures whose weight, quantised to
        /// 0–255, is non-zero. Indices of 16 or more are ignored.
        /// </summary>
        private static int TextureIndexOf(Voxel v)
        {
            uint a = v.FirstTextureIndex, b = v.SecondTextureIndex;
            float l = v.NormalizedTextureLerp;
            int best = int.MaxValue;
            // Example: l = 0.5 with a = 3 and b = 7 gives weights 127 and 127, so 3 wins; with l =
            // 0 the second weight is 0 and a is returned.
            if ((int)((1f - l) * 255f) > 0 && a < 16) best = (int)a;
            if ((int)(l * 255f) > 0 && b < 16 && b < (uint)best) best = (int)b;
            return best == int.MaxValue ? 15 : best; // 15 REGOLITH when nothing is painted
        }

        // ------------------------------------------------------------------ what each kind of terrain is

        private static readonly DigMatterProfileSO[] ProfileByIndex = new DigMatterProfileSO[32];
        private static DigMatterProfileSO _fallbackProfile;
        private static DiggingToolDataSO _pickaxe;
        private static float _pickaxeCheckAt = -10f;

        /// <summary>
        /// Builds the texture-index to profile table from profile IDs that parse as integers in
        /// 0–31; for a duplicate ID the first profile is kept. The fallback is always the last
        /// profile in the settings array.
        /// </summary>
        private static void BuildProfiles(DiggingSettingsSO settings)
        {
            System.Array.Clear(ProfileByIndex, 0, ProfileByIndex.Length);
            _fallbackProfile = null;
            var all = settings != null ? settings.digMatterProfiles : null;
            if (all == null || all.Length == 0) return;
            foreach (var p in all)
            {
                if (p == null || !int.TryParse(p.ID, out int index)) continue;
                if (index < 0 || index >= ProfileByIndex.Length) continue;
                if (ProfileByIndex[index] == null) ProfileByIndex[index] = p;
            }
            _fallbackProfile = all[all.Length - 1]; // REGOLITH
        }

        /// <summary>
        /// Out-of-range or unmapped indices, including -1, fall back to the last profile, which is
        /// null only when the settings had none.
        /// </summary>
        public static DigMatterProfileSO ProfileFor(int textureIndex)
        {
            if (textureIndex >= 0 && textureIndex < ProfileByIndex.Length && ProfileByIndex[textureIndex] != null)
                return ProfileByIndex[textureIndex];
            return _fallbackProfile;
        }

        /// <summary>The pickaxe the players actually hold. null until one has been found.</summary>
        public static DiggingToolDataSO PlayersPickaxe
        {
            get
            {
                // The cache is honoured only once a pickaxe exists. Until one is found, each read
                // searches again.
                if (_pickaxe != null && Time.time < _pickaxeCheckAt) return _pickaxe;
                _pickaxeCheckAt = Time.time + 5f;
                DiggingToolDataSO found = null;
                try
                {
                    // Search order: the game's local player, then any local player, then the item
                    // catalog under PickaxeItemId.
                    found = PickaxeOf(GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null);
                    if (found == null)
                    {
                        foreach (var p in FirstPersonController.LocalPlayers)
                        {
                            if ((found = PickaxeOf(p)) != null) break;
                        }
                    }
                    if (found == null) found = Gnomes.World.ItemInfo.Get(PickaxeItemId) as DiggingToolDataSO; // catalog fallback
                }
                catch { /* not yet: keep the last one found */ }
                // A failed search keeps the pickaxe found before, so a null here means none was
                // ever found.
                if (found != null) _pickaxe = found;
                return _pickaxe;
            }
        }

        private static DiggingToolDataSO PickaxeOf(FirstPersonController p)
        {
            // Only the first special item is looked at; if it is not a digging tool, this player
            // gives nothing.
            if (p == null || p.PlayerEquipment == null) return null;
            var items = p.PlayerEquipment.SpecialItemDataList;
            return items != null && items.Count > 0 ? items[0] as DiggingToolDataSO : null;
        }

        /// <summary>How many hits, with the players' pickaxe, it takes to break this kind of terrain.</summary>
        public static int SwingsFor(int textureIndex)
        {
            var profile = ProfileFor(textureIndex);
            var tool = PlayersPickaxe;
            // Without a profile or a pickaxe, 2 hits per dig is assumed.
            float per = profile != null && tool != null ? tool.GetHitsPerDig(profile.terrainType) : 2f;
            // Rounded up and kept in 1–10: 2.3 hits become 3, 0 or a negative become 1, and 14
            // become 10.
            return Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(1f, per)), 1, 10);
        }

        /// <summary>What the terrain is made of at a grid cell: the texture of the nearest solid voxel.</summary>
        public static int TextureIndexAtCell(Vector3Int cell)
        {
            // Returns -1 when the digger is unbound or no voxel in the 3×3×3 block around the cell
            // centre is inside solid ground.
            if (_diggerTransform == null) return -1;
            var local = _diggerTransform.InverseTransformPoint(CenterOf(cell));
            int vx = Mathf.RoundToInt(local.x / _voxelScale.x);
            int vy = Mathf.RoundToInt(local.y / _voxelScale.y);
            int vz = Mathf.RoundToInt(local.z / _voxelScale.z);
            int best = -1, bestDist = int.MaxValue;
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                    for (int c = -1; c <= 1; c++)
                    {
                        int d = a * a + b * b + c * c;
                        // Offsets no closer than the best found are skipped. Ties keep the first
                        // one in loop order, and the centre voxel is tried first among the
                        // closest.
                        if (d >= bestDist) continue;
                        if (TryVoxel(vx + a, vy + b, vz + c, out var v) && v.IsInside)
                        {
                            bestDist = d;
                            best = TextureIndexOf(v);
                        }
                    }
            return best;
        }

        // ------------------------------------------------------------------ the players' digs
        //
        // Every dig ends up in DiggingManager.syncDiggingHits. The entries added while GnomeScope
        // is on are the gnomes' own digs: they are NOT recorded as something the players know.
        // The entries the players made are.

        private static readonly List<HitRecord> Hits = new List<HitRecord>();
        /// <summary>
        /// Maps a 2 m bucket key to the Hits indices whose sphere plus KnownMargin overlaps that
        /// bucket's cube.
        /// </summary>
        private static readonly Dictionary<long, List<int>> HitBuckets = new Dictionary<long, List<int>>();
        /// <summary>
        /// Keys of cells a player's own hole is known to have opened; read by IsEvidenceCell.
        /// </summary>
        private static readonly HashSet<long> PlayerAirCells = new HashSet<long>();
        /// <summary>
        /// Cells gnomes dug, from BreakCell and from recorded gnome hits. IsEvidenceCell refuses
        /// them even when a player also knows them.
        /// </summary>
        private static readonly HashSet<long> GnomeDugCells = new HashSet<long>();
        /// <summary>
        /// Positions in syncDiggingHits added while GnomeScope was set and not yet recorded. Record
        /// removes each one as it consumes it.
        /// </summary>
        private static readonly HashSet<int> GnomeHitIndices = new HashSet<int>();
        /// <summary>
        /// Ring buffer of the last 32 player sphere swings, filled by OnHitAdded and read by
        /// RecentPlayerDigNear.
        /// </summary>
        private static readonly Vector3[] RecentDigPoints = new Vector3[32];
        private static readonly float[] RecentDigTimes = new float[32];
        /// <summary>
        /// How many entries of the manager's syncDiggingHits have been recorded. Consume advances
        /// it, and ClearLevelIndex resets it to 0.
        /// </summary>
        private static int _consumed;
        private static int _recentDigNext;
        /// <summary>
        /// Set only for the duration of BreakCell's dig call. Any hit added while it is on is taken
        /// as a gnome's.
        /// </summary>
        internal static bool GnomeScope;

        private struct HitRecord
        {
            public Vector3 Center;
            public float Radius;
            public bool Gnome;
        }

        /// <summary>
        /// Handles one new entry of a manager's hit list: it is assumed to be the last element.
        /// Hits of a manager other than the current instance, or while gnome digging is disabled,
        /// are ignored entirely.
        /// </summary>
        internal static void OnHitAdded(DiggingManager dm)
        {
            if (dm == null || dm != DiggingManager.Instance || !DigConfig.IsEnabled) return;
            var h = dm.syncDiggingHits.Count - 1;
            if (h < 0) return;
            var hit = dm.syncDiggingHits[h];
            // The index is remembered here because the hit may be recorded later by Tick; Record
            // then looks the flag up by the same index.
            if (GnomeScope)
            {
                GnomeHitIndices.Add(h);
            }
            else if (hit is { ActionType: ActionType.Dig, BrushType: BrushType.Sphere, Instant: false })
            {
                // A player's own swing: the gnomes keep away from it for a moment.
                RecentDigPoints[_recentDigNext] = hit.Position;
                // Overwrites the oldest slot once 32 swings are stored, so only the most recent 32
                // are ever checked.
                RecentDigTimes[_recentDigNext] = Time.time;
                _recentDigNext = (_recentDigNext + 1) % RecentDigPoints.Length;
            }
            // Records right away only when every earlier entry is already recorded, which keeps
            // recording in list order. A backlog is left to Tick.
            if (dm == _manager && _consumed >= h) Consume(64);
        }

        /// <summary>
        /// Records the last hits that were added to the cave's <see cref="DiggingManager"/>:
        /// the players' holes define what they know; the gnomes' own digs are marked apart.
        /// </summary>
        private static void Consume(int max)
        {
            var hits = _manager.syncDiggingHits;
            int total = hits.Count;
            // A shorter list means the level was regenerated, so the player index is rebuilt from
            // entry 0. The gnome flags of hits not yet consumed are kept: the hit that showed the
            // shorter list may already carry one.
            if (total < _consumed) ClearLevelIndex();
            int from = _consumed;
            int end = Mathf.Min(total, from + max);
            // Records entries from _consumed up to at most max further ones, passing each entry's
            // list position so the gnome flag can be matched.
            for (int i = from; i < end; i++) Record(hits[i], i);
            _consumed = end;
        }

        private static void Record(DiggingManager.DiggingHit h, int index)
        {
            // The flag is removed before the checks below, so entries that are not digs also leave
            // no stale flag behind.
            bool byGnome = GnomeHitIndices.Remove(index);
            if (h == null || h.ActionType != ActionType.Dig) return;
            var size = h.DigSize;
            if (h.BrushType == BrushType.Sphere && !h.Instant)
            {
                // The hit sphere uses the largest DigSize component as its radius, gnome or not;
                // Knowledge later tells the two apart with the Gnome flag.
                AddHit(h.Position, Mathf.Max(size.x, Mathf.Max(size.y, size.z)), byGnome);
                if (byGnome)
                {
                    GnomeDugCells.Add(KeyOf(CellOf(h.Position)));
                }
                else
                {
                    // Known air is the dig radius minus one voxel height scaled by opacity.
                    // Example: size.x 1, voxel 0.25 m and opacity 1 give 0.75 m; opacity 0.5 gives
                    // 0.5 m. A result of 0 or less marks nothing.
                    MarkPlayerAir(h.Position,
                        size.x - _voxelScale.y / Mathf.Max(0.01f, h.DigOpacity));
                }
            }
            else if (h.BrushType == BrushType.RoundedCube)
            {
                // DigSize is taken as half-extents here, so the box's full size is twice it.
                var box = new Bounds(h.Position, new Vector3(size.x, size.y, size.z) * 2f);
                RoomHitBoxes.Add(box);
                // After the rooms are mapped, each new cube hole is checked at once; before that,
                // BuildRooms handles all of them in one pass.
                if (_roomsBuilt) AddOrphanRoomIfNeeded(box);
            }
        }

        /// <summary>
        /// Adds a hit and registers it in every bucket overlapped by its sphere's bounding box.
        /// Example: centre x = 3 with radius 1 becomes r = 1.1, spanning 1.9–4.1, which is buckets
        /// 0, 1 and 2 on x.
        /// </summary>
        private static void AddHit(Vector3 center, float radius, bool gnome)
        {
            int idx = Hits.Count;
            Hits.Add(new HitRecord { Center = center, Radius = radius, Gnome = gnome });
            float r = radius + KnownMargin;
            int x0 = Mathf.FloorToInt((center.x - r) / HitBucketSize), x1 = Mathf.FloorToInt((center.x + r) / HitBucketSize);
            int y0 = Mathf.FloorToInt((center.y - r) / HitBucketSize), y1 = Mathf.FloorToInt((center.y + r) / HitBucketSize);
            int z0 = Mathf.FloorToInt((center.z - r) / HitBucketSize), z1 = Mathf.FloorToInt((center.z + r) / HitBucketSize);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        long key = PackBucket(x, y, z);
                        if (!HitBuckets.TryGetValue(key, out var list)) HitBuckets[key] = list = new List<int>(4);
                        list.Add(idx);
                    }
        }

        /// <summary>Marks the cells whose centers lie within <paramref name="air"/> of a player's hole as known air.</summary>
        private static void MarkPlayerAir(Vector3 center, float air)
        {
            // Example: air 0.75 m with 1 m cells gives rr = 1, so the 27 neighbouring cells are
            // tested against a 0.76 m reach from the hole's exact centre.
            if (air <= 0f) return;
            var c = CellOf(center);
            int rr = Mathf.CeilToInt(air / _cell);
            float max = (air + 0.01f) * (air + 0.01f);
            for (int a = -rr; a <= rr; a++)
                for (int b = -rr; b <= rr; b++)
                    for (int d = -rr; d <= rr; d++)
                    {
                        var cell = new Vector3Int(c.x + a, c.y + b, c.z + d);
                        if ((CenterOf(cell) - center).sqrMagnitude <= max) PlayerAirCells.Add(KeyOf(cell));
                    }
        }

        /// <summary>
        /// The same 21-bit packing as KeyOf, applied to bucket coordinates.
        /// </summary>
        private static long PackBucket(int x, int y, int z)
        {
            return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
        }

        private static long BucketOf(Vector3 p, float size)
        {
            return PackBucket(Mathf.FloorToInt(p.x / size), Mathf.FloorToInt(p.y / size), Mathf.FloorToInt(p.z / size));
        }

        /// <summary>What the players know about the air around <paramref name="p"/>.</summary>
        public static AirKnowledge Knowledge(Vector3 p)
        {
            bool gnome = false;
            // Only p's own bucket is searched; that is enough because AddHit registered every hit
            // in all buckets its enlarged sphere touches.
            if (HitBuckets.TryGetValue(BucketOf(p, HitBucketSize), out var list))
            {
                foreach (var idx in list)
                {
                    var h = Hits[idx];
                    float r = h.Radius + KnownMargin;
                    if ((p - h.Center).sqrMagnitude > r * r) continue;
                    // A player hit answers at once. Gnome hits only set a flag, so any player
                    // evidence found later still wins.
                    if (!h.Gnome) return AirKnowledge.Player;
                    gnome = true;
                }
            }
            // Cells marked near a living player and rooms the players discovered also count as
            // player knowledge, checked after the hits.
            if (Visited.Contains(KeyOf(CellOf(p)))) return AirKnowledge.Player;
            if (InDiscoveredRoom(p, KnownMargin)) return AirKnowledge.Player;
            return gnome ? AirKnowledge.Gnome : AirKnowledge.Unknown;
        }

        /// <summary>
        /// Keys of cells confirmed open and in line of sight of a living player. Entries are only
        /// cleared with the level index.
        /// </summary>
        private static readonly HashSet<long> Visited = new HashSet<long>();
        private static float _nextVisitedAt;

        private static void SampleVisited()
        {
            var start = _manager.CaveLevelGenerator.StartingCavePosition;
            foreach (var p in FirstPersonController.LocalPlayers)
            {
                if (p == null || p.PlayerStats == null || p.PlayerStats.isDead) continue;
                var pos = p.transform.position;
                // Positions at or beyond the starting cave position on x are skipped, matching the
                // cave-side rule CheckDigCell applies.
                if (pos.x >= start.x) continue;                 // on the cave side
                if (pos.y > SurfaceY(pos) - 1f) continue;       // on the surface
                var cell = CellOf(pos);
                // A 3×3 column around the player, between 0.9 m below and above the transform
                // position. With 1 m cells and y = 10.2 that is rows 9 to 11.
                int yMin = Mathf.RoundToInt((pos.y - 0.9f) / _cell);
                int yMax = Mathf.RoundToInt((pos.y + 0.9f) / _cell);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        for (int y = yMin; y <= yMax; y++)
                        {
                            var c = new Vector3Int(cell.x + dx, y, cell.z + dz);
                            long key = KeyOf(c);
                            if (Visited.Contains(key)) continue;
                            // Cells already marked skip both the sample and the ray, so repeated
                            // visits stay cheap.
                            var w = CenterOf(c);
                            // Not just "past any hit": the player must be able to walk there (no wall in between).
                            if (TrySampleValue(w, out var v) && v >= AirMargin
                                && !SolidBetween(pos, w, p.transform)) Visited.Add(key);
                        }
            }
        }

        // ------------------------------------------------------------------ the cave's rooms
        //
        // The generated rooms never show up among the players' holes. A room counts as
        // discovered once its compass entry is gone from the compass' pool.

        private static readonly List<Room> Rooms = new List<Room>();
        /// <summary>
        /// Maps a 4 m bucket key to packed room and box indices, roomIndex × 256 + boxIndex.
        /// </summary>
        private static readonly Dictionary<long, List<int>> RoomBuckets = new Dictionary<long, List<int>>();
        /// <summary>
        /// Every cube-brush hole recorded since the level index was cleared. BuildRooms turns the
        /// ones that match no room into rooms of their own.
        /// </summary>
        private static readonly List<Bounds> RoomHitBoxes = new List<Bounds>();
        private static bool _roomsBuilt;
        private static float _nextRoomsTry;

        private sealed class Room
        {
            /// <summary>
            /// Rooms with a null key are never discovered, so digging near them stays blocked for
            /// the whole level.
            /// </summary>
            public string Key;                                  // compass entry id (pattern id + "_" + index); null for loose boxes
            public readonly List<Bounds> Boxes = new List<Bounds>();
        }

        /// <summary>
        /// One voxel height is taken off each side of a room box when only air inside it should
        /// count.
        /// </summary>
        private static float RoomAirShrink => _voxelScale.y; // the outer voxel layer of a room isn't carved from inside

        // Matches the manager's pattern index with the patterns in the scene and builds
        // one room per pattern from its digging points.
        private static void BuildRooms()
        {
            // Another attempt is scheduled 2 s ahead whether or not this one completes.
            _nextRoomsTry = Time.time + 2f;
            if (_consumed < _manager.syncDiggingHits.Count) return; // wait until every hit so far has been recorded
            Rooms.Clear();
            RoomBuckets.Clear();
            var index = _manager.syncDiggingPatternIndex;
            // Each index entry claims the first unused scene pattern with the same id within 0.1 m
            // (squared 0.01). That way two patterns sharing an id are matched one to one.
            var patterns = Object.FindObjectsByType<DiggingPattern>(FindObjectsSortMode.None);
            var used = new bool[patterns.Length];
            int matched = 0;
            for (int i = 0; i < index.Count; i++)
            {
                var p = index[i];
                int pi = -1;
                for (int j = 0; j < patterns.Length; j++)
                {
                    var q = patterns[j];
                    if (used[j] || q == null || q.Id != p.id) continue;
                    if ((q.transform.position - p.position).sqrMagnitude > 0.01f) continue;
                    pi = j;
                    break;
                }
                if (pi < 0) continue;
                used[pi] = true;
                var pattern = patterns[pi];
                IList<DiggingPoint> points = pattern.DiggingPoints;
                // When the pattern's own list is empty, the digging points are taken from its
                // children, inactive ones included.
                if (points == null || points.Count == 0) points = pattern.GetComponentsInChildren<DiggingPoint>(true);
                var room = new Room { Key = p.id + "_" + i.ToString() };
                foreach (var point in points)
                {
                    if (point == null) continue;
                    // The digging point's cuboid, slightly oversized.
                    var half = (Vector3)point.size / 1.95f + new Vector3(KnownMargin, KnownMargin, KnownMargin);
                    // Dividing by 1.95 instead of 2 makes each box a little larger than the
                    // point's size; for a size of 4 the half-extent is 2.051 + 0.1 = 2.151 m.
                    room.Boxes.Add(new Bounds(point.GetDiggerCenter(), half * 2f));
                }
                // A pattern with no usable points gives no room, and it is left out of the matched
                // count.
                if (room.Boxes.Count == 0) continue;
                matched++;
                AddRoom(room);
            }
            _roomsBuilt = true;
            // Cube-brush holes that match no pattern become rooms of their own.
            int before = Rooms.Count;
            // Runs after the pattern rooms exist, so cube holes that a pattern already covers are
            // not added a second time.
            foreach (var box in RoomHitBoxes) AddOrphanRoomIfNeeded(box);
            int orphans = Rooms.Count - before;
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo($"Gnomes: {matched} salas da caverna mapeadas para as passagens dos gnomos " +
                    $"({orphans} cubos sem padrão contam como salas não descobertas).");
        }

        /// <summary>A cube-brush hole that no known room already holds becomes a room that is never discovered.</summary>
        private static void AddOrphanRoomIfNeeded(Bounds box)
        {
            // Any box, from a pattern or an earlier orphan, whose centre is within 0.3 m (squared
            // 0.09) of this box's centre means the hole is already held.
            foreach (var room in Rooms)
            {
                foreach (var b in room.Boxes)
                    if ((b.center - box.center).sqrMagnitude < 0.09f) return;
            }
            AddRoom(new Room { Key = null, Boxes = { box } });
        }

        /// <summary>
        /// Appends the room and registers each of its boxes in every 4 m bucket the box overlaps.
        /// </summary>
        private static void AddRoom(Room room)
        {
            int roomIndex = Rooms.Count;
            Rooms.Add(room);
            // At most 256 boxes per room are indexed: the box index is packed into the low 8 bits.
            for (int bi = 0; bi < room.Boxes.Count && bi < 256; bi++)
            {
                // Boxes past index 255 are not registered, so no point query ever finds them.
                var box = room.Boxes[bi];
                var min = box.min;
                var max = box.max;
                int x0 = Mathf.FloorToInt(min.x / RoomBucketSize), x1 = Mathf.FloorToInt(max.x / RoomBucketSize);
                int y0 = Mathf.FloorToInt(min.y / RoomBucketSize), y1 = Mathf.FloorToInt(max.y / RoomBucketSize);
                int z0 = Mathf.FloorToInt(min.z / RoomBucketSize), z1 = Mathf.FloorToInt(max.z / RoomBucketSize);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                        for (int z = z0; z <= z1; z++)
                        {
                            long key = PackBucket(x, y, z);
                            if (!RoomBuckets.TryGetValue(key, out var idx)) RoomBuckets[key] = idx = new List<int>(2);
                            // Example: box 3 of room 2 is stored as 515; a query decodes it as 515
                            // >> 8 = 2 and 515 & 255 = 3.
                            idx.Add(roomIndex * 256 + bi);
                        }
            }
        }

        private static bool IsDiscovered(Room room)
        {
            // Orphan rooms have no compass entry, so they are always undiscovered.
            if (room.Key == null) return false;
            var compass = CompassManager.Instance;
            // A room counts as discovered only when a compass pool exists and lacks its key;
            // without a compass manager, every room stays undiscovered.
            return compass != null && compass.syncCompassEntriesPool != null
                   && !compass.syncCompassEntriesPool.ContainsKey(room.Key);
        }

        private static bool InDiscoveredRoom(Vector3 p, float margin, bool airOnly = false)
        {
            // Returns false until the rooms are mapped. Only p's own bucket is searched, which
            // suffices because AddRoom registered each box in every bucket it overlaps.
            if (!_roomsBuilt || !RoomBuckets.TryGetValue(BucketOf(p, RoomBucketSize), out var list)) return false;
            foreach (int packed in list)
            {
                var room = Rooms[packed >> 8];
                if (!IsDiscovered(room)) continue;
                var box = room.Boxes[packed & 255];
                // airOnly shrinks the box by RoomAirShrink, and otherwise it is widened by margin.
                var half = box.extents + Vector3.one * (airOnly ? -RoomAirShrink : margin);
                var d = p - box.center;
                if (Mathf.Abs(d.x) <= half.x && Mathf.Abs(d.y) <= half.y && Mathf.Abs(d.z) <= half.z) return true;
            }
            return false;
        }

        /// <summary>Whether a room nobody discovered yet lies within <paramref name="distance"/> of a point.</summary>
        private static bool NearUndiscoveredRoom(Vector3 p, float distance)
        {
            // Until the rooms are mapped, every place counts as near one.
            if (!_roomsBuilt) return true;
            // Searches every bucket within ceil(distance / 4) of p's bucket: for 2 m that is r =
            // 1, a 3×3×3 block.
            float max = distance * distance;
            int bx = Mathf.FloorToInt(p.x / RoomBucketSize);
            int by = Mathf.FloorToInt(p.y / RoomBucketSize);
            int bz = Mathf.FloorToInt(p.z / RoomBucketSize);
            int r = Mathf.CeilToInt(distance / RoomBucketSize);
            for (int x = bx - r; x <= bx + r; x++)
                for (int y = by - r; y <= by + r; y++)
                    for (int z = bz - r; z <= bz + r; z++)
                    {
                        if (!RoomBuckets.TryGetValue(PackBucket(x, y, z), out var list)) continue;
                        foreach (int packed in list)
                        {
                            var room = Rooms[packed >> 8];
                            if (IsDiscovered(room)) continue;
                            // Bounds.SqrDistance is 0 for a point inside the box, so a point
                            // inside an undiscovered room always counts as near it.
                            if (room.Boxes[packed & 255].SqrDistance(p) < max) return true;
                        }
                    }
            return false;
        }

        // ------------------------------------------------------------------ checks a dig place must pass

        /// <summary>Whether a gnome may dig this cell; <paramref name="temporary"/> when it may later.</summary>
        public static bool CheckDigCell(Vector3Int cell, GnomeMover mover, bool trapped, bool escape,
                                        out string reason, out bool temporary)
        {
            // Checks run from the cheapest to the costliest. Every failure before the voxel scan
            // is permanent for this cell, while the player-proximity checks at the end set
            // temporary.
            temporary = false;
            reason = null;
            if (!IsReady)
            {
                reason = "sem partida";
                return false;
            }
            var center = CenterOf(cell);
            var gen = _manager.CaveLevelGenerator.caveLevelGenerationSO;
            var start = gen.StartingCavePosition;

            // Only on the cave's side of its starting point.
            if (center.x >= start.x - 3f)
            {
                reason = "fora do lado da caverna";
                return false;
            }

            // Hard limits: the cave's own box, widened. A cell outside it is not the cave.
            float margin = DigConfig.BoundsMargin;
            var box = new Bounds(start + gen.BoundsOffset, gen.BoundsSize);
            // Bounds.Expand grows the total size, so twice the margin adds one margin on each
            // side.
            box.Expand(2f * margin);
            if (!box.Contains(center))
            {
                reason = $"fora dos limites da caverna (caixa da geração + {margin:0} m)";
                return false;
            }
            // 25 is 5 m squared, measured from the starting cave position and from the mover's
            // cave entry when it has one.
            if ((center - start).sqrMagnitude < 25f
                || (mover != null && mover.HasCaveEntry && (center - mover.CaveEntry).sqrMagnitude < 25f))
            {
                reason = "perto da entrada da caverna";
                return false;
            }
            if (NearStructure(center, 12f, out var what))
            {
                reason = "perto de " + what;
                return false;
            }
            // The terrain surface has to be at least 2 m above the cell centre. With no terrain,
            // SurfaceY is negative infinity and this test never refuses.
            if (center.y > SurfaceY(center) - 2f)
            {
                reason = "perto da superfície";
                return false;
            }
            // Before the rooms are mapped this always refuses, with its own reason text.
            if (NearUndiscoveredRoom(center, 2f))
            {
                reason = _roomsBuilt ? "perto de sala não descoberta" : "salas da caverna ainda não mapeadas";
                return false;
            }
            // Não cavar tão perto de um baú que os jogadores ainda nem viram.
            float chestClear = DigConfig.ChestMeters(trapped);
            if (chestClear > 0.01f && NearUnseenChest(center, chestClear))
            {
                reason = $"perto de baú que nenhum jogador viu (menos de {chestClear:0.#} m)";
                return false;
            }

            // CheckVoxels sets the reason itself when it refuses.
            if (!CheckVoxels(center, escape, out reason)) return false;

            // The player test measures to each player's body segment, not only the feet; see
            // PlayerNear.
            if (PlayerNear(center, 1.2f))
            {
                reason = "jogador perto do bloco";
                temporary = true; // try again when they step away
                return false;
            }
            // Swings from the last 2 s within 2 m, taken from the 32-slot ring.
            if (RecentPlayerDigNear(center, 2f, 2f))
            {
                reason = "jogador cavou perto agora";
                temporary = true;
                return false;
            }
            return true;
        }

        /// <summary>Whether a living enemy is within 10 m of <paramref name="far"/>.</summary>
        public static bool EnemyNearFarSide(Vector3 far) => GnomeCombat.AnyLivingEnemyWithin(far, 10f);

        /// <summary>
        /// The voxels around the block: the solid ones must be breakable with the players' <b>real</b>
        /// pickaxe, and, unless escaping, none of the air around may be unknown to the players.
        /// </summary>
        private static bool CheckVoxels(Vector3 center, bool escape, out string reason)
        {
            // Refuses outright until a pickaxe has been found, since without it no solid voxel can
            // be judged breakable.
            reason = null;
            var tool = PlayersPickaxe;
            if (tool == null)
            {
                reason = "sem a picareta dos jogadores";
                return false;
            }
            var worldToLocal = _diggerTransform.worldToLocalMatrix;
            var localToWorld = _diggerTransform.localToWorldMatrix;
            var local = worldToLocal.MultiplyPoint3x4(center);
            float sx = _voxelScale.x, sy = _voxelScale.y, sz = _voxelScale.z;
            // The scanned index range covers a cube of VoxelScanRadius around the cell centre in
            // local space; the distance test below trims it to a sphere.
            int x0 = Mathf.FloorToInt((local.x - VoxelScanRadius) / sx), x1 = Mathf.CeilToInt((local.x + VoxelScanRadius) / sx);
            int y0 = Mathf.FloorToInt((local.y - VoxelScanRadius) / sy), y1 = Mathf.CeilToInt((local.y + VoxelScanRadius) / sy);
            int z0 = Mathf.FloorToInt((local.z - VoxelScanRadius) / sz), z1 = Mathf.CeilToInt((local.z + VoxelScanRadius) / sz);
            float knownMax = VoxelScanRadius * VoxelScanRadius;
            float solidMax = SolidScanRadius * SolidScanRadius;
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        // The voxel's lattice position in the digger's local space, compared with
                        // the local cell centre.
                        var lp = new Vector3(x * sx, y * sy, z * sz);
                        float d2 = (lp - local).sqrMagnitude;
                        if (d2 > knownMax) continue;
                        // Any unloaded voxel in range refuses the cell, because solid and air
                        // cannot be told apart there.
                        if (!TryVoxel(x, y, z, out var v))
                        {
                            reason = "terreno sem pedaço carregado";
                            return false;
                        }
                        if (v.IsInside)
                        {
                            // Solid voxels between 0.75 and 1.25 m are left alone. Only the inner
                            // ones must be breakable, since only they lie in the dig.
                            if (d2 > solidMax) continue;
                            // A voxel whose GetMaxValue for one voxel height is below a quarter of
                            // that height is refused the same way as one flagged indestructible.
                            if (v.IsIndestructible || v.GetMaxValue(sy) < sy * 0.25f)
                            {
                                reason = "bloco indestrutível";
                                return false;
                            }
                            var profile = ProfileFor(TextureIndexOf(v));
                            if (profile == null)
                            {
                                reason = "terreno sem perfil";
                                return false;
                            }
                            if (profile.terrainType == ETerrainMaterialType.BEDROCK)
                            {
                                reason = "rocha-mãe (BEDROCK)";
                                return false;
                            }
                            // A hits-per-dig value of 0 or less is read as the players' pickaxe
                            // being unable to break this terrain type.
                            if (tool.GetHitsPerDig(profile.terrainType) <= 0f)
                            {
                                // A player would have found that out with this pickaxe and never planned the hole.
                                reason = $"a picareta dos jogadores não quebra {profile.terrainType}";
                                return false;
                            }
                        }
                        else if (!escape)
                        {
                            // Air the players know, from player or gnome hits, visits or
                            // discovered rooms, is accepted. Only Unknown refuses. With escape
                            // set, air is not checked at all.
                            if (Knowledge(localToWorld.MultiplyPoint3x4(lp)) != AirKnowledge.Unknown) continue;
                            reason = "ar desconhecido perto (sala fechada, superfície ou outro buraco)";
                            return false;
                        }
                    }
            return true;
        }

        private static float SurfaceY(Vector3 p)
        {
            // With no terrain there is no surface limit, so negative infinity lets every height
            // pass.
            if (_terrain == null || _terrain.terrainData == null) return float.NegativeInfinity;
            // SampleHeight gives the height relative to the terrain object, so the object's y is
            // added to get a world height.
            return _terrain.SampleHeight(p) + _terrain.transform.position.y;
        }

        /// <summary>
        /// Checks the listed level structures in a fixed order, then the player spawn, then the
        /// current fairy. The first one closer than distance names itself in what.
        /// </summary>
        private static bool NearStructure(Vector3 p, float distance, out string what)
        {
            what = null;
            float max = distance * distance;
            var level = LevelManager.Instance;
            if (level != null)
            {
                if (Near(level.Wall, p, max)) { what = "muralha"; return true; }
                if (Near(level.King, p, max)) { what = "rei"; return true; }
                if (Near(level.Forge, p, max)) { what = "Forja"; return true; }
                if (Near(level.Crafter, p, max)) { what = "bancada"; return true; }
                if (Near(level.CampFire, p, max)) { what = "fogueira"; return true; }
                if (level.playerSpawn != null && (level.playerSpawn.position - p).sqrMagnitude < max)
                {
                    what = "nascimento dos jogadores";
                    return true;
                }
            }
            var fairy = FairyEntity.Current;
            if (fairy != null && (fairy.transform.position - p).sqrMagnitude < max)
            {
                what = "fada dos gnomos";
                return true;
            }
            return false;
        }

        private static bool Near(Component c, Vector3 p, float sqr) => c != null && (c.transform.position - p).sqrMagnitude < sqr;

        private static TreasureChest[] _chestCache = System.Array.Empty<TreasureChest>();
        private static float _chestCacheAt = -100f;

        /// <summary>Um baú que nenhum jogador ainda viu, a menos que <paramref name="distance"/> metros dele.</summary>
        private static bool NearUnseenChest(Vector3 p, float distance)
        {
            // The scene scan for chests runs at most every 2 s; the cached array can hold
            // destroyed chests, which the null test below skips.
            if (Time.time - _chestCacheAt > 2f)
            {
                _chestCacheAt = Time.time;
                _chestCache = Object.FindObjectsByType<TreasureChest>(FindObjectsSortMode.None);
            }
            float max = distance * distance;
            foreach (var c in _chestCache)
            {
                // Opened chests, and chests without a network id, never block digging.
                if (c == null || c.netId == 0 || c.NetworkisOpened) continue;
                if (ChestScanner.IsDiscovered(c.netId)) continue;
                if ((c.transform.position - p).sqrMagnitude < max) return true;
            }
            return false;
        }

        public static bool PlayerNear(Vector3 p, float distance)
        {
            float max = distance * distance;
            foreach (var pl in FirstPersonController.LocalPlayers)
            {
                if (pl == null) continue;
                if (pl.PlayerStats != null && pl.PlayerStats.isDead) continue;
                var t = pl.transform.position;
                // Body volume (horizontal distance to its centre axis + vertical distance to its capsule ends), not its feet only.
                float y = Mathf.Clamp(p.y, t.y - 0.9f, t.y + 0.9f);
                // Clamping p.y into t.y ± 0.9 measures distance to the body's vertical segment. A
                // point 1.5 m above the transform position is judged at 0.9 m up, so only its 0.6
                // m excess and the horizontal gap count.
                if ((new Vector3(t.x, y, t.z) - p).sqrMagnitude < max) return true;
            }
            return false;
        }

        /// <summary>Some player dug near this place a short while ago.</summary>
        private static bool RecentPlayerDigNear(Vector3 p, float distance, float seconds)
        {
            float since = Time.time - seconds;
            float max = distance * distance;
            for (int i = 0; i < RecentDigPoints.Length; i++)
            {
                // Empty slots hold time 0 after ClearIndex and are skipped, and so are swings
                // older than the window.
                if (RecentDigTimes[i] <= 0f || RecentDigTimes[i] < since) continue;
                if ((RecentDigPoints[i] - p).sqrMagnitude < max) return true;
            }
            return false;
        }

        /// <summary>
        /// Time of the last gnome dig, set by BreakCell and read by CanBreakNow.
        /// </summary>
        public static float LastBreakAt { get; private set; } = -100f;

        /// <summary>
        /// Failed drop rolls in a row per terrain type; each failure raises the next roll's chance
        /// in RollDrop, and a success resets it to 0.
        /// </summary>
        private static readonly Dictionary<ETerrainMaterialType, int> GnomeFailCounters = new Dictionary<ETerrainMaterialType, int>();

        /// <summary>At most one breaking swing every second: gnomes don't dig fast.</summary>
        public static bool CanBreakNow => Time.time - LastBreakAt >= 1f;

        public struct BreakInfo
        {
            /// <summary>
            /// Set when BreakCell found the cell already open and dug nothing; TextureIndex is then
            /// -1 and no drop is rolled.
            /// </summary>
            public bool AlreadyOpen;
            public int TextureIndex;
            public Vector3 Point;
            public Vector3 Normal;
            /// <summary>
            /// Item id of the drop spawned by this break, or null when nothing dropped.
            /// </summary>
            public string DropId;
        }

        private static int _diggableMask;

        private static int DiggableMask
        {
            get
            {
                // Only a non-zero mask is cached. When the player's mask is missing or 0, the
                // default layers are used for this call and the lookup is tried again next time.
                if (_diggableMask != 0) return _diggableMask;
                var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
                if (player == null)
                {
                    foreach (var p in FirstPersonController.LocalPlayers)
                    {
                        if (p != null) { player = p; break; }
                    }
                }
                int m = player != null && player.FPSSettingsSO != null ? player.FPSSettingsSO.diggableLayerMask.value : 0;
                _diggableMask = m;
                return m != 0 ? m : Physics.DefaultRaycastLayers;
            }
        }

        /// <summary>The face the players would have to dig through to reach this cell, seen from here.</summary>
        public static bool TrySurfaceHit(Vector3 from, Vector3Int cell, Transform ignore, out RaycastHit hit)
        {
            // Casts toward the cell centre and 0.6 m beyond it on the diggable layers, and keeps
            // the nearest solid hit.
            hit = default;
            var target = CenterOf(cell);
            var d = target - from;
            float len = d.magnitude;
            // An origin within 5 cm of the centre has no usable direction, so no face is reported.
            if (len < AirMargin) return false;
            d /= len;
            int n = Physics.RaycastNonAlloc(from, d, Hits16, len + 0.6f, DiggableMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (Hits16[i].distance >= best) continue;
                if (!PhysicsUtil.IsSolid(Hits16[i].collider, ignore)) continue;
                best = Hits16[i].distance;
                hit = Hits16[i];
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Breaks a cell and the materials a real player would get from it.
        /// <paramref name="enlarge"/>: dig the cell even when it is already open.
        /// </summary>
        public static bool BreakCell(Vector3Int cell, Vector3 from, Transform ignore, bool enlarge,
                                     out BreakInfo info, out string reason)
        {
            // On success info tells the caller what happened. Either the cell was already open and
            // nothing changed, or a gnome hit was issued and, on first reach, a drop was rolled.
            info = default;
            reason = null;
            if (!IsReady || !DigConfig.IsEnabled)
            {
                reason = "desligado";
                return false;
            }
            var center = CenterOf(cell);
            var settings = _manager.DiggingSettingsSO;

            info.Point = center;
            // Until a surface is hit, the normal points from the cell toward the digger, or
            // straight up when both points coincide.
            info.Normal = (from - center).sqrMagnitude > 0.0001f ? (from - center).normalized : Vector3.up;

            // If the sample fails, the cell is treated as not open, so a dig is attempted.
            bool already = TrySampleValue(center, out var before) && before >= AirMargin;
            if (already && !enlarge)
            {
                info.AlreadyOpen = true;
                info.TextureIndex = -1;
                return true;
            }

            // The texture comes from the surface hit first, but only on a voxel chunk object;
            // otherwise, and on any error, the nearest solid voxel of the cell decides.
            int texture = -1;
            if (TrySurfaceHit(from, cell, ignore, out var hit))
            {
                info.Point = hit.point;
                info.Normal = hit.normal;
                try
                {
                    if (hit.collider != null && hit.collider.GetComponent<ChunkObject>() != null)
                        texture = DiggingManager.GetMicroSplatIndex(hit, _terrain);
                }
                catch { /* decide by the cell below */ }
            }
            if (texture < 0) texture = TextureIndexAtCell(cell);

            // A missing profile does not stop the dig: it proceeds, and RollDrop then returns no
            // drop.
            var profile = ProfileFor(texture);
            if (profile != null && profile.terrainType == ETerrainMaterialType.BEDROCK)
            {
                reason = "rocha-mãe (BEDROCK)";
                return false;
            }
            info.TextureIndex = texture;

            // Set just before the manager's dig entry point, so a hit added during that call is
            // taken by OnHitAdded as a gnome hit. The finally clears it even when the call throws.
            GnomeScope = true;
            try
            {
                // The same entry the players' dig command goes through, with no player attached.
                _manager.UserCode_CmdDigGround__Vector3__BrushType__ActionType__Int32__Single__float3__Boolean__Boolean__Boolean__FirstPersonController(
                    center, BrushType.Sphere, ActionType.Dig, settings.textureID, settings.digOpacity,
                    new Unity.Mathematics.float3(settings.diggSize), false, false, false, null);
            }
            finally
            {
                GnomeScope = false;
            }
            LastBreakAt = Time.time;
            // The cell is marked gnome-dug directly as well, not only through the recorded hit, so
            // IsEvidenceCell refuses it at once.
            GnomeDugCells.Add(KeyOf(cell));

            // Read before AddLocalDiggedPoint below; swapping the two lines would make every dig
            // look already reached, and no drop would ever be rolled.
            bool firstReach = !already && !_manager.IsLocalDiggedPoint(center);
            _manager.AddLocalDiggedPoint(center);
            ItemScanner.NoteTerrainChanged(center);

            if (firstReach)
            {
                // Drops are offset along the dig direction snapped to an axis, the same value the
                // drop position uses in RollDrop.
                var axisDir = _manager.SnapDirToAxis(center - from);
                info.DropId = RollDrop(profile, center, axisDir, info.Normal);
            }
            return true;
        }

        /// <summary>Server-side drop roll: the terrain kind's resources and chances.</summary>
        private static string RollDrop(DigMatterProfileSO profile, Vector3 hitPoint, Vector3 axisDir, Vector3 normal)
        {
            if (profile == null || ItemManager.Instance == null) return null;
            GnomeFailCounters.TryGetValue(profile.terrainType, out int fails);
            // Example: baseChance 0.2 and increasePerFail 0.1 after three misses give 0.5.
            // Random.value above 0.5 misses again and raises the count to 4.
            float chance = profile.baseChance + fails * profile.increasePerFail;
            if (Random.value > chance)
            {
                GnomeFailCounters[profile.terrainType] = fails + 1;
                return null;
            }
            GnomeFailCounters[profile.terrainType] = 0;

            var (item, amount) = profile.GetRandomResource();
            if (item == null) return null;
            var pos = hitPoint + axisDir * item.spawnForwardOffset;
            // Scrap items spawn one pickup of the item itself but return the id of the item it
            // produces.
            if (item.isScrapItem)
            {
                if (item.itemProduced == null) return null;
                var pickup = ItemManager.Instance.ServerInstantiatePickableItem(item.itemID, 1, pos);
                if (pickup == null) return null;
                ItemScanner.MarkDiscovered(pickup);
                if (pickup is ScrapPickableItem scrap)
                {
                    // The scrap is turned so its right axis faces the surface normal, then tilted
                    // by up to 15° about a random axis.
                    scrap.transform.rotation = Quaternion.FromToRotation(Vector3.right, normal)
                        * Quaternion.AngleAxis(Random.Range(-15f, 15f), Random.onUnitSphere);
                    if (item.disableGravityOnSpawn) scrap.DisableGravity();
                    scrap.SetBonusScrapItem(0);
                }
                return item.itemProduced.itemID;
            }
            // Non-scrap resources spawn amount separate pickups; pickups that fail to spawn are
            // skipped without affecting the returned id.
            for (int i = 0; i < amount; i++)
            {
                var pickup = ItemManager.Instance.ServerInstantiatePickableItem(item.itemID, 1, pos);
                if (pickup == null) continue;
                ItemScanner.MarkDiscovered(pickup);
                if (item.disableGravityOnSpawn) pickup.DisableGravity();
                if (item.applyRandomImpulse)
                {
                    var rnd = Random.insideUnitCircle;
                    pickup.ServerApplyForce(Vector3.up * 2f + new Vector3(rnd.x, 0f, rnd.y) * 3f);
                }
            }
            // The id is returned whenever amount is positive, even if some pickups failed to
            // spawn.
            return amount > 0 ? item.itemID : null;
        }

        private static void LogError(string what, System.Exception ex)
        {
            // Uses unscaled time so the 10 s throttle also holds while the game is paused or
            // time-scaled; errors inside the window are dropped, not queued.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Gnomes: erro ({what}): {ex}");
        }
    }
}
