/*
 * Animates a hovering fairy rig every frame. It combines idle bob, sway, wing flap and core pulse
 * with yaw turning toward the nearest local player or a gesture target, and layers timed cast and
 * summon poses and a charge-driven spin on top. Init must run first, because LateUpdate does
 * nothing while _hover is null. Each frame LateUpdate decays charge and burst, swaps full and LOD
 * meshes by viewer distance, and animates only when the fairy is on screen or gesturing. It then
 * drives the aura, light, tint and a pooled set of sparkles. The same object opens the shop when
 * interacted with, and answers crosshair rays with a capsule-plus-box test in the hover's local
 * space.
 */
using System.Collections.Generic;
using Catedral;
using Gnomes.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gnomes.World
{
    internal class FairyEntity : MonoBehaviour, IInteractable, ICrosshairTarget
    {
        /// <summary>
        /// Set in OnEnable and cleared in OnDisable only if it still points here, so with several
        /// fairies enabled the last one enabled wins.
        /// </summary>
        public static FairyEntity Current;

        // Centro do corpo, alto o bastante pra não se esconder no capim.
        public const float HoverHeight = 1.2f;
        /// <summary>
        /// Radius of the full 3D check in PlayerNear, which gates the light and tint updates and
        /// sparkle emission.
        /// </summary>
        private const float NearDistance = 34f;
        private const int MaxSparkles = 12;
        /// <summary>
        /// ApplyPose computes open = 26 + (sin(flap) * 15 - charge * 8) * weight. At weight 1 that
        /// spans 26 - 15 - 8 = 3 up to 26 + 15 = 41, which is exactly WingOpenMin..WingOpenMax used
        /// for the aim box.
        /// </summary>
        private const float WingOpenBase = 26f;
        private const float WingOpenSwing = 15f;
        private const float WingOpenCharge = 8f;
        public const float WingOpenMin = 3f;
        public const float WingOpenMax = 41f;
        /// <summary>
        /// Radius passed with BodyWorld to FairyFireflies.OnScreen when deciding whether the fairy
        /// counts as on screen.
        /// </summary>
        private const float ScreenRadius = 2.5f;
        private const float DetailReturn = 0.9f;    // folga: não alternar no limite
        /// <summary>
        /// _motion climbs from 0 to 1 in 0.6 s when motion is wanted, and falls back to 0 in 0.4 s
        /// when it is not.
        /// </summary>
        private const float MotionEaseIn = 0.6f;
        private const float MotionEaseOut = 0.4f;
        /// <summary>
        /// Hysteresis for LookTarget: a player is picked up within 9 units and held until beyond
        /// 11, so the fairy doesn't flicker between watching and idle at the edge.
        /// </summary>
        private const float LookDistance = 9f;
        private const float LookRelease = 11f;
        private const float TurnSmooth = 0.9f;
        private const float TurnMaxSpeed = 75f;
        /// <summary>
        /// Bounds on twirl length in seconds, applied in BeginCharge.
        /// </summary>
        private const float TwirlMin = 0.7f;
        private const float TwirlMax = 1.6f;
        /// <summary>
        /// Cast timeline: 0.55 s windup, 0.16 s swing, 0.6 s recovery, 1.31 s in all.
        /// </summary>
        public const float CastWindup = 0.55f;
        private const float CastSwing = 0.16f;
        private const float CastRecover = 0.6f;
        private const float CastTotal = CastWindup + CastSwing + CastRecover;
        /// <summary>
        /// Equals CastWindup + CastReleaseAt * CastSwing = 0.55 + 0.6 * 0.16 = 0.646, the moment
        /// CastCharge starts falling from 1.
        /// </summary>
        public const float CastRelease = 0.646f;
        private const float CastReleaseAt = 0.6f;

        private const float CastLeanBack = 17f;
        private const float CastLeanThrough = -26f;
        private const float CastRollUp = -22f;
        private const float CastRollThrough = 10f;
        private const float CastStepBack = -0.1f;
        private const float CastStepThrough = 0.17f;
        private const float CastRise = 0.14f;
        private const float CastTurnSmooth = 0.16f;
        private const float CastTurnMaxSpeed = 540f;
        /// <summary>
        /// Written only by CastPose: it eases 0 to 1 over the windup, holds 1 through 60% of the
        /// swing, then falls linearly to 0 by the swing's end.
        /// </summary>
        public float CastCharge { get; private set; }
        public const float SummonRaise = 0.65f;
        private const float SummonHold = 0.4f;
        private const float SummonPoint = 0.22f;
        private const float SummonRecover = 0.6f;
        /// <summary>
        /// 0.65 + 0.4 + 0.22 + 0.6 = 1.87 s.
        /// </summary>
        private const float SummonTotalSeconds = SummonRaise + SummonHold + SummonPoint + SummonRecover;
        /// <summary>
        /// Equals SummonRaise + SummonHold + 0.55 * SummonPoint = 0.65 + 0.4 + 0.121 = 1.171, when
        /// SummonCharge starts to fade in SummonPose.
        /// </summary>
        public const float SummonLight = 1.171f;
        private const float SummonRise = 0.55f;
        private const float SummonLeanUp = -9f;
        private const float SummonRollUp = -34f;
        private const float SummonLeanPoint = 9f;
        private const float SummonRollPoint = -5f;
        private const float SummonStepPoint = 0.1f;
        public bool Summoning
        {
            // _summonStart starts at -100, so this is false until BeginSummon is first called.
            get { return Time.unscaledTime - _summonStart < SummonTotalSeconds; }
        }
        /// <summary>
        /// Written only by SummonPose: 0 to 0.8 during the raise, 0.8 to 1 during the hold, 1 until
        /// 55% of the point, then down to 0.
        /// </summary>
        public float SummonCharge { get; private set; }
        private Vector3 _castTarget;
        private Vector3 _summonTarget;
        /// <summary>
        /// Start far in the past so neither gesture counts as running before its Begin call.
        /// </summary>
        private float _castStart = -100f;
        private float _summonStart = -100f;
        /// <summary>
        /// Starts true because Init records the filters' current meshes as the full-detail ones.
        /// </summary>
        private bool _detail = true;
        private Transform _hover;
        private Transform _wingL;
        private Transform _wingR;
        private Transform _core;
        private MeshRenderer _body;
        private MeshRenderer _wingLR;
        private MeshRenderer _wingRR;
        private MeshRenderer _coreR;
        private Light _light;
        private MeshFilter _bodyF;
        private MeshFilter _wingLF;
        private MeshFilter _wingRF;
        private MeshFilter _coreF;
        /// <summary>
        /// Full meshes are whatever the filters held at Init. LOD meshes come from VoxelLibrary;
        /// UpdateDetail swaps between the two sets.
        /// </summary>
        private Mesh _bodyFull;
        private Mesh _wingFull;
        private Mesh _coreFull;
        private Mesh _bodyLod;
        private Mesh _wingLod;
        private Mesh _coreLod;
        /// <summary>
        /// Idle clock for bob, sway and pulse. It is randomized in Init so several fairies don't
        /// move in step; _seed keeps the starting value to offset the light flicker.
        /// </summary>
        private float _phase;
        private float _yaw;
        private float _yawSpeed;
        /// <summary>
        /// A value of -1 means no twirl is scheduled; Twirl writes -1 back once a spin completes.
        /// </summary>
        private float _twirlEnd = -1f;
        private float _twirlStart;
        /// <summary>
        /// Remembers last frame's LookTarget result so the next call uses the wider release range.
        /// </summary>
        private bool _watching;
        /// <summary>
        /// Wing flap phase in radians, wrapped into [0, 2π) by Animate.
        /// </summary>
        private float _flap;
        /// <summary>
        /// Becomes false whenever ApplyTint runs with charge or burst above 0.01. LateUpdate then
        /// calls ApplyTint once more when far and calm, so the glow settles back to rest.
        /// </summary>
        private bool _tintAtRest = true;
        /// <summary>
        /// 0..1 blend of idle motion; ApplyPose receives its smoothstep as the weight.
        /// </summary>
        private float _motion;
        private float _seed;
        private bool _highlighted;
        /// <summary>
        /// _charge eases toward 1 while now &lt; _chargeUntil, and _burst jumps to 1 on Flash and
        /// decays. Both boost glow, light, flap speed and core scale.
        /// </summary>
        private float _charge;
        private float _burst;
        private float _chargeUntil = -1f;
        private Transform _sparkleRoot;
        private float _nextSparkle;
        /// <summary>
        /// Count of sparkles currently shown. It lets TickSparkles skip its loop entirely when
        /// nothing is emitting.
        /// </summary>
        private int _live;
        private readonly List<Sparkle> _sparkles = new List<Sparkle>(MaxSparkles);
        /// <summary>
        /// One property block reused for every Tint call, including sparkles; it is cleared before
        /// each use.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        private FairyAura _aura;
        /// <summary>
        /// Set once an aura creation has been tried, so a failed FairyAura.Create is not retried
        /// every frame. It is reset only when an existing aura reports it is no longer alive.
        /// </summary>
        private bool _auraTried;

        /// <summary>
        /// Static, so the wing aim box is computed once and shared by every fairy; AimSlack pads
        /// the full box size by 0.12.
        /// </summary>
        private const float AimSlack = 0.12f;
        private const float AimRadius = 0.42f;
        private static Vector3 _wingCenter;
        private static Vector3 _wingHalf;
        private static bool _aimShapesReady;

        /// <summary>
        /// Tip point in hover-local space: (-12.5, 79.5, -3) * 0.0175 = (-0.21875, 1.39125,
        /// -0.0525).
        /// </summary>
        private static readonly Vector3 StaffTipLocal = new Vector3(-12.5f, 79.5f, -3f) * 0.0175f;

        /// <summary>
        /// Color is written under both _BaseColor and _Color, so the tint reaches whichever of the
        /// two the material's shader reads.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly Color GlowColor = new Color(1f, 0.93f, 0.64f);
        private static readonly Color WingColor = new Color(0.72f, 0.95f, 1f);

        /// <summary>
        /// Pooled sparkle record. Age &gt;= Life marks it free for Spawn to reuse. Offset is
        /// relative to the hover point, so live sparkles travel with the fairy.
        /// </summary>
        private sealed class Sparkle
        {
            public Transform T;
            public MeshRenderer R;
            public Vector3 Offset;
            public Vector3 Velocity;
            public float Age;
            public float Life;
            public float Size;
        }

        public Vector3 BodyWorld
        {
            get
            {
                // Before Init there is no hover transform, so the rest height above the root is
                // used instead.
                if (_hover == null)
                    return transform.position + Vector3.up * HoverHeight;
                // 0.7525 is half of the 1.505 body height used in Spawn and AimHit, the same point
                // as the aim capsule's middle.
                return _hover.position + Vector3.up * 0.7525f;
            }
        }

        public Vector3 CoreWorld
        {
            get { return _core != null ? _core.position : BodyWorld; }
        }

        public Vector3 StaffTipWorld
        {
            get
            {
                // The fallback keeps only the tip's height and ignores its small x/z offset.
                if (_hover == null)
                    return transform.position + Vector3.up * (HoverHeight + StaffTipLocal.y);
                return _hover.TransformPoint(StaffTipLocal);
            }
        }

        public Vector3 FacingWorld
        {
            // The fairy's front is local -Z, matching the atan2(-x, -z) in YawTo and LookTarget.
            // At yaw 0 it faces the root's back direction.
            get { return transform.rotation * (Quaternion.Euler(0f, _yaw, 0f) * Vector3.back); }
        }

        public bool Casting
        {
            get { return Time.unscaledTime - _castStart < CastTotal; }
        }

        public bool Twirling
        {
            get { return _twirlEnd > 0f && Time.unscaledTime < _twirlEnd; }
        }

        public float Excitement
        {
            // Charge and burst are summed and capped at 1, so a flash during a full charge still
            // reads as 1.
            get { return Mathf.Clamp01(_charge + _burst); }
        }

        /// <summary>
        /// Call once after the rig is built. The final ApplyPose(0) places the parts in the rest
        /// pose with no idle motion.
        /// </summary>
        public void Init(Transform hover, MeshRenderer body, Transform wingL, Transform wingR, MeshRenderer wingLR, MeshRenderer wingRR, Transform core, MeshRenderer coreRenderer, Light light)
        {
            _hover = hover;
            _body = body;
            _wingL = wingL;
            _wingR = wingR;
            _wingLR = wingLR;
            _wingRR = wingRR;
            _core = core;
            _coreR = coreRenderer;
            _light = light;
            _phase = Random.value * 10f;
            _seed = _phase;
            _flap = Random.value * Mathf.PI * 2f;
            _bodyF = FilterOf(body);
            _wingLF = FilterOf(wingLR);
            _wingRF = FilterOf(wingRR);
            _coreF = FilterOf(coreRenderer);
            _bodyFull = _bodyF != null ? _bodyF.sharedMesh : null;
            _wingFull = _wingLF != null ? _wingLF.sharedMesh : null;
            _coreFull = _coreF != null ? _coreF.sharedMesh : null;
            // The LOD meshes fill the out fields directly; UpdateDetail's SetMesh ignores any that
            // come back null.
            VoxelLibrary.GetFairyLod(out _bodyLod, out _wingLod, out _coreLod);
            ApplyPose(0f);
        }

        private static MeshFilter FilterOf(MeshRenderer renderer)
        {
            return renderer != null ? renderer.GetComponent<MeshFilter>() : null;
        }

        private void OnEnable()
        {
            Current = this;
        }

        private void OnDisable()
        {
            if (Current == this)
                Current = null;
            _aura?.Hide();
        }

        /// <summary>
        /// The sparkle root is created as a separate scene root in Spawn, not as a child of this
        /// object, so it has to be destroyed explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (_sparkleRoot != null)
                Destroy(_sparkleRoot.gameObject);
            _aura?.Destroy();
            _aura = null;
        }

        /// <summary>
        /// Every call extends the glow window, clamped to 0.1..3 s, but a spin is scheduled only
        /// when no twirl is running and no gesture is playing. For 0.5 s the length clamps to 0.7,
        /// so the spin runs now..now+0.7. For 3 s the length is 1.6 and the spin ends with the
        /// charge, at now+1.4..now+3.
        /// </summary>
        public void BeginCharge(float seconds)
        {
            float now = Time.unscaledTime;
            _chargeUntil = now + Mathf.Clamp(seconds, 0.1f, 3f);
            // A repeat call during a spin extends the charge without restarting the spin.
            if (now < _twirlEnd)
                return;
            if (Casting || Summoning)
                return;
            float length = Mathf.Clamp(_chargeUntil - now, TwirlMin, TwirlMax);
            _twirlEnd = Mathf.Max(_chargeUntil, now + length);
            _twirlStart = _twirlEnd - length;
        }

        public void Flash()
        {
            // _burst falls at 1.6 per second in LateUpdate, so a flash fades in about 0.63 s.
            _burst = 1f;
        }

        /// <summary>
        /// Restarts the cast from its windup even if one is already playing; the target is read
        /// each frame through CastYaw.
        /// </summary>
        public void BeginCast(Vector3 target)
        {
            _castTarget = target;
            _castStart = Time.unscaledTime;
        }

        public void BeginSummon(Vector3 target)
        {
            _summonTarget = target;
            _summonStart = Time.unscaledTime;
        }

        /// <summary>
        /// Adds to the values CastPose has just written, so an overlapping cast and summon sum
        /// their offsets. Phases run raise, hold, point, recover. At t = 1.0 s (hold), charge = 0.8
        /// + 0.2 * Ease(0.875) ≈ 0.99.
        /// </summary>
        private void SummonPose(float now, ref float lean, ref float roll, ref float step, ref float rise)
        {
            float t = now - _summonStart;
            if (t < 0f || t >= SummonTotalSeconds)
            {
                SummonCharge = 0f;
                return;
            }
            if (t < SummonRaise)
            {
                float k = Ease(t / SummonRaise);
                lean += SummonLeanUp * k;
                roll += SummonRollUp * k;
                rise += SummonRise * k;
                SummonCharge = k * 0.8f;
                return;
            }
            if (t < SummonRaise + SummonHold)
            {
                lean += SummonLeanUp;
                roll += SummonRollUp;
                rise += SummonRise;
                SummonCharge = 0.8f + 0.2f * Ease((t - SummonRaise) / SummonHold);
                return;
            }
            if (t < SummonRaise + SummonHold + SummonPoint)
            {
                float p = (t - SummonRaise - SummonHold) / SummonPoint;
                float k = Ease(p);
                lean += Mathf.Lerp(SummonLeanUp, SummonLeanPoint, k);
                roll += Mathf.Lerp(SummonRollUp, SummonRollPoint, k);
                step += SummonStepPoint * k;
                // At the end of the point phase rise is 0.4 * SummonRise, which is exactly where
                // the recovery below starts, so the height doesn't jump.
                rise += SummonRise * (1f - k * 0.6f);
                SummonCharge = p < 0.55f ? 1f : 1f - Mathf.Clamp01((p - 0.55f) / 0.45f);
                return;
            }
            float back = Ease((t - SummonRaise - SummonHold - SummonPoint) / SummonRecover);
            lean += SummonLeanPoint * (1f - back);
            roll += SummonRollPoint * (1f - back);
            step += SummonStepPoint * (1f - back);
            rise += SummonRise * 0.4f * (1f - back);
            SummonCharge = 0f;
        }

        private float SummonYaw()
        {
            return YawTo(_summonTarget);
        }

        /// <summary>
        /// Writes every out value on every path, which is why ApplyPose must call this before
        /// SummonPose. The offsets follow windup (lean back, step back, rise), swing (lean through,
        /// step forward) and recovery back to zero.
        /// </summary>
        private void CastPose(float now, out float lean, out float roll, out float step, out float rise)
        {
            float t = now - _castStart;
            if (t < 0f || t >= CastTotal)
            {
                lean = roll = step = rise = 0f;
                CastCharge = 0f;
                return;
            }
            if (t < CastWindup)
            {
                float k = Ease(t / CastWindup);
                lean = CastLeanBack * k;
                roll = CastRollUp * k;
                step = CastStepBack * k;
                rise = CastRise * k;
                CastCharge = k;
                return;
            }
            if (t < CastWindup + CastSwing)
            {
                float p = (t - CastWindup) / CastSwing;
                float k = Ease(p);
                lean = Mathf.Lerp(CastLeanBack, CastLeanThrough, k);
                roll = Mathf.Lerp(CastRollUp, CastRollThrough, k);
                step = Mathf.Lerp(CastStepBack, CastStepThrough, k);
                rise = CastRise * (1f - k);
                // Example at p = 0.8: 1 - (0.8 - 0.6) / 0.4 = 0.5.
                CastCharge = p < CastReleaseAt ? 1f : 1f - Mathf.Clamp01((p - CastReleaseAt) / (1f - CastReleaseAt));
                return;
            }
            float back = Ease((t - CastWindup - CastSwing) / CastRecover);
            lean = CastLeanThrough * (1f - back);
            roll = CastRollThrough * (1f - back);
            step = CastStepThrough * (1f - back);
            rise = 0f;
            CastCharge = 0f;
        }

        private float CastYaw()
        {
            return YawTo(_castTarget);
        }

        /// <summary>
        /// Returns the local yaw in degrees that turns the fairy's -Z front toward the target on
        /// the horizontal plane. Targets within 0.2 units (0.04 squared) keep the current yaw. A
        /// target on local +X gives atan2(-1, 0) = -90°, which turns back (0, 0, -1) into (1, 0,
        /// 0).
        /// </summary>
        private float YawTo(Vector3 target)
        {
            Vector3 flat = target - transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.04f)
                return _yaw;
            Vector3 local = transform.InverseTransformDirection(flat);
            return Mathf.Atan2(-local.x, -local.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Smoothstep 3t² - 2t³ on a clamped t: Ease(0.25) = 0.15625, Ease(0.5) = 0.5, and its
        /// slope is zero at both ends.
        /// </summary>
        private static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        private void LateUpdate()
        {
            if (_hover == null)
                return;
            float now = Time.unscaledTime;
            // Frame time is capped at 0.1 s, so a hitch can't fling the springs or sparkles.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            float chargeGoal = _chargeUntil > 0f && now < _chargeUntil ? 1f : 0f;
            // Once the window has passed, _chargeUntil is reset to -1 so it no longer keeps
            // "excited" true.
            if (chargeGoal <= 0f && _chargeUntil > 0f && now >= _chargeUntil)
                _chargeUntil = -1f;
            // Rises at 1.6 per second (0.625 s to full) and falls faster, at 2.5 per second (0.4
            // s).
            _charge = Mathf.MoveTowards(_charge, chargeGoal, dt * (chargeGoal > _charge ? 1.6f : 2.5f));
            _burst = Mathf.MoveTowards(_burst, 0f, dt * 1.6f);
            bool excited = _chargeUntil > 0f || _charge > 0.01f || _burst > 0.01f;

            Camera cam = GnomeCamera.Get();
            UpdateDetail(cam);
            // Without a camera the fairy never counts as on screen.
            bool onScreen = cam != null && FairyFireflies.OnScreen(BodyWorld, ScreenRadius);
            bool gesturing = Casting || Summoning;
            bool wantMotion = _detail | excited | gesturing;
            // Off screen and not gesturing, no animation runs and the pose freezes. When motion is
            // no longer wanted, Animate keeps running until _motion has eased back to 0.
            if (onScreen | gesturing)
            {
                if (wantMotion || _motion > 0f)
                    Animate(dt, wantMotion);
            }
            UpdateAura(cam, onScreen & wantMotion, now);

            bool near = PlayerNear(NearDistance);
            // The light and tint are recomputed only near a player or while excited. Example: with
            // full charge and burst, intensity reaches 2.2 + 0.35 + 5 + 12 = 19.55 and range 9 + 5
            // + 10 = 24.
            if (near | excited)
            {
                if (_light != null)
                {
                    _light.intensity = 2.2f + Mathf.Sin((now + _seed) * 2.6f) * 0.35f + _charge * 5f + _burst * 12f;
                    _light.range = 9f + _charge * 5f + _burst * 10f;
                }
                if (onScreen)
                    ApplyTint();
            }
            else if (onScreen && !_tintAtRest)
            {
                ApplyTint();
            }

            // Renderers are re-enabled every frame in case anything else turned them off; Show
            // writes only when one is disabled.
            Show(_body);
            Show(_coreR);
            Show(_wingLR);
            Show(_wingRR);
            if (_light != null)
            {
                // The light is toggled only when its state differs from the config.
                bool lightOn = FairyConfig.LightOn;
                if (_light.enabled != lightOn)
                    _light.enabled = lightOn;
            }
            // Emission needs a player in range and the fairy on screen, but sparkles already alive
            // still finish their lives inside TickSparkles.
            TickSparkles(dt, near & onScreen);
        }

        private static void Show(Renderer renderer)
        {
            if (renderer != null && !renderer.enabled)
                renderer.enabled = true;
        }

        /// <summary>
        /// A DetailDistance of 0 or less forces full detail. With neither a camera nor a local
        /// player the current state is left as it is. Full detail is lost beyond the distance and
        /// regained only inside 0.9 of it, e.g. leaving at 40 and returning at 36.
        /// </summary>
        private void UpdateDetail(Camera cam)
        {
            float distance = FairyConfig.DetailDistance;
            bool detail = true;
            if (distance > 0f)
            {
                Vector3 viewer;
                if (cam != null)
                {
                    viewer = cam.transform.position;
                }
                else
                {
                    FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
                    if (player == null)
                        return;
                    viewer = player.transform.position;
                }
                float limit = _detail ? distance : distance * DetailReturn;
                // Distance is measured from the rest hover point, not the bobbing hover, so the
                // animation itself can't toggle detail.
                Vector3 center = transform.position + Vector3.up * HoverHeight;
                detail = (viewer - center).sqrMagnitude < limit * limit;
            }
            if (detail == _detail)
                return;
            _detail = detail;
            // All four filters switch together. SetMesh skips a null mesh, so a missing LOD leaves
            // that part on its current mesh.
            SetMesh(_bodyF, detail ? _bodyFull : _bodyLod);
            SetMesh(_wingLF, detail ? _wingFull : _wingLod);
            SetMesh(_wingRF, detail ? _wingFull : _wingLod);
            SetMesh(_coreF, detail ? _coreFull : _coreLod);
        }

        private static void SetMesh(MeshFilter filter, Mesh mesh)
        {
            if (filter != null && mesh != null && filter.sharedMesh != mesh)
                filter.sharedMesh = mesh;
        }

        /// <summary>
        /// Drops an aura that is no longer alive and allows one new attempt to create it. The aura
        /// is hidden whenever the fairy isn't visible-and-moving or there is no camera.
        /// </summary>
        private void UpdateAura(Camera cam, bool visible, float now)
        {
            if (_aura != null && !_aura.Alive)
            {
                _aura = null;
                _auraTried = false;
            }
            if (!visible || cam == null)
            {
                _aura?.Hide();
                return;
            }
            if (_aura == null)
            {
                if (_auraTried)
                    return;
                _auraTried = true;
                _aura = FairyAura.Create();
                if (_aura == null)
                    return;
            }
            _aura.Tick(cam, BodyWorld, _charge, _burst, _highlighted, now);
        }

        /// <summary>
        /// Weight is the smoothstep of _motion. Flap speed is 9 rad/s at rest, plus 12 at full
        /// charge and 10 each for cast and summon charge, so up to 41 rad/s.
        /// </summary>
        private void Animate(float dt, bool wantMotion)
        {
            _motion = Mathf.MoveTowards(_motion, wantMotion ? 1f : 0f, dt / (wantMotion ? MotionEaseIn : MotionEaseOut));
            float weight = _motion * _motion * (3f - 2f * _motion);
            _phase += dt;
            _flap = Mathf.Repeat(_flap + dt * (9f + _charge * 12f + CastCharge * 10f + SummonCharge * 10f), Mathf.PI * 2f);
            // Yaw is only steered while motion is wanted; while easing out it holds.
            if (wantMotion && dt > 0f)
            {
                float target, smooth, maxSpeed;
                // Priority order: cast target, then summon target (turning twice as smoothly),
                // then the nearest watched player.
                if (Casting)
                {
                    target = CastYaw();
                    smooth = CastTurnSmooth;
                    maxSpeed = CastTurnMaxSpeed;
                }
                else if (Summoning)
                {
                    target = SummonYaw();
                    smooth = CastTurnSmooth * 2f;
                    maxSpeed = CastTurnMaxSpeed;
                }
                else
                {
                    bool watching;
                    target = LookTarget(out watching);
                    _watching = watching;
                    smooth = TurnSmooth;
                    maxSpeed = TurnMaxSpeed;
                }
                // SmoothDampAngle takes the shortest way around. Wrapping the result into [0, 360)
                // keeps _yaw bounded across many turns.
                _yaw = Mathf.Repeat(Mathf.SmoothDampAngle(_yaw, target, ref _yawSpeed, smooth, maxSpeed, dt), 360f);
            }
            ApplyPose(weight);
        }

        /// <summary>
        /// Picks the closest active local player on the horizontal plane within 9 units, or 11 if
        /// one was already watched. With no player it returns 0, the rest facing. Within 0.2 units
        /// it keeps the current yaw.
        /// </summary>
        private float LookTarget(out bool watching)
        {
            watching = false;
            float range = _watching ? LookRelease : LookDistance;
            float best = range * range;
            Vector3 origin = transform.position;
            Vector3 toBest = default(Vector3);
            List<FirstPersonController> players = FirstPersonController.LocalPlayers;
            if (players != null)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    FirstPersonController player = players[i];
                    if (player == null || !player.isActiveAndEnabled)
                        continue;
                    Vector3 offset = player.transform.position - origin;
                    offset.y = 0f;
                    float sqr = offset.sqrMagnitude;
                    if (sqr < best)
                    {
                        best = sqr;
                        toBest = offset;
                        watching = true;
                    }
                }
            }
            if (!watching)
                return 0f;
            if (best < 0.04f)
                return _yaw;
            Vector3 local = transform.InverseTransformDirection(toBest);
            return Mathf.Atan2(-local.x, -local.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Spins one full turn with smootherstep 6t⁵ - 15t⁴ + 10t³, giving 180° at t = 0.5. Because
        /// it ends at 360°, which equals 0°, there is no jump when the twirl is cleared.
        /// </summary>
        private float Twirl(float now)
        {
            if (_twirlEnd <= 0f || now <= _twirlStart)
                return 0f;
            if (now >= _twirlEnd)
            {
                _twirlEnd = -1f;
                return 0f;
            }
            float t = (now - _twirlStart) / (_twirlEnd - _twirlStart);
            return 360f * t * t * t * (t * (6f * t - 15f) + 10f);
        }

        /// <summary>
        /// Gesture offsets (lean, roll, step, rise) and the twirl apply in full whatever the
        /// weight, while bob, sway, flap swing and core pulse scale with weight. At weight 0 the
        /// wings rest at exactly 26°.
        /// </summary>
        private void ApplyPose(float weight)
        {
            float now = Time.unscaledTime;
            float lean, roll, step, rise;
            CastPose(now, out lean, out roll, out step, out rise);
            SummonPose(now, ref lean, ref roll, ref step, ref rise);
            float bob = Mathf.Sin(_phase * 1.75f) * 0.15f + Mathf.Sin(_phase * 4.1f) * 0.03f + _charge * 0.3f;
            // The step is applied along the facing direction, so a positive step moves the fairy
            // forward (0.17 on the cast swing) and a negative one moves it back (-0.1 on the
            // windup).
            Vector3 stepOffset = Quaternion.Euler(0f, _yaw, 0f) * Vector3.back * step;
            _hover.localPosition = new Vector3(stepOffset.x, HoverHeight + bob * weight + rise, stepOffset.z);
            _hover.localRotation = Quaternion.Euler(lean, _yaw + Twirl(now), Mathf.Sin(_phase * 0.9f) * 5f * weight + roll);
            float open = WingOpenBase + (Mathf.Sin(_flap) * WingOpenSwing - _charge * WingOpenCharge) * weight;
            if (_wingL != null)
                _wingL.localRotation = Quaternion.Euler(0f, -open, 12f);
            if (_wingR != null)
                _wingR.localRotation = Quaternion.Euler(0f, open, -12f);
            float pulse = 1f + Mathf.Sin(_phase * 3.4f) * 0.12f;
            // Example: full charge, no burst, pulse 1 and weight 1 give a core scale of 2.5.
            float scale = Mathf.LerpUnclamped(1f, pulse * (1f + _charge * 1.5f + _burst * 2.2f), weight);
            if (_core != null)
                _core.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Spawns every 0.03 s while charged and every 0.12 s otherwise. Sparkles sit relative to
        /// the current hover point, fall under 0.3 units/s² of gravity, and retire at the end of
        /// their life or on dipping 0.03 below the root's height.
        /// </summary>
        private void TickSparkles(float dt, bool near)
        {
            bool emit = near && FairyConfig.SparklesOn;
            if (!emit && _live == 0)
                return;
            if (emit && Time.unscaledTime >= _nextSparkle)
            {
                _nextSparkle = Time.unscaledTime + (_charge > 0.05f ? 0.03f : 0.12f);
                Spawn();
            }
            Vector3 center = _hover != null ? _hover.position : transform.position + Vector3.up * HoverHeight;
            float floor = transform.position.y + 0.03f;
            for (int i = 0; i < _sparkles.Count; i++)
            {
                Sparkle sparkle = _sparkles[i];
                // Skips pooled entries that are retired or whose object has been destroyed.
                if (sparkle.T == null || sparkle.Age >= sparkle.Life)
                    continue;
                sparkle.Age += dt;
                sparkle.Offset += sparkle.Velocity * dt;
                sparkle.Velocity.y -= 0.3f * dt;
                Vector3 position = center + sparkle.Offset;
                if (sparkle.Age >= sparkle.Life || position.y < floor)
                {
                    // Setting Age to Life marks the entry reusable for Spawn and keeps it from
                    // being counted twice in _live.
                    sparkle.Age = sparkle.Life;
                    _live--;
                    sparkle.R.enabled = false;
                    sparkle.T.gameObject.SetActive(false);
                }
                else
                {
                    sparkle.T.position = position;
                    sparkle.T.Rotate(0f, 180f * dt, 90f * dt, Space.Self);
                    float age = sparkle.Age / sparkle.Life;
                    // Grows over the first sixth of the life, then shrinks as 1 - age². Example:
                    // size 0.8 at half life gives 0.8 * 1 * 0.75 = 0.6. The floor of 0.0005 keeps
                    // the scale from reaching zero.
                    sparkle.T.localScale = Vector3.one * Mathf.Max(0.0005f, sparkle.Size * Mathf.Min(1f, age * 6f) * (1f - age * age));
                    sparkle.R.enabled = true;
                }
            }
        }

        /// <summary>
        /// Uses the 3D distance to the GameManager's local player only, unlike LookTarget, which
        /// scans every local player on the flat plane.
        /// </summary>
        private bool PlayerNear(float distance)
        {
            FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            if (player == null)
                return false;
            return (player.transform.position - transform.position).sqrMagnitude < distance * distance;
        }

        /// <summary>
        /// Reuses the first retired sparkle, otherwise creates one, up to 12. It returns without
        /// spawning when the pool is full or the shared sparkle mesh or material is missing.
        /// </summary>
        private void Spawn()
        {
            Sparkle sparkle = null;
            for (int i = 0; i < _sparkles.Count; i++)
            {
                if (_sparkles[i].T != null && _sparkles[i].Age >= _sparkles[i].Life)
                {
                    sparkle = _sparkles[i];
                    break;
                }
            }
            if (sparkle == null)
            {
                if (_sparkles.Count >= MaxSparkles)
                    return;
                Mesh mesh;
                Material material;
                VoxelLibrary.GetFairySparkle(out mesh, out material);
                if (mesh == null || material == null)
                    return;
                if (_sparkleRoot == null)
                {
                    GameObject root = new GameObject("Gnomes_FairySparkles");
                    _sparkleRoot = root.transform;
                }
                GameObject go = new GameObject("Sparkle");
                go.transform.SetParent(_sparkleRoot, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                sparkle = new Sparkle { T = go.transform, R = renderer };
                _sparkles.Add(sparkle);
            }
            // 1.505 is the body height also used in AimHit. Sparkles start 0.21 to 0.83 out from
            // the center and 0.15 below to 0.83 above it, drifting outward and downward.
            float height = 1.505f;
            float angle = Random.value * Mathf.PI * 2f;
            float radius = Random.Range(0.14f, 0.55f) * height;
            sparkle.Offset = new Vector3(Mathf.Cos(angle) * radius, Random.Range(-0.1f, 0.55f) * height, Mathf.Sin(angle) * radius);
            sparkle.Velocity = new Vector3(Mathf.Cos(angle) * 0.15f, Random.Range(-0.28f, -0.08f), Mathf.Sin(angle) * 0.15f);
            sparkle.Age = 0f;
            sparkle.Life = Random.Range(0.9f, 1.7f);
            sparkle.Size = Random.Range(0.45f, 0.95f);
            sparkle.T.gameObject.SetActive(true);
            sparkle.T.rotation = Random.rotation;
            // A per-renderer property block gives each sparkle its own color while all of them
            // share one material.
            Tint(sparkle.R, Color.Lerp(GlowColor, WingColor, Random.value * 0.6f), 2.6f);
            _live++;
        }

        private void ApplyTint()
        {
            // At full charge the glow is about 3.2, so the core emission is 2.4 * 3.2 ≈ 7.7, and
            // ×1.4 more under the crosshair.
            float glow = 1f + _charge * 2.2f + _burst * 4f + Mathf.Sin(_phase * 3.4f) * 0.15f;
            float highlight = _highlighted ? 1.4f : 1f;
            Tint(_coreR, GlowColor, 2.4f * glow * highlight);
            Tint(_wingLR, WingColor, (1.1f + _charge) * highlight);
            Tint(_wingRR, WingColor, (1.1f + _charge) * highlight);
            _tintAtRest = _charge <= 0.01f && _burst <= 0.01f;
        }

        private void Tint(Renderer renderer, Color color, float emission)
        {
            if (renderer == null)
                return;
            if (_mpb == null)
                _mpb = new MaterialPropertyBlock();
            // Clearing first keeps values set for the previous renderer from carrying over to this
            // one.
            _mpb.Clear();
            _mpb.SetColor(BaseColorId, color);
            _mpb.SetColor(ColorId, color);
            _mpb.SetColor(EmissionId, color * emission);
            renderer.SetPropertyBlock(_mpb);
        }

        public void Interact(FirstPersonController owner)
        {
            // Opens the shop for this fairy if a ShopWindow instance exists.
            ShopWindow.Instance?.Open(this);
        }

        public void OnCrosshairEnter()
        {
            // The flag also brightens the tint by 1.4 and is passed to the aura each tick.
            _highlighted = true;
            Highlight.Set(_body, true);
        }

        public void OnCrosshairExit()
        {
            _highlighted = false;
            Highlight.Set(_body, false);
        }

        public string GetInteractionText()
        {
            return Lang.T("Falar com Fada dos Gnomos", "Talk to the Gnome Fairy");
        }

        public string GetInteractionInput()
        {
            return "<style=Player/Interact> ";
        }

        public string GetInteractionStatInfo()
        {
            return string.Empty;
        }

        public float GetInteractionDistance()
        {
            return 7f;
        }

        /// <summary>
        /// Rays are first culled when the body center is farther than reach + 1.505. The survivors
        /// are moved into hover-local space, so yaw, twirl and lean are all respected, then tested
        /// against a body capsule and a wing box. The nearer hit counts only if it lies within
        /// reach.
        /// </summary>
        public bool AimHit(Ray ray, float reach, out float distance)
        {
            distance = 0f;
            if (_hover == null)
                return false;
            float height = 1.505f;
            float cull = reach + height;
            if ((BodyWorld - ray.origin).sqrMagnitude > cull * cull)
                return false;
            if (!_aimShapesReady)
            {
                Vector3 center, size;
                VoxelLibrary.FairyWingBounds(WingOpenMin, WingOpenMax, out center, out size);
                _wingCenter = center;
                // The bounds are requested over the whole 3..41° opening range ApplyPose can
                // produce at weight up to 1, so the box covers the wings at every point of the
                // flap.
                _wingHalf = (size + Vector3.one * AimSlack) * 0.5f;
                _aimShapesReady = true;
            }
            Vector3 origin = _hover.InverseTransformPoint(ray.origin);
            Vector3 direction = _hover.InverseTransformDirection(ray.direction);
            float best = float.MaxValue;
            // halfSpan = (1.505 + 0.24) / 2 - 0.42 = 0.4525 around the middle at 0.7525. The
            // segment runs from y 0.3 to 1.205, and with the 0.42 caps the capsule spans -0.12 to
            // 1.625.
            float halfSpan = (height + 0.24f) * 0.5f - AimRadius;
            float middle = height * 0.5f;
            float hit;
            if (RayCapsuleY(origin, direction, middle - halfSpan, middle + halfSpan, AimRadius, out hit))
                best = hit;
            if (RayBox(origin, direction, _wingCenter, _wingHalf, out hit) && hit < best)
                best = hit;
            // If neither shape was hit, best is still float.MaxValue and fails this test.
            if (best > reach)
                return false;
            distance = best;
            return true;
        }

        /// <summary>
        /// Tests a vertical capsule on the local Y axis at x = z = 0: a cylinder side between y0
        /// and y1 plus spheres at both ends, keeping the nearest non-negative hit. A ray starting
        /// inside the capsule reports no hit.
        /// </summary>
        private static bool RayCapsuleY(Vector3 o, Vector3 d, float y0, float y1, float r, out float t)
        {
            t = float.MaxValue;
            float clampedY = Mathf.Clamp(o.y, y0, y1);
            if (o.x * o.x + (o.y - clampedY) * (o.y - clampedY) + o.z * o.z <= r * r)
                return false;
            // The side test is a quadratic in x and z only, so d need not be unit length here. A
            // ray parallel to the axis (a ≈ 0) can only hit the caps.
            float a = d.x * d.x + d.z * d.z;
            if (a > 1e-08f)
            {
                float b = o.x * d.x + o.z * d.z;
                float c = o.x * o.x + o.z * o.z - r * r;
                float disc = b * b - a * c;
                if (disc >= 0f)
                {
                    // The nearer root is used, and it counts only if its height falls within the
                    // cylinder part.
                    float hit = (-b - Mathf.Sqrt(disc)) / a;
                    float y = o.y + d.y * hit;
                    if (hit >= 0f && y >= y0 && y <= y1)
                        t = hit;
                }
            }
            RaySphere(o, d, y0, r, ref t);
            RaySphere(o, d, y1, r, ref t);
            return t < float.MaxValue;
        }

        /// <summary>
        /// The quadratic drops the a term, which holds because a Ray's direction is unit length and
        /// InverseTransformDirection keeps that length. It only lowers t, so the nearest hit across
        /// side and caps wins.
        /// </summary>
        private static void RaySphere(Vector3 o, Vector3 d, float cy, float r, ref float t)
        {
            float x = o.x;
            float y = o.y - cy;
            float z = o.z;
            float b = x * d.x + y * d.y + z * d.z;
            float c = x * x + y * y + z * z - r * r;
            float disc = b * b - c;
            if (disc < 0f)
                return;
            float hit = -b - Mathf.Sqrt(disc);
            if (hit >= 0f && hit < t)
                t = hit;
        }

        /// <summary>
        /// Slab test: the entry and exit distances on each axis are intersected. A negative entry,
        /// meaning the origin is inside the box or the box is behind the ray, returns false.
        /// </summary>
        private static bool RayBox(Vector3 o, Vector3 d, Vector3 center, Vector3 half, out float t)
        {
            t = 0f;
            float near = float.MinValue;
            float far = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float min = center[axis] - half[axis];
                float max = center[axis] + half[axis];
                float start = o[axis];
                float dir = d[axis];
                // A ray parallel to this axis misses unless its start already lies between the
                // slab's two faces.
                if (Mathf.Abs(dir) < 1e-08f)
                {
                    if (start < min || start > max)
                        return false;
                }
                else
                {
                    float t0 = (min - start) / dir;
                    float t1 = (max - start) / dir;
                    if (t0 > t1)
                    {
                        float swap = t1;
                        t1 = t0;
                        t0 = swap;
                    }
                    if (t0 > near)
                        near = t0;
                    if (t1 < far)
                        far = t1;
                    if (near > far)
                        return false;
                }
            }
            if (near < 0f)
                return false;
            t = near;
            return true;
        }
    }
}
