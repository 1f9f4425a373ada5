/*
 * Plays a client-side horn animation for gnomes when the network reports a horn blow, and reports
 * which gnomes are currently playing it. OnHorn queues a Play per net id; LateUpdate ticks each
 * one, which waits for ClientState's horn entry to reach StartAt, then Begin hides the weapon,
 * frees the arms and shows a per-entity horn model, and Pose drives horn, body lean and both hands
 * through pickup, blow and put-away phases. At BlowAt a pooled 3D sound starts and sparks are
 * emitted until LowerAt. The horn mesh is built once from an item prefab into a static template,
 * and the static _instance lets Owns answer queries.
 */
using System.Collections.Generic;
using Gnomes.Net;
using Gnomes.Server;
using UnityEngine;

namespace Gnomes.World
{
    /// <summary>
    /// O berrante dos gnomos: o gnomo tira o instrumento do quadril, leva à
    /// boca, sopra com som e faíscas e guarda de volta. Tudo é local ao cliente.
    /// </summary>
    [DefaultExecutionOrder(520)]
    internal class GnomeHornFx : MonoBehaviour
    {
        /// <summary>
        /// ID of the item whose prefab supplies the horn mesh; HornData falls back to the local
        /// player's second special item when it is not found.
        /// </summary>
        private const string HornItemId = "HORN";
        private const string HornSoundId = "HORN_USE";
        private const float SoundDistance = 100f;
        private const float SoundFade = 0.2f;
        /// <summary>
        /// Fade length used when a playing gnome is knocked out mid-blow.
        /// </summary>
        private const float CutFade = 0.12f;
        /// <summary>
        /// Scale applied to the horn root; BuildHorn normalizes the mesh to unit length, so this is
        /// the horn's length in the body's local units.
        /// </summary>
        private const float HornLength = 0.42f;
        private const float LeanBlow = 15f;
        private const float AngleStart = 18f;
        private const float AngleEnd = 27f;
        /// <summary>
        /// Scale the horn grows from at the hip when drawn and shrinks back to when stowed.
        /// </summary>
        private const float AppearScale = 0.25f;
        /// <summary>
        /// Sparks are skipped when the camera is farther than this from the bell.
        /// </summary>
        private const float MoteDistance = 30f;

        /// <summary>
        /// Active and pending plays, at most 8 (capped in OnHorn); a play stays here from the
        /// network message until Tick returns false.
        /// </summary>
        private readonly List<Play> _plays = new List<Play>(4);
        /// <summary>
        /// Sounds started by this component, at most 8 (capped in StartSound); each is faded and
        /// handed back to the pool by TickSounds.
        /// </summary>
        private readonly List<HornSound> _sounds = new List<HornSound>(4);
        /// <summary>
        /// Horn instances keyed by the entity's Unity instance id, reused across plays and purged
        /// in ModelFor once their root has been destroyed.
        /// </summary>
        private readonly Dictionary<int, HornModel> _models = new Dictionary<int, HornModel>();
        private readonly List<int> _deadModels = new List<int>();
        /// <summary>
        /// Index of the horn sound inside _soundDb.sounds, or -1 when that database has no entry
        /// with the horn sound id.
        /// </summary>
        private int _soundIndex = -1;
        /// <summary>
        /// Unscaled time before which LogError stays silent.
        /// </summary>
        private float _nextErrorLog;
        private NetworkedAudioDataSo _soundDb;
        private static GnomeHornFx _instance;
        /// <summary>
        /// Static so the template and the build-retry state survive component re-enables and scene
        /// loads.
        /// </summary>
        private static Transform _storage;
        private static GameObject _hornPrefab;
        /// <summary>
        /// Count of failed builds; after 3 HornPrefab stops trying and gnomes play without a horn
        /// in hand.
        /// </summary>
        private static int _hornFailures;
        private static float _hornRetryAt;

        /// <summary>
        /// When true, BuildHorn swaps which end of the mesh is taken as the bell.
        /// </summary>
        private static readonly bool FlipHorn = false;
        private static readonly Vector3 HipBase = new Vector3(-0.21f, 0.31f, -0.07f);
        private static readonly Vector3 HipDirection = new Vector3(-0.25f, -0.2f, -0.95f).normalized;
        private static readonly Vector3 FistBase = new Vector3(0.31f, 0.75f, -0.05f);
        /// <summary>
        /// Points in the horn's normalized space, where the mouthpiece end is the origin and the
        /// bell lies at +Z 1; the hand holds at 0.22 and sparks appear just past the bell at 1.05.
        /// </summary>
        private static readonly Vector3 GripOnHorn = new Vector3(0f, -0.07f, 0.22f);
        private static readonly Vector3 BellOnHorn = new Vector3(0f, 0.06f, 1.05f);
        private static readonly Color MoteColor = new Color(1f, 0.84f, 0.45f, 1f);
        /// <summary>
        /// Rest orientation at the hip: the horn's +Z along HipDirection, with world up flattened
        /// onto the plane across it as the up hint.
        /// </summary>
        private static readonly Quaternion HipRotation =
            Quaternion.LookRotation(HipDirection, Vector3.ProjectOnPlane(Vector3.up, HipDirection));

