/*
 * Drives two effects around the current fairy, each a per-frame MonoBehaviour that reads
 * FairyEntity.Current and the plugin settings, and hides itself when there is no fairy, the effect
 * is off, the wanted count is zero or the local player is out of range. The firefly swarm packs
 * every firefly and its trail into one dynamic mesh. Its vertices are rewritten each LateUpdate,
 * and its UVs are re-uploaded only when a copy's glow level or hue changes. The garden pools plant
 * objects, births each one at a raycast ground point clear of the others, scales it through grow,
 * hold and shrink phases, and then parks it until a respawn delay passes. FairyGarden reuses the
 * swarm's PlayerNear and OnScreen helpers, so both share one per-frame cache of frustum planes.
 * Exceptions inside each update are caught and logged at most once every ten seconds per
 * component.
 */
using UnityEngine;

namespace Gnomes.World
{
    /// <summary>A glowing insect swarm around the fairy. It follows the fairy, circles
    /// faster and tighter while the fairy is excited, and hides when no local player
    /// is near.</summary>
    [DefaultExecutionOrder(670)]
    internal class FairyFireflies : MonoBehaviour
    {
        /// <summary>
        /// Bounds both the wanted count and the _flies array, and is also the exclusive upper bound
        /// of the random hue index, so hues run from 0 to 15.
        /// </summary>
        public const int MaxCount = 16;

        // Each firefly is drawn as a head plus a short trail of smaller, dimmer copies.
        private const int TrailNodes = 3;
        /// <summary>
        /// Four copies per firefly, so firefly i owns mesh copies i*4 (the head) through i*4+3 (the
        /// trail).
        /// </summary>
        private const int Copies = TrailNodes + 1;
        /// <summary>
        /// Seconds of look-back per trail node: node 0 samples 0.055 s back, node 1 0.11 s and node
        /// 2 0.165 s.
        /// </summary>
        private const float TrailLag = 0.055f;
        private const float NearDistance = 34f;
        private const float EffectRadius = 3.2f;

        /// <summary>
        /// Holds random orbit, drift and blink parameters from Create, plus Angle and BlinkT, which
        /// LateUpdate advances every drawn frame.
        /// </summary>
        private sealed class Firefly
        {
            public float Radius, Height, Speed, Tight, Size, Angle;
            public float DriftR, DriftRPhase, DriftY, DriftYPhase, DriftA, DriftAPhase;
            public float BlinkPeriod, BlinkPhase, BlinkT, OnFraction;
            public int Hue;
        }

        /// <summary>
        /// Filled lazily in LateUpdate and never cleared by Build, so changing the count keeps
        /// existing fireflies' parameters.
        /// </summary>
        private readonly Firefly[] _flies = new Firefly[MaxCount];
        /// <summary>
        /// Firefly count the mesh arrays were sized for; -1 makes the first Build allocate.
        /// </summary>
        private int _builtFor = -1;

        private Transform _root;
        private Mesh _mesh;
        private MeshRenderer _renderer;

        private Vector3[] _baseVertices, _baseNormals;
        private int[] _baseTriangles;

        // Scaled mesh copies of the base dot. UVs choose glow level and hue per copy.
        private Vector3[] _vertices;
        private Vector2[] _uvs;
        /// <summary>
        /// Last level and hue written per copy, so Draw can skip unchanged UVs; Build seeds the
        /// level with -1 so the first Draw always writes.
        /// </summary>
        private int[] _copyLevel, _copyHue;
        private bool[] _copyHidden;
        /// <summary>
        /// Set by Draw when any copy's UVs change, so SetUVs runs only on those frames.
        /// </summary>
        private bool _uvDirty;
        /// <summary>
        /// Spans 4 units each way from the root. Orbit radius is at most 2.1 plus 0.45 of drift,
        /// which keeps the whole swarm inside the box.
        /// </summary>
        private static readonly Bounds SwarmBounds = new Bounds(Vector3.zero, Vector3.one * 8f);

        /// <summary>
        /// True once Hide has disabled the renderer, so repeated Hide calls do nothing until a
        /// frame draws again.
        /// </summary>
        private bool _hidden;
        private float _nextErrorLog;

