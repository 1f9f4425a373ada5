using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Gnomes.Net;
using Gnomes.Server;

namespace Gnomes.World
{
    // Renders each server dig event as the game's own dig FX: the material's impact particle,
    // the profile's hit sound and the crack overlay on the dug surface.
    // Pure view code: it only plays the swing, the effects and the crack.
    [DefaultExecutionOrder(650)]
    internal class GnomeDigFx : MonoBehaviour
    {
        private sealed class DigVisual
        {
            public GnomeEntity Entity;
            public Vector3 Cell;
            public Vector3 Point;
            public Vector3 Normal;
            public int Texture = -1;
            public float Progress;
            public float ImpactAt = -1f;
            public float LastMessageAt;
            public MeshRenderer Crack;  // crack overlay created for this dig
            public bool CrackOwnsMesh;
            public Vector3 CrackCell;
            public bool CrackTried;
        }

        /// <summary>
        /// One visual per gnome, keyed by its NetId.
        /// </summary>
        private readonly Dictionary<uint, DigVisual> _digs = new Dictionary<uint, DigVisual>();
        private readonly List<uint> _done = new List<uint>();
        private static readonly RaycastHit[] Hits = new RaycastHit[8];

        const string FallbackPickaxeId = "PickaxeTool"; // the game's definition id
        const float MessageTimeout = 10f;

        // The id of the pickaxe the gnomes carry to dig: taken from the local player's first
        // special item (cached), with the default definition as a fallback.
        static string _pickaxeId;
        /// <summary>
        /// Negative start time makes the first read check at once.
        /// </summary>
        static float _pickaxeCheckAt = -10f;
        static bool _pickaxeWarned;
        public static string PickaxeItemId
        {
            get
            {
                // not found yet: recheck every 5 s
                if (_pickaxeId != null || Time.unscaledTime < _pickaxeCheckAt)
                    return _pickaxeId;
                _pickaxeCheckAt = Time.unscaledTime + 5f;
                try
                {
                    var local = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
                    var list = local != null && local.PlayerEquipment != null ? local.PlayerEquipment.SpecialItemDataList : null;
                    // Only the first special item is considered.
                    var pickaxe = (list != null && list.Count > 0) ? list[0] : null;
                    if (pickaxe != null && !string.IsNullOrEmpty(pickaxe.itemID))
                        _pickaxeId = pickaxe.itemID;
                    else if (ItemInfo.Get(FallbackPickaxeId) != null)
                        _pickaxeId = FallbackPickaxeId;
                }
                catch { }

                // Warns at most once, and only after a local player exists, so lookups made before
                // then stay silent.
                if (_pickaxeId == null && !_pickaxeWarned && GameManager.Instance != null && GameManager.Instance.LocalPlayer != null)
                {
                    _pickaxeWarned = true;
                    Plugin.Log.LogWarning("Gnomes: picareta dos jogadores não encontrada; os gnomos cavam sem a picareta na mão.");
                }

                return _pickaxeId;
            }
        }

        float _nextErrorLog;

        /// <summary>
        /// Subscribed for this component's lifetime. OnDestroy unsubscribes and destroys all open
        /// cracks.
        /// </summary>
        void Awake() { GnomeNet.OnGnomeDig += OnDig; }
        void OnDestroy()
        {
            GnomeNet.OnGnomeDig -= OnDig;
            foreach (var v in _digs.Values) DestroyCrack(v);
            _digs.Clear();
        }

        // Applies a dig event to its gnome's visual.
        void OnDig(GnomeDigMsg m)
        {
            try
            {
                GnomeEntity gnome = null;
                foreach (var g in GnomeEntity.All)
                {
                    if (g != null && g.NetId == m.NetId) { gnome = g; break; }
                }
                // A gnome not present on this client gets no visual.
                if (gnome == null) return;

                DigVisual v;
                if (!_digs.TryGetValue(m.NetId, out v))
                {
                    // An End for a gnome with no visual creates nothing.
                    if (m.Phase == DigPhase.End) return;
                    v = new DigVisual();
                    _digs[m.NetId] = v;
                }
                v.Entity = gnome;
                v.LastMessageAt = Time.time;

                switch (m.Phase)
                {
                    case DigPhase.Start:
                        // a new sequence began: remove the previous block's crack at once
                        DestroyCrack(v);
                        break;
                    case DigPhase.Swing:
                        // crack is tied to the target block: a new block drops the old crack
                        var d = m.Cell - v.CrackCell;
                        // A squared distance above 0.01 means the cells are more than 0.1 apart
                        // and count as a different block. With no crack yet, DestroyCrack only
                        // resets CrackTried.
                        if (d.sqrMagnitude > 0.01f) DestroyCrack(v);
                        v.Cell = m.Cell;
                        v.Point = m.Point;
                        v.Normal = m.Normal;
                        v.Texture = m.TextureIndex;
                        // Progress arrives as a byte, so 255 is a full crack and 128 is about
                        // 0.50.
                        v.Progress = m.Progress / 255f;
                        // the same chop swing the gnome plays while cutting wood, timed from the server's interval:
                        float swingTime = Mathf.Clamp(m.Interval * 0.7f, 0.12f, 1.5f);
                        gnome.BeginAttack(new GnomeAttackMsg {
                            NetId = m.NetId,
                            Style = AttackStyle.Chop,
                            TargetPos = m.Point,
                            Windup = swingTime,
                            Hit = true
                        });
                        // particle + sound land with the swing
                        v.ImpactAt = Time.time + swingTime;
                        break;
                    case DigPhase.Break:
                        v.Point = m.Point;
                        v.Normal = m.Normal;
                        if (m.TextureIndex >= 0) v.Texture = m.TextureIndex;
                        // Clearing the pending swing stops LateUpdate from playing a second,
                        // non-destructive impact after the break.
                        v.ImpactAt = -1f; // the break pops at once, no swing-cue delay
                        Impact(v, true);
                        DestroyCrack(v);
                        break;
                    case DigPhase.End:
                        DestroyCrack(v);
                        _digs.Remove(m.NetId);
                        break;
                }
            }
            catch (System.Exception e) { LogError("golpe da picareta", e); }
        }