        private static Vector3 MouthLocal(int stage) => VoxelLibrary.GnomeMouthOuter(stage);
        private static Vector3 HipLocal(int stage) => VoxelLibrary.GnomeStagePoint(stage, HipBase);
        private static Vector3 FistUp(int stage) => VoxelLibrary.GnomeStagePoint(stage, FistBase);

        private void OnEnable()
        {
            // Stored so the static Owns can reach the live instance.
            _instance = this;
            GnomeNet.OnGnomeHorn += OnHorn;
        }

        private void OnDisable()
        {
            GnomeNet.OnGnomeHorn -= OnHorn;
            // Finish runs before clearing so every started gnome gets its arms and weapon back.
            for (var i = _plays.Count - 1; i >= 0; i--) Finish(_plays[i]);
            _plays.Clear();
            StopAllSounds();
            // Only clears the static if no newer instance has replaced it.
            if (ReferenceEquals(_instance, this)) _instance = null;
        }

        /// <summary>O gnomo está tocando o berrante agora?</summary>
        public static bool Owns(GnomeEntity entity)
        {
            // True for any queued play with this net id, including ones still waiting for their
            // entity or for StartAt; a net id of 0 never matches.
            var fx = _instance;
            if (fx == null || fx._plays.Count == 0 || entity == null) return false;
            var id = entity.NetId;
            if (id == 0) return false;
            for (var i = 0; i < fx._plays.Count; i++)
                if (fx._plays[i].NetId == id) return true;
            return false;
        }

        private void OnHorn(GnomeHornMsg msg)
        {
            try
            {
                // For each id with a horn entry, any play already running for it is finished and
                // removed, so a repeated message restarts the animation rather than stacking.
                for (var i = 0; i < msg.NetIds.Length; i++)
                {
                    var id = msg.NetIds[i];
                    if (id == 0 || !ClientState.TryGetHorn(id, out var h)) continue;
                    for (var j = _plays.Count - 1; j >= 0; j--)
                    {
                        if (_plays[j].NetId != id) continue;
                        Finish(_plays[j]);
                        _plays.RemoveAt(j);
                    }
                    // The cap is checked after removal, so a gnome that restarts its horn while 8
                    // plays are active still gets a new play; remaining ids are dropped.
                    if (_plays.Count >= 8) break;
                    // Pitch is drawn once per play and reused for its sound.
                    _plays.Add(new Play { NetId = id, Pitch = Random.Range(0.95f, 1.05f) });
                }
            }
            catch (System.Exception e) { LogError("começar o berrante", e); }
        }

        private void LateUpdate()
        {
            // Skips all work when nothing is playing or fading.
            if (_plays.Count == 0 && _sounds.Count == 0) return;
            try
            {
                var now = Time.time;
                // Iterates backwards so RemoveAt does not skip entries; each play has its own try
                // so one exception ends only that play.
                for (var i = _plays.Count - 1; i >= 0; i--)
                {
                    var p = _plays[i];
                    bool keep;
                    try { keep = Tick(p, now); }
                    catch (System.Exception e) { keep = false; LogError("berrante", e); }
                    if (!keep) { Finish(p); _plays.RemoveAt(i); }
                }
                TickSounds(now);
            }
            catch (System.Exception e) { LogError("som do berrante", e); }
        }

        /// <summary>
        /// Returns whether the play should stay in the list. It ends when ClientState no longer has
        /// the horn entry, when a started gnome's entity is gone, when the body renderer is
        /// missing, or when the gnome is knocked out or in state 0.
        /// </summary>
        private bool Tick(Play p, float now)
        {
            if (!ClientState.TryGetHorn(p.NetId, out var h)) return false;
            if (p.Entity == null)
            {
                // The entity was found before Begin, so becoming null after starting means it was
                // destroyed; before starting, a missing entity just means keep looking next frame.
                if (p.Started) return false;
                p.Entity = Find(p.NetId);
                if (p.Entity == null) return true;
            }
            if (p.Entity.BodyRenderer == null) return false;
            if (p.Entity.TryGetState(out var st) &&
                (st.State == GnomeState.KnockedOut || st.State == 0))
            {
                // Cuts any sound this gnome already has instead of letting it play out.
                FadeSound(p.NetId, now, CutFade);
                return false;
            }
            // Before StartAt the play is kept but nothing is posed.
            if (now < h.StartAt) return true;
            if (!p.Started) Begin(p);
            Pose(p, h, now);
            // SoundStarted is set even when LowerAt has already passed, so a late start never
            // plays the sound afterwards.
            if (!p.SoundStarted && now >= h.BlowAt)
            {
                p.SoundStarted = true;
                if (now < h.LowerAt) StartSound(p, h, now);
            }
            if (now >= h.BlowAt && now < h.LowerAt) TickMotes(p, now);
            return true;
        }