        /// <summary>
        /// Glow levels for emissions 0.9, 0.68 and 0.46; through LevelFor these become 3, 2 and 1,
        /// so the trail dims along its length.
        /// </summary>
        private static readonly int[] TrailLevel = BuildTrailLevels();

        private static int[] BuildTrailLevels()
        {
            int[] levels = new int[TrailNodes];
            for (int i = 0; i < TrailNodes; i++) levels[i] = LevelFor(0.9f - i * 0.22f);
            return levels;
        }

        private static bool On => Plugin.FairyFireflies;
        /// <summary>
        /// Clamped to 0..16; zero or a negative setting makes LateUpdate hide the swarm.
        /// </summary>
        private static int Wanted => Mathf.Clamp(Plugin.FairyFireflyCount, 0, MaxCount);

        /// <summary>
        /// Releases the mesh and the root object that Build created, because the root survives
        /// scene loads.
        /// </summary>
        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_root != null) Destroy(_root.gameObject);
        }

        private void LateUpdate()
        {
            try
            {
                FairyEntity fe = FairyEntity.Current;
                int want = Wanted;

                if (fe == null || !On || want <= 0 || !PlayerNear(fe.transform.position, NearDistance))
                {
                    Hide();
                    return;
                }

                Vector3 center = fe.BodyWorld;
                // Off screen, the frame returns without hiding or advancing anything, so Angle and
                // BlinkT pause and the renderer keeps its last state.
                if (!OnScreen(center, EffectRadius)) return;
                // Build fails while the dot geometry or material is unavailable; the frame is then
                // skipped.
                if (!Build(want)) return;
                _hidden = false;

                _root.position = center;
                // Unscaled time keeps the swarm moving when the time scale changes, and the 0.1 s
                // cap stops a long hitch from jumping every orbit at once.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                float now = Time.unscaledTime;
                float excited = fe.Excitement;

                for (int i = 0; i < want; i++)
                {
                    Firefly f = _flies[i] ?? (_flies[i] = Create(i));

                    // Excitement spins the orbit faster and speeds up the blinking.
                    f.Angle = Mathf.Repeat(f.Angle + f.Speed * Speedup(excited) * dt, Mathf.PI * 2f);
                    // At excitement 1 the blink clock runs 2.8 times as fast.
                    f.BlinkT += dt * (1f + excited * 1.8f);

                    int copy = i * Copies;
                    float b = Blink(f, excited);

                    if (b <= 0.03f)
                    {
                        // A dark firefly collapses the head and all trail copies.
                        for (int node = 0; node < Copies; node++) Collapse(copy + node);
                        continue;
                    }

                    // The head shrinks as it dims: at b = 0.5 with no excitement the size is 0.725
                    // of Size, and full excitement adds 35 percent.
                    float size = f.Size * (0.45f + 0.55f * b) * (1f + excited * 0.35f);
                    // Head emission runs from 1.1 to 3.8. At b = 1 LevelFor gives 15; near the
                    // 0.03 cutoff it gives about 4.
                    Draw(copy, Sample(f, now, 0f, excited), size, f.Hue, LevelFor(1.1f + 2.7f * b));

                    // Only a bright enough head shows its trail.
                    bool showTrail = b > 0.16f;
                    for (int node = 0; node < TrailNodes; node++)
                    {
                        // Each node is smaller by TrailScale and sampled further back in time, so
                        // the copies trail behind the head along its path.
                        if (showTrail) Draw(copy + 1 + node, Sample(f, now, TrailLag * (node + 1), excited),
                            size * TrailScale(node), f.Hue, TrailLevel[node]);
                        else Collapse(copy + 1 + node);
                    }
                }

                // Vertices are uploaded every frame, but UVs only when a Draw changed them.
                _mesh.SetVertices(_vertices);
                if (_uvDirty) { _uvDirty = false; _mesh.SetUVs(0, _uvs); }
                // A fixed box around the swarm is used for culling.
                _mesh.bounds = SwarmBounds;
                // Re-enabled each drawn frame because Hide only turns the renderer off.
                _renderer.enabled = true;
            }
            catch (System.Exception ex) { LogError("vaga-lumes da fada", ex); }
        }

        /// <summary>
        /// Orbit speed multiplier: 1 at rest, rising linearly to 3.4 at excitement 1.
        /// </summary>
        private static float Speedup(float excited) => 1f + excited * 2.4f;

        /// <summary>
        /// Fraction of the head size for each trail node: 0.62, then 0.4, then 0.26 for any later
        /// node.
        /// </summary>
        private static float TrailScale(int node)
        {
            switch (node) { case 0: return 0.62f; case 1: return 0.4f; default: return 0.26f; }
        }

        /// <summary>
        /// Returns a position relative to the root. With lag &gt; 0, the angle is rewound by the
        /// current speed times lag, and the drift sines are evaluated at now - lag. The angle
        /// wobbles by up to 0.8 rad, the radius by 0.45 and the height by 0.28.
        /// </summary>
        private static Vector3 Sample(Firefly f, float now, float lag, float excited)
        {
            float t = now - lag;
            float angle = f.Angle - f.Speed * Speedup(excited) * lag
                        + Mathf.Sin(t * f.DriftA + f.DriftAPhase) * 0.8f;
            float r = f.Radius + Mathf.Sin(t * f.DriftR + f.DriftRPhase) * 0.34f
                  + Mathf.Sin(t * f.DriftR * 2.7f) * 0.11f;
            float y = f.Height + Mathf.Sin(t * f.DriftY + f.DriftYPhase) * 0.28f;
            // Excitement pulls the radius toward Tight and the height toward 30 percent of itself.
            // At excitement 1, k is 0.85, so a radius of 2.0 with Tight 0.5 becomes 0.725.
            if (excited > 0.001f)
            {
                float k = excited * 0.85f;
                r = Mathf.Lerp(r, f.Tight, k);
                y = Mathf.Lerp(y, y * 0.3f, k);
            }
            // The orbit lies in the XZ plane around the fairy's body, and y sets the height above
            // or below it.
            return new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r);
        }

        private static float Blink(Firefly f, float excited)
        {
            // Quick ramp up, hold, fade out, then dark until the next period.
            float phase = Mathf.Repeat(f.BlinkT / f.BlinkPeriod + f.BlinkPhase, 1f);
            float b;
            if (phase < 0.1f) b = phase / 0.1f;
            else if (phase < f.OnFraction) b = 1f;
            else if (phase < f.OnFraction + 0.28f) b = 1f - (phase - f.OnFraction) / 0.28f;
            else b = 0f;
            // A fast flicker scales brightness between 0.72 and 1.0.
            b *= 0.86f + 0.14f * Mathf.Sin(f.BlinkT * 9f + f.BlinkPhase * 6.3f);
            // At full excitement a dark firefly still reaches 0.6, above the 0.03 cutoff, so an
            // excited swarm never goes dark.
            if (excited > 0.001f) b = Mathf.Lerp(b, 0.6f + 0.4f * b, excited);
            return Mathf.Clamp01(b);
        }

        /// <summary>
        /// Maps emission onto levels 0..15, where Peak 3.8 gives 15; for example, 1.9 gives
        /// round(8) - 1 = 7.
        /// </summary>
        private static int LevelFor(float emission)
        {
            const float Peak = 3.8f;
            return Mathf.Clamp(Mathf.RoundToInt(emission / Peak * 16f) - 1, 0, 15);
        }

        /// <summary>
        /// Places the copy's vertices at position, scaled by size, in the vertex block starting at
        /// copy * verts. It clears the hidden flag and rewrites UVs only when the level or hue
        /// differs from the last ones written.
        /// </summary>
        private void Draw(int copy, Vector3 position, float size, int hue, int level)
        {
            int verts = _baseVertices.Length;
            int start = copy * verts;

            for (int i = 0; i < verts; i++) _vertices[start + i] = position + _baseVertices[i] * size;

            _copyHidden[copy] = false;

            if (_copyLevel[copy] == level && _copyHue[copy] == hue) return;
            _copyLevel[copy] = level;
            _copyHue[copy] = hue;
            Vector2 uv = VoxelLibrary.FairyDotUv(hue, level);
            for (int i = 0; i < verts; i++) _uvs[start + i] = uv;
            _uvDirty = true;
        }

        /// <summary>
        /// Moving every vertex of the copy to the root origin makes its triangles degenerate, so
        /// nothing of it is visible.
        /// </summary>
        private void Collapse(int copy)
        {
            // An already-collapsed copy costs nothing.
            if (_copyHidden[copy]) return;
            _copyHidden[copy] = true;

            int verts = _baseVertices.Length, start = copy * verts;
            for (int i = 0; i < verts; i++) _vertices[start + i] = Vector3.zero;
        }

        /// <summary>
        /// Returns at once when already built for this count. Otherwise it fetches the dot, creates
        /// the root and mesh once, and reallocates every per-copy array for want * 4 copies. That
        /// resets all copies to hidden, with zeroed vertices and blank UVs.
        /// </summary>
        private bool Build(int want)
        {
            if (_builtFor == want && _mesh != null) return true;

            VoxelLibrary.GetFairyDot(out Vector3[] baseVertices, out Vector3[] baseNormals, out int[] baseTriangles,
                out Material material);
            // Any failure here leaves earlier arrays and _builtFor unchanged, and LateUpdate skips
            // the frame.
            if (baseVertices == null || baseVertices.Length == 0 || material == null) return false;
            _baseVertices = baseVertices;
            _baseNormals = baseNormals;
            _baseTriangles = baseTriangles;

            if (_root == null)
            {
                GameObject go = new GameObject("Gnomes_FairyFireflies");
                // Keeps the swarm across scene loads; OnDestroy removes it.
                DontDestroyOnLoad(go);
                _root = go.transform;
                _mesh = new Mesh { name = "Gnomes_FairyFirefliesMesh", hideFlags = HideFlags.HideAndDontSave };
                // The swarm rewrites its vertices every frame.
                _mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh = _mesh;
                _renderer = go.AddComponent<MeshRenderer>();
                _renderer.sharedMaterial = material;
                _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _renderer.receiveShadows = false;
                // Starts disabled; LateUpdate enables it only after a full frame has been drawn.
                _renderer.enabled = false;
            }

            int copies = want * Copies, verts = _baseVertices.Length, tris = _baseTriangles.Length;
            _vertices = new Vector3[copies * verts];
            _uvs = new Vector2[copies * verts];
            _copyLevel = new int[copies];
            _copyHue = new int[copies];
            _copyHidden = new bool[copies];
            Vector3[] normals = new Vector3[copies * verts];
            int[] triangles = new int[copies * tris];
            Vector2 blank = VoxelLibrary.FairyDotUv(0, 0);

            for (int copy = 0; copy < copies; copy++)
            {
                _copyLevel[copy] = -1;
                _copyHidden[copy] = true;
                int v = copy * verts;
                for (int i = 0; i < verts; i++) { normals[v + i] = _baseNormals[i]; _uvs[v + i] = blank; }
                int t = copy * tris;
                // Each copy's triangles are the base triangles offset by the copy's first vertex
                // index, so all copies share one index pattern.
                for (int i = 0; i < tris; i++) triangles[t + i] = _baseTriangles[i] + v;
            }

            _mesh.Clear();
            // 16-bit indices cannot address more than 65535 vertices, so a large enough vertex
            // total switches the mesh to 32-bit indices.
            _mesh.indexFormat = copies * verts > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32
                                                       : UnityEngine.Rendering.IndexFormat.UInt16;
            _mesh.SetVertices(_vertices);
            _mesh.SetNormals(normals);
            _mesh.SetUVs(0, _uvs);
            // Bounds are not computed from the geometry; the fixed box is set on the next line.
            _mesh.SetTriangles(triangles, 0, false);
            _mesh.bounds = SwarmBounds;

            _builtFor = want;
            return true;
        }

        /// <summary>
        /// Even indices orbit with a positive speed and odd indices with a negative one. A random
        /// starting BlinkT of up to 3.4 s keeps the fireflies from blinking together.
        /// </summary>
        private static Firefly Create(int index) => new Firefly {
            // Random orbit, drift and blink per firefly; alternate indices orbit the other way.
            Radius = Random.Range(0.75f, 2.1f), Height = Random.Range(-1.2f, 1f),
            Speed = Random.Range(0.3f, 0.85f) * (index % 2 == 0 ? 1f : -1f),
            Tight = Random.Range(0.35f, 0.75f), Size = Random.Range(0.34f, 0.6f),
            Angle = Random.value * Mathf.PI * 2f,
            DriftR = Random.Range(0.07f, 0.19f), DriftRPhase = Random.value * 10f,
            DriftY = Random.Range(0.05f, 0.16f), DriftYPhase = Random.value * 10f,
            DriftA = Random.Range(0.09f, 0.24f), DriftAPhase = Random.value * 10f,
            BlinkPeriod = Random.Range(1.6f, 3.4f), BlinkPhase = Random.value,
            OnFraction = Random.Range(0.42f, 0.6f),
            Hue = Random.Range(0, MaxCount), BlinkT = Random.Range(0f, 3.4f)
        };

        /// <summary>
        /// Only disables the renderer; vertices and firefly state are kept for when the swarm shows
        /// again.
        /// </summary>
        private void Hide()
        {
            if (_hidden) return;
            _hidden = true;
            if (_renderer != null) _renderer.enabled = false;
        }

        /// <summary>
        /// Returns false when there is no GameManager or local player. It compares squared
        /// distances strictly, so a player exactly at the distance is not near.
        /// </summary>
        internal static bool PlayerNear(Vector3 point, float distance = NearDistance)
        {
            // Measured from the local player only.
            FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            return player != null && (player.transform.position - point).sqrMagnitude < distance * distance;
        }

        /// <summary>
        /// Static, so the swarm and the garden share one cached plane set per frame and camera.
        /// </summary>
        private static readonly Plane[] Frustum = new Plane[6];
        private static int _frustumFrame = -1;
        private static Camera _frustumCamera;

        // Frustum test against GnomeCamera.Get(); the planes are cached per frame and camera.
        internal static bool OnScreen(Vector3 world, float radius)
        {
            Camera cam = GnomeCamera.Get();
            if (cam == null) return false;
            if (_frustumFrame != Time.frameCount || _frustumCamera != cam)
            {
                GeometryUtility.CalculateFrustumPlanes(cam, Frustum);
                _frustumFrame = Time.frameCount; _frustumCamera = cam;
            }
            // A sphere counts as off screen only when its center is more than radius behind some
            // plane.
            for (int i = 0; i < Frustum.Length; i++) if (Frustum[i].GetDistanceToPoint(world) < -radius) return false;
            return true;
        }

        /// <summary>
        /// Messages within ten seconds of the last logged one are dropped.
        /// </summary>
        private void LogError(string what, System.Exception ex)
        {
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Gnomes: erro ({what}): {ex}");
        }
    }

    /// <summary>Flowers and mushrooms grow around the fairy's spot while a local
    /// player is near, each with its own pop-in animation and lifetime.</summary>
    [DefaultExecutionOrder(671)]
    internal class FairyGarden : MonoBehaviour
    {
        /// <summary>
        /// Bounds both the plant pool and the wanted count.
        /// </summary>
        public const int MaxPlants = 40;

        private const float NearDistance = 30f;       // never alive further from the fairy than this
        private const float MinRadius = 0.5f;
        private const float MaxRadius = 2.4f;
        private const float MinGap = 0.3f;            // never closer than this to another plant
        private const float OffScreenStep = 0.25f;    // off-screen animation is driven in ticks

        /// <summary>
        /// Pooled plant: its components, its life timings, NextAt as the next birth attempt time
        /// while asleep, and Pos as the birth point used for spacing.
        /// </summary>
        private sealed class Plant
        {
            public Transform T;
            public MeshFilter F;
            public MeshRenderer R;
            public bool Alive;
            public float Age, Grow, Hold, Shrink, Size, Sway, NextAt;
            public Vector3 Pos;
        }

        // Pooled: at most 40 renderers exist, parked while inactive.
        private readonly Plant[] _plants = new Plant[MaxPlants];
        /// <summary>
        /// One past the highest pool index created so far; the loops over existing plants stop
        /// here.
        /// </summary>
        private int _made;

        private Transform _root;
        /// <summary>
        /// The far-off start makes the first active frame count as a move and run the restart path.
        /// </summary>
        private Vector3 _center = new Vector3(float.MaxValue, 0f, 0f);
        private bool _hidden;
        /// <summary>
        /// Off-screen time collected until it reaches OffScreenStep.
        /// </summary>
        private float _offScreen, _nextErrorLog;

        private static bool On => Plugin.FairyGarden;
        private static int Wanted => Mathf.Clamp(Plugin.FairyGardenCount, 0, MaxPlants);

        /// <summary>
        /// Destroying the root also destroys every pooled plant parented under it.
        /// </summary>
        private void OnDestroy()
        {
            if (_root != null) Destroy(_root.gameObject);
        }

        private void Update()
        {
            try
            {
                FairyEntity fe = FairyEntity.Current;
                int want = Wanted;
                // Hysteresis: a hidden garden needs the player within 30 units, but a shown one
                // stays until 34.5, so a player at 32 keeps it without restarting it.
                float near = _hidden ? NearDistance : NearDistance + 4.5f;
                if (fe == null || !On || want <= 0 || !FairyFireflies.PlayerNear(fe.transform.position, near))
                {
                    Hide();
                    return;
                }

                // When the fairy moves, the garden restarts around its new spot.
                Vector3 center = fe.transform.position;
                // A squared distance above 0.25 means the fairy moved more than 0.5 units, and
                // Hide() then sleeps every plant and restaggers its regrowth.
                if ((center - _center).sqrMagnitude > 0.25f) { _center = center; Hide(); }

                // Unscaled and capped at 0.1 s, as in the swarm.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);

                // Off screen, aging advances in OffScreenStep ticks.
                bool visible = FairyFireflies.OnScreen(center + Vector3.up * 0.3f, 3.4f);
                // Example at 60 fps: about 15 frames return early, then one tick applies roughly
                // 0.25 s of aging at once. Births also happen only on these ticks, and without
                // sparkles.
                if (!visible)
                {
                    _offScreen += dt;
                    if (_offScreen < OffScreenStep) return;
                    dt = _offScreen;
                    _offScreen = 0f;
                }
                else _offScreen = 0f;
                // Cleared only after the checks pass, so the next Hide call will run again.
                _hidden = false;

                float now = Time.unscaledTime;

                for (int i = 0; i < want; i++)
                {
                    Plant p = _plants[i] ?? Create(i, now);
                    if (p == null || p.T == null) continue;

                    // Sleeping plants try a birth once NextAt passes; a failed Birth pushes NextAt
                    // forward.
                    if (!p.Alive)
                    {
                        if (now >= p.NextAt) Birth(p, center, now, visible);
                        continue;
                    }

                    p.Age += dt;
                    float life = p.Grow + p.Hold + p.Shrink;
                    // The respawn delay is 0.2 to 2.4 s.
                    if (p.Age >= life) { Sleep(p); p.NextAt = now + Random.Range(0.2f, 2.4f); continue; }

                    float s = p.Size * ScaleAt(p, now);
                    p.T.localScale = new Vector3(s, s, s);
                    // Below scale 0.004 the renderer stays off, so the very start of growth and
                    // the end of shrinking draw nothing.
                    p.R.enabled = s > 0.004f;
                }

                // Park plants beyond a lowered count.
                for (int i = want; i < _made; i++) Sleep(_plants[i]);
            }
            catch (System.Exception ex) { LogError("jardim da fada", ex); }
        }

        /// <summary>
        /// Returns a scale factor from Age. During growth, t runs from -1 to 0 and the curve rises
        /// from 0 to 1, overshooting to about 1.1 near t = -0.42, which is 58 percent of Grow.
        /// </summary>
        private static float ScaleAt(Plant p, float now)
        {
            if (p.Age < p.Grow)
            {
                float t = p.Age / p.Grow - 1f;                      // -1 → 0
                return 1f + 2.7f * t * t * t + 1.7f * t * t;        // back out: the soft "pop"
            }
            float d = p.Age - p.Grow;
            if (d < p.Hold)
            {
                // Breathing: three percent either way, out of sync per plant.
                return 1f + 0.03f * Mathf.Sin(now * 1.4f + p.Sway);
            }
            // Shrinking eases out quadratically: halfway through Shrink, k is 0.5 and the scale is
            // 0.25.
            float k = Mathf.Clamp01((d - p.Hold) / p.Shrink);
            return (1f - k) * (1f - k);
        }

        private void Birth(Plant p, Vector3 center, float now, bool seen)
        {
            // Pick a ground point: a few tries, biased further out, that clears every
            // other plant.
            Vector3 spot = default;
            bool placed = false;
            // Up to four random spots are tried; Sqrt biases the radius toward MaxRadius within
            // the MinRadius..MaxRadius ring.
            for (int t = 0; t < 4 && !placed; t++)
            {
                float ang = Random.value * Mathf.PI * 2f;
                float r = Mathf.Lerp(MinRadius, MaxRadius, Mathf.Sqrt(Random.value));
                spot = center + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                placed = Free(spot, p);
            }
            // Each failure retries later: 0.4 s with no free spot, 0.6 s with no usable ground,
            // and 1 s with no mesh.
            if (!placed) { p.NextAt = now + 0.4f; return; }

            if (!Ground(spot, out Vector3 point, out Vector3 normal)) { p.NextAt = now + 0.6f; return; }

            int variant = PickVariant();

            VoxelLibrary.GetGardenPlant(variant, out Mesh mesh, out Material material);
            if (mesh == null || material == null) { p.NextAt = now + 1f; return; }   // not built yet → try again soon
            p.F.sharedMesh = mesh;
            p.R.sharedMaterial = material;

            // Sunk 0.01 into the surface, tilted to its normal, and given a random yaw.
            p.T.SetPositionAndRotation(point - normal * 0.01f,
                Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, Random.value * 360f, 0f));

            // Variants that GardenIsMoss reports get the larger size range.
            p.Size = VoxelLibrary.GardenIsMoss(variant) ? Random.Range(0.8f, 1.7f) : Random.Range(0.7f, 1.45f);
            p.Grow = Random.Range(0.45f, 0.85f);
            p.Hold = Random.Range(3.5f, 11f);    // turnover: the field changes while being watched
            p.Shrink = Random.Range(0.5f, 1f);
            p.Sway = Random.value * 10f;
            p.Age = 0f;
            p.Pos = point;
            p.Alive = true;

            p.T.localScale = Vector3.zero;
            p.T.gameObject.SetActive(true);
            p.R.enabled = false;                 // revealed by the first pop, not by SetActive

            if (seen) Sparkle(point);
        }

        /// <summary>
        /// Compares horizontal distance only and ignores self and sleeping plants. For example, a
        /// plant 0.2 away on both x and z has a squared gap of 0.08, which is under 0.09, so the
        /// spot is refused.
        /// </summary>
        private bool Free(Vector3 spot, Plant self)
        {
            for (int i = 0; i < _made; i++)
            {
                Plant q = _plants[i];
                if (q == null || q == self || !q.Alive) continue;
                float dx = q.Pos.x - spot.x, dz = q.Pos.z - spot.z;
                if (dx * dx + dz * dz < MinGap * MinGap) return false;
            }
            return true;
        }

        // Ground is a downward ray hit on a static, near-level collider.
        private static bool Ground(Vector3 spot, out Vector3 point, out Vector3 normal)
        {
            point = spot; normal = Vector3.up;
            // The ray starts 1.6 above the spot and travels 4, so it reaches ground down to 2.4
            // below the fairy's height; triggers are ignored.
            if (!Physics.Raycast(spot + Vector3.up * 1.6f, Vector3.down, out RaycastHit hit, 4f,
                GroundMask(), QueryTriggerInteraction.Ignore)) return false;

            Collider c = hit.collider;
            if (c == null || c.attachedRigidbody != null || c is CharacterController) return false;   // bodies, carts, characters
            point = hit.point; normal = hit.normal;
            // A normal.y above 0.55 allows slopes up to about 56 degrees.
            return normal.y > 0.55f;             // step edges and wall tops stay empty
        }

        /// <summary>
        /// Starts as the fallback mask; _nextMask starts at zero, so the first call computes a real
        /// mask.
        /// </summary>
        private static int _groundMask = ~Physics.IgnoreRaycastLayer;
        private static float _nextMask;

        // What the local player can collide with (layer matrix plus the controller's
        // include/exclude layers), minus the player's own layer and the interactable
        // layer. Recomputed at most every two seconds.
        private static int GroundMask()
        {
            if (Time.unscaledTime < _nextMask) return _groundMask;
            _nextMask = Time.unscaledTime + 2f;

            int m = ~Physics.IgnoreRaycastLayer;  // fallback: everything but Ignore Raycast
            FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            CharacterController cc = player != null ? player.Controller : null;
            if (cc != null)
            {
                int self = cc.gameObject.layer, inc = cc.includeLayers.value, exc = cc.excludeLayers.value, eff = 0;
                // Each layer starts from the collision matrix; the include layers then force it on
                // and the exclude layers force it off, so a layer in both ends up excluded.
                for (int l = 0; l < 32; l++)
                {
                    bool ok = !Physics.GetIgnoreLayerCollision(self, l);
                    if ((inc & (1 << l)) != 0) ok = true;
                    if ((exc & (1 << l)) != 0) ok = false;
                    if (ok) eff |= 1 << l;
                }
                eff &= ~(1 << self);

                // Only trusted if it still includes the default layer and, when it
                // exists, the DiggableTerrain layer.
                int dig = LayerMask.NameToLayer("DiggableTerrain");
                if ((eff & 1) != 0 && (dig < 0 || (eff & (1 << dig)) != 0)) m = eff;
            }

            int interactable = GnomeFactory.InteractableLayer();
            // Only positive layer indices are removed, so layer 0 is never masked out here.
            if (interactable > 0) m &= ~(1 << interactable);

            _groundMask = m;
            return m;
        }

        /// <summary>
        /// Random.Range with ints excludes its maximum: 55 percent of births pick variants 0 to 2,
        /// and the rest pick 3 to 6.
        /// </summary>
        private static int PickVariant()
        {
            return Random.value < 0.55f ? Random.Range(0, 3) : Random.Range(3, 7);
        }

        private static readonly Color SparkColor = new Color(0.85f, 1f, 0.6f, 1f);

        /// <summary>
        /// Spawns three sparks with randomized parameters at the birth point, and does nothing when
        /// no GnomeLevelFx instance exists.
        /// </summary>
        private static void Sparkle(Vector3 point)
        {
            GnomeLevelFx fx = GnomeLevelFx.Instance;
            if (fx == null) return;
            for (int i = 0; i < 3; i++)
                fx.SpawnWorldSpark(point, Random.value * Mathf.PI * 2f, Random.Range(0.05f, 0.16f),
                    Random.Range(0.08f, 0.22f), 0.02f, Random.Range(0.18f, 0.4f), Random.Range(0.45f, 0.8f),
                    Random.Range(0.012f, 0.022f), SparkColor, Random.Range(1f, 2f));
        }

        /// <summary>
        /// Creates the root on first use, then adds an inactive child with its own renderer and
        /// records it in the pool and in _made.
        /// </summary>
        private Plant Create(int index, float now)
        {
            if (_root == null)
            {
                GameObject go = new GameObject("Gnomes_FairyGarden");
                DontDestroyOnLoad(go);
                _root = go.transform;
            }

            GameObject child = new GameObject("Plant");
            child.transform.SetParent(_root, false);
            child.SetActive(false);
            Plant p = new Plant {
                T = child.transform, F = child.AddComponent<MeshFilter>(), R = child.AddComponent<MeshRenderer>()
            };
            p.R.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; // tiny plants cast no shadows
            // Plants receive shadows from the scene even though they cast none.
            p.R.receiveShadows = true;
            p.R.enabled = false;

            // First pops are staggered instead of all plants at once.
            p.NextAt = now + index * 0.22f + Random.Range(0f, 0.7f);
            _plants[index] = p;
            if (index >= _made) _made = index + 1;
            return p;
        }

        /// <summary>
        /// Deactivates the plant's object and marks it not alive; its Pos is kept but ignored by
        /// Free.
        /// </summary>
        private static void Sleep(Plant p)
        {
            if (p == null || p.T == null) return;
            p.Alive = false;
            p.R.enabled = false;
            p.T.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs once per hide thanks to _hidden. For example, plant 5 is scheduled to regrow
        /// between 1.1 and 1.8 s later.
        /// </summary>
        private void Hide()
        {
            if (_hidden) return;
            _hidden = true;
            float now = Time.unscaledTime;
            for (int i = 0; i < _made; i++)
            {
                Sleep(_plants[i]);
                // Stagger the next regrowths too, so a patch does not pop in all at once.
                if (_plants[i] != null) _plants[i].NextAt = now + i * 0.22f + Random.Range(0f, 0.7f);
            }
        }

        /// <summary>
        /// Same ten-second log throttle as the swarm, kept separately for this component.
        /// </summary>
        private void LogError(string what, System.Exception ex)
        {
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"Gnomes: erro ({what}): {ex}");
        }
    }
}