        // Timed impacts + crack overlay updates, after the gnomes posed this frame.
        void LateUpdate()
        {
            try
            {
                float now = Time.time;
                if (_digs.Count > 0)
                {
                    _done.Clear();
                    foreach (var kv in _digs)
                    {
                        var v = kv.Value;
                        // a dig event stopped arriving (gnome gone): drop the visual
                        if (v.Entity == null || !v.Entity.isActiveAndEnabled || now - v.LastMessageAt > MessageTimeout)
                        {
                            _done.Add(kv.Key);
                            continue;
                        }
                        // The impact and the crack growth fire once per swing, when the swing
                        // lands.
                        if (v.ImpactAt >= 0f && now >= v.ImpactAt)
                        {
                            v.ImpactAt = -1f;
                            Impact(v, false);
                            UpdateCrack(v);
                        }
                    }
                    // Removal is deferred to this second pass because changing the dictionary
                    // while enumerating it would throw.
                    foreach (var id in _done)
                    {
                        DestroyCrack(_digs[id]);
                        _digs.Remove(id);
                    }
                }
                TickFx(now);
            }
            catch (System.Exception e) { LogError("efeitos da picareta", e); }
        }

        /// <summary>
        /// Plays the profile's particle and hit sound at the hit point. Nothing plays when the
        /// texture has no profile.
        /// </summary>
        void Impact(DigVisual v, bool destroyed)
        {
            var profile = ProfileFor(v.Texture);
            if (profile == null) return;
            // A zero-length normal falls back to world up.
            Vector3 normal = v.Normal.sqrMagnitude > 0.01f ? v.Normal.normalized : Vector3.up;
            // Crossing with the right axis degenerates when the normal lies along X, so forward is
            // used instead. The effect's up axis is the normal.
            Vector3 up = Vector3.Cross(normal, Vector3.right);
            if (up.sqrMagnitude < 1e-3f) up = Vector3.Cross(normal, Vector3.forward);
            up.Normalize();
            // the effect is lifted off the surface and oriented along the hit normal
            Quaternion effectRotation = Quaternion.LookRotation(up, normal);
            if (destroyed)
            {
                // a destroyed block shows the profile's impact effect
                PlayParticle(profile.rockImpactParticleID,
                    v.Point + normal * profile.rockImpactFXDistanceFromSurface, effectRotation);
            }
            else
            {
                // a non-destructive hit shows the profile's non-destruction effect
                PlayParticle(profile.nonDestructionParticleID,
                    v.Point + normal * profile.nonDestructionFxDistanceFromSurface, effectRotation);
            }
            var game = GnomeCombatFx.Instance;
            if (game != null && !string.IsNullOrEmpty(profile.hitSoundID))
                game.PlayGameSound(profile.hitSoundID, v.Point, destroyed ? 1f : 0.85f);
        }

        // The DigMatterProfileSO the gnome hit (same instance the game uses), cached per texture.
        readonly Dictionary<int, DigMatterProfileSO> _profiles = new Dictionary<int, DigMatterProfileSO>();
        DiggingManager _profilesFrom;
        /// <summary>
        /// Returns null for a negative texture or when no dig matter profiles are loaded.
        /// </summary>
        DigMatterProfileSO ProfileFor(int texture)
        {
            var dm = DiggingManager.Instance;
            if (texture < 0 || dm == null || dm.DiggingSettingsSO == null || dm.DiggingSettingsSO.digMatterProfiles == null ||
                dm.DiggingSettingsSO.digMatterProfiles.Length == 0)
                return null;
            // Profiles cached from another DiggingManager instance are discarded.
            if (dm != _profilesFrom) { _profiles.Clear(); _profilesFrom = dm; }
            DigMatterProfileSO cached;
            if (!_profiles.TryGetValue(texture, out cached))
            {
                cached = dm.GetDigMatterProfileByIndex(texture);
                // A null profile is cached too, so a missing index is not looked up again.
                _profiles[texture] = cached;
            }
            return cached;
        }