        /// <summary>
        /// Linear scan over every entity; only used until the play finds its gnome.
        /// </summary>
        private static GnomeEntity Find(uint netId)
        {
            foreach (var e in GnomeEntity.All)
                if (e != null && e.NetId == netId) return e;
            return null;
        }

        private void Begin(Play p)
        {
            p.Started = true;
            // Detaching hands control of the arms to Pose until Finish reattaches them.
            p.Entity.Arms.Detach();
            p.Entity.HideWeapon = true;
            // Model may be null when no horn could be built; the play then animates arms and lean
            // without a horn.
            p.Horn = ModelFor(p.Entity);
            if (p.Horn != null) p.Horn.Root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Only undoes what Begin did, so calling it twice or on a play that never started does
        /// nothing. The horn is hidden, not destroyed, so ModelFor can reuse it.
        /// </summary>
        private void Finish(Play p)
        {
            if (!p.Started) return;
            p.Started = false;
            if (p.Horn != null && p.Horn.Root != null) p.Horn.Root.gameObject.SetActive(false);
            if (p.Entity != null)
            {
                p.Entity.Arms.Attach();
                p.Entity.HideWeapon = false;
            }
        }

        private static float Ease(float t) => Mathf.SmoothStep(0f, 1f, t);

        /// <summary>
        /// Maps t linearly from [from, to] onto 0..1 and clamps, e.g. Segment(0.1, 0, 0.2) is 0.5;
        /// an empty or inverted range becomes a step at `to`.
        /// </summary>
        private static float Segment(float t, float from, float to)
        {
            if (to <= from) return t >= to ? 1f : 0f;
            return Mathf.Clamp01((t - from) / (to - from));
        }

        /// <summary>
        /// Rotation whose forward is local -Z tilted toward +Y by the angle, with an up vector
        /// perpendicular to it; at 18 degrees forward is about (0, 0.31, -0.95).
        /// </summary>
        private static Quaternion Aim(float degrees)
        {
            var a = degrees * Mathf.Deg2Rad;
            return Quaternion.LookRotation(
                new Vector3(0f, Mathf.Sin(a), -Mathf.Cos(a)),
                new Vector3(0f, Mathf.Cos(a), Mathf.Sin(a)));
        }

        /// <summary>
        /// Poses one frame from the time since StartAt: 0.35 s pickup, h.Seconds (at least 0.01) of
        /// blowing, then 0.35 s put-away. Positions are in the body renderer's local space, where
        /// the horn is parented.
        /// </summary>
        private static void Pose(Play p, in ClientState.HornPlay h, float now)
        {
            var e = p.Entity;
            var renderer = e.BodyRenderer;
            var body = renderer.transform;
            // Arms are only driven while still detached; otherwise hand rest points stay zero and
            // arm posing is skipped.
            var arms = e.Arms.Detached ? e.Arms : null;
            arms?.Sync();

            // While the body is not drawn the horn is collapsed to 0.001 scale and no lean or arm
            // pose is applied.
            if (!renderer.enabled)
            {
                if (p.Horn != null && p.Horn.Root != null) p.Horn.Root.localScale = Vector3.one * 0.001f;
                return;
            }

            var pickup = 0.35f;
            var putAway = 0.35f;
            var play = Mathf.Max(0.01f, h.Seconds);
            var elapsed = now - h.StartAt;
            // With a 0.35 s pickup the hand reaches the hip by about 0.119 s and the horn spends
            // the remaining 0.231 s travelling to the mouth.
            var hipReachEnd = pickup * 0.34f;
            var stage = e.Stage;
            var hip = HipLocal(stage);
            var mouth = MouthLocal(stage);
            var left = arms != null ? arms.RestHand(true) : Vector3.zero;
            var right = arms != null ? arms.RestHand(false) : Vector3.zero;

            Vector3 held, grip;
            Quaternion dir;
            float scale = 1f, lean, fist;
            bool rendered = true;
            if (elapsed < pickup)
            {
                // The horn stays hidden until 45% of the reach (about 0.054 s), then grows from
                // AppearScale to full size while the hand follows the grip; before that the hand
                // moves from rest toward where the small horn's grip will be.
                if (elapsed < hipReachEnd)
                {
                    var u = Ease(elapsed / hipReachEnd);
                    var appear = hipReachEnd * 0.45f;
                    held = hip;
                    dir = HipRotation;
                    rendered = elapsed >= appear;
                    scale = Mathf.Lerp(AppearScale, 1f, Ease(Segment(elapsed, appear, hipReachEnd)));
                    grip = rendered ? GripPoint(held, dir, scale) : Vector3.Lerp(left, GripPoint(hip, HipRotation, AppearScale), u);
                }
                else
                {
                    var u = Ease((elapsed - hipReachEnd) / (pickup - hipReachEnd));
                    held = Vector3.Lerp(hip, mouth, u);
                    dir = Quaternion.Slerp(HipRotation, Aim(AngleStart), u);
                    grip = GripPoint(held, dir, 1f);
                }
                // Lean ramps from 0 to 10.5 degrees only during the hip-to-mouth travel.
                lean = 10.5f * Ease(Segment(elapsed, hipReachEnd, pickup));
                fist = 0f;
            }
            else if (elapsed < pickup + play)
            {
                var time = elapsed - pickup;
                var t = time / play;
                // Envelope that rises from 0 to 1 at mid-blow and back to 0, scaling the shake and
                // sway so both are still at the blow's start and end.
                var env = Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
                // Angle jitter of up to 1.1 degrees at 107 rad/s, added to the 18-to-27 degree
                // tilt over the blow.
                var shake = Mathf.Sin(time * 107f) * 1.1f * env;
                held = mouth;
                dir = Aim(Mathf.Lerp(AngleStart, AngleEnd, Ease(t)) + shake);
                grip = GripPoint(held, dir, 1f);
                // The lean reaches LeanBlow 0.25 s into the blow.
                lean = Mathf.Lerp(10.5f, LeanBlow, Ease(Mathf.Clamp01(time / 0.25f))) +
                       1.2f * Mathf.Sin(time * 5.5f) * env;
                // Right fist rises over the first 0.22 s of the blow.
                fist = Ease(Mathf.Clamp01(time / 0.22f));
            }
            else
            {
                // First 70% of the put-away (0.245 s) carries the horn back to the hip; the last
                // 30% shrinks it to AppearScale and hides it once shrink reaches 1, while the hand
                // returns to rest.
                var putAwayElapsed = elapsed - pickup - play;
                var u = Ease(Segment(putAwayElapsed, 0f, putAway * 0.7f));
                var shrink = Segment(putAwayElapsed, putAway * 0.7f, putAway);
                held = Vector3.Lerp(mouth, hip, u);
                dir = Quaternion.Slerp(Aim(AngleEnd), HipRotation, u);
                scale = Mathf.Lerp(1f, AppearScale, Ease(shrink));
                rendered = shrink < 1f;
                grip = shrink <= 0f
                    ? GripPoint(held, dir, scale)
                    : Vector3.Lerp(GripPoint(hip, HipRotation, AppearScale), left, Ease(shrink));
                lean = LeanBlow * (1f - u);
                // The fist lowers over the first 80% of the put-away (0.28 s).
                fist = 1f - Ease(Segment(putAwayElapsed, 0f, putAway * 0.8f));
            }
            ApplyLean(body, lean, stage);

            if (p.Horn != null && p.Horn.Root != null)
            {
                var root = p.Horn.Root;
                root.localPosition = held;
                root.localRotation = dir;
                // The 0.001 floor keeps the scale non-zero; a hidden horn also has its renderers
                // switched off, and only renderers whose state differs are touched.
                root.localScale = Vector3.one * (HornLength * (rendered ? Mathf.Max(0.001f, scale) : 0.001f));
                var renderers = p.Horn.Renderers;
                for (var i = 0; i < renderers.Length; i++)
                    if (renderers[i] != null && renderers[i].enabled != rendered)
                        renderers[i].enabled = rendered;
            }

            if (arms != null)
            {
                // The `true` hand holds the grip point; the other hand blends from rest to a
                // raised fist that bobs 0.025 units at 9 rad/s and turns by -30 degrees at full
                // fist.
                arms.Pose(true, grip, 0f);
                var targetUp = FistUp(stage) + new Vector3(0f,
                    0.025f * Mathf.Sin((elapsed - pickup) * 9f) * fist, 0f);
                arms.Pose(false, Vector3.Lerp(right, targetUp, fist), -30f * fist);
            }
        }

        /// <summary>
        /// Same point as the horn root's TransformPoint(GripOnHorn) for that position, rotation and
        /// scale; at scale 1 the offset is GripOnHorn times 0.42, about (0, -0.029, 0.092).
        /// </summary>
        private static Vector3 GripPoint(Vector3 pos, Quaternion rot, float scale) =>
            pos + rot * (GripOnHorn * (HornLength * scale));

        /// <summary>Inclina o corpo para a frente, girando em torno da cintura.</summary>
        private static void ApplyLean(Transform body, float lean, int stage)
        {
            // Near-zero lean leaves the transform untouched.
            if (Mathf.Abs(lean) < 0.001f) return;
            var local = body.localRotation;
            var forward = Quaternion.Euler(lean, 0f, 0f);
            var waist = new Vector3(0f, VoxelLibrary.GnomeHipY(stage), 0f);
            // Composes with the body's current rotation and shifts the position by local*(waist -
            // forward*waist), so the point at waist height stays where it was while the body tips
            // around it.
            body.localRotation = local * forward;
            body.localPosition += local * (waist - forward * waist);
        }

        private static void TickMotes(Play p, float now)
        {
            // At most one spark every 0.14 s per play, and none without a horn or the level
            // effects instance.
            if (now < p.NextMote || p.Horn == null || p.Horn.Root == null || GnomeLevelFx.Instance == null) return;
            p.NextMote = now + 0.14f;
            // The bell tip in world space, using the root's scale, so it follows the horn while it
            // grows or shrinks.
            var at = p.Horn.Root.TransformPoint(BellOnHorn);
            var cam = GnomeCamera.Get();
            if (cam == null || (cam.transform.position - at).sqrMagnitude > MoteDistance * MoteDistance) return;
            GnomeLevelFx.Instance.SpawnWorldSpark(at, Random.Range(0f, 2f * Mathf.PI), 0.02f,
                Random.Range(0.25f, 0.45f), 0f, Random.Range(0.35f, 0.6f),
                Random.Range(0.5f, 0.8f), Random.Range(0.05f, 0.08f), MoteColor, 2f);
        }

        // ------------------------------------------------------------ modelo

        private HornModel ModelFor(GnomeEntity entity)
        {
            // Drops entries whose horn root was destroyed, with the entity, before looking up;
            // keys are gathered first because a dictionary cannot be modified while enumerated.
            if (_models.Count > 0)
            {
                _deadModels.Clear();
                foreach (var kv in _models)
                    if (kv.Value.Root == null) _deadModels.Add(kv.Key);
                foreach (var id in _deadModels) _models.Remove(id);
            }
            var key = entity.GetInstanceID();
            if (_models.TryGetValue(key, out var model)) return model;
            var prefab = HornPrefab();
            if (prefab == null) return null;
            // Instantiated under the body renderer so Pose can use body-local coordinates; it
            // stays inactive until Begin enables it.
            var go = Instantiate(prefab, entity.BodyRenderer.transform, false);
            go.name = "Gnomes_Horn";
            go.SetActive(false);
            // Renderers are gathered including inactive ones so Pose can toggle all of them.
            model = new HornModel { Root = go.transform, Renderers = go.GetComponentsInChildren<Renderer>(true) };
            _models[key] = model;
            return model;
        }

        /// <summary>
        /// Lazily created inactive root kept across scene loads; templates parented under it are
        /// never drawn.
        /// </summary>
        private static Transform Storage
        {
            get
            {
                if (_storage == null)
                {
                    var go = new GameObject("Gnomes_HornTemplate");
                    go.SetActive(false);
                    DontDestroyOnLoad(go);
                    _storage = go.transform;
                }
                return _storage;
            }
        }

        /// <summary>
        /// Returns the cached template or tries to build it. Missing item data retries after 2 s
        /// without counting a failure; a failed build counts one and retries after 5 s; after 3
        /// failures it keeps returning null.
        /// </summary>
        private static GameObject HornPrefab()
        {
            if (_hornPrefab != null) return _hornPrefab;
            if (_hornFailures >= 3 || Time.unscaledTime < _hornRetryAt) return _hornPrefab;
            var data = HornData();
            if (data == null)
            {
                _hornRetryAt = Time.unscaledTime + 2f;
                return null;
            }
            string failure = null;
            try { _hornPrefab = BuildHorn(data); }
            catch (System.Exception ex) { failure = ex.GetType().Name + ": " + ex.Message; }
            if (_hornPrefab == null)
            {
                _hornFailures++;
                _hornRetryAt = Time.unscaledTime + 5f;
                Plugin.Log.LogWarning(string.Format(
                    "Gnomes: não deu para montar o berrante na mão dos gnomos (tentativa {0}/3): ",
                    _hornFailures) + (failure ?? "nenhuma malha visível no item HORN") +
                    ". Eles tocam sem ele na mão.");
            }
            return _hornPrefab;
        }

        /// <summary>
        /// O item pelo ID; senão, o segundo item especial do jogador local.
        /// </summary>
        private static ItemDataSO HornData()
        {
            var item = ItemInfo.Get(HornItemId);
            if (item != null) return item;
            var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            var specials = player != null && player.PlayerEquipment != null
                ? player.PlayerEquipment.SpecialItemDataList : null;
            return specials != null && specials.Count > 1 ? specials[1] : null;
        }

        /// <summary>
        /// Tries the pickable, first visual and equipped prefabs in that order and uses the first
        /// that yields visible meshes of non-zero length. The copy is rotated, scaled and offset so
        /// the mouthpiece end sits at the origin, the bell lies along +Z at distance 1 and the
        /// curve bends toward +Y.
        /// </summary>
        private static GameObject BuildHorn(ItemDataSO data)
        {
            var sources = new[]
            {
                data.pickableItemPrefab != null ? data.pickableItemPrefab.gameObject : null,
                data.visualItemPrefabs != null && data.visualItemPrefabs.Count > 0 ? data.visualItemPrefabs[0] : null,
                data.equippedItemPrefab != null ? data.equippedItemPrefab.gameObject : null,
            };
            foreach (var source in sources)
            {
                if (source == null) continue;
                var parent = new GameObject("Gnomes_Horn_" + data.itemID);
                parent.transform.SetParent(Storage, false);
                var kept = new List<MeshFilter>();
                var skinned = 0;
                var copy = WeaponVisuals.CopyRenderers(source.transform, parent.transform, true, null, kept, ref skinned);
                if (kept.Count == 0)
                {
                    Object.Destroy(parent);
                    continue;
                }
                var toCopy = copy.worldToLocalMatrix;
                // Bounds are measured in the copy's local space so the transform set below acts on
                // the same coordinates.
                var bounds = WeaponVisuals.MeshBounds(kept[0], toCopy);
                for (var i = 1; i < kept.Count; i++)
                    bounds.Encapsulate(WeaponVisuals.MeshBounds(kept[i], toCopy));
                var size = bounds.size;
                // The longest bounds axis is taken as the horn's length; ties favour X, then Y.
                var axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                var length = size[axis];
                if (length < 0.0001f)
                {
                    Object.Destroy(parent);
                    continue;
                }
                Vector3 endLo, endHi, bend;
                bool bellAtMin;
                string method;
                if (TryShape(kept, toCopy, axis, bounds, out bellAtMin, out bend, out endLo, out endHi))
                {
                    method = "pelos vértices";
                }
                else
                {
                    // Fallback guess from where the mesh pivot lies along the length: with min
                    // -0.1 and length 1 the fraction is 0.1, so the bell is at the min end; at 0.7
                    // it is at the max end; at 0.95 the min end again; below 0.08 the max end.
                    var pivotFraction = (-bounds.min[axis]) / length;
                    bellAtMin = pivotFraction >= 0.08f && (pivotFraction > 0.92f || pivotFraction < 0.5f);
                    bend = Vector3.up;
                    method = string.Format("pelo pivô, em {0:0.##} do comprimento", pivotFraction);
                }
                if (FlipHorn) bellAtMin = !bellAtMin;
                // The mouthpiece end is the one opposite the bell; its off-axis position is that
                // end's vertex centroid, pushed out to the bounds' extreme along the axis.
                var grip = bellAtMin ? endHi : endLo;
                grip[axis] = bellAtMin ? bounds.max[axis] : bounds.min[axis];
                var facing = Vector3.zero;
                facing[axis] = bellAtMin ? -1f : 1f;
                // The bend hint is made perpendicular to the horn's direction; if nothing is left
                // it defaults to Y, or Z when the horn lies along Y.
                bend = Vector3.ProjectOnPlane(bend, facing);
                if (bend.sqrMagnitude < 0.0001f)
                {
                    bend = Vector3.zero;
                    bend[axis == 1 ? 2 : 1] = 1f;
                }
                bend.Normalize();
                // Inverse of the look rotation maps the facing direction onto +Z and the bend onto
                // +Y.
                var rotation = Quaternion.Inverse(Quaternion.LookRotation(facing, bend));
                var scale = 1f / length;
                copy.localRotation = rotation;
                copy.localScale = Vector3.one * scale;
                // Moves the copy so the scaled, rotated mouthpiece point lands on the parent's
                // origin; e.g. along Z with identity rotation, grip z -0.1 and length 0.5 give
                // scale 2 and position z 0.2.
                copy.localPosition = -(rotation * (grip * scale));
                Plugin.Log.LogInfo(string.Format(
                    "Gnomes: berrante montado de '{0}': {1} malhas, {2:0.###} m no eixo {3}, ",
                    source.name, kept.Count, length, "XYZ"[axis]) +
                    string.Format("bocal em {0} ({1}{2}), curva para {3}.",
                    bellAtMin ? "max" : "min",
                    method,
                    FlipHorn ? ", invertido" : "", bend));
                return parent;
            }
            return null;
        }

        /// <summary>
        /// Reads vertices to classify the mesh. Vertices in the bottom 18% and top 18% of the
        /// length form the two ends and those between 40% and 60% the middle. The end whose
        /// cross-section spreads wider is the bell, and the bend points from the middle centroid
        /// toward the midpoint of the end centroids, off-axis only.
        /// </summary>
        private static bool TryShape(List<MeshFilter> kept, Matrix4x4 toCopy, int axis, Bounds bounds,
            out bool bellAtMin, out Vector3 up, out Vector3 endLo, out Vector3 endHi)
        {
            bellAtMin = false;
            up = Vector3.up;
            endHi = endLo = bounds.center;
            for (var i = 0; i < kept.Count; i++)
                if (kept[i].sharedMesh == null || !kept[i].sharedMesh.isReadable) return false;
            var min = bounds.min[axis];
            var length = bounds.size[axis];
            var lo = Vector3.zero;
            var hi = Vector3.zero;
            var belly = Vector3.zero;
            var loSq = Vector3.zero;
            var hiSq = Vector3.zero;
            var nLo = 0;
            var nHi = 0;
            var nBelly = 0;
            for (var i = 0; i < kept.Count; i++)
            {
                // Brings each mesh's vertices into the copy's local space, matching the bounds.
                var matrix = toCopy * kept[i].transform.localToWorldMatrix;
                var vertices = kept[i].sharedMesh.vertices;
                for (var v = 0; v < vertices.Length; v++)
                {
                    var point = matrix.MultiplyPoint3x4(vertices[v]);
                    var along = (point[axis] - min) / length;
                    if (along < 0.18f)
                    {
                        lo += point;
                        loSq += Vector3.Scale(point, point);
                        nLo++;
                    }
                    else if (along > 0.82f)
                    {
                        hi += point;
                        hiSq += Vector3.Scale(point, point);
                        nHi++;
                    }
                    else if (along > 0.4f && along < 0.6f)
                    {
                        belly += point;
                        nBelly++;
                    }
                }
            }
            if (nLo == 0 || nHi == 0) return false;
            var meanLo = lo / nLo;
            var meanHi = hi / nHi;
            bellAtMin = Spread(loSq / nLo, meanLo, axis) > Spread(hiSq / nHi, meanHi, axis);
            endLo = meanLo;
            endHi = meanHi;
            if (nBelly > 0)
            {
                var cross = 0.5f * (meanLo + meanHi) - belly / nBelly;
                cross[axis] = 0f;
                // A bend under 3% of the length counts as straight and keeps the default up.
                if (cross.magnitude > length * 0.03f)
                    up = cross.normalized;
            }
            return true;
        }

        /// <summary>
        /// Sum of per-axis variances (mean of squares minus square of mean) across the two axes
        /// perpendicular to the horn; negative rounding results are clamped to 0.
        /// </summary>
        private static float Spread(Vector3 meanSq, Vector3 mean, int axis)
        {
            var spread = 0f;
            for (var i = 0; i < 3; i++)
                if (i != axis) spread += Mathf.Max(0f, meanSq[i] - mean[i] * mean[i]);
            return spread;
        }

        private void StartSound(Play p, in ClientState.HornPlay h, float now)
        {
            // Respects the attack-sound setting, skips gnomes over 100 units from the camera, and
            // needs the local player's audio data, the audio manager and fewer than 8 tracked
            // sounds.
            if (!CombatConfig.AttackSounds) return;
            var at = p.Entity.BodyRenderer.transform.TransformPoint(MouthLocal(p.Entity.Stage));
            var listener = GnomeCamera.Get();
            if (listener != null && (listener.transform.position - at).sqrMagnitude > SoundDistance * SoundDistance) return;
            var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            var fpsPlayer = player != null ? player.FPSAudioPlayer : null;
            var db = fpsPlayer != null ? fpsPlayer.networkedAudioDataSo : null;
            var manager = AudioManager.Instance;
            if (db == null || db.sounds == null || manager == null || _sounds.Count >= 8) return;
            // The horn sound lookup is cached per database object and redone only when the
            // reference changes.
            if (!ReferenceEquals(db, _soundDb))
            {
                _soundDb = db;
                _soundIndex = -1;
                for (var i = 0; i < db.sounds.Length; i++)
                    if (db.sounds[i].soundID == HornSoundId) { _soundIndex = i; break; }
            }
            if (_soundIndex < 0 || _soundIndex >= db.sounds.Length) return;
            var sound = db.sounds[_soundIndex];
            if (sound.clips == null || sound.clips.Length == 0) return;
            var clip = sound.clips[Random.Range(0, sound.clips.Length)];
            if (clip == null) return;
            // Every property the sound depends on is set here, and pitch and volume are restored
            // to 1 when the source goes back to the pool.
            var src = manager.GetFreeSource();
            if (src == null) return;
            var volume = Mathf.Clamp01(sound.volume);
            src.transform.SetParent(manager.transform, false);
            src.transform.position = at;
            src.outputAudioMixerGroup = fpsPlayer.mixerGroup;
            src.loop = false;
            src.spatialBlend = 1f;
            src.volume = volume;
            src.pitch = p.Pitch;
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
            // Stop time is clip length divided by pitch, minus 0.05 s and at least 0.05 s; a 2 s
            // clip at pitch 1.05 stops about 1.855 s later.
            var stopAt = now + Mathf.Max(0.05f, clip.length / Mathf.Max(0.1f, p.Pitch) - 0.05f);
            var fadeFrom = float.MaxValue;
            // If the clip would outlast the lowering by more than 0.1 s, it fades over 0.2 s
            // centred on LowerAt instead; otherwise FadeFrom stays at MaxValue and it plays to the
            // end unfaded.
            if (stopAt > h.LowerAt + 0.1f)
            {
                fadeFrom = h.LowerAt - 0.1f;
                stopAt = h.LowerAt + 0.1f;
            }
            _sounds.Add(new HornSound { NetId = p.NetId, Source = src, Clip = clip, Manager = manager,
                Volume = volume, FadeFrom = fadeFrom, StopAt = stopAt });
        }

        /// <summary>
        /// Only shortens: sounds that would stop within `seconds` anyway keep their own timing. The
        /// modified struct is written back because list items are copies.
        /// </summary>
        private void FadeSound(uint netId, float now, float seconds)
        {
            for (var i = 0; i < _sounds.Count; i++)
            {
                var s = _sounds[i];
                if (s.NetId != netId || now + seconds >= s.StopAt) continue;
                s.FadeFrom = now;
                s.StopAt = now + seconds;
                _sounds[i] = s;
            }
        }

        /// <summary>
        /// A sound counts as live only while its source and manager exist, that manager is still
        /// the current instance and the source still holds the clip this component gave it.
        /// </summary>
        private void TickSounds(float now)
        {
            for (var i = _sounds.Count - 1; i >= 0; i--)
            {
                var s = _sounds[i];
                var live = s.Source != null && s.Manager != null &&
                           s.Manager == AudioManager.Instance && s.Source.clip == s.Clip;
                if (live && now < s.StopAt)
                {
                    // Linear fade: with FadeFrom 10, StopAt 10.2 and now 10.1 the volume is half
                    // the original.
                    if (now > s.FadeFrom)
                        s.Source.volume = s.Volume * Mathf.Clamp01((s.StopAt - now) / Mathf.Max(0.01f, s.StopAt - s.FadeFrom));
                }
                else
                {
                    _sounds.RemoveAt(i);
                    // A source that is no longer live is dropped from tracking without touching
                    // it.
                    if (live)
                    {
                        s.Source.pitch = 1f;
                        s.Source.volume = 1f;
                        s.Manager.ReturnToPool(s.Source);
                    }
                }
            }
        }

        /// <summary>
        /// Returns every still-live source to the pool immediately, without fading, and forgets the
        /// rest.
        /// </summary>
        private void StopAllSounds()
        {
            foreach (var s in _sounds)
            {
                if (s.Source == null || s.Manager == null || s.Source.clip != s.Clip) continue;
                s.Source.pitch = 1f;
                s.Source.volume = 1f;
                s.Manager.ReturnToPool(s.Source);
            }
            _sounds.Clear();
        }

        private void LogError(string what, System.Exception ex)
        {
            // At most one error line per 10 s of unscaled time; others in between are dropped.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro (" + what + "): " + ex);
        }

        /// <summary>
        /// State of one horn play for a single net id; the entity and horn are resolved lazily, and
        /// Started marks that Begin ran and Finish must undo it.
        /// </summary>
        private sealed class Play
        {
            public uint NetId;
            public GnomeEntity Entity;
            public HornModel Horn;
            public bool Started;
            public bool SoundStarted;
            public float Pitch;
            public float NextMote;
        }

        private sealed class HornModel
        {
            public Transform Root;
            public Renderer[] Renderers;
        }

        /// <summary>
        /// Struct kept by value in _sounds, so changes must be written back into the list.
        /// </summary>
        private struct HornSound
        {
            public uint NetId;
            public AudioSource Source;
            public AudioClip Clip;
            public AudioManager Manager;
            public float Volume;
            public float FadeFrom;
            public float StopAt;
        }
    }
}
