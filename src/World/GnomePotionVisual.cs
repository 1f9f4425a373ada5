/*
 * Drives the client-side potion visuals for every gnome: a bottle parented to the gnome's body
 * that is shaken at the chest while crafting, a scripted drinking sequence, a thrown flask that
 * arcs to its target, and heal numbers and sparkles. Network heal and throw events only record a
 * pose or spawn effects. Each LateUpdate then advances the per-gnome Visual records, flask arcs,
 * debris physics, sounds, sparkles, pooled game effects and floaters, in that order. Effect
 * objects hang under one lazily created child root and are recycled from capped pools by an Active
 * flag. Meshes and materials are static, built once on first use and shared by all instances. Pose
 * methods multiply into the body's local rotation and add to its position rather than overwrite
 * them.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.Server;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gnomes.World
{
    /// <summary>
    /// Visual da poção no cliente: garrafa segura no peito enquanto o gnomo fabrica, gesto de
    /// beber (tira a rolha, goles com som) e depois arremessa a garrafa vazia para trás, que se
    /// estilhaça no chão. A cura mostra um número flutuando acima do gnomo e faíscas (e, se
    /// configurado, o efeito de cura do jogo). O frasco lançado voa em arco até o alvo e
    /// espirra faíscas na chegada. Tudo com malhas voxel próprias e material sem sombra.
    /// </summary>
    [DefaultExecutionOrder(500)]
    internal class GnomePotionVisual : MonoBehaviour
    {
        // ==================== pose ====================
        private const string BottleName = "Gnomes_PotionBottle";
        /// <summary>
        /// Edge length of one bottle voxel in world units, shared by the thrown flask, the
        /// fill-level meshes, the cork and the liquid drops. The flask is 9 voxels tall, so it
        /// measures 0.162, the height used for crafting bubbles and halved for the thrown flask's
        /// model offset.
        /// </summary>
        private const float BottleVoxel = 0.018f;
        /// <summary>
        /// Height of the flask built by BuildBottle: rows 0 to 5 are liquid, rows 6 and 7 are the
        /// glass neck and row 8 is the cork.
        /// </summary>
        private const int BottleHeightVoxels = 9;
        /// <summary>
        /// Upper bound on pooled sparkle objects; once all of them are active, new sparkles are
        /// dropped rather than recycling a live one.
        /// </summary>
        private const int MaxSparkles = 96;
        /// <summary>
        /// Key looked up in the game's VFX pool; PlayGameHealFx plays nothing unless the pool
        /// contains it.
        /// </summary>
        private const string GameHealFxId = "MAGICAL_HEAL_FEEDBACK";
        /// <summary>
        /// Length in seconds of the body recoil after release in PoseThrowing; TickFlasks also adds
        /// it to the timeout for stale throw entries.
        /// </summary>
        private const float FollowThroughSeconds = 0.30f;
        /// <summary>
        /// Base offsets like this go through VoxelLibrary.GnomeStagePoint with the gnome's Stage,
        /// so one constant yields a point suited to each growth stage.
        /// </summary>
        private static readonly Vector3 ChestBase = new Vector3(0f, 0.30f, -0.30f);
        /// <summary>
        /// Where the bottle ends up at the close of the throw windup; PoseThrowing lerps to it from
        /// the chest point.
        /// </summary>
        private static readonly Vector3 ThrowHandBase =
            new Vector3(-0.17f, 0.70f, 0.10f);
        /// <summary>
        /// Liquid shades: the light one marks the top filled row, the dark one the bottom row and
        /// the cells where (x + z) % 5 == 0, and the plain one fills the rest.
        /// </summary>
        private static readonly Color32 Liquid = new Color32(60, 216, 78, 255);
        private static readonly Color32 LiquidDark = new Color32(34, 154, 54, 255);
        private static readonly Color32 LiquidLight = new Color32(156, 255, 154, 255);
        private static readonly Color32 Glass = new Color32(216, 242, 238, 255);
        private static readonly Color32 Cork = new Color32(138, 90, 46, 255);
        private static readonly Color32 SparkleColor = new Color32(140, 255, 122, 255);
        /// <summary>
        /// Cap on pooled thrown flasks; if all are in flight, LaunchFlask returns without showing a
        /// flask, and that throw gets no splash.
        /// </summary>
        private const int MaxFlasks = 8;
        // ==================== geometria e pose da ingestão ====================
        // GRIP é o ponto onde a mão segura o frasco, em coordenadas locais da garrafa.
        // A rotação do frasco é aplicada em torno do GRIP, que permanece imóvel entre as poses.
        private static readonly Vector3 GripLocal = new Vector3(0f, 0.054f, 0f);
        /// <summary>
        /// Bottle mouth in bottle-local space: 8 voxels × 0.018 = 0.144. The drinking poses rotate
        /// the bottle so that this point lands at the gnome's mouth.
        /// </summary>
        private static readonly Vector3 NeckLocal = new Vector3(0f, 0.144f, 0f);
        /// <summary>
        /// Offset of the cork child, at the same height as the neck so the cork's base sits on the
        /// mouth. CorkCenter then adds one voxel to reach the middle of the two-voxel-tall cork
        /// mesh.
        /// </summary>
        private static readonly Vector3 CorkLocal = new Vector3(0f, 0.144f, 0f);
        private static readonly Vector3 CorkCenter = new Vector3(0f, 0.018f, 0f);
        /// <summary>
        /// Added to a grip point to get the right-hand target passed to GnomeArms.Pose, so the hand
        /// sits beside the bottle rather than at its grip point.
        /// </summary>
        private static readonly Vector3 RightHandOut = new Vector3(-0.07f, -0.005f, 0.010f);
        /// <summary>
        /// Same idea for the left hand, relative to the cork's current position while it is twisted
        /// off.
        /// </summary>
        private static readonly Vector3 CorkHandOut = new Vector3(0.045f, 0.005f, 0f);
        /// <summary>
        /// Start of a drink that did not follow crafting: the bottle appears here and moves up to
        /// HoldBase, where it stays at HoldEuler while being uncorked.
        /// </summary>
        private static readonly Vector3 PocketBase = new Vector3(-0.22f, 0.26f, -0.07f);
        private static readonly Vector3 HoldBase = new Vector3(-0.08f, 0.34f, -0.25f);
        private static readonly Vector3 HoldEuler = new Vector3(-6f, 0f, -10f);
        /// <summary>
        /// Hysteresis for the detailed drink. A drink starts in near mode only within 30 units of
        /// the camera, but is downgraded only beyond 45, so a gnome hovering around 30 units does
        /// not flip between modes.
        /// </summary>
        private const float DrinkNearDistance = 30f;
        private const float DrinkFarDistance = 45f;
        /// <summary>
        /// Total length of PoseAfter. Its last phase runs from 1 s to here, 0.22 s, and brings the
        /// hand back to rest.
        /// </summary>
        private const float AfterSeconds = 1.22f;
        /// <summary>
        /// Key poses of the empty bottle after drinking: lowered to the side, wound up high, then
        /// flung. Each has its own rotation.
        /// </summary>
        private static readonly Vector3 SideBase = new Vector3(-0.17f, 0.36f, -0.19f);
        private static readonly Vector3 SideEuler = new Vector3(-15f, 0f, 20f);
        private static readonly Vector3 WindBase = new Vector3(-0.22f, 0.60f, 0.02f);
        private static readonly Vector3 WindEuler = new Vector3(-50f, 0f, 30f);
        private static readonly Vector3 FlingBase = new Vector3(-0.15f, 0.33f, -0.36f);
        private static readonly Vector3 FlingEuler = new Vector3(-130f, 0f, 10f);
        /// <summary>
        /// Hand target after letting go of the bottle. PoseAfter then moves the hand on to the wipe
        /// points.
        /// </summary>
        private static readonly Vector3 FollowBase =
            new Vector3(-0.17f, 0.24f, -0.28f);
        /// <summary>
        /// Ends of the hand sweep across the mouth that plays after the throw.
        /// </summary>
        private static readonly Vector3 WipeRightBase =
            new Vector3(-0.075f, 0.50f, -0.205f);
        private static readonly Vector3 WipeLeftBase =
            new Vector3(0.06f, 0.49f, -0.205f);
        /// <summary>
        /// Time into PoseAfter at which the empty bottle is let go. At 0.31 s this falls inside the
        /// wind-to-fling phase (0.27 to 0.33), just before the hand reaches the fling pose.
        /// </summary>
        private const float ReleaseAt = 0.31f;
        /// <summary>
        /// Height of the fill-level meshes: one less than the 9-voxel flask, because while drinking
        /// the cork is a separate child mesh.
        /// </summary>
        private const int NeckTopVoxels = 8;
        // ==================== efeitos ====================
        private const string GulpSoundId = "DRINK";
        private const string CorkSoundId = "PICKUP_ITEM";
        private const string GlassSoundId = "PICKAXE_HIT_GEM";
        /// <summary>
        /// Colour for rows of a level mesh above the liquid, so a partly drunk bottle shows empty
        /// glass.
        /// </summary>
        private static readonly Color32 GlassEmpty = new Color32(180, 214, 210, 255);
        private static readonly Color32 CorkDark = new Color32(106, 66, 32, 255);
        /// <summary>
        /// Cap on pooled corks, shards, drops, thrown bottles and puddles together; a full pool
        /// makes SpawnDebris return null.
        /// </summary>
        private const int MaxDebris = 40;
        /// <summary>
        /// The database that _potionSoundIndex was built from; when the local player's database
        /// changes, the index is cleared.
        /// </summary>
        private NetworkedAudioDataSo _potionSoundDb;
        private readonly List<PotionSound> _potionSounds = new List<PotionSound>();
        /// <summary>
        /// Maps a sound id to its array index and caches -1 for misses, so a missing id is not
        /// searched for on every call.
        /// </summary>
        private readonly Dictionary<string, int> _potionSoundIndex = new Dictionary<string, int>();
        /// <summary>
        /// Reused sample buffer for ClipOnset, allocated once at 4096 floats.
        /// </summary>
        private float[] _onsetBuffer;
        /// <summary>
        /// Per-clip cache of the leading quiet time in seconds, including 0 when the clip could not
        /// be analysed.
        /// </summary>
        private readonly Dictionary<AudioClip, float> _clipOnsets =
            new Dictionary<AudioClip, float>();
        // ==================== estado ====================
        private readonly Dictionary<int, Visual> _visuals = new Dictionary<int, Visual>();
        /// <summary>
        /// Scratch list, so dead keys can be removed after enumerating _visuals instead of during
        /// it.
        /// </summary>
        private readonly List<int> _dead = new List<int>();
        private readonly List<Sparkle> _sparkles = new List<Sparkle>();
        /// <summary>
        /// Drinking bottle meshes indexed by fill level, 0 empty to 3 full, built by
        /// EnsureDrinkModels and shared by every gnome.
        /// </summary>
        private static Mesh[] _levelMeshes;
        private static Mesh _corkMesh;
        private static Mesh _shardMesh;
        private static Mesh _shardLongMesh;
        private static Mesh _dropMesh;
        private static Mesh _puddleMesh;
        /// <summary>
        /// Thrown flask mesh from EnsureModels. It is separate from the level meshes and has its
        /// own material, _bottleMaterial.
        /// </summary>
        private static Mesh _bottleMesh;
        private static Mesh _sparkleMesh;
        private static Material _bottleMaterial;
        /// <summary>
        /// One material for the level meshes, cork, shards, drops and puddle, because
        /// EnsureDrinkModels builds them all against a single texture.
        /// </summary>
        private static Material _potionMaterial;
        private static Material _sparkleMaterial;
        private readonly List<Floater> _floaters = new List<Floater>();
        private readonly List<GameFx> _gameFx = new List<GameFx>();
        /// <summary>
        /// Throw poses keyed by gnome NetId. OnThrow fills this, TickGnomes reads it to pose the
        /// gnome, and TickFlasks removes entries that are too old.
        /// </summary>
        private readonly Dictionary<uint, ThrowPose> _throws = new Dictionary<uint, ThrowPose>();
        private readonly List<uint> _throwsDone = new List<uint>();
        private readonly List<Flask> _flasks = new List<Flask>();
        private readonly List<Debris> _debris = new List<Debris>();
        /// <summary>
        /// Parent of all pooled effect objects, created on first use under this component.
        /// </summary>
        private Transform _fxRoot;
        private GUIStyle _floaterStyle;
        /// <summary>
        /// Unscaled time before which LogError stays silent.
        /// </summary>
        private float _nextErrorLog;
        /// <summary>
        /// Non-allocating hit buffer for GroundBelow, holding up to 8 hits.
        /// </summary>
        private readonly RaycastHit[] _groundHits = new RaycastHit[8];

        private static Vector3 ChestLocal(int stage) => VoxelLibrary.GnomeStagePoint(stage, ChestBase);

        /// <summary>
        /// The gnome's outer mouth point nudged up 0.005 and back 0.02; only the simplified far
        /// drink pose uses it.
        /// </summary>
        private static Vector3 MouthLocal(int stage) => VoxelLibrary.GnomeMouthOuter(stage) + new Vector3(0f, 0.005f, -0.02f);

        private static Vector3 ThrowHandLocal(int stage) => VoxelLibrary.GnomeStagePoint(stage, ThrowHandBase);

        // ==================== ciclo de vida ====================
        private void Awake()
        {
            // Handlers are bound here and removed with the same method groups in OnDestroy, so a
            // destroyed component no longer receives network events.
            GnomeNet.OnGnomeHeal += OnHeal;
            GnomeNet.OnGnomeThrowPotion += OnThrow;
        }

        private void OnDestroy()
        {
            GnomeNet.OnGnomeHeal -= OnHeal;
            GnomeNet.OnGnomeThrowPotion -= OnThrow;
        }

        /// <summary>
        /// All ticks share one try, so an exception in one skips the ticks after it for that frame
        /// only. LogError reports at most once every 10 seconds.
        /// </summary>
        private void LateUpdate()
        {
            try { TickGnomes(); TickFlasks(); TickDebris(Time.deltaTime); TickPotionSounds();
                TickSparkles(Time.deltaTime); TickGameFx(); TickFloaters(); }
            catch (Exception ex) { LogError("visual da poção", ex); }
        }

        /// <summary>
        /// Per frame, each gnome gets the first mode that claims it, in priority order: the horn
        /// effect hides the bottle, then an active throw pose, then the tail of a drink the server
        /// has already ended, then hidden when neither crafting nor drinking, and finally the
        /// crafting or drinking pose.
        /// </summary>
        private void TickGnomes()
        {
            // Entries whose GameObjects were destroyed are collected first and removed after the
            // loop, because a dictionary cannot change while it is enumerated.
            _dead.Clear();
            foreach (KeyValuePair<int, Visual> kv in _visuals)
                if (kv.Value.Entity == null || kv.Value.Root == null) _dead.Add(kv.Key);
            foreach (int id in _dead) _visuals.Remove(id);

            float dt = Time.deltaTime;
            foreach (GnomeEntity entity in GnomeEntity.All)
            {
                // A bottle is parented to the body renderer's transform, so a gnome without one
                // gets no visual.
                if (entity == null || entity.BodyRenderer == null) continue;
                bool hasState = entity.TryGetState(out GnomeStateMsg s);
                bool crafting = hasState && s.State == GnomeState.CraftingPotion;
                bool drinking = hasState && s.State == GnomeState.DrinkingPotion;
                // v may be null here; it is created lazily and only by the modes that actually
                // show a bottle.
                _visuals.TryGetValue(entity.GetInstanceID(), out Visual v);
                // Enquanto o efeito da buzina é dono do gnomo, a poção fica escondida.
                if (GnomeHornFx.Owns(entity)) { if (v != null) { if (v.Drink.Active) EndDrink(v);
                        SetVisible(v, false); v.State = GnomeState.Idle; v.Progress = 0f; v.Drink.Done = false; }
                    // The throw entry is dropped as well, so a windup that overlaps the horn
                    // effect does not resume afterwards.
                    _throws.Remove(entity.NetId); continue; }
                // O arremesso vem do evento de rede e tem precedência sobre o estado da poção.
                uint id = entity.NetId;
                // NetId 0 is treated as unassigned and never matched against a throw entry.
                if (id != 0 && _throws.TryGetValue(id, out ThrowPose pose))
                {
                    if (v == null)
                    {
                        v = Create(entity);
                        if (v == null) continue;
                        _visuals[entity.GetInstanceID()] = v;
                    }
                    // A throw overrides any drink: EndDrink reattaches the arms and shows the
                    // weapon again, and the bottle is reset to full and corked for the windup.
                    if (v.Drink.Active) EndDrink(v);
                    SetBottle(v, 3, true);
                    // When PoseThrowing returns false (windup timed out or recoil finished), the
                    // entry is removed and the gnome falls through to normal state handling in the
                    // same frame. Otherwise the state is set to Idle, so the next UpdateProgress
                    // snaps to the server value.
                    if (!PoseThrowing(v, entity.BodyRenderer.transform, pose)) _throws.Remove(id);
                    else { v.State = GnomeState.Idle; continue; }
                }
                // After the server has moved the gnome out of DrinkingPotion, a near drink may
                // still finish its last sips and the after sequence. TickDrinkAfter returns true
                // while it still owns the pose.
                if (v != null && v.Drink.Active && !drinking
                    && TickDrinkAfter(v, hasState, in s)) continue;
                // Hiding also resets Progress and Done, so the next crafting or drinking starts
                // from the beginning.
                if (!crafting && !drinking) { if (v != null) { SetVisible(v, false); v.State = GnomeState.Idle;
                        v.Progress = 0f; v.Drink.Done = false; } continue; }
                if (v == null) { v = Create(entity); if (v == null) continue; _visuals[entity.GetInstanceID()] = v; }
                // Read before UpdateProgress overwrites State. It tells TickDrink that the bottle
                // is already in hand at the chest, coming from crafting.
                bool wasCrafting = v.State == GnomeState.CraftingPotion;
                UpdateProgress(v, s, dt);
                Transform body = entity.BodyRenderer.transform;
                if (crafting)
                {
                    if (v.Drink.Active) EndDrink(v);
                    v.Drink.Done = false;
                    SetBottle(v, 3, true); SetVisible(v, true);
                    PoseCrafting(v, body, v.Progress);
                }
                else TickDrink(v, in s, body, wasCrafting);
            }
        }

        /// <summary>
        /// Keeps a smooth client-side progress in 0..1. A state change snaps to the received byte
        /// value (ActionProgress / 255). Otherwise progress advances by dt / ActionSeconds, with at
        /// least 0.1 s as the divisor. When a new message arrives (seq changes), it moves 30%
        /// toward the received value, or snaps if the two differ by more than 0.2. Example: local
        /// 0.50, received 0.60 gives 0.53; received 0.80 jumps straight to 0.80.
        /// </summary>
        private static void UpdateProgress(Visual v, GnomeStateMsg s, float dt)
        {
            // Sequence numbers come from ClientState per NetId; a missing entry counts as 0.
            int seq = ClientState.GnomeStateSeq.TryGetValue(s.NetId, out int q) ? q : 0;
            float recv = s.ActionProgress / 255f;
            if (s.State != v.State) { v.State = s.State; v.Seq = seq; v.Progress = recv; return; }
            v.Progress = Mathf.Min(1f, v.Progress + dt / Mathf.Max(0.1f, s.ActionSeconds));
            if (seq != v.Seq)
            {
                v.Seq = seq;
                v.Progress = Mathf.Abs(recv - v.Progress) > 0.2f
                    ? recv : Mathf.Lerp(v.Progress, recv, 0.30f);
            }
        }

        /// <summary>
        /// Shakes the bottle in a small circle at the chest. The phase ph runs at 13 rad/s, and
        /// ramp eases in over the first 15% of progress, so the 0.025 circle and the 16° wobble
        /// grow from zero. The body pitches by up to -9° and bobs 0.006 at half the shake
        /// frequency.
        /// </summary>
        private void PoseCrafting(Visual v, Transform body, float t)
        {
            float ph = Time.time * 13f;
            float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.15f));
            body.localRotation *= Quaternion.Euler(-9f * ramp, 0f, 0f);
            body.localPosition += new Vector3(0f, Mathf.Sin(ph * 0.5f) * 0.006f, 0f);
            v.Root.localPosition = ChestLocal(v.Entity.Stage) + new Vector3(Mathf.Sin(ph) * 0.025f, 0f, Mathf.Cos(ph) * 0.025f) * ramp;
            v.Root.localRotation = Quaternion.Euler(Mathf.Cos(ph) * 16f * ramp, 0f, Mathf.Sin(ph) * 16f * ramp);
            // Every 0.22 s a sparkle rises from 0.162 above the root, the top of the flask, as a
            // bubble.
            if (Time.time >= v.NextBubble)
            {
                v.NextBubble = Time.time + 0.22f;
                Vector3 mouth = v.Root.TransformPoint(new Vector3(0f, 0.162f, 0f));
                SpawnSparkle(mouth, new Vector3(UnityEngine.Random.Range(-0.08f, 0.08f), UnityEngine.Random.Range(0.35f, 0.6f), UnityEngine.Random.Range(-0.08f, 0.08f)),
                    UnityEngine.Random.Range(0.45f, 0.7f), UnityEngine.Random.Range(0.35f, 0.55f));
            }
        }

        /// <summary>
        /// Simplified drink used beyond the near distance, with no arm posing. ramp rises over the
        /// first 20% of t and falls over the last 12% (0.88 to 1), so the bottle returns to the
        /// chest as the drink ends. gulp takes the positive lobes of a sine with 4.5 periods across
        /// the drink and adds small nods and extra tilt.
        /// </summary>
        private static void PoseDrinking(Visual v, Transform body, float t)
        {
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.20f));
            float release = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.88f) / 0.12f));
            float ramp = rise * release;
            float gulp = Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 9f)) * ramp;
            body.localRotation *= Quaternion.Euler(18f * ramp + 3f * gulp, 0f, 0f);
            body.localPosition += new Vector3(0f, 0.012f * gulp, 0f);
            Quaternion drinkRot = Quaternion.Euler(115f + 6f * gulp, 0f, 0f);
            int stage = v.Entity.Stage;
            // Chosen so that the rotated neck lands on the mouth: Root + drinkRot × NeckLocal
            // equals MouthLocal.
            Vector3 toolPos = MouthLocal(stage) - drinkRot * NeckLocal;
            v.Root.localPosition = Vector3.Lerp(ChestLocal(stage), toolPos, ramp);
            v.Root.localRotation = Quaternion.Slerp(Quaternion.identity, drinkRot, ramp);
        }

        /// <summary>
        /// Two phases keyed on ReleasedAt. Before release, the bottle eases from chest to throw
        /// hand over Windup seconds while the body twists; if no release arrives within Windup + 2
        /// s, it hides and returns false. After release, the held bottle is hidden while the flask
        /// flies, and the body recoils for FollowThroughSeconds, peaking at 35%. Example: f = 0.175
        /// gives rise = SmoothStep(0.5) = 0.5.
        /// </summary>
        private static bool PoseThrowing(Visual v, Transform body, ThrowPose p)
        {
            float now = Time.time;
            if (p.ReleasedAt < 0f)
            {
                if (now - p.Start > p.Windup + 2f) { SetVisible(v, false); return false; }
                float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((now - p.Start) / Mathf.Max(0.05f, p.Windup)));
                body.localRotation *= Quaternion.Euler(14f * w, -10f * w, 0f);
                v.Root.localPosition = Vector3.Lerp(ChestLocal(v.Entity.Stage), ThrowHandLocal(v.Entity.Stage), w);
                v.Root.localRotation = Quaternion.Euler(-35f * w, 0f, 20f * w);
                SetVisible(v, true);
                return true;
            }
            float f = (now - p.ReleasedAt) / FollowThroughSeconds;
            SetVisible(v, false);
            if (f >= 1f) return false;
            float rise = f < 0.35f ? Mathf.SmoothStep(0f, 1f, f / 0.35f) : 1f - Mathf.SmoothStep(0f, 1f, (f - 0.35f) / 0.65f);
            body.localRotation *= Quaternion.Euler(-16f * rise, 8f * rise, 0f);
            return true;
        }

        /// <summary>
        /// SetActive is called only on a change. The cork renders only when the bottle is visible
        /// and CorkOn is set, the same rule SetBottle applies.
        /// </summary>
        private static void SetVisible(Visual v, bool on)
        {
            if (v.Root != null && v.Root.gameObject.activeSelf != on) v.Root.gameObject.SetActive(on);
            if (v.Bottle != null) v.Bottle.enabled = on;
            if (v.Cork != null) v.Cork.enabled = on && v.CorkOn;
        }

        // ==================== arremesso ====================
        private void OnThrow(GnomeThrowPotionMsg m)
        {
            // Windup records a pose only for a gnome known locally, clamping the windup to 0.05..3
            // s. Release mutates the existing ThrowPose object in place so TickGnomes sees the
            // release; without a windup entry it creates one with zero windup, so the recoil still
            // plays. Cancel removes the entry.
            try
            {
                GnomeEntity seller = null;
                foreach (GnomeEntity e in GnomeEntity.All)
                    if (e != null && e.NetId == m.NetId) { seller = e; break; }
                switch (m.Phase)
                {
                    case PotionThrowPhase.Windup:
                        if (seller != null)
                            _throws[m.NetId] = new ThrowPose { Start = Time.time, Windup = Mathf.Clamp(m.Windup, 0.05f, 3f) };
                        break;
                    case PotionThrowPhase.Release:
                        // Read before any pose change this frame: the bottle's current world
                        // position while it is shown, or a point above the gnome.
                        Vector3 hand = HandWorld(seller);
                        if (_throws.TryGetValue(m.NetId, out ThrowPose pose)) pose.ReleasedAt = Time.time;
                        else if (seller != null)
                            _throws[m.NetId] = new ThrowPose { Start = Time.time, Windup = 0f, ReleasedAt = Time.time };
                        // The flask leaves from the hand, or from 2 units above the target when
                        // the gnome is unknown locally. An unknown gnome with a zero target
                        // position launches nothing.
                        if (seller != null || m.TargetPos != Vector3.zero)
                            LaunchFlask(seller != null ? hand : m.TargetPos + Vector3.up * 2f, m.TargetNetId, m.TargetPos, m.Travel);
                        break;
                    case PotionThrowPhase.Cancel:
                        _throws.Remove(m.NetId);
                        break;
                }
            }
            catch (Exception ex) { LogError("arremesso da poção", ex); }
        }

        /// <summary>
        /// The bottle root counts only while active in the hierarchy, which is the case during the
        /// windup. Otherwise the hand is taken as 0.95 above the gnome's origin, and zero for a
        /// null gnome.
        /// </summary>
        private Vector3 HandWorld(GnomeEntity seller)
        {
            if (seller == null) return Vector3.zero;
            if (_visuals.TryGetValue(seller.GetInstanceID(), out Visual v) && v.Root != null && v.Root.gameObject.activeInHierarchy)
                return v.Root.position;
            return seller.transform.position + Vector3.up * 0.95f;
        }

        /// <summary>
        /// Reuses the first inactive pooled flask or creates one, up to MaxFlasks. The model child
        /// is lowered by half the flask height (0.081) relative to the moving transform that is
        /// positioned and spun.
        /// </summary>
        private void LaunchFlask(Vector3 from, uint targetNetId, Vector3 targetPos, float travel)
        {
            EnsureModels();
            if (_bottleMesh == null || _bottleMaterial == null) return;
            Flask flask = null;
            foreach (Flask f in _flasks)
                if (!f.Active && f.T != null) { flask = f; break; }
            if (flask == null)
            {
                if (_flasks.Count >= MaxFlasks) return;
                EnsureFxRoot();
                GameObject go = new GameObject("ThrownPotion");
                go.transform.SetParent(_fxRoot, false);
                GameObject model = new GameObject("Model");
                model.transform.SetParent(go.transform, false);
                model.transform.localPosition = new Vector3(0f, -0.081f, 0f);
                model.AddComponent<MeshFilter>().sharedMesh = _bottleMesh;
                MeshRenderer r = model.AddComponent<MeshRenderer>();
                r.sharedMaterial = _bottleMaterial;
                r.shadowCastingMode = ShadowCastingMode.Off;
                flask = new Flask { T = go.transform, R = r };
                _flasks.Add(flask);
            }
            // When the target NetId is spawned, the flask follows that transform and keeps the
            // vertical offset between the sent position and the transform, so it arrives at that
            // height even on a moving target.
            flask.Target = null;
            flask.TargetOffset = 0f;
            if (targetNetId != 0 && NetworkClientSpawned(targetNetId, out Transform target))
            {
                flask.Target = target;
                flask.TargetOffset = targetPos.y - target.position.y;
            }
            flask.From = from;
            flask.TargetPos = targetPos;
            flask.Start = Time.time;
            // Flight time is clamped to 0.1..3 s. Arc height is 30% of the distance, clamped to
            // 0.5..2.5: for example 4 units gives 1.2, and 1 unit gives 0.5.
            flask.Duration = Mathf.Clamp(travel, 0.1f, 3f);
            flask.Apex = Mathf.Clamp(Vector3.Distance(from, targetPos) * 0.3f, 0.5f, 2.5f);
            flask.SpinAxis = UnityEngine.Random.onUnitSphere;
            flask.Active = true;
            flask.T.position = from;
            flask.T.gameObject.SetActive(true);
            flask.R.enabled = true;
        }

        /// <summary>
        /// Looks up the client's spawned table first, then the server's, so the lookup also works
        /// when only a server is active.
        /// </summary>
        private static bool NetworkClientSpawned(uint netId, out Transform t)
        {
            t = null;
            if (NetworkClient.active && NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity ci) && ci != null)
                t = ci.transform;
            else if (NetworkServer.active && NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity si) && si != null)
                t = si.transform;
            return t != null;
        }

        /// <summary>
        /// First expires throw poses older than Windup + 0.3 + 4 s, even if never released or
        /// cancelled. Flasks then follow a lerp plus 4·k·(1−k)·Apex, which peaks at exactly Apex
        /// when k = 0.5. The spin angle comes from absolute time at 540°/s about a random axis. On
        /// arrival the flask is hidden and splashes at the current target point.
        /// </summary>
        private void TickFlasks()
        {
            float now = Time.time;
            if (_throws.Count > 0)
            {
                _throwsDone.Clear();
                foreach (KeyValuePair<uint, ThrowPose> kv in _throws)
                    if (now - kv.Value.Start > kv.Value.Windup + FollowThroughSeconds + 4f) _throwsDone.Add(kv.Key);
                foreach (uint id in _throwsDone) _throws.Remove(id);
            }
            for (int i = 0; i < _flasks.Count; i++)
            {
                Flask f = _flasks[i];
                if (!f.Active || f.T == null) continue;
                Vector3 to = f.Target != null ? f.Target.position + Vector3.up * f.TargetOffset : f.TargetPos;
                float k = (now - f.Start) / f.Duration;
                if (k >= 1f)
                {
                    f.Active = false;
                    f.R.enabled = false;
                    f.T.gameObject.SetActive(false);
                    Splash(to);
                    continue;
                }
                f.T.position = Vector3.Lerp(f.From, to, k) + Vector3.up * (f.Apex * 4f * k * (1f - k));
                f.T.rotation = Quaternion.AngleAxis(now * 540f, f.SpinAxis);
            }
        }

        /// <summary>
        /// Fourteen sparkles spread outward in a ring with jittered angles and some lift, then six
        /// rise almost vertically.
        /// </summary>
        private void Splash(Vector3 at)
        {
            for (int i = 0; i < 14; i++)
            {
                float ang = i / 14f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.15f, 0.15f);
                Vector3 vel = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * UnityEngine.Random.Range(1.2f, 2.2f)
                    + Vector3.up * UnityEngine.Random.Range(0.4f, 1.4f);
                SpawnSparkle(at, vel, UnityEngine.Random.Range(0.45f, 0.75f), UnityEngine.Random.Range(0.7f, 1.1f));
            }
            for (int i = 0; i < 6; i++)
            {
                Vector3 vel = new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(1.2f, 2f), UnityEngine.Random.Range(-0.3f, 0.3f));
                SpawnSparkle(at, vel, UnityEngine.Random.Range(0.7f, 1f), UnityEngine.Random.Range(0.9f, 1.3f));
            }
        }

        /// <summary>
        /// Parented to this component's transform, so destroying this object also destroys every
        /// pooled effect.
        /// </summary>
        private void EnsureFxRoot()
        {
            if (_fxRoot != null) return;
            GameObject go = new GameObject("Gnomes_PotionFx");
            go.transform.SetParent(transform, false);
            _fxRoot = go.transform;
        }

        /// <summary>
        /// Returns null if the drink models could not be built. Any leftover child with the bottle
        /// name is destroyed first, so recreating a visual after its entry was pruned does not
        /// stack two bottles. The new visual starts full (level 3) with the cork on.
        /// </summary>
        private static Visual Create(GnomeEntity entity)
        {
            EnsureDrinkModels();
            if (_levelMeshes == null || _levelMeshes[3] == null || _corkMesh == null || _potionMaterial == null) return null;
            Transform body = entity.BodyRenderer.transform;
            Transform old = body.Find(BottleName);
            if (old != null) Destroy(old.gameObject);
            GameObject root = new GameObject(BottleName);
            root.transform.SetParent(body, false);
            root.transform.localPosition = ChestLocal(entity.Stage);
            GameObject model = new GameObject("Model");
            model.transform.SetParent(root.transform, false);
            MeshFilter filter = model.AddComponent<MeshFilter>();
            filter.sharedMesh = _levelMeshes[3];
            MeshRenderer bottle = model.AddComponent<MeshRenderer>();
            bottle.sharedMaterial = _potionMaterial;
            bottle.shadowCastingMode = ShadowCastingMode.Off;
            GameObject corkGo = new GameObject("Cork");
            corkGo.transform.SetParent(root.transform, false);
            corkGo.transform.localPosition = CorkLocal;
            corkGo.AddComponent<MeshFilter>().sharedMesh = _corkMesh;
            MeshRenderer cork = corkGo.AddComponent<MeshRenderer>();
            cork.sharedMaterial = _potionMaterial;
            cork.shadowCastingMode = ShadowCastingMode.Off;
            return new Visual { Entity = entity, Root = root.transform, Bottle = bottle, BottleFilter = filter, Cork = cork, Level = 3, CorkOn = true };
        }

        // ==================== cura ====================
        private void OnHeal(GnomeHealMsg m)
        {
            // Finds the gnome by NetId and ignores amounts that are not positive or are NaN. The
            // floater text rounds to the nearest integer with a minimum of 1: 0.4 shows "+1" and
            // 12.6 shows "+13". Floaters use unscaled time, and the list keeps at most 16 by
            // dropping the oldest.
            try
            {
                GnomeEntity gnome = null;
                foreach (GnomeEntity e in GnomeEntity.All)
                    if (e != null && e.NetId == m.NetId) { gnome = e; break; }
                if (gnome == null || m.Amount <= 0f || float.IsNaN(m.Amount)) return;
                Vector3 pos = gnome.transform.position;
                _floaters.Add(new Floater
                {
                    World = pos + Vector3.up * 1.25f,
                    Start = Time.unscaledTime,
                    Text = "+" + Mathf.Max(1, Mathf.RoundToInt(m.Amount)).ToString()
                });
                if (_floaters.Count > 16) _floaters.RemoveAt(0);
                // Twelve sparkles start on a ring of radius 0.2..0.4 at varied heights and drift
                // slightly outward while rising.
                for (int i = 0; i < 12; i++)
                {
                    float ang = i / 12f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.2f, 0.2f);
                    float rad = UnityEngine.Random.Range(0.2f, 0.4f);
                    Vector3 at = pos + new Vector3(Mathf.Cos(ang) * rad, UnityEngine.Random.Range(0.15f, 0.9f), Mathf.Sin(ang) * rad);
                    Vector3 vel = new Vector3(Mathf.Cos(ang) * 0.15f, UnityEngine.Random.Range(0.6f, 1.1f), Mathf.Sin(ang) * 0.15f);
                    SpawnSparkle(at, vel, UnityEngine.Random.Range(0.8f, 1.3f), UnityEngine.Random.Range(0.8f, 1.2f));
                }
                PlayGameHealFx(pos);
            }
            catch (Exception ex) { LogError("efeito de cura", ex); }
        }

        /// <summary>
        /// Runs only when the config allows it, the pool has the key, and fewer than 8 borrowed
        /// effects are outstanding. Each borrowed particle is recorded with a release time 2 s
        /// later for TickGameFx.
        /// </summary>
        private void PlayGameHealFx(Vector3 pos)
        {
            if (!PotionConfig.UseGameHealEffect) return;
            VFXPoolManager pool = VFXPoolManager.Instance;
            if (pool == null || pool.vfxPools == null || !pool.vfxPools.ContainsKey(GameHealFxId) || _gameFx.Count >= 8) return;
            ParticleSystem ps = pool.GetPooledParticle(GameHealFxId);
            if (ps == null) return;
            ps.transform.position = pos + Vector3.up * 0.1f;
            ps.transform.rotation = Quaternion.AngleAxis(-90f, Vector3.right);
            ps.transform.localScale = Vector3.one * 0.7f;
            ps.Play();
            _gameFx.Add(new GameFx { Pool = pool, Particle = ps, ReleaseAt = Time.time + 2f });
        }

        /// <summary>
        /// Walks backward so entries can be removed in place. An entry whose pool or particle is
        /// gone, or whose pool is no longer the current instance, is dropped without being
        /// returned; the rest are returned once their time is up.
        /// </summary>
        private void TickGameFx()
        {
            for (int i = _gameFx.Count - 1; i >= 0; i--)
            {
                GameFx fx = _gameFx[i];
                bool gone = fx.Pool == null || fx.Particle == null || fx.Pool != VFXPoolManager.Instance;
                if (!gone && Time.time < fx.ReleaseAt) continue;
                _gameFx.RemoveAt(i);
                if (gone) continue;
                try { fx.Pool.ReturnParticleToPool(GameHealFxId, fx.Particle); }
                catch (Exception ex) { LogError("devolver efeito de cura", ex); }
            }
        }

        // ==================== faíscas ====================
        private void SpawnSparkle(Vector3 world, Vector3 velocity, float life, float size)
        {
            // The first sparkle builds the shared meshes. A free pooled sparkle is reused; new
            // ones are created up to MaxSparkles, after which the sparkle is skipped. Life has a
            // floor of 0.1 s so the age ratio stays finite.
            EnsureModels();
            if (_sparkleMesh == null || _sparkleMaterial == null) return;
            Sparkle sp = null;
            foreach (Sparkle s in _sparkles)
                if (!s.Active && s.T != null) { sp = s; break; }
            if (sp == null)
            {
                if (_sparkles.Count >= MaxSparkles) return;
                EnsureFxRoot();
                GameObject go = new GameObject("Sparkle");
                go.transform.SetParent(_fxRoot, false);
                go.AddComponent<MeshFilter>().sharedMesh = _sparkleMesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = _sparkleMaterial;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                sp = new Sparkle { T = go.transform, R = r };
                _sparkles.Add(sp);
            }
            sp.Active = true;
            sp.Age = 0f;
            sp.Life = Mathf.Max(0.1f, life);
            sp.Size = size;
            sp.Velocity = velocity;
            sp.Spin = UnityEngine.Random.Range(-360f, 360f);
            sp.T.position = world;
            sp.T.rotation = UnityEngine.Random.rotation;
            sp.T.localScale = Vector3.one * size;
            sp.T.gameObject.SetActive(true);
            sp.R.enabled = true;
        }

        /// <summary>
        /// Velocity decays exponentially at 1.5 per second (about 22% remains after 1 s). Scale
        /// grows over the first sixth of life, shrinks linearly to zero, and flickers by 15% at 30
        /// rad/s. Example: at k = 0.5 the scale is Size × 1 × 0.5 × flicker.
        /// </summary>
        private void TickSparkles(float dt)
        {
            for (int i = 0; i < _sparkles.Count; i++)
            {
                Sparkle s = _sparkles[i];
                if (!s.Active || s.T == null) continue;
                s.Age += dt;
                float k = s.Age / s.Life;
                if (k >= 1f)
                {
                    s.Active = false;
                    s.R.enabled = false;
                    s.T.gameObject.SetActive(false);
                    continue;
                }
                s.Velocity *= Mathf.Exp(-1.5f * dt);
                s.T.position += s.Velocity * dt;
                s.T.Rotate(0f, s.Spin * dt, 0f, Space.Self);
                float scale = s.Size * Mathf.Min(1f, k * 6f) * (1f - k) * (0.85f + 0.15f * Mathf.Sin(s.Age * 30f));
                s.T.localScale = Vector3.one * Mathf.Max(0.001f, scale);
            }
        }

        /// <summary>
        /// The 1.4 s lifetime matches the normalisation in OnGUI, so a floater is removed just as
        /// its fade reaches zero.
        /// </summary>
        private void TickFloaters()
        {
            for (int i = _floaters.Count - 1; i >= 0; i--)
                if (Time.unscaledTime - _floaters[i].Start > 1.4f) _floaters.RemoveAt(i);
        }

        /// <summary>
        /// Draws only on Repaint and skips floaters more than 30 units from the camera or behind
        /// it. Each one rises 0.7, stays fully opaque until 70% of its life and then fades
        /// linearly. The text starts 35% larger and settles to normal size by t = 1/6. A dark copy
        /// offset by 1.5 pixels is drawn first as a shadow.
        /// </summary>
        private void OnGUI()
        {
            if (_floaters.Count == 0 || Event.current.type != EventType.Repaint) return;
            Camera cam = GnomeCamera.Get();
            if (cam == null) return;
            if (_floaterStyle == null)
            {
                _floaterStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 22, fontStyle = FontStyle.Bold };
                _floaterStyle.normal.textColor = Color.white;
            }
            foreach (Floater f in _floaters)
            {
                float t = Mathf.Clamp01((Time.unscaledTime - f.Start) / 1.4f);
                Vector3 world = f.World + Vector3.up * (0.7f * t);
                if (Vector3.Distance(cam.transform.position, world) > 30f) continue;
                Vector3 screen = cam.WorldToScreenPoint(world);
                if (screen.z <= 0f) continue;
                float alpha = t < 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f;
                float pop = 1f + 0.35f * Mathf.Max(0f, 1f - t * 6f);
                _floaterStyle.fontSize = Mathf.RoundToInt(22f * pop);
                // Screen y counts up from the bottom but GUI rects count down from the top, hence
                // the flip; the 120×32 rect is centred on the point.
                Rect rect = new Rect(screen.x - 60f, Screen.height - screen.y - 16f, 120f, 32f);
                GUI.color = new Color(0f, 0f, 0f, 0.8f * alpha);
                GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), f.Text, _floaterStyle);
                GUI.color = new Color(0.35f, 1f, 0.4f, alpha);
                GUI.Label(rect, f.Text, _floaterStyle);
            }
            // Resets the shared GUI colour so later OnGUI drawing is not tinted.
            GUI.color = Color.white;
        }

        // ==================== modelos ====================
        private static void EnsureModels()
        {
            // Builds the thrown flask and the sparkle on first call, each with its own material
            // from its own texture. The sparkle is a seven-voxel 3D cross at 0.022 per voxel.
            if (_bottleMesh == null)
            {
                _bottleMesh = BuildBottle().BuildMesh(BottleVoxel, "Gnomes_PotionBottleMesh", out Texture2D tex, false);
                _bottleMaterial = VoxelLibrary.CreateMaterial(tex, "Gnomes_PotionBottleMaterial");
            }
            if (_sparkleMesh == null)
            {
                VoxelModel m = new VoxelModel(3, 3, 3);
                m.Set(1, 1, 1, SparkleColor);
                m.Set(0, 1, 1, SparkleColor);
                m.Set(2, 1, 1, SparkleColor);
                m.Set(1, 0, 1, SparkleColor);
                m.Set(1, 2, 1, SparkleColor);
                m.Set(1, 1, 0, SparkleColor);
                m.Set(1, 1, 2, SparkleColor);
                _sparkleMesh = m.BuildMesh(0.022f, "Gnomes_SparkleMesh", out Texture2D tex, false);
                _sparkleMaterial = VoxelLibrary.CreateMaterial(tex, "Gnomes_SparkleMaterial");
            }
        }

        /// <summary>
        /// A 7×9×7 flask. Rows 0 to 5 are liquid with the four corner columns left out. Three
        /// voxels on the z = 0 face are then overwritten with glass. Row 6 is a 5×5 glass neck, row
        /// 7 a 3×3 glass neck, and row 8 a 3×3 cork.
        /// </summary>
        private static VoxelModel BuildBottle()
        {
            VoxelModel m = new VoxelModel(7, BottleHeightVoxels, 7);
            for (int y = 0; y <= 5; y++)
                for (int z = 0; z < 7; z++)
                    for (int x = 0; x < 7; x++)
                    {
                        if ((x == 0 || x == 6) && (z == 0 || z == 6)) continue;
                        Color32 c = y == 5 ? LiquidLight : y == 0 || (x + z) % 5 == 0 ? LiquidDark : Liquid;
                        m.Set(x, y, z, c);
                    }
            m.Set(2, 2, 0, Glass);
            m.Set(2, 3, 0, Glass);
            m.Set(2, 4, 0, Glass);
            m.Fill(1, 6, 1, 5, 6, 5, Glass);
            m.Fill(2, 7, 2, 4, 7, 4, Glass);
            m.Fill(2, 8, 2, 4, 8, 4, Cork);
            return m;
        }

        /// <summary>
        /// Reports at most one error per 10 seconds of unscaled time; errors inside that window are
        /// dropped.
        /// </summary>
        private void LogError(string what, Exception ex)
        {
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError(string.Format("Gnomes: erro ({0}): {1}", what, ex));
        }

        // ==================== ingestão ====================
        private static Vector3 PocketGrip(int stage) => VoxelLibrary.GnomeStagePoint(stage, PocketBase);

        /// <summary>
        /// Grip helpers return bottle-grip positions in body-local space for the gnome's stage. The
        /// pose methods then place the root at grip − rot × GripLocal, so GripLocal lands on that
        /// point.
        /// </summary>
        private static Vector3 HoldGrip(int stage) => VoxelLibrary.GnomeStagePoint(stage, HoldBase);

        private static Vector3 SideGrip(int stage) => VoxelLibrary.GnomeStagePoint(stage, SideBase);

        private static Vector3 WindGrip(int stage) => VoxelLibrary.GnomeStagePoint(stage, WindBase);

        private static Vector3 FlingGrip(int stage) => VoxelLibrary.GnomeStagePoint(stage, FlingBase);

        private static Vector3 FollowHand(int stage) => VoxelLibrary.GnomeStagePoint(stage, FollowBase);

        private static Vector3 WipeRight(int stage) => VoxelLibrary.GnomeStagePoint(stage, WipeRightBase);

        private static Vector3 WipeLeft(int stage) => VoxelLibrary.GnomeStagePoint(stage, WipeLeftBase);

        /// <summary>
        /// Mouth point pushed 0.01 forward; every near-drink pose that touches the mouth goes
        /// through MouthGrip and this point.
        /// </summary>
        private static Vector3 SipMouth(int stage) => VoxelLibrary.GnomeMouthOuter(stage) + new Vector3(0f, 0f, 0.01f);

        private static float Ease(float t) => Mathf.SmoothStep(0f, 1f, t);

        /// <summary>
        /// Maps t from [from, to] to 0..1 with clamping; for example Segment(0.45, 0.32, 0.58) =
        /// 0.5. A range where to is not greater than from becomes a step at to.
        /// </summary>
        private static float Segment(float t, float from, float to)
        {
            if (!(to > from)) return t >= to ? 1f : 0f;
            return Mathf.Clamp01((t - from) / (to - from));
        }

        /// <summary>
        /// The grip that puts the neck on the mouth under rotation rot: placing the root at grip −
        /// rot × GripLocal leaves rot × NeckLocal exactly at SipMouth.
        /// </summary>
        private static Vector3 MouthGrip(int stage, Quaternion rot) => SipMouth(stage) + rot * (GripLocal - NeckLocal);

        /// <summary>
        /// Fill level left after the 0-based gulp index. With 3 gulps: 2, then 1, then 0. With 2
        /// gulps: round(1.5) is 2 under Mathf.RoundToInt's round-to-even, then 0.
        /// </summary>
        private static int LevelAfter(int gulp, int gulps) =>
            Mathf.Clamp(Mathf.RoundToInt(3f * (1f - (gulp + 1f) / gulps)), 0, 3);

        /// <summary>
        /// Without a camera this returns float.MaxValue, so drinks use far mode and potion sounds
        /// are skipped.
        /// </summary>
        private static float CameraSqrDistance(Vector3 pos)
        {
            Camera cam = GnomeCamera.Get();
            return cam != null ? (cam.transform.position - pos).sqrMagnitude : float.MaxValue;
        }

        /// <summary>
        /// The first frame calls StartDrink. A near drink that drifts beyond 45 units is ended,
        /// restoring arms and weapon, and continues as an active far drink. Near mode syncs the
        /// arms, starts the after sequence once Progress reaches 1, and sets Done when that
        /// sequence finishes. Done keeps the bottle hidden until the state leaves drinking. PoseSip
        /// receives elapsed seconds, Progress × Seconds.
        /// </summary>
        private void TickDrink(Visual v, in GnomeStateMsg s, Transform body, bool fromCraft)
        {
            DrinkState d = v.Drink;
            if (d.Done) { SetVisible(v, false); return; }
            float camSqr = CameraSqrDistance(body.position);
            if (!d.Active) StartDrink(v, in s, fromCraft, camSqr);
            else if (d.Near && camSqr > DrinkFarDistance * DrinkFarDistance)
            {
                EndDrink(v);
                // EndDrink clears Active, so it is set again here. Near stays false, and this
                // drink does not return to the detailed mode.
                d.Active = true;
                d.Near = false;
            }
            if (!d.Near)
            {
                SetBottle(v, 3, false);
                SetVisible(v, true);
                PoseDrinking(v, body, v.Progress);
                return;
            }
            if (d.HasArms) v.Arms.Sync();
            if (d.PostStart < 0f && v.Progress >= 1f) d.PostStart = Time.time;
            if (d.PostStart >= 0f)
            {
                if (!PoseAfter(v, body)) { EndDrink(v); d.Done = true; }
                return;
            }
            PoseSip(v, body, v.Progress * d.Seconds);
        }

        /// <summary>
        /// Decides whether a near drink may keep playing after the server left DrinkingPotion. It
        /// stops on knockout, the default state, crafting, an attack in progress, distance, or
        /// missing state. If the sips were not finished, progress below 0.75 aborts; otherwise the
        /// remaining sips play locally at the drink's own rate before the after sequence starts. It
        /// returns false after EndDrink, so the caller handles the gnome normally in the same
        /// frame.
        /// </summary>
        private bool TickDrinkAfter(Visual v, bool hasState, in GnomeStateMsg s)
        {
            DrinkState d = v.Drink;
            GnomeEntity entity = v.Entity;
            Transform body = entity.BodyRenderer.transform;
            bool stop = !d.Near || !hasState || s.State == GnomeState.KnockedOut || s.State == default(GnomeState)
                || s.State == GnomeState.CraftingPotion || entity.AttackElapsed >= 0f
                || CameraSqrDistance(body.position) > DrinkFarDistance * DrinkFarDistance;
            if (!stop && d.PostStart < 0f)
            {
                if (v.Progress < 0.75f) stop = true;
                else
                {
                    v.Progress = Mathf.Min(1f, v.Progress + Time.deltaTime / Mathf.Max(0.1f, d.Seconds));
                    if (d.HasArms) v.Arms.Sync();
                    if (v.Progress < 1f) { PoseSip(v, body, v.Progress * d.Seconds); return true; }
                    d.PostStart = Time.time;
                }
            }
            if (!stop)
            {
                if (d.HasArms) v.Arms.Sync();
                if (PoseAfter(v, body)) return true;
            }
            EndDrink(v);
            return false;
        }

        /// <summary>
        /// Progress below 0.12 is reset to 0 so the sequence plays from the start. CraftGrip stores
        /// where the crafting pose left the grip point. LastT is set to the current time so
        /// triggers already passed are not replayed. Arms are detached only in near mode; HasArms
        /// records whether Detach succeeded, and the weapon is hidden.
        /// </summary>
        private static void StartDrink(Visual v, in GnomeStateMsg s, bool fromCraft, float camSqr)
        {
            DrinkState d = v.Drink;
            d.Active = true;
            d.Done = false;
            d.Near = camSqr <= DrinkNearDistance * DrinkNearDistance;
            d.Seconds = Mathf.Clamp(s.ActionSeconds, 0.1f, 20f);
            d.FromCraft = fromCraft;
            d.CraftGrip = v.Root.localPosition + v.Root.localRotation * GripLocal;
            if (v.Progress < 0.12f) v.Progress = 0f;
            d.LastT = v.Progress * d.Seconds;
            d.PostStart = -1f;
            d.LastPost = -1f;
            d.HasArms = false;
            if (!d.Near) return;
            if (v.Arms == null) v.Arms = v.Entity.Arms;
            d.HasArms = v.Arms.Detach();
            v.Entity.HideWeapon = true;
        }

        /// <summary>
        /// Undoes StartDrink and PoseSip: reattaches the arms if they were fetched, shows the
        /// weapon, resets scale and cork offset, and leaves a full, corked, hidden bottle.
        /// </summary>
        private static void EndDrink(Visual v)
        {
            DrinkState d = v.Drink;
            d.Active = false;
            d.PostStart = -1f;
            d.HasArms = false;
            v.Arms?.Attach();
            if (v.Entity != null) v.Entity.HideWeapon = false;
            if (v.Root != null) v.Root.localScale = Vector3.one;
            if (v.Cork != null) v.Cork.transform.localPosition = CorkLocal;
            SetBottle(v, 3, true);
            SetVisible(v, false);
        }

        /// <summary>
        /// The mesh is swapped only when the clamped level actually changes. The cork renderer
        /// turns on only if the bottle renderer is enabled, so uncorking a hidden bottle shows
        /// nothing.
        /// </summary>
        private static void SetBottle(Visual v, int level, bool cork)
        {
            level = Mathf.Clamp(level, 0, 3);
            if (v.Level != level && v.BottleFilter != null && _levelMeshes != null && _levelMeshes[level] != null)
            {
                v.Level = level;
                v.BottleFilter.sharedMesh = _levelMeshes[level];
            }
            if (v.CorkOn != cork)
            {
                v.CorkOn = cork;
                if (v.Cork != null) v.Cork.enabled = cork && v.Bottle != null && v.Bottle.enabled;
            }
        }

        /// <summary>
        /// Rotates the body about its hip point rather than its origin. The position is shifted by
        /// baseRot × (hip − delta × hip), which keeps the hip where it was, then bob is added. All
        /// zeros leave the body untouched.
        /// </summary>
        private static void ApplyLean(Transform body, float lean, float twist, float bob, int stage)
        {
            if (lean == 0f && twist == 0f && bob == 0f) return;
            Quaternion baseRot = body.localRotation;
            Quaternion delta = Quaternion.Euler(lean, twist, 0f);
            Vector3 hip = new Vector3(0f, VoxelLibrary.GnomeHipY(stage), 0f);
            body.localRotation = baseRot * delta;
            body.localPosition += baseRot * (hip - delta * hip) + new Vector3(0f, bob, 0f);
        }

        /// <summary>
        /// Near drink timeline in seconds. speed = min(1, Seconds / 1.5) compresses the first three
        /// phases when the drink is shorter than 1.5 s. Example for Seconds = 3: outEnd 0.3,
        /// corkEnd 0.65, raiseEnd 0.83, and the pop at 0.3 + 0.7 × 0.35 = 0.545, leaving 2.17 s for
        /// gulps. For Seconds = 0.75 the phase ends become 0.15, 0.325 and 0.415.
        /// </summary>
        private void PoseSip(Visual v, Transform body, float t)
        {
            DrinkState d = v.Drink;
            GnomeArms arms = d.HasArms ? v.Arms : null;
            int stage = v.Entity.Stage;
            Vector3 pocket = PocketGrip(stage);
            Vector3 hold = HoldGrip(stage);
            float speed = Mathf.Min(1f, d.Seconds / 1.5f);
            float outEnd = 0.3f * speed;
            float corkEnd = 0.65f * speed;
            float raiseEnd = 0.83f * speed;
            float popAt = outEnd + 0.7f * (corkEnd - outEnd);
            float lastT = d.LastT;
            Vector3 restRight = arms != null ? arms.RestHand(true) : Vector3.zero;
            Vector3 restLeft = arms != null ? arms.RestHand(false) : Vector3.zero;
            Vector3 grip;
            Quaternion rot;
            Vector3 rightHand;
            Vector3 leftHand = restLeft;
            Vector3 corkLift = Vector3.zero;
            float scale = 1f;
            float leftTwist = 0f;
            float lean = 0f;
            float bob = 0f;
            bool visible = true;
            bool corkOn = true;
            int level = 3;
            int gulps = 0;
            float gulpSeconds = 0f;
            if (t < outEnd)
            {
                float k = t / Mathf.Max(0.001f, outEnd);
                Quaternion holdRot = Quaternion.Euler(HoldEuler);
                // Coming from crafting, the hand reaches the bottle at its crafting spot over the
                // first 45%, then carries it to the hold pose.
                if (d.FromCraft)
                {
                    float m = Ease((k - 0.45f) / 0.55f);
                    grip = Vector3.Lerp(d.CraftGrip, hold, m);
                    rot = Quaternion.Slerp(Quaternion.identity, holdRot, m);
                    rightHand = Vector3.Lerp(restRight, grip + RightHandOut, Ease(k / 0.45f));
                }
                else
                {
                    // From the pocket, the bottle stays hidden for the first 40% while the hand
                    // goes to the pocket, then appears and grows from 25% to full scale over the
                    // next 20% while moving up.
                    float m = Ease((k - 0.4f) / 0.6f);
                    visible = k >= 0.4f;
                    scale = Mathf.Lerp(0.25f, 1f, Ease((k - 0.4f) / 0.2f));
                    grip = Vector3.Lerp(pocket, hold, m);
                    rot = Quaternion.Slerp(Quaternion.identity, holdRot, m);
                    rightHand = visible ? grip + RightHandOut : Vector3.Lerp(restRight, pocket + RightHandOut, Ease(k / 0.4f));
                }
            }
            else if (t < corkEnd)
            {
                float k = (t - outEnd) / Mathf.Max(0.001f, corkEnd - outEnd);
                grip = hold;
                rot = Quaternion.Euler(HoldEuler);
                // Between 32% and 58% of the cork phase, the bottle twists ±14° through 1.5
                // oscillations (sin of 3π) while the left hand counter-twists by 25°.
                float twist = Segment(k, 0.32f, 0.58f);
                if (twist > 0f && twist < 1f)
                {
                    float w = Mathf.Sin(twist * Mathf.PI * 3f);
                    rot *= Quaternion.Euler(0f, w * 14f, 0f);
                    leftTwist = -w * 25f;
                }
                // The cork lifts 0.045 between 58% and 70% and is removed at 70%. The bottle then
                // dips 0.012 once between 70% and 82%.
                corkLift = new Vector3(0f, 0.045f * Ease(Segment(k, 0.58f, 0.7f)), 0f);
                corkOn = k < 0.7f;
                grip.y -= Mathf.Sin(Segment(k, 0.7f, 0.82f) * Mathf.PI) * 0.012f;
                rightHand = grip + RightHandOut;
                Vector3 corkPos = grip + rot * (CorkLocal + CorkCenter + corkLift - GripLocal);
                // The left hand reaches for the cork, holds it while it turns and lifts, then
                // pulls slightly up and out before easing back to rest.
                if (k < 0.32f) leftHand = Vector3.Lerp(restLeft, corkPos + CorkHandOut, Ease(k / 0.32f));
                else if (k < 0.7f) leftHand = corkPos + CorkHandOut;
                else leftHand = Vector3.Lerp(corkPos + CorkHandOut + new Vector3(0.05f, 0.04f, 0f), restLeft, Ease((k - 0.7f) / 0.3f));
            }
            else if (t < raiseEnd)
            {
                // Raises the bottle from the hold pose to the mouth at 95°, and the body starts
                // leaning by up to 6°.
                float k = Ease((t - corkEnd) / Mathf.Max(0.001f, raiseEnd - corkEnd));
                Quaternion mouthRot = Quaternion.Euler(95f, 0f, 0f);
                grip = Vector3.Lerp(hold, MouthGrip(stage, mouthRot), k);
                rot = Quaternion.Slerp(Quaternion.Euler(HoldEuler), mouthRot, k);
                corkOn = false;
                lean = 6f * k;
                rightHand = grip + RightHandOut;
            }
            else
            {
                // Three gulps if at least 0.45 s remain, otherwise two. Example: 2.17 s gives
                // three gulps of 0.723 s. inDrink is clamped just below drinkTime, so the gulp
                // index stays below the gulp count.
                float drinkTime = Mathf.Max(0.05f, d.Seconds - raiseEnd);
                gulps = drinkTime >= 0.45f ? 3 : 2;
                gulpSeconds = drinkTime / gulps;
                float inDrink = Mathf.Clamp(t - raiseEnd, 0f, drinkTime - 0.0001f);
                int gulp = Mathf.Min(gulps - 1, Mathf.FloorToInt(inDrink / gulpSeconds));
                float inGulp = (inDrink - gulp * gulpSeconds) / gulpSeconds;
                // Each gulp tips the bottle further over its first 60%; across all gulps the angle
                // goes from 95° to 140° and the lean from 6° to 27°.
                float tilt = (gulp + Ease(inGulp / 0.6f)) / gulps;
                rot = Quaternion.Euler(95f + 45f * tilt, 0f, 0f);
                grip = MouthGrip(stage, rot);
                corkOn = false;
                lean = 6f + 21f * tilt + 3f * Mathf.Sin(Mathf.Clamp01(inGulp / 0.6f) * Mathf.PI);
                bob = 0.008f * Mathf.Sin(inGulp * Mathf.PI);
                // The liquid level drops once 55% of a gulp has passed; before that it shows the
                // level left after the previous gulp.
                level = inGulp >= 0.55f ? LevelAfter(gulp, gulps) : gulp > 0 ? LevelAfter(gulp - 1, gulps) : 3;
                rightHand = grip + RightHandOut;
            }
            ApplyLean(body, lean, 0f, bob, stage);
            SetBottle(v, level, corkOn);
            // Root placement that keeps GripLocal on the computed grip point under the chosen
            // rotation.
            v.Root.localPosition = grip - rot * GripLocal;
            v.Root.localRotation = rot;
            v.Root.localScale = Vector3.one * scale;
            if (v.Cork != null) v.Cork.transform.localPosition = CorkLocal + corkLift;
            SetVisible(v, visible);
            if (arms != null)
            {
                arms.Pose(true, rightHand, 0f);
                arms.Pose(false, leftHand, leftTwist);
            }
            // Pop and gulp sounds fire on the crossing between the last frame's time and this one,
            // so each plays once even with skipped frames. LastT never moves backward, so a
            // progress correction does not replay them.
            if (lastT < popAt && t >= popAt) PopCork(v, body);
            for (int g = 0; g < gulps; g++)
            {
                float at = raiseEnd + g * gulpSeconds;
                if (lastT < at && t >= at)
                    PlayPotionSound(GulpSoundId, v.Root.TransformPoint(NeckLocal), 0.8f, UnityEngine.Random.Range(1.05f, 1.2f),
                        Mathf.Clamp(gulpSeconds * 0.9f, 0.18f, 0.7f), true);
            }
            d.LastT = Mathf.Max(d.LastT, t);
        }

        /// <summary>
        /// The after sequence, timed in seconds e: 0 to 0.16 lower the empty bottle from the mouth
        /// to the side; 0.16 to 0.27 wind up; 0.27 to 0.33 fling it linearly; 0.33 to 0.45 follow
        /// through; 0.45 to 0.62 bring the hand to the mouth; 0.62 to 1 wipe once; then return the
        /// hand to rest. Returns false once AfterSeconds has passed.
        /// </summary>
        private bool PoseAfter(Visual v, Transform body)
        {
            DrinkState d = v.Drink;
            GnomeArms arms = d.HasArms ? v.Arms : null;
            float e = Time.time - d.PostStart;
            if (e >= AfterSeconds) return false;
            float lastPost = d.LastPost;
            int stage = v.Entity.Stage;
            Vector3 side = SideGrip(stage);
            Vector3 wind = WindGrip(stage);
            Vector3 fling = FlingGrip(stage);
            Vector3 wipeRight = WipeRight(stage);
            Quaternion mouthRot = Quaternion.Euler(140f, 0f, 0f);
            Quaternion sideRot = Quaternion.Euler(SideEuler);
            Quaternion windRot = Quaternion.Euler(WindEuler);
            Quaternion flingRot = Quaternion.Euler(FlingEuler);
            // Default grip and rotation for the phases where the hand is empty; they only matter
            // before ReleaseAt.
            Vector3 grip = fling;
            Quaternion rot = flingRot;
            Vector3 hand;
            float lean;
            float twist = 0f;
            float handTwist = 0f;
            if (e < 0.16f)
            {
                float k = Ease(e / 0.16f);
                grip = Vector3.Lerp(MouthGrip(stage, mouthRot), side, k);
                rot = Quaternion.Slerp(mouthRot, sideRot, k);
                lean = Mathf.Lerp(27f, 0f, k);
                hand = grip + RightHandOut;
            }
            else if (e < 0.27f)
            {
                float k = Ease((e - 0.16f) / 0.11f);
                grip = Vector3.Lerp(side, wind, k);
                rot = Quaternion.Slerp(sideRot, windRot, k);
                lean = 4f * k;
                twist = 10f * k;
                hand = grip + RightHandOut;
            }
            else if (e < 0.33f)
            {
                // Deliberately linear rather than eased, so the bottle is still moving fast when
                // it is released at 0.31 s.
                float k = (e - 0.27f) / 0.06f;
                grip = Vector3.Lerp(wind, fling, k);
                rot = Quaternion.Slerp(windRot, flingRot, k);
                lean = Mathf.Lerp(4f, -9f, k);
                twist = Mathf.Lerp(10f, -6f, k);
                hand = grip + RightHandOut;
            }
            else if (e < 0.45f)
            {
                float k = Ease((e - 0.33f) / 0.12f);
                hand = Vector3.Lerp(fling + RightHandOut, FollowHand(stage), k);
                lean = Mathf.Lerp(-9f, 0f, k);
                twist = Mathf.Lerp(-6f, 0f, k);
            }
            else if (e < 0.62f)
            {
                float k = Ease((e - 0.45f) / 0.17f);
                hand = Vector3.Lerp(FollowHand(stage), wipeRight, k);
                lean = 2f * k;
            }
            else if (e < 1f)
            {
                float k = (e - 0.62f) / 0.38f;
                float wave = Mathf.Sin(k * Mathf.PI * 2f);
                // The cosine blend goes right, then left, then back right in one cycle, while the
                // hand twist follows the sine.
                hand = Vector3.Lerp(wipeRight, WipeLeft(stage), 0.5f - 0.5f * Mathf.Cos(k * Mathf.PI * 2f));
                handTwist = wave * 25f;
                lean = 2f;
                twist = -5f * wave;
            }
            else
            {
                float k = Ease((e - 1f) / (AfterSeconds - 1f));
                hand = Vector3.Lerp(wipeRight, arms != null ? arms.RestHand(true) : wipeRight, k);
                lean = 2f * (1f - k);
            }
            ApplyLean(body, lean, twist, 0f, stage);
            // Until release, the hand holds the empty, uncorked level-0 bottle; after release, the
            // root is hidden and the debris copy takes over.
            bool holding = e < ReleaseAt;
            if (holding)
            {
                SetBottle(v, 0, false);
                v.Root.localPosition = grip - rot * GripLocal;
                v.Root.localRotation = rot;
                v.Root.localScale = Vector3.one;
            }
            SetVisible(v, holding);
            if (arms != null)
            {
                arms.Pose(true, hand, handTwist);
                arms.Pose(false, arms.RestHand(false), 0f);
            }
            // Fires once, on the frame that crosses ReleaseAt, using the grip and rotation from
            // this frame.
            if (lastPost < ReleaseAt && e >= ReleaseAt) ThrowEmptyBottle(v, body, grip, rot);
            d.LastPost = Mathf.Max(d.LastPost, e);
            return true;
        }

        /// <summary>
        /// Spawns the cork as debris at the top of its lifted position, moving up and sideways in
        /// body space and spinning fast. It lives 1.4 s and lands at the gnome's foot height with
        /// radius 0.02. The model is lowered by half the cork height, and the sound is cut at 0.3
        /// s.
        /// </summary>
        private void PopCork(Visual v, Transform body)
        {
            EnsureDrinkModels();
            Vector3 at = v.Root.TransformPoint(CorkLocal + CorkCenter + new Vector3(0f, 0.045f, 0f));
            Vector3 vel = body.TransformDirection(new Vector3(UnityEngine.Random.Range(0.6f, 1f), UnityEngine.Random.Range(1.3f, 1.7f),
                UnityEngine.Random.Range(-0.1f, 0.3f)));
            SpawnDebris(DebrisKind.Cork, _corkMesh, at, v.Root.rotation, new Vector3(0f, -0.018f, 0f), vel,
                UnityEngine.Random.Range(900f, 1300f), 1.4f, v.Entity.transform.position.y, 0.02f);
            PlayPotionSound(CorkSoundId, at, 0.45f, UnityEngine.Random.Range(1.5f, 1.7f), 0.3f, false);
        }

        /// <summary>
        /// The center offset of 0.072 is half of the 8-voxel level mesh. Velocity is mostly
        /// backward in body space at 1.9, plus 0.7 upward. The ground is sampled where the bottle
        /// will be 0.35 s later. The spin axis is replaced with the body's sideways axis plus a
        /// little random yaw.
        /// </summary>
        private void ThrowEmptyBottle(Visual v, Transform body, Vector3 grip, Quaternion rot)
        {
            EnsureDrinkModels();
            Vector3 center = new Vector3(0f, 0.072f, 0f);
            Vector3 at = body.TransformPoint(grip + rot * (center - GripLocal));
            Vector3 vel = body.TransformDirection(new Vector3(-0.35f, -0.1f, -1f).normalized) * 1.9f + Vector3.up * 0.7f;
            float ground = GroundBelow(v.Entity, at + new Vector3(vel.x, 0f, vel.z) * 0.35f);
            Debris d = SpawnDebris(DebrisKind.Bottle, _levelMeshes[0], at, body.rotation * rot, -center, vel,
                UnityEngine.Random.Range(620f, 820f), 2f, ground, 0.035f);
            if (d != null)
                d.SpinAxis = body.TransformDirection(new Vector3(-1f, 0f, UnityEngine.Random.Range(-0.3f, 0.3f)).normalized);
        }

        /// <summary>
        /// Casts 2 units down from 0.6 above the gnome's feet, ignoring the IgnoreRaycast layer and
        /// triggers. It keeps the highest hit that PhysicsUtil.IsSolid accepts, and falls back to
        /// the start height (baseY) when nothing qualifies.
        /// </summary>
        private float GroundBelow(GnomeEntity entity, Vector3 point)
        {
            float baseY = entity != null ? entity.transform.position.y : point.y - 0.4f;
            int n = Physics.RaycastNonAlloc(new Vector3(point.x, baseY + 0.6f, point.z), Vector3.down, _groundHits, 2f,
                ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore);
            float best = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                if (_groundHits[i].point.y > best
                    && PhysicsUtil.IsSolid(_groundHits[i].collider, entity != null ? entity.transform : null))
                    best = _groundHits[i].point.y;
            }
            return best > float.MinValue ? best : baseY;
        }

        /// <summary>
        /// Plays the glass sound uncut and throws 11 pieces in a ring: 8 shards alternating short
        /// and long, then 3 slower liquid drops. Each carries a quarter of the bottle's horizontal
        /// impact speed and lands at the impact height. Eight sparkles follow, then a puddle raised
        /// 0.004 that grows and fades in place.
        /// </summary>
        private void Shatter(Vector3 at, Vector3 impact)
        {
            PlayPotionSound(GlassSoundId, at, 0.95f, UnityEngine.Random.Range(1.25f, 1.4f), 0f, false);
            Vector3 carry = new Vector3(impact.x, 0f, impact.z) * 0.25f;
            for (int i = 0; i < 11; i++)
            {
                float ang = i / 11f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.3f, 0.3f);
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                bool drop = i >= 8;
                Mesh mesh = drop ? _dropMesh : i % 2 == 0 ? _shardMesh : _shardLongMesh;
                Vector3 vel = dir * UnityEngine.Random.Range(0.5f, drop ? 1f : 1.6f)
                    + Vector3.up * UnityEngine.Random.Range(0.7f, drop ? 1.2f : 1.9f) + carry;
                SpawnDebris(DebrisKind.Shard, mesh, at + Vector3.up * 0.03f + dir * 0.02f, UnityEngine.Random.rotation, Vector3.zero, vel,
                    UnityEngine.Random.Range(400f, 900f), UnityEngine.Random.Range(0.75f, 1.2f), at.y, 0.01f);
            }
            for (int i = 0; i < 8; i++)
            {
                float ang = i / 8f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.3f, 0.3f);
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                SpawnSparkle(at + Vector3.up * 0.05f, dir * UnityEngine.Random.Range(0.6f, 1.2f) + Vector3.up * UnityEngine.Random.Range(0.3f, 0.9f),
                    UnityEngine.Random.Range(0.35f, 0.6f), UnityEngine.Random.Range(0.5f, 0.8f));
            }
            SpawnDebris(DebrisKind.Puddle, _puddleMesh, at + Vector3.up * 0.004f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                Vector3.zero, Vector3.zero, 0f, 1.7f, at.y, 0f);
        }

        /// <summary>
        /// Reuses a free pooled object or creates one up to MaxDebris, and returns null when the
        /// mesh is missing or the pool is full. The filter mesh is reassigned only when it differs.
        /// Puddles start at near-zero scale and already resting, so TickDebris only scales them.
        /// </summary>
        private Debris SpawnDebris(DebrisKind kind, Mesh mesh, Vector3 pos, Quaternion rot, Vector3 modelOffset, Vector3 velocity,
            float spin, float life, float groundY, float radius)
        {
            if (mesh == null || _potionMaterial == null) return null;
            Debris p = null;
            foreach (Debris d in _debris)
                if (!d.Active && d.T != null) { p = d; break; }
            if (p == null)
            {
                if (_debris.Count >= MaxDebris) return null;
                EnsureFxRoot();
                GameObject go = new GameObject("PotionDebris");
                go.transform.SetParent(_fxRoot, false);
                GameObject model = new GameObject("Model");
                model.transform.SetParent(go.transform, false);
                MeshRenderer r = model.AddComponent<MeshRenderer>();
                r.sharedMaterial = _potionMaterial;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                p = new Debris { T = go.transform, Model = model.transform, Filter = model.AddComponent<MeshFilter>(), Renderer = r };
                _debris.Add(p);
            }
            if (p.Filter.sharedMesh != mesh) p.Filter.sharedMesh = mesh;
            p.Kind = kind;
            p.Model.localPosition = modelOffset;
            p.T.SetPositionAndRotation(pos, rot);
            p.T.localScale = kind == DebrisKind.Puddle ? new Vector3(0.001f, 0.001f, 0.001f) : Vector3.one;
            p.Velocity = velocity;
            p.SpinAxis = UnityEngine.Random.onUnitSphere;
            p.Spin = spin;
            p.Age = 0f;
            p.Life = life;
            p.GroundY = groundY;
            p.Radius = radius;
            p.Resting = kind == DebrisKind.Puddle;
            p.Active = true;
            p.T.gameObject.SetActive(true);
            p.Renderer.enabled = true;
            return p;
        }

        /// <summary>
        /// A puddle eases in over 0.12 s and shrinks over the last 45% of its life. Other debris
        /// falls under 9.8 gravity. On reaching GroundY + Radius, a bottle shatters; a piece
        /// falling faster than 0.8 bounces with 30% of its vertical and 45% of its horizontal speed
        /// and half its spin; slower ones come to rest. Example: landing at −3 gives an upward 0.9.
        /// Every piece shrinks over the last 35% of its life.
        /// </summary>
        private void TickDebris(float dt)
        {
            for (int i = 0; i < _debris.Count; i++)
            {
                Debris p = _debris[i];
                if (!p.Active || p.T == null) continue;
                p.Age += dt;
                if (p.Age >= p.Life) { HideDebris(p); continue; }
                if (p.Kind == DebrisKind.Puddle)
                {
                    float s = Ease(p.Age / 0.12f) * (1f - Ease((p.Age - p.Life * 0.55f) / (p.Life * 0.45f)));
                    s = Mathf.Max(0.001f, s);
                    p.T.localScale = new Vector3(s, s, s);
                    continue;
                }
                if (!p.Resting)
                {
                    p.Velocity.y -= 9.8f * dt;
                    Vector3 next = p.T.position + p.Velocity * dt;
                    if (next.y <= p.GroundY + p.Radius)
                    {
                        next.y = p.GroundY + p.Radius;
                        if (p.Kind == DebrisKind.Bottle)
                        {
                            HideDebris(p);
                            Shatter(new Vector3(next.x, p.GroundY, next.z), p.Velocity);
                            continue;
                        }
                        if (p.Velocity.y < -0.8f)
                        {
                            p.Velocity = new Vector3(p.Velocity.x * 0.45f, -p.Velocity.y * 0.3f, p.Velocity.z * 0.45f);
                            p.Spin *= 0.5f;
                        }
                        else
                        {
                            p.Velocity = Vector3.zero;
                            p.Resting = true;
                        }
                    }
                    p.T.position = next;
                    if (!p.Resting) p.T.rotation = Quaternion.AngleAxis(p.Spin * dt, p.SpinAxis) * p.T.rotation;
                }
                float fade = (p.Life - p.Age) / (p.Life * 0.35f);
                if (fade < 1f) p.T.localScale = Vector3.one * Mathf.Max(0.001f, fade);
            }
        }

        /// <summary>
        /// Deactivates a piece and returns it to the pool; SpawnDebris picks it up again by its
        /// Active flag.
        /// </summary>
        private static void HideDebris(Debris p)
        {
            p.Active = false;
            p.Renderer.enabled = false;
            p.T.gameObject.SetActive(false);
        }

        // ==================== sons ====================
        private void PlayPotionSound(string id, Vector3 pos, float volume, float pitch, float maxSeconds, bool skipSilence)
        {
            // Gated on CombatConfig.AttackSounds and on being within 30 units of the camera. It
            // borrows a source from the game's AudioManager and uses the local player's audio
            // database and mixer group, with at most 8 sounds at once. The clip is chosen at
            // random from the sound's clip list.
            if (!CombatConfig.AttackSounds) return;
            try
            {
                if (CameraSqrDistance(pos) > DrinkNearDistance * DrinkNearDistance) return;
                FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
                FPSAudioPlayer audioPlayer = player != null ? player.FPSAudioPlayer : null;
                NetworkedAudioDataSo db = audioPlayer != null ? audioPlayer.networkedAudioDataSo : null;
                AudioManager manager = AudioManager.Instance;
                if (db == null || db.sounds == null || manager == null || _potionSounds.Count >= 8) return;
                if (db != _potionSoundDb)
                {
                    _potionSoundDb = db;
                    _potionSoundIndex.Clear();
                }
                if (!_potionSoundIndex.TryGetValue(id, out int index))
                {
                    index = -1;
                    for (int i = 0; i < db.sounds.Length; i++)
                        if (db.sounds[i].soundID == id) { index = i; break; }
                    _potionSoundIndex[id] = index;
                }
                if (index < 0) return;
                SoundData sound = db.sounds[index];
                if (sound.clips == null || sound.clips.Length == 0) return;
                AudioClip clip = sound.clips[UnityEngine.Random.Range(0, sound.clips.Length)];
                if (clip == null) return;
                float offset = skipSilence ? ClipOnset(clip) : 0f;
                // Skipping silence is abandoned when it would leave less than 0.1 s of clip.
                if (offset >= clip.length - 0.1f) offset = 0f;
                AudioSource src = manager.GetFreeSource();
                if (src == null) return;
                float vol = Mathf.Clamp01(sound.volume * volume);
                src.transform.SetParent(manager.transform, false);
                src.transform.position = pos;
                src.outputAudioMixerGroup = audioPlayer.mixerGroup;
                src.loop = false;
                src.spatialBlend = 1f;
                src.volume = vol;
                src.pitch = pitch;
                if (sound.useCustomRolloff)
                {
                    src.rolloffMode = sound.rolloffMode;
                    src.minDistance = sound.minDistance;
                    src.maxDistance = sound.maxDistance;
                    if (sound.rolloffMode == AudioRolloffMode.Custom && sound.customRolloff != null)
                        src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, sound.customRolloff);
                }
                else src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.clip = clip;
                src.enabled = true;
                src.Play();
                if (offset > 0f) src.time = offset;
                float now = Time.unscaledTime;
                // Playback stops 0.08 s before the clip ends at the given pitch, or at maxSeconds
                // with a fade of min(0.08, 40%). Example: a 1.0 s clip at pitch 1.1 with offset
                // 0.1 plays 0.818 s and stops at 0.738; with maxSeconds 0.3 it stops at 0.3 and
                // starts fading at 0.22.
                float playLength = (clip.length - offset) / Mathf.Max(0.1f, pitch);
                float stopAt = now + Mathf.Max(0.05f, playLength - 0.08f);
                float fadeFrom = float.MaxValue;
                if (maxSeconds > 0f && now + maxSeconds < stopAt)
                {
                    stopAt = now + maxSeconds;
                    fadeFrom = stopAt - Mathf.Min(0.08f, maxSeconds * 0.4f);
                }
                _potionSounds.Add(new PotionSound { Source = src, Clip = clip, Manager = manager, Volume = vol, FadeFrom = fadeFrom, StopAt = stopAt });
            }
            catch (Exception ex) { LogError("som da poção", ex); }
        }

        /// <summary>
        /// A sound stays valid while its source still holds the same clip and its manager is still
        /// the current instance. Finished valid sounds get pitch and volume reset to 1 before going
        /// back to the pool. Invalid ones are dropped without touching the source.
        /// </summary>
        private void TickPotionSounds()
        {
            float now = Time.unscaledTime;
            for (int i = _potionSounds.Count - 1; i >= 0; i--)
            {
                PotionSound ps = _potionSounds[i];
                bool valid = ps.Source != null && ps.Manager != null && ps.Manager == AudioManager.Instance && ps.Source.clip == ps.Clip;
                if (valid && now < ps.StopAt)
                {
                    if (now > ps.FadeFrom)
                        ps.Source.volume = ps.Volume * Mathf.Clamp01((ps.StopAt - now) / Mathf.Max(0.01f, ps.StopAt - ps.FadeFrom));
                    continue;
                }
                _potionSounds.RemoveAt(i);
                if (valid)
                {
                    ps.Source.pitch = 1f;
                    ps.Source.volume = 1f;
                    ps.Manager.ReturnToPool(ps.Source);
                }
            }
        }

        /// <summary>
        /// Only DecompressOnLoad clips that are loaded, with 1 to 8 channels, are analysed. The
        /// first second is read in whole chunks of 4096 / channels frames, looking for the first
        /// sample above 0.03, and the onset is backed off by 10 ms. Example, stereo at 44100 Hz:
        /// index 3000 in the chunk starting at frame 2048 is frame 3548, giving 0.0805 − 0.01 =
        /// 0.0705 s. Failures cache 0.
        /// </summary>
        private float ClipOnset(AudioClip clip)
        {
            if (_clipOnsets.TryGetValue(clip, out float onset)) return onset;
            onset = 0f;
            try
            {
                int channels = clip.channels;
                if (clip.loadType == AudioClipLoadType.DecompressOnLoad && clip.loadState == AudioDataLoadState.Loaded
                    && channels > 0 && channels <= 8 && clip.frequency > 0)
                {
                    if (_onsetBuffer == null) _onsetBuffer = new float[4096];
                    int frames = _onsetBuffer.Length / channels;
                    int limit = Mathf.Min(clip.samples, clip.frequency);
                    bool found = false;
                    for (int start = 0; start + frames <= limit && !found; start += frames)
                    {
                        if (!clip.GetData(_onsetBuffer, start)) break;
                        for (int i = 0; i < frames * channels; i++)
                        {
                            if (Mathf.Abs(_onsetBuffer[i]) > 0.03f)
                            {
                                onset = Mathf.Max(0f, (float)(start + i / channels) / clip.frequency - 0.01f);
                                found = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception) { onset = 0f; }
            _clipOnsets[clip] = onset;
            return onset;
        }

        // ==================== modelos da ingestão ====================
        private static void EnsureDrinkModels()
        {
            // Returns early once the material and the full-level mesh exist. PaletteModel
            // registers the same seven colours in the same order in every model, and BuildShared
            // keeps only the first texture, which _potionMaterial is then made from. _levelMeshes
            // is assigned after all meshes are built.
            if (_potionMaterial != null && _levelMeshes != null && _levelMeshes[3] != null) return;
            Color32[] palette = { Liquid, LiquidDark, LiquidLight, Glass, GlassEmpty, Cork, CorkDark };
            Texture2D texture = null;
            Mesh[] levels = new Mesh[4];
            for (int level = 0; level <= 3; level++)
                levels[level] = BuildShared(BottleLevel(PaletteModel(palette, 7, NeckTopVoxels, 7), level), BottleVoxel,
                    "Gnomes_PotionLevel" + level.ToString(), ref texture);
            VoxelModel cork = PaletteModel(palette, 3, 2, 3);
            cork.Fill(0, 0, 0, 2, 1, 2, Cork);
            cork.Set(1, 1, 1, CorkDark);
            _corkMesh = BuildShared(cork, BottleVoxel, "Gnomes_PotionCork", ref texture);
            VoxelModel shard = PaletteModel(palette, 1, 1, 1);
            shard.Set(0, 0, 0, Glass);
            _shardMesh = BuildShared(shard, 0.02f, "Gnomes_PotionShard", ref texture);
            VoxelModel shardLong = PaletteModel(palette, 2, 1, 1);
            shardLong.Set(0, 0, 0, Glass);
            shardLong.Set(1, 0, 0, GlassEmpty);
            _shardLongMesh = BuildShared(shardLong, 0.02f, "Gnomes_PotionShardLong", ref texture);
            VoxelModel drop = PaletteModel(palette, 1, 1, 1);
            drop.Set(0, 0, 0, Liquid);
            _dropMesh = BuildShared(drop, BottleVoxel, "Gnomes_PotionDrop", ref texture);
            VoxelModel puddle = PaletteModel(palette, 9, 1, 9);
            for (int z = 0; z < 9; z++)
                for (int x = 0; x < 9; x++)
                {
                    // The puddle is a disc of radius 4.4 voxels around the centre cell, with a
                    // dark rim beyond 3.4 and light speckles where (x × 3 + z) % 7 == 0.
                    float r = Mathf.Sqrt((x - 4) * (x - 4) + (z - 4) * (z - 4));
                    if (r > 4.4f) continue;
                    puddle.Set(x, 0, z, r > 3.4f ? LiquidDark : (x * 3 + z) % 7 == 0 ? LiquidLight : Liquid);
                }
            _puddleMesh = BuildShared(puddle, 0.026f, "Gnomes_PotionPuddle", ref texture);
            FlattenPuddle(_puddleMesh);
            _levelMeshes = levels;
            _potionMaterial = VoxelLibrary.CreateMaterial(texture, "Gnomes_PotionMaterial");
        }

        /// <summary>
        /// Sets each palette colour at the origin and then clears that cell, leaving an empty model
        /// whose colours are already registered.
        /// </summary>
        private static VoxelModel PaletteModel(Color32[] palette, int x, int y, int z)
        {
            VoxelModel m = new VoxelModel(x, y, z);
            foreach (Color32 c in palette) m.Set(0, 0, 0, c);
            m.Clear(0, 0, 0);
            return m;
        }

        /// <summary>
        /// The first texture produced is kept through the ref parameter; later ones are destroyed
        /// immediately, since every mesh is drawn with the material made from the first.
        /// </summary>
        private static Mesh BuildShared(VoxelModel model, float voxel, string name, ref Texture2D texture)
        {
            Mesh mesh = model.BuildMesh(voxel, name, out Texture2D tex, false);
            if (texture == null) { texture = tex; return mesh; }
            Destroy(tex);
            return mesh;
        }

        /// <summary>
        /// Scales vertex heights to 20%, so a puddle 0.026 thick becomes about 0.0052, and
        /// refreshes the bounds to match.
        /// </summary>
        private static void FlattenPuddle(Mesh mesh)
        {
            Vector3[] verts = mesh.vertices;
            for (int i = 0; i < verts.Length; i++) verts[i].y *= 0.2f;
            mesh.vertices = verts;
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Fills level × 2 liquid rows: level 3 fills rows 0 to 5 with the light top at row 5,
        /// level 1 fills rows 0 and 1, and level 0 is all empty glass. There is no cork row,
        /// because the cork is a separate child mesh.
        /// </summary>
        private static VoxelModel BottleLevel(VoxelModel m, int level)
        {
            int filled = level * 2;
            for (int y = 0; y <= 5; y++)
                for (int z = 0; z < 7; z++)
                    for (int x = 0; x < 7; x++)
                    {
                        if ((x == 0 || x == 6) && (z == 0 || z == 6)) continue;
                        Color32 c = y >= filled ? GlassEmpty : y == filled - 1 ? LiquidLight
                            : y == 0 || (x + z) % 5 == 0 ? LiquidDark : Liquid;
                        m.Set(x, y, z, c);
                    }
            m.Set(2, 2, 0, Glass);
            m.Set(2, 3, 0, Glass);
            m.Set(2, 4, 0, Glass);
            m.Fill(1, 6, 1, 5, 6, 5, Glass);
            m.Fill(2, 7, 2, 4, 7, 4, Glass);
            return m;
        }

        // ==================== tipos ====================
        private sealed class Visual
        {
            public GnomeEntity Entity;
            public Transform Root;
            public MeshRenderer Bottle;
            public MeshFilter BottleFilter;
            public MeshRenderer Cork;
            /// <summary>
            /// Whether the cork should show; the renderer also needs the bottle to be visible.
            /// </summary>
            public bool CorkOn;
            /// <summary>
            /// Taken from the entity on the first near drink and then kept for EndDrink.
            /// </summary>
            public GnomeArms Arms;
            /// <summary>
            /// Last state seen by UpdateProgress; setting it to Idle forces a snap to the server
            /// value.
            /// </summary>
            public GnomeState State;
            public float Progress;
            /// <summary>
            /// Time of the next crafting bubble.
            /// </summary>
            public float NextBubble;
            /// <summary>
            /// Set to 3 by Create; SetBottle compares against it to avoid redundant mesh swaps.
            /// </summary>
            public int Level = -1;
            /// <summary>
            /// Reused across drinks and changed in place by StartDrink, TickDrink and EndDrink.
            /// </summary>
            public readonly DrinkState Drink = new DrinkState();
            /// <summary>
            /// Last state message sequence number applied to Progress.
            /// </summary>
            public int Seq = -1;
        }

        private sealed class Sparkle
        {
            public Transform T;
            public MeshRenderer R;
            public Vector3 Velocity;
            public float Age;
            public float Life;
            public float Size;
            public float Spin;
            public bool Active;
        }

        private sealed class ThrowPose
        {
            public float Start;
            public float Windup;
            /// <summary>
            /// Negative until OnThrow sees the release phase.
            /// </summary>
            public float ReleasedAt = -1f;
        }

        private sealed class Flask
        {
            public Transform T;
            public MeshRenderer R;
            public Vector3 From;
            public Transform Target;
            /// <summary>
            /// Vertical offset between the sent target point and the tracked transform.
            /// </summary>
            public float TargetOffset;
            public Vector3 TargetPos;
            public float Start;
            public float Duration;
            /// <summary>
            /// Extra height at mid-flight.
            /// </summary>
            public float Apex;
            public Vector3 SpinAxis;
            public bool Active;
        }

        private sealed class DrinkState
        {
            public bool Active;
            public bool Done;
            /// <summary>
            /// Whether this drink uses the detailed, armed sequence.
            /// </summary>
            public bool Near;
            /// <summary>
            /// True only when Arms.Detach succeeded; gates every arm sync and pose call.
            /// </summary>
            public bool HasArms;
            /// <summary>
            /// Chooses the craft-grip start over the pocket start in PoseSip.
            /// </summary>
            public bool FromCraft;
            /// <summary>
            /// Drink length, clamped to 0.1..20 s.
            /// </summary>
            public float Seconds;
            /// <summary>
            /// Body-local grip point when the drink began, taken from the crafting pose.
            /// </summary>
            public Vector3 CraftGrip;
            /// <summary>
            /// Largest sip time already played, used for crossing triggers.
            /// </summary>
            public float LastT = -1f;
            /// <summary>
            /// Time.time at which the after sequence began, negative before that.
            /// </summary>
            public float PostStart = -1f;
            /// <summary>
            /// Largest after-sequence time already played, used to fire the release once.
            /// </summary>
            public float LastPost = -1f;
        }

        private sealed class Debris
        {
            public Transform T;
            /// <summary>
            /// Child holding the mesh, offset so the parent pivots about the piece's middle.
            /// </summary>
            public Transform Model;
            public MeshFilter Filter;
            public MeshRenderer Renderer;
            public DebrisKind Kind;
            public Vector3 Velocity;
            public Vector3 SpinAxis;
            public float Spin;
            public float Age;
            public float Life;
            /// <summary>
            /// Height where the piece lands; Radius is added to it.
            /// </summary>
            public float GroundY;
            public float Radius;
            public bool Active;
            /// <summary>
            /// Set once a piece stops bouncing, after which it only fades.
            /// </summary>
            public bool Resting;
        }

        /// <summary>
        /// Bottle debris shatters on landing instead of bouncing, and a puddle never moves and only
        /// grows and shrinks.
        /// </summary>
        private enum DebrisKind : byte
        {
            Shard = 0,
            Cork = 1,
            Bottle = 2,
            Puddle = 3,
        }

        private struct Floater
        {
            public Vector3 World;
            /// <summary>
            /// Unscaled time when the floater was spawned.
            /// </summary>
            public float Start;
            public string Text;
        }

        private struct GameFx
        {
            public VFXPoolManager Pool;
            public ParticleSystem Particle;
            /// <summary>
            /// Time.time after which the particle goes back to the pool.
            /// </summary>
            public float ReleaseAt;
        }

        private struct PotionSound
        {
            public AudioSource Source;
            public AudioClip Clip;
            public AudioManager Manager;
            public float Volume;
            /// <summary>
            /// float.MaxValue when no fade-out is scheduled.
            /// </summary>
            public float FadeFrom;
            public float StopAt;
        }
    }
}