        void PlayParticle(string id, Vector3 pos, Quaternion rotation)
        {
            if (string.IsNullOrEmpty(id) || !CombatConfig.UseGameEffects) return;
            var pool = VFXPoolManager.Instance;
            if (pool == null || pool.vfxPools == null || !pool.vfxPools.ContainsKey(id)) return;
            // Beyond 16 live particles, new effects are dropped, not queued.
            if (_fx.Count >= MaxActiveParticles) return;
            var p = pool.GetPooledParticle(id);
            if (p == null) return;
            p.transform.SetPositionAndRotation(pos, rotation);
            p.Play();
            // Each particle goes back to its pool 3 s after it starts.
            _fx.Add(new PooledFx { Pool = pool, Id = id, Particle = p, ReleaseAt = Time.time + 3f });
        }

        // Particles come back to their pool after a short play.
        readonly List<PooledFx> _fx = new List<PooledFx>();
        const int MaxActiveParticles = 16;
        struct PooledFx { public VFXPoolManager Pool; public string Id; public ParticleSystem Particle; public float ReleaseAt; }
        void TickFx(float now)
        {
            // Iterating backwards keeps RemoveAt from skipping entries.
            for (int i = _fx.Count - 1; i >= 0; i--)
            {
                var f = _fx[i];
                bool invalid = f.Pool == null || f.Particle == null || f.Pool != VFXPoolManager.Instance;
                if (invalid || now >= f.ReleaseAt)
                {
                    _fx.RemoveAt(i);
                    // The entry is removed before returning it, so a throwing return is not
                    // retried every frame. Entries whose pool manager was replaced are dropped
                    // without being returned.
                    if (!invalid)
                    {
                        try { f.Pool.ReturnParticleToPool(f.Id, f.Particle); }
                        catch (System.Exception e) { LogError("devolver partícula da picareta", e); }
                    }
                }
            }
        }

        // First use: raycast a short ray for the hit surface and generate the crack overlay with the
        // game's own generator; afterwards track the dig progress on it.
        void UpdateCrack(DigVisual v)
        {
            var mgr = CrackOverlayManager.Instance;
            if (mgr == null) return;

            if (v.Crack == null && !v.CrackTried)
            {
                // Set before the raycast so a miss is not retried on every swing. DestroyCrack
                // clears it, so a new block or sequence tries again.
                v.CrackTried = true;
                v.CrackCell = v.Cell;
                Vector3 up = v.Normal.sqrMagnitude > 0.01f ? v.Normal.normalized : Vector3.up;
                // start slightly above the hit point and cast back along the normal
                int count = Physics.RaycastNonAlloc(v.Point + up * 0.3f, -up, Hits, 0.7f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                RaycastHit closest = default;
                // only solid mesh or terrain colliders have a surface for the crack to project onto
                for (int i = 0; i < count; i++)
                {
                    var col = Hits[i].collider;
                    // RaycastNonAlloc returns hits in no particular order, so the nearest one is
                    // picked by distance.
                    if (Hits[i].distance >= best) continue;
                    if ((col is MeshCollider || col is TerrainCollider) &&
                        PhysicsUtil.IsSolid(col, v.Entity.transform))
                    {
                        best = Hits[i].distance;
                        closest = Hits[i];
                    }
                }
                if (best == float.MaxValue) return; // no solid surface found
                v.Crack = mgr.GenerateCrackOverlay(closest);
                // Only overlays made from a MeshCollider get their mesh destroyed along with them.
                v.CrackOwnsMesh = closest.collider is MeshCollider;
            }

            // Progress is clamped so the overlay gets a value between 0 and 1.
            if (v.Crack != null) mgr.UpdateCrackVisual(v.Crack, Mathf.Clamp01(v.Progress));
        }

        // Destroys the crack overlay: its mesh when it owns one, and the object itself.
        static void DestroyCrack(DigVisual v)
        {
            if (v == null) return;
            if (v.Crack != null)
            {
                if (v.CrackOwnsMesh)
                {
                    MeshFilter mf = v.Crack.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null) Object.Destroy(mf.sharedMesh);
                }
                Object.Destroy(v.Crack.gameObject);
            }
            v.Crack = null;
            v.CrackTried = false;
        }

        void LogError(string what, System.Exception ex)
        {
            // Errors are logged at most once every 10 s.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro (" + what + "): " + ex);
        }
    }
}
