using System;
using System.Collections;
using System.Collections.Generic;
using Catedral;
using Gnomes.Net;
using Mirror;
using UI = Gnomes.UI;
using UnityEngine;
using static Catedral.Lang;

namespace Gnomes.World
{
    /// <summary>
    /// Client-side visual component of the gnome family (Seller, ChestRunner or Collector). Animates from
    /// the snapshot received from the server. Implements ICrosshairTarget (highlight), IInteractable
    /// (opens the dialog window) and IHoldInteractable (hold to revive).
    /// </summary>
    internal class GnomeEntity : MonoBehaviour, IInteractable, ICrosshairTarget, IHoldInteractable
    {
        /// <summary>The gnome's family. Set by <see cref="Init"/>: picks the parts and the display name.</summary>
        public GnomeKind Kind { get; private set; }

        private Transform _standing;
        private MeshRenderer _body;
        private MeshRenderer[] _renderers = Array.Empty<MeshRenderer>();
        private MeshFilter[] _filters = Array.Empty<MeshFilter>();
        private Mesh[] _fullMeshes;
        private Mesh[] _farMeshes;
        private Transform _legL, _legR, _armL, _armR;
        private SpriteRenderer _carried;
        private BoxCollider _collider;

        private NetworkIdentity _identity;

        /// <summary>True while the appear effect has tinted the model, so the tint is reset once it ends.</summary>
        private bool _appearTinted;
        private bool _wasSleeping;

        // Snapshot interpolation: each snapshot arrives on the server's tick; the gnome is moved
        // between the position it is shown at and the last received one, over a duration measured
        // from the gap between snapshots. Large jumps are applied at once as teleports.
        private bool _hasState;

        /// <summary>Teleport counter from the snapshot shown. A change means "move immediately", not "walk here".</summary>
        private byte _lastTeleport;
        private string _carriedShownId;
        private bool _colliderStanding;
        private bool _colliderKnocked;

        /// <summary>Current knockout lean, drifting toward <c>-85</c> (on the back) or toward zero.</summary>
        private float _fallAngle;

        private Vector3 _rightHand;
        private Vector3 _leftHand;

        /// <summary>The model's yaw. The model faces the opposite side of the direction reported by the server.</summary>
        private float _yaw;
        private float _walkBlend;
        private float _walkPhase;
        private Vector3 _lastPos;

        /// <summary>Movement measured on this client; drives the step length.</summary>
        private float _smoothedSpeed;
        /// <summary>
        /// Expected spacing between snapshots: 8 per second, 0.125 s apart.
        /// </summary>
        private const float StateInterval = 1f / 8f;

        /// <summary>Speed at which the step cycle length starts to grow (reference: the normal walk).</summary>
        private const float WalkAnimReferenceSpeed = 4f;

        private Vector3 _interpFrom;
        private Vector3 _interpTo;
        private float _interpStart;

        /// <summary>Upper bound on how fast a gnome can really move. Faster readings are ignored.</summary>
        private const float MaxPossibleSpeed = 90f;

        /// <summary>Top speed seen recently. It rises right away and falls only slowly.</summary>
        private float _seenSpeed;

        /// <summary>Speed cap for extrapolating movement. Smoothing never takes the gnome faster than this.</summary>
        private static float MaxGnomeSpeed
        {
            get
            {
                float speed = Plugin.MoveSpeed;
                float rage = Server.CombatConfig.RageSpeedMultiplier;
                // A rage multiplier below 1 never lowers the cap, and the result is at least 1.
                return Mathf.Max(1f, speed * Server.UpgradeConfig.SpeedCap * Mathf.Max(1f, rage));
            }
        }

        /// <summary>
        /// Ceiling for noticing that a packet came late. Depends on the server config (normal or
        /// rage movement plus upgrades) and on the speed seen recently.
        /// </summary>
        private float MaxVisualSpeed =>
            Mathf.Max(30f, Mathf.Max(MaxGnomeSpeed, _seenSpeed) * 2f);

        private Transform _weaponHolder;
        private Transform _weaponOffHolder;

        /// <summary>Child of the weapon holder holding the actual model. Enough to measure the blade's tip.</summary>
        private Transform _weaponModel;
        private Transform _weaponOffModel;
        private WeaponTemplate _weaponTemplate;
        private string _weaponShownId;
        private GnomeArms _arms;
        private bool _weaponGaveUp;
        private float _weaponRetryAt;
        private AttackStyle _weaponStyle;
        /// <summary>Grip point of each hand for the current stage.</summary>
        private Vector3 RightHand => _rightHand;
        private Vector3 LeftHand => _leftHand;
        private float _attackWindup = 0.2f;
        private bool _attackActive;
        private AttackStyle _attackStyle;
        private float _attackStart;
        private int _attackExtra;
        private float _attackExtraInterval;

        /// <summary>Visual blend toward the attack pose. Smooths the posture between layouts.</summary>
        private float _aimBlend;
        private float _aimElevation;

        /// <summary>Bow pull (0..1) while the gnome is drawing.</summary>
        private float _bowDraw;
        private float _charge;
        private float _hitShake;
        /// <summary>
        /// -1 means no HP has been seen yet.
        /// </summary>
        private float _lastHp = -1f;

        private bool _holding;
        private uint _knownNetId;

        // Growth between stages: one step at a time, with a pause before and between steps.
        private const float GrowDelay = 0.45f;
        private const float GrowGap = 0.6f;
        private const float GrowPop = 0.45f;
        private const float ShrinkDelay = 0.15f;
        private const float ShrinkGap = 0.22f;
        private const float ShrinkPop = 0.28f;
        /// <summary>
        /// -1 until the first ApplyStage.
        /// </summary>
        private int _stage = -1;
        private int _stageTarget = -1;
        private float _stageStepAt;
        private bool _stageKnown;
        private uint _stageNetId;
        private float _modelHeight = 1.07f;

        // Level of detail: near gnomes use the full meshes, far ones the simplified meshes.
        private const float DetailReturn = 0.9f;
        private const float DetailCheckInterval = 0.2f;

        private bool _progressKnown;
        private uint _progressNetId;
        private int _seenLevel;
        private byte _seenSpeedLevel;
        private byte _seenStackLevel;
        private byte _seenSlotLevel;
        private byte _seenChestCapacityLevel;

        private bool _highlighted;
        private bool _popActive;
        private float _popStart;
        private float _popStrength;
        private float _popDuration = 0.5f;
        private Vector3 _popScale = Vector3.one;

        /// <summary>
        /// -1 means no appear is running.
        /// </summary>
        private float _appearStart = -1f;
        private float _appearDuration = 1f;
        private float _appear = 1f;

        public uint NetId
        {
            get
            {
                uint id = _identity != null ? _identity.netId : 0u;
                // Keeps the last nonzero id, so OnDestroy can still clean up after the identity
                // reports 0.
                if (id != 0) _knownNetId = id;
                return id;
            }
        }

        public NetworkIdentity NetworkIdentity => _identity;
        public GnomeArms Arms => _arms;

        public bool IsSleeping => !TryGetState(out var s) || s.State == GnomeState.Sleeping;
        public bool IsKnockedOut => TryGetState(out var s) && s.State == GnomeState.KnockedOut;

        /// <summary>Can this gnome hold a wall door open: awake, not knocked out and alive.</summary>
        public bool CanHoldWallDoor
        {
            get
            {
                if (!isActiveAndEnabled || !TryGetState(out var s)) return false;
                return s.State != GnomeState.Sleeping && s.State != GnomeState.KnockedOut && s.Hp > 0f;
            }
        }

        /// <summary>Hides the gnome for <paramref name="delay"/> seconds, then grows it in over <paramref name="duration"/>.</summary>
        public void PlaySummonAppear(float delay, float duration)
        {
            _appearStart = Time.unscaledTime + Mathf.Max(0f, delay);
            // At least 0.1 s, so AppearAmount never divides by zero.
            _appearDuration = Mathf.Max(0.1f, duration);
        }

        private float AppearAmount()
        {
            // -1 means no appear is running, so the gnome is fully shown.
            if (_appearStart < 0f) return 1f;
            float now = Time.unscaledTime;
            if (now < _appearStart) return 0f;
            float t = (now - _appearStart) / _appearDuration;
            // Reaching the end clears the start, so later frames take the fast path and LateUpdate
            // may start a new appear.
            if (t >= 1f)
            {
                _appearStart = -1f;
                return 1f;
            }

            return t;
        }

        /// <summary>The actual handheld model, from Forja/Loja/Itens so it stays equal to the resource.</summary>
        public string ShownWeaponFamily =>
            _weaponTemplate != null && _weaponHolder != null ? _weaponTemplate.Family : null;
        public string ShownWeaponItemId =>
            _weaponTemplate != null && _weaponHolder != null ? _weaponTemplate.ItemId : null;
        /// <summary>Hides only this gnome's handheld weapon, leaving the dropped item and the other gnomes alone.</summary>
        public bool HideWeapon { get; set; }
        /// <summary>Weapon style, used to align arrow/string/bolt with the right mesh.</summary>
        public AttackStyle WeaponStyle => _weaponStyle;
        /// <summary>Bow draw seen by the client (0..1). Lets the arrow stay at the nock while being pulled back.</summary>
        public float BowDraw => _bowDraw;
        /// <summary>Staff charge seen by the client (0..1). Meant for the magical cast effect.</summary>
        public float StaffCharge => _charge;

        /// <summary>Direction the gnome is facing: the wielded weapon, when it has one.</summary>
        public Vector3 AimForward =>
            _weaponHolder != null && _weaponModel != null
                ? _weaponStyle switch
                {
                    // The bow is held flat, so its own axes don't point at the target; the holder's
                    // back direction does.
                    AttackStyle.Bow => _weaponHolder.TransformDirection(Vector3.back),

                    // The crossbow's long axis points along the mesh's up.
                    AttackStyle.Crossbow => _weaponModel.TransformDirection(Vector3.up),
                    _ => BodyForward
                }
                : BodyForward;

        /// <summary>Direction the body is facing. The model is turned the opposite way.</summary>
        private Vector3 BodyForward =>
            _body != null ? _body.transform.TransformDirection(Vector3.back) : transform.forward;

        /// <summary>Right hand in world space.</summary>
        private Vector3 HandWorld =>
            _body != null ? _body.transform.TransformPoint(RightHand) : transform.position + Vector3.up * 0.3f;

        /// <summary>
        /// End where the arrow or bolt should appear. With no weapon measured, a bit above and ahead of
        /// the hand.
        /// </summary>
        public Vector3 WeaponTip =>
            _weaponModel != null && _weaponTemplate != null
                ? _weaponModel.TransformPoint(0f, 1f - _weaponTemplate.Grip, 0f)
                : HandWorld + BodyForward * 0.12f + Vector3.up * 0.05f;

        /// <summary>
        /// Ends of the drawn bow: the two limbs and the nock. The string spans these, bending at the
        /// nock, which moves back with the draw. With no bow, points around the bow hand.
        /// </summary>
        public bool TryGetBowString(out Vector3 top, out Vector3 bottom, out Vector3 nock)
        {
            if (_weaponModel == null || _weaponTemplate == null || _weaponStyle != AttackStyle.Bow)
            {
                Vector3 hand = _body != null
                    ? _body.transform.TransformPoint(
                        VoxelLibrary.GnomeStagePoint(_stage, new Vector3(0.17f, 0.36f, -0.2f)))
                    : HandWorld;
                top = hand + Vector3.up * 0.3f;
                bottom = hand - Vector3.up * 0.3f;
                nock = hand - BodyForward * (0.03f + 0.17f * _bowDraw);
                return false;
            }

            // The model's y spans -grip..1-grip; the tips are the two ends of that axis.
            top = _weaponModel.TransformPoint(0f, 1f - _weaponTemplate.Grip, 0f);
            // The model's scale is the template length, so these local ends span the whole weapon.
            bottom = _weaponModel.TransformPoint(0f, -_weaponTemplate.Grip, 0f);
            nock = _weaponHolder.TransformPoint(new Vector3(0f, 0f, 0.03f + 0.17f * _bowDraw));
            return true;
        }

        /// <summary>
        /// Position to place the bolt in the rail: slightly ahead of the model, in the mesh's forward
        /// direction, which on the crossbow follows the gnome's vertical aim.
        /// </summary>
        public Vector3 CrossbowBolt =>
            _weaponModel != null && _weaponStyle == AttackStyle.Crossbow
                ? _weaponModel.TransformPoint(0f, 0.3f, 0f) + _weaponModel.TransformDirection(Vector3.forward) * 0.035f
                : HandWorld + BodyForward * 0.2f;

        /// <summary>The body renderer. Spawn effects copy materials and tint from here.</summary>
        public MeshRenderer BodyRenderer => _body;
        /// <summary>Pose root. Effects parent themselves here.</summary>
        public Transform Standing => _standing;
        /// <summary>
        /// Whether the standing box of this gnome overlaps an oriented box.
        /// </summary>
        public bool OverlapsBox(Vector3 center, Vector3 halfExtents, Quaternion rotation)
        {
            Quaternion inverse = Quaternion.Inverse(rotation);
            // The gnome box's center in the other box's frame.
            Vector3 local = inverse * (transform.TransformPoint(StandingBoxCenter) - center);
            // The gnome box rotated into the other box's frame. On each axis, the absolute entries
            // times the half extents give the gnome box's projected radius.
            Matrix4x4 toObject = Matrix4x4.Rotate(inverse * transform.rotation);
            Vector3 scale = transform.lossyScale;
            // Absolute scale, so a mirrored transform cannot give negative extents.
            Vector3 objectHalf = Vector3.Scale(StandingBoxHalf,
                new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            for (int axis = 0; axis < 3; axis++)
            {
                float projected = Mathf.Abs(toObject[axis, 0]) * objectHalf.x +
                                  Mathf.Abs(toObject[axis, 1]) * objectHalf.y +
                                  Mathf.Abs(toObject[axis, 2]) * objectHalf.z;
                // A gap along any of the three axes means no overlap.
                if (Mathf.Abs(local[axis]) > Mathf.Abs(halfExtents[axis]) + projected) return false;
            }

            return true;
        }

        /// <summary>Sets up the parts built for this gnome and shows the first stage.</summary>
        public void Init(GnomeKind kind, Transform standing, MeshRenderer[] renderers, MeshFilter[] filters,
            Transform legL, Transform legR, Transform armL, Transform armR, SpriteRenderer carried,
            BoxCollider collider)
        {
            Kind = kind;
            _standing = standing;
            _renderers = renderers;
            _filters = filters;
            _body = renderers[0];
            _legL = legL;
            _legR = legR;
            _armL = armL;
            _armR = armR;
            _carried = carried;
            _collider = collider;
            // The model faces away from the server's yaw, so it starts turned 180° from the
            // transform.
            _yaw = transform.eulerAngles.y + 180f;
            _fullMeshes = new Mesh[6];
            _farMeshes = new Mesh[6];
            // The arms are built before the first ApplyStage so it can set their stage. Index 0 is
            // the body and indexes 3 and 4 go to the arms. ApplyStage does nothing with fewer than
            // six renderers.
            _arms = new GnomeArms(_body, armR, armL, renderers[3], renderers[4]);
            // _stage is still -1 here, so stage 1 is always applied.
            ApplyStage(1);
        }

        public int Stage => _stage;

        /// <summary>Swaps meshes, materials and joints to the given stage (1..3).</summary>
        public void ApplyStage(int stage)
        {
            stage = Mathf.Clamp(stage, 1, 3);
            // Asking for the stage already shown does nothing, so calling this every frame is
            // cheap. Needs six renderers and filters, indexed by GnomePart.
            if (stage == _stage || _renderers.Length < 6) return;
            _stage = stage;
            for (int i = 0; i < 6; i++)
            {
                VoxelLibrary.GetGnomePart(stage, Kind, (VoxelLibrary.GnomePart)i, out Mesh full, out Mesh far,
                    out Material material);
                _fullMeshes[i] = full;
                _farMeshes[i] = far;
                // Uses the far mesh only when detail is off and a far mesh exists, the same choice
                // UpdateDetail makes.
                if (_filters[i] != null) _filters[i].sharedMesh = _detail || far == null ? full : far;
                if (_renderers[i] != null) _renderers[i].sharedMaterial = material;
            }

            SetJoint(_legR, VoxelLibrary.GnomePart.LegR, VoxelLibrary.GnomeHip(stage, true));
            SetJoint(_legL, VoxelLibrary.GnomePart.LegL, VoxelLibrary.GnomeHip(stage, false));
            SetJoint(_armR, VoxelLibrary.GnomePart.ArmR, VoxelLibrary.GnomeShoulder(stage, true));
            SetJoint(_armL, VoxelLibrary.GnomePart.ArmL, VoxelLibrary.GnomeShoulder(stage, false));
            _modelHeight = VoxelLibrary.GnomeHeight(stage);
            _rightHand = VoxelLibrary.GnomeGrip(stage, true);
            _leftHand = VoxelLibrary.GnomeGrip(stage, false);
            _arms?.SetStage(stage);
        }

        /// <summary>Places a pivot at the joint and shifts its mesh back so it turns around the joint.</summary>
        private void SetJoint(Transform pivot, VoxelLibrary.GnomePart part, Vector3 joint)
        {
            if (pivot == null) return;
            pivot.localPosition = joint;
            MeshRenderer renderer = _renderers[(int)part];
            if (renderer != null) renderer.transform.localPosition = -joint;
        }

        private static int StageFor(bool angry, int level)
        {
            // Rage always shows stage 3. Otherwise stage 2 appears only at the max level.
            if (angry) return 3;
            return level < ClientState.MaxGnomeLevel ? 1 : 2;
        }

        /// <summary>Steps the model one stage at a time toward the stage given by level and rage.</summary>
        private void UpdateStage(bool hidden, bool knocked, bool hasState, bool angry, int level)
        {
            int target = hasState ? StageFor(angry, level) : 1;
            uint id = NetId;
            // && binds tighter than ||. A gnome is fresh when no stage was ever recorded, or when
            // a nonzero net id differs from the recorded one.
            bool fresh = !_stageKnown || id != 0 && id != _stageNetId;
            if (hasState)
            {
                _stageKnown = true;
                _stageNetId = id;
            }

            // A fresh gnome jumps straight to its target stage with no delay or pop. So does one
            // without state, one that is hidden, one that is knocked out, or one with no stage
            // yet.
            if (fresh || !hasState || hidden || knocked || _stage < 1)
            {
                _stageTarget = target;
                _stageStepAt = 0f;
                ApplyStage(target);
                return;
            }

            bool growing = target > _stage;
            // A new target restarts the wait: 0.45 s before growing, 0.15 s before shrinking.
            // Growing is measured against the shown stage, so a reversal mid-way starts the other
            // direction's delay.
            if (target != _stageTarget)
            {
                _stageTarget = target;
                _stageStepAt = Time.time + (growing ? GrowDelay : ShrinkDelay);
            }

            if (target == _stage || Time.time < _stageStepAt) return;

            // One stage per step. Example, going from 1 to 3: wait 0.45 s, show 2, wait 0.6 s,
            // show 3. Each step pops, with strength 0.3 when growing and 0.14 when shrinking.
            int next = _stage + (growing ? 1 : -1);
            _stageStepAt = Time.time + (growing ? GrowGap : ShrinkGap);
            ApplyStage(next);
            PlayPop(growing ? 0.3f : 0.14f, growing ? GrowPop : ShrinkPop);
            GnomeFuryFx.Step(this, next, growing, next == target);
        }

        /// <summary>Switches between full and far meshes by distance to the camera, with hysteresis.</summary>
        private void UpdateDetail(bool visible)
        {
            if (!visible || _farMeshes == null || Time.time < _detailCheckAt) return;
            // The interval is spread by instance id: 0.2 × (0.9 + 0.013 × 0..15) gives 0.18..0.219
            // s. Many gnomes therefore do not all check on the same frame.
            _detailCheckAt = Time.time + DetailCheckInterval * (0.9f + 0.013f * (GetInstanceID() & 15));

            Vector3 viewer;
            Camera camera = GnomeCamera.Get();
            if (camera != null)
            {
                viewer = camera.transform.position;
            }
            else
            {
                FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
                // With neither a camera nor a local player, the detail level stays as it is.
                if (player == null) return;
                viewer = player.transform.position;
            }

            // Hysteresis: full meshes switch to far past 28 units and come back only inside 25.2
            // (28 × 0.9), so a gnome at the edge does not flicker.
            float range = 28f * (_detail ? 1f : DetailReturn);
            // Distance is measured to the model's mid-height, not to its feet.
            bool near = (viewer - (transform.position + Vector3.up * (_modelHeight * 0.5f))).sqrMagnitude <
                        range * range;
            if (near == _detail) return;
            _detail = near;
            for (int i = 0; i < _filters.Length; i++)
            {
                Mesh mesh = near || _farMeshes[i] == null ? _fullMeshes[i] : _farMeshes[i];
                if (_filters[i] != null && mesh != null && _filters[i].sharedMesh != mesh)
                    _filters[i].sharedMesh = mesh;
            }
        }

        /// <summary>Gnomos ativos na cena.</summary>
        public static readonly List<GnomeEntity> All = new();

        // Box used for clicks and overlap tests while the gnome stands.
        private static readonly Vector3 StandingBoxCenter = new(0f, 0.53f, 0f);
        private static readonly Vector3 StandingBoxHalf = new(0.3f, 0.53f, 0.3f);

        private void Awake() => _identity = GetComponent<NetworkIdentity>();

        private void OnEnable() => All.Add(this);
        private void OnDisable()
        {
            All.Remove(this);
            // Tells the server the hold ended when this component goes away mid-hold.
            if (_holding) StopHolding(sendRelease: true); // component disabled: release the button.
        }

        /// <summary>
        /// <see cref="NetworkIdentity"/> destroys the gnome after despawning it. Remove the last cached
        /// state too, so dictionaries don't keep holding gnomes that never return.
        /// </summary>
        private void OnDestroy()
        {
            uint id = _identity != null && _identity.netId != 0 ? _identity.netId : _knownNetId;
            if (id != 0)
            {
                ClientState.Gnomes.Remove(id);
                ClientState.GnomeStateSeq.Remove(id);
            }
        }

        /// <summary>Last snapshot received for this gnome, if any.</summary>
        public bool TryGetState(out GnomeStateMsg state)
        {
            state = default;
            uint id = NetId;
            return id != 0 && ClientState.Gnomes.TryGetValue(id, out state);
        }

        private void LateUpdate()
        {
            bool hopping = false;
            // Without a snapshot a Collector counts as sleeping and stays hidden; other kinds are
            // drawn.
            bool sleeping = Kind == GnomeKind.Collector;
            bool knocked = false;
            bool angry = false;
            bool fighting = false, potion = false;
            float moveYaw = _yaw;

            var hasState = TryGetState(out var s);
            if (hasState)
            {
                // Interpolation runs only while no server is active in this process. Otherwise the
                // transform position is left as it is.
                if (!NetworkServer.active) InterpolateTo(s);
                sleeping = s.State == GnomeState.Sleeping;
                knocked = s.State == GnomeState.KnockedOut;
                fighting = s.State == GnomeState.Fighting;
                potion = s.State == GnomeState.CraftingPotion || s.State == GnomeState.DrinkingPotion;
                angry = s.Angry;
                hopping = s.Hopping;
                moveYaw = s.Yaw;
                // Visible hit feedback: server HP that dropped shifts the model sideways for a few frames.
                if (_lastHp >= 0f && s.Hp < _lastHp - 0.01f && !sleeping) _hitShake = 0.25f;
                _lastHp = s.Hp;
                TrackProgress(in s);
            }

            // Speed comes from the frame's real movement (positions are always smoothed), not from the packet.
            Vector3 delta = transform.position - _lastPos;
            delta.y = 0f;
            _lastPos = transform.position;
            float displaySpeed = Time.deltaTime > 0f ? delta.magnitude / Time.deltaTime : 0f;
            // Above the ceiling the movement is a jump, not a walk.
            _smoothedSpeed = Mathf.Lerp(_smoothedSpeed, displaySpeed > MaxVisualSpeed ? 0f : displaySpeed,
                1f - Mathf.Exp(-10f * Time.deltaTime));
            // Drives the step cycle. A knocked gnome drags its body, so it doesn't fake steps.
            bool walking = _smoothedSpeed > 0.4f && !knocked;

            // Gnome waking up: pops out of nothing instead of appearing at once.
            if (_wasSleeping && !sleeping && _appearStart < 0f)
                PlaySummonAppear(delay: 0.15f, duration: 0.6f);
            _wasSleeping = sleeping;

            _appear = AppearAmount();
            // While summoning it stays hidden until the appear delay has passed.
            bool hide = sleeping || _appear <= 0f;
            for (int i = 0; i < _renderers.Length; i++)
                if (_renderers[i] != null && _renderers[i].enabled == hide) _renderers[i].enabled = !hide;
            UpdateCarriedIcon(hasState && !hide && !knocked && s.Carried > 0 ? s.CarriedItemId : null);
            // The pick is shown while the server reports Digging.
            string digPick = hasState && s.State == GnomeState.Digging ? GnomeDigFx.PickaxeItemId : null;
            // Digging trumps everything in the hand: the pick is the whole point of that state.
            UpdateWeapon(hasState ? digPick ?? s.WeaponItemId : null);
            for (int i = 0; i < _weaponRenderers.Length; i++)
                if (_weaponRenderers[i] != null) _weaponRenderers[i].enabled = !hide && !HideWeapon;
            UpdateStage(hide, knocked, hasState, angry, hasState ? s.Level : 0);
            UpdateDetail(!hide);
            UpdateDuck(hide, knocked);

            if (hide)
            {
                _attackActive = false;
            }
            else
            {
                Animate(walking, hopping, knocked, fighting, potion, moveYaw);
            }

            // The lying box stays until the lean is back within 1° of upright.
            UpdateCollider(hide, knocked || _fallAngle < -1f);
            // s is default when there is no state; UpdateHolding checks hasState before reading
            // it.
            UpdateHolding(hasState, s);
            UpdatePop(hide);
            // Runs after the pop and duck updates, so their values combine in this frame's scale.
            ApplyStandingScale();
        }

        /// <summary>Detects upgrades/level-up by comparing levels from the snapshot; works without a server.</summary>
        private void TrackProgress(in GnomeStateMsg s)
        {
            if (!_progressKnown || s.NetId != _progressNetId)
            {
                _progressKnown = true;
                _progressNetId = s.NetId;
                _seenLevel = s.Level;
                _seenSpeedLevel = s.SpeedLevel;
                _seenStackLevel = s.StackLevel;
                _seenSlotLevel = s.SlotLevel;
                _seenChestCapacityLevel = s.ChestCapacityLevel;
                return;
            }

            GnomeLevelFx fx = GnomeLevelFx.Instance;
            if (s.Level > _seenLevel)
            {
                _seenLevel = s.Level;
                if (fx != null) fx.PlayLevelUp(this, s.Level);
            }

            if (s.SpeedLevel > _seenSpeedLevel)
            {
                _seenSpeedLevel = s.SpeedLevel;
                if (fx != null) fx.PlayUpgrade(this, Server.UpgradeTrack.Speed, s);
            }

            if (s.StackLevel > _seenStackLevel)
            {
                _seenStackLevel = s.StackLevel;
                if (fx != null) fx.PlayUpgrade(this, Server.UpgradeTrack.Stack, s);
            }

            if (s.SlotLevel > _seenSlotLevel)
            {
                _seenSlotLevel = s.SlotLevel;
                if (fx != null) fx.PlayUpgrade(this, Server.UpgradeTrack.Slots, s);
            }

            if (s.ChestCapacityLevel > _seenChestCapacityLevel)
            {
                _seenChestCapacityLevel = s.ChestCapacityLevel;
                if (fx != null) fx.PlayUpgrade(this, Server.UpgradeTrack.ChestCapacity, s);
            }
        }

        /// <summary>Bounces the whole gnome as a squash-and-stretch with a glow, e.g. on level up.</summary>
        public void PlayPop(float strength, float duration)
        {
            _popStart = Time.time;
            // The 0.05 s floor keeps the division in UpdatePop finite.
            _popDuration = Mathf.Max(0.05f, duration);
            // A pop during another keeps the stronger strength and restarts the timer.
            _popStrength = Mathf.Max(_popActive ? _popStrength : 0f, strength);
            _popActive = true;
        }

        private void UpdatePop(bool hidden)
        {
            if (!_popActive || _standing == null) return;
            float t = (Time.time - _popStart) / _popDuration;
            // The pop also ends when hidden, or if the clock reads before the start. Ending
            // restores the plain or highlight tint.
            if (t >= 1f || t < 0f || hidden)
            {
                _popActive = false;
                _popScale = Vector3.one;
                ApplyTint(_highlighted ? HighlightColor : Color.white);
                return;
            }

            // Sinusoidal decay: squash (wide, short) → stretch (narrow, tall) → ease back down.
            float wave = Mathf.Sin(t * Mathf.PI * 2.5f) * Mathf.Pow(1f - t, 1.6f);
            float s = _popStrength * wave;
            // Stretches Y by s while narrowing X and Z by 0.35 s.
            _popScale = new Vector3(1f - s * 0.35f, 1f + s, 1f - s * 0.35f);
            // Golden glow that fades as the bounce settles.
            float glow = (1f - t) * (1f - t) * Mathf.Clamp01(_popStrength * 5f);
            ApplyTint(Color.Lerp(_highlighted ? HighlightColor : Color.white, PopGlowColor, glow));
        }

        // Ducking: under a low ceiling the pose root is shrunk in Y (and widened a little), so the
        // gnome fits. The carried load (HeadLoadTop) counts toward the height that must fit.

        /// <summary>Smallest shrink factor, measured from the natural height.</summary>
        private const float DuckMinScale = 0.55f;

        /// <summary>Extra width, so it reads as "huddled over" instead of "squashed".</summary>
        private const float DuckWiden = 0.22f;

        private const float DuckCheckInterval = 0.1f;
        private const float DuckRayStart = 0.3f;
        private const float DuckEnterMargin = 0.02f;
        private const float DuckExitMargin = 0.1f;
        private const float DuckClearance = 0.03f;
        private const float DuckSpeed = 2.5f;

        /// <summary>
        /// Shared buffer for all gnomes; hits beyond the eighth are not seen. Each cast's results
        /// are read before the next cast.
        /// </summary>
        private static readonly RaycastHit[] DuckHits = new RaycastHit[8];

        /// <summary>Height of the top of whatever the gnome is carrying, 0 = nothing.</summary>
        public float HeadLoadTop { get; set; }

        private bool _ducking;
        /// <summary>
        /// 1 is full height.
        /// </summary>
        private float _duck = 1f;
        private float _duckTarget = 1f;
        private float _duckCheckAt = -1f;
        /// <summary>
        /// float.MaxValue means nothing was found above.
        /// </summary>
        private float _ceiling = float.MaxValue;

        // Held-item icon slides with the head, so it doesn't float above a crouching gnome.
        private const float CarriedIconY = 1.35f;
        private const float CarriedIconTop = 1.6f;
        private float _carriedY = CarriedIconY;

        private void UpdateDuck(bool sleeping, bool knocked)
        {
            if (sleeping || knocked)
            {
                _ducking = false;
                _duckTarget = 1f;
                _ceiling = float.MaxValue;
                // A knocked gnome eases back to full height; a sleeping one snaps.
                if (sleeping) _duck = 1f; // summon/sleep poses are authored at full height
            }
            else if (Time.time >= _duckCheckAt)
            {
                // Spread by instance id the same way as the detail check: 0.09..0.1095 s.
                _duckCheckAt = Time.time + DuckCheckInterval * (0.9f + (GetInstanceID() & 0xF) * 0.013f);
                // The height that must fit is the taller of model and load, plus 3 cm. Example: a
                // 1.07 model gives 1.10.
                float natural = Mathf.Max(_modelHeight, HeadLoadTop) + DuckClearance;
                // The probe reaches above the icon top and the exit margin, so it can see when
                // there is room again. Example: max(1.10, 1.6) + 0.1 + 0.05 = 1.75.
                float free = FreeHeight(Mathf.Max(natural, CarriedIconTop) + DuckExitMargin + 0.05f);
                _ceiling = free;
                // Ducking starts when free < natural − 0.02 and stops only when free ≥ natural +
                // 0.1. With natural 1.10, it ducks below 1.08 and stands again at 1.20.
                bool tight = free < natural + (_ducking ? DuckExitMargin : -DuckEnterMargin);
                if (!tight)
                {
                    // Enough room again: back to the natural size.
                    _ducking = false;
                    _duckTarget = 1f;
                }
                else
                {
                    _ducking = true;
                    // Example: 0.88 free over a natural 1.10 gives 0.8. Never below 0.55.
                    _duckTarget = Mathf.Clamp(free / natural, DuckMinScale, 1f);
                }
            }

            // At 2.5 per second, the deepest duck (1 → 0.55) takes 0.18 s.
            _duck = Mathf.MoveTowards(_duck, _duckTarget, DuckSpeed * Time.deltaTime);
        }

        /// <summary>
        /// Free height at the feet: the lower of the clearance right here and, while walking, the
        /// clearance a little ahead, so the gnome ducks before walking under an overhang.
        /// </summary>
        private float FreeHeight(float maxHeight)
        {
            Vector3 feet = transform.position;
            float here = CeilingAbove(feet, maxHeight);
            if (_smoothedSpeed > 0.4f)
            {
                // The lookahead grows a little with speed.
                Vector3 dir = Quaternion.Euler(0f, _yaw, 0f) * Vector3.back; // local +Z is the visual front
                // Example: at speed 4 it looks 0.57 ahead, always clamped to 0.25..0.8.
                float lead = Mathf.Clamp(0.25f + _smoothedSpeed * 0.08f, 0.25f, 0.8f);
                here = Mathf.Min(here, CeilingAbove(feet + dir * lead, maxHeight));
            }

            return here;
        }

        /// <summary>
        /// Height of the first solid hit on a raycast shot from the feet up, or <see cref="float.MaxValue"/> when free.
        /// </summary>
        private float CeilingAbove(Vector3 feet, float maxHeight)
        {
            // The ray starts 0.3 above the feet so the ground under the gnome is not hit. The
            // result adds that 0.3 back, so heights are measured from the feet.
            Vector3 origin = feet + Vector3.up * DuckRayStart;
            // At least 0.05, so a small maxHeight still casts a ray.
            float max = Mathf.Max(0.05f, maxHeight - DuckRayStart);
            int n = Physics.RaycastNonAlloc(origin, Vector3.up, DuckHits, max, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            float blocked = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Zero distance means the ray started inside that collider. Such hits never count
                // as a ceiling.
                if (DuckHits[i].distance <= 0f) continue; // started inside a collider
                if (!Server.PhysicsUtil.IsSolid(DuckHits[i].collider, transform)) continue;
                blocked = Mathf.Min(blocked, DuckRayStart + DuckHits[i].distance);
            }

            return blocked;
        }

        /// <summary>Applies pop + duck + appear as a single scale on the pose root.</summary>
        private void ApplyStandingScale()
        {
            if (_standing == null) return;
            // Ducking widens the body to keep it readable: at duck 0.55 the width is 1.099.
            float widen = 1f + (1f - _duck) * DuckWiden;
            var s = new Vector3(_popScale.x * widen, _popScale.y * _duck, _popScale.z * widen);
            if (_appear < 1f)
            {
                // Summon formation: grows in with an overshoot, glowing until it settles into
                // its ordinary color.
                float a = Mathf.Clamp01(_appear);
                // f(a) = 1 + 2.2(a−1)³ + 1.2(a−1)². f(0) = 0 and f(1) = 1, with an overshoot to
                // about 1.053 near a ≈ 0.64 before settling.
                float grow = 1f + 2.2f * (a - 1f) * (a - 1f) * (a - 1f) + 1.2f * (a - 1f) * (a - 1f);
                // The floor keeps the scale from reaching exactly zero.
                s *= Mathf.Max(0.001f, grow);
                ApplyTint(Color.Lerp(PopGlowColor, _highlighted ? HighlightColor : Color.white, a));
                _appearTinted = true;
            }
            else if (_appearTinted)
            {
                _appearTinted = false;
                ApplyTint(_highlighted ? HighlightColor : Color.white);
            }

            if (_standing.localScale != s) _standing.localScale = s;
        }

        private static MaterialPropertyBlock _tintBlock;

        /// <summary>
        /// Tints the whole gnome through a shared property block: no material is cloned.
        /// Multiplies the base color: > 1 blows out to a glow.
        /// </summary>
        private void ApplyTint(Color color)
        {
            _tintBlock ??= new MaterialPropertyBlock();
            for (int i = 0; i < _renderers.Length; i++) Tint(_renderers[i], color);
        }

        private static void Tint(Renderer renderer, Color color)
        {
            if (renderer == null) return;
            // The renderer's current block is read first, so properties other than the two colors
            // are kept.
            renderer.GetPropertyBlock(_tintBlock);
            _tintBlock.SetColor("_BaseColor", color); // URP Unlit
            _tintBlock.SetColor("_Color", color);     // Standard fallback
            renderer.SetPropertyBlock(_tintBlock);
        }

        /// <summary>
        /// Moves from the position shown when a new snapshot arrived to the snapshot's position, over a
        /// duration based on the measured gap between snapshots. Teleports and impossible jumps are
        /// applied at once.
        /// </summary>
        private void InterpolateTo(GnomeStateMsg s)
        {
            // Unscaled time, so a changed Time.timeScale does not slow or speed how the client
            // follows snapshots.
            float t = Time.unscaledTime;
            int seqNow = ClientState.GnomeStateSeq.TryGetValue(s.NetId, out var q) ? q : 0;
            // The heavy work runs only when this gnome's sequence number changes; between
            // snapshots only the lerp at the bottom runs. A missing sequence entry reads as 0,
            // which still differs from the starting -1.
            if (seqNow != _lastStateSeq)
            {
                // Seconds since the previous snapshot, clamped to 0.02..1. The first snapshot
                // measures from the starting -10 s, so it always reads as 1.
                float recv = Mathf.Clamp(t - _lastStateAt, 0.02f, 1f);
                // The gap used for the teleport test is capped at 2.5 ticks (0.3125 s), so a long
                // stall does not widen what counts as a walkable distance.
                float tickDt = Mathf.Min(recv, StateInterval * 2.5f);

                // A bigger jump than normal movement over the same tick can cover is taken as a
                // teleport even without the flag. The very first packet just sets the baseline.
                float distance = (s.Position - _interpTo).magnitude;
                // 25% headroom over the higher of the configured cap and the speed seen recently.
                float maxTrans = Mathf.Max(MaxGnomeSpeed, _seenSpeed) * 1.25f;
                // Example: with a cap of 8 and nothing seen, maxTrans is 10. Over a 0.125 s gap
                // that allows 1.25, so the 4-unit floor decides and any jump over 4 units snaps. A
                // changed teleport counter or the first snapshot always snaps.
                bool teleported = (!_hasState || s.TeleportCount != _lastTeleport) ||
                                  distance > Mathf.Max(4f, maxTrans * tickDt);

                // The speed seen decays slowly over time.
                _seenSpeed = Mathf.MoveTowards(_seenSpeed, 0f, 5f * recv);

                // Only ordinary moves feed the seen speed. Readings above MaxPossibleSpeed are
                // dropped, so a teleport without the flag cannot inflate it.
                if (_hasState && s.TeleportCount == _lastTeleport)
                {
                    // Dividing by at least one tick keeps bunched packets from reading as bursts
                    // of speed.
                    float speed = distance / Mathf.Max(recv, StateInterval);
                    if (speed <= MaxPossibleSpeed) _seenSpeed = Mathf.Max(_seenSpeed, speed);
                }

                _lastStateSeq = seqNow;
                _lastStateAt = t;
                _lastTeleport = s.TeleportCount;
                // Tracks the gap between snapshots as an exponential average (25% toward the new
                // value per packet). A teleport leaves the gap alone.
                if (!teleported)
                    _stateGap = Mathf.Lerp(_stateGap, Mathf.Clamp(recv, StateInterval * 0.5f, StateInterval * 2.5f), 0.25f);

                // Starting from the position shown now, not the previous target, avoids a visible
                // jump when a snapshot arrives mid-lerp.
                _interpFrom = teleported ? s.Position : transform.position;
                _interpTo = s.Position;
                _interpStart = t;
                _hasState = true;

                if (teleported)
                {
                    transform.position = s.Position;
                    _lastPos = s.Position;
                    return;
                }

                // Long moves take at least as long as the top speed allows.
                float trajectory = (_interpTo - _interpFrom).magnitude;
                // Example: a gap of 0.125 gives 0.15 s. A 3-unit move with maxTrans 10 needs 0.3
                // s, which wins. The result always stays within 0.02..0.6 s.
                _interpDuration = Mathf.Clamp(
                    Mathf.Max(_stateGap * 1.2f, trajectory / maxTrans),
                    0.02f, 0.6f);
            }

            // Past the duration the gnome holds at the target. Nothing extrapolates beyond it.
            float time = Mathf.Clamp01((t - _interpStart) / _interpDuration);
            transform.position = Vector3.Lerp(_interpFrom, _interpTo, time);
        }

        /// <summary>Collider center last written.</summary>
        private Vector3 _boxCenter = StandingBoxCenter;

        /// <summary>Collider size last written.</summary>
        private Vector3 _boxSize = StandingBoxHalf * 2f;

        private void UpdateCollider(bool hidden, bool knocked)
        {
            // Toggled only when it differs.
            if (_collider.enabled == hidden) _collider.enabled = !hidden;
            if (hidden) return;
            if (knocked)
            {
                _colliderStanding = false;
                _colliderKnocked = true;
                // The box follows where the body lies, blending with the fall.
                var fall = Quaternion.Euler(0f, _yaw, 0f) * Vector3.back;
                var fallLocal = transform.InverseTransformDirection(fall);
                // Y is dropped so the offset stays level in local space.
                fallLocal.y = 0f;
                var back = fallLocal.normalized;
                // fade is 0 upright and 1 fully down at -85°. At full fade the center moves 0.45
                // toward the back and drops from 0.53 to 0.25. The box widens from 0.6 to 1.3 and
                // flattens from 1.06 to 0.5.
                float fade = Mathf.Clamp01(-_fallAngle / 85f);
                SetColliderBox(back * (0.45f * fade) + new Vector3(0f, Mathf.Lerp(0.53f, 0.25f, fade), 0f),
                    new Vector3(Mathf.Lerp(0.6f, 1.3f, fade), Mathf.Lerp(1.06f, 0.5f, fade), Mathf.Lerp(0.6f, 1.3f, fade)));
            }
            else if (!_colliderStanding || _colliderKnocked)
            {
                // Back on its feet: restore the standing box once.
                _colliderStanding = true;
                _colliderKnocked = false;
                SetColliderBox(StandingBoxCenter, StandingBoxHalf * 2f);
            }
        }

        /// <summary>Writes the collider box only when it changes.</summary>
        private void SetColliderBox(Vector3 center, Vector3 size)
        {
            if (center != _boxCenter) { _boxCenter = center; _collider.center = center; }
            if (size != _boxSize) { _boxSize = size; _collider.size = size; }
        }

        /// <summary>Turning, walk cycle, combat pose, arms and the carried icon.</summary>
        private void Animate(bool walking, bool hopping, bool knocked, bool fighting, bool potion, float moveYaw)
        {
            float dt = Time.deltaTime;

            // Body turning. The knockout lean (fall) is a separate degree of freedom.
            _yaw = Mathf.MoveTowardsAngle(_yaw, moveYaw + 180f, 540f * dt);
            // At 300°/s the lean reaches -85° in about 0.28 s.
            _fallAngle = Mathf.MoveTowards(_fallAngle, knocked ? -85f : 0f, 300f * dt);
            // Yaw first, then the lean about the turned X axis, so the gnome falls along its own
            // back.
            _standing.rotation = Quaternion.Euler(0f, _yaw, 0f) * Quaternion.Euler(_fallAngle, 0f, 0f);

            _walkBlend = Mathf.MoveTowards(_walkBlend, walking ? 1f : 0f, 5f * dt);

            // Step rate follows the real speed, between x0.5 and x4 of the reference walk.
            float speedRatio = Mathf.Clamp(_smoothedSpeed / WalkAnimReferenceSpeed, 0.5f, 4f);
            // The phase advances at 11 rad/s times the speed ratio. Example: speed 8 gives ratio
            // 2, so 22 rad/s. A 0.2 floor keeps the cycle turning as the walk blends in.
            _walkPhase += dt * 11f * speedRatio * Mathf.Max(0.2f, _walkBlend);
            // Faster movement swings the legs a bit wider.
            float amplitude = 32f * Mathf.Lerp(1f, 1.35f, Mathf.InverseLerp(1f, 3f, speedRatio));
            // Example: ratio 2 gives 32° × 1.175 = 37.6° at full blend.
            float swing = Mathf.Sin(_walkPhase) * amplitude * _walkBlend;
            // Hopping: the legs stop swinging and both turn forward.
            if (hopping) swing = 0f;
            const float hopLegAngle = 25f;

            float hop = hopping ? hopLegAngle : 0f;
            // The legs swing in opposite phase; a hop pitches both forward by 25°.
            _legL.localRotation = Quaternion.Euler(swing - hop, 0f, 0f);
            _legR.localRotation = Quaternion.Euler(-swing - hop, 0f, 0f);

            // Body bob with the weight transfer, two peaks per cycle.
            float bob = Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.045f * _walkBlend;
            // Hips tilting with the weight transfer.
            float hipTilt = Mathf.Sin(_walkPhase) * 5f * _walkBlend;

            // Breathing fades out as walking blends in and stops when knocked out.
            float breathe = knocked ? 0f : (1f - _walkBlend) * Mathf.Sin(Time.time * 2f) * 0.008f;

            AnimateCombat(dt, fighting && !knocked && !potion, knocked || potion, out WeaponPose target,
                out WeaponPose targetOff, out float attackLean, out float attackLunge, out float attackTwist);

            // Visible hit reaction.
            Vector3 hitShake = Vector3.zero;
            if (_hitShake > 0f)
            {
                _hitShake = Mathf.Max(0f, _hitShake - dt);
                // A 3 cm shake whose amplitude fades linearly over 0.25 s.
                hitShake.x = Mathf.Sin(Time.time * 70f) * 0.03f * (_hitShake / 0.25f);
            }

            _body.transform.localPosition = new Vector3(0f, bob + breathe, -attackLunge) + hitShake;
            _body.transform.localRotation = Quaternion.Euler(4f * _walkBlend + attackLean, attackTwist, hipTilt);
            if (_weaponHolder != null)
            {
                _weaponHolder.localPosition = target.Pos;
                _weaponHolder.localRotation = Quaternion.Euler(target.Euler);
            }

            if (_weaponOffHolder != null)
            {
                _weaponOffHolder.localPosition = targetOff.Pos;
                _weaponOffHolder.localRotation = Quaternion.Euler(targetOff.Euler);
            }

            AnimateArms(swing, knocked, in target, in targetOff);

            // Held-item icon: turns to face the camera and stays above the head, below a low ceiling.
            var cam = GnomeCamera.Get();
            if (cam != null && _carried.enabled)
                _carried.transform.rotation = Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f);
            // While ducking the whole model is scaled down, and the icon follows it.
            float wantY = CarriedIconY * _duck;
            // Under a ceiling within 0.25 of the icon, the icon goes 0.25 below the ceiling but
            // never lower than 0.12 above the scaled head. Example: duck 1 and ceiling 1.4 give
            // 1.15, raised to 1.19.
            if (_ceiling < wantY + 0.25f)
                wantY = Mathf.Max(_modelHeight * _duck + 0.12f, _ceiling - 0.25f);
            // Slides at 2 units/s, so a new ceiling does not snap it.
            _carriedY = Mathf.MoveTowards(_carriedY, wantY, 2f * dt);
            _carried.transform.localPosition =
                new Vector3(0f, _carriedY + bob, 0f);
        }

        private const float ArmSwingFraction = 0.55f;

        /// <summary>
        /// Arm swing opposite to the legs. With a weapon shown, the weapon hand is posed at the
        /// weapon instead, and with a second weapon the other hand too.
        /// </summary>
        private void AnimateArms(float swing, bool knocked, in WeaponPose main, in WeaponPose off)
        {
            if (_arms == null || _arms.Detached) return;

            float mag = knocked ? 0f : swing * ArmSwingFraction;
            bool armed = _weaponHolder != null && !HideWeapon && _weaponRenderers.Length > 0;
            // The bow sits in the left hand; every other weapon in the right.
            bool right = _weaponStyle != AttackStyle.Bow;
            if (armed) _arms.Pose(right, main.Pos, 0f);
            else _arms.Swing(right, right ? mag : -mag);

            if (armed && _weaponOffHolder != null)
            {
                _arms.Pose(!right, off.Pos, 0f);
                return;
            }

            _arms.Swing(!right, right ? -mag : mag);
        }

        /// <summary>Smoothstep, clamped to 0..1.</summary>
        private static float Smooth01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Starts the attack sequence announced by the server. `Windup` is the time until the hit;
        /// `Extra` is the number of further shots fired at `ExtraInterval` after that.
        /// </summary>
        public void BeginAttack(GnomeAttackMsg m)
        {
            _attackActive = true;
            _attackStyle = m.Style;
            _attackStart = Time.time;
            // Windup is kept within 0.05..3 s, extras within 0..16 and the interval within 0.02..1
            // s.
            _attackWindup = Mathf.Clamp(m.Windup, 0.05f, 3f);
            // Extra shots are a ranged-only mechanic.
            _attackExtra = Server.WeaponFamilies.IsProjectileStyle(m.Style)
                ? Mathf.Clamp(m.Extra, 0, 16)
                : 0;
            _attackExtraInterval = Mathf.Clamp(m.ExtraInterval, 0.02f, 1f);
            _bowDraw = 0f;
            _charge = 0f;
            // Point at the target's height, capped so the limb doesn't bend unnaturally.
            Vector3 src = transform.position + Vector3.up * 0.5f;
            Vector3 delta = m.TargetPos - src;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            // Measured from 0.5 above the feet. The horizontal distance is floored at 0.1 so a
            // target straight above stays finite. Example: 2 up and 2 across gives 45°, shown as
            // 35°.
            _aimElevation = Mathf.Clamp(Mathf.Atan2(delta.y, Mathf.Max(0.1f, horizontal)) * Mathf.Rad2Deg,
                -35f, 35f);
        }

        /// <summary>Clears the attack (e.g. when the state turns back to something else).</summary>
        public void CancelAttack()
        {
            _attackActive = false;
            _bowDraw = 0f;
            _charge = 0f;
        }

        /// <summary>Seconds since the swing began, -1 if there is none.</summary>
        public float AttackElapsed => _attackActive ? Time.time - _attackStart : -1f;

        private const float MeleeFollowThrough = 0.06f;
        private const float MeleeRecover = 0.3f;

        private void AnimateCombat(float dt, bool fighting, bool busy,
            out WeaponPose main, out WeaponPose off, out float bodyLean, out float lunge, out float twist)
        {
            bodyLean = 0f;
            lunge = 0f;
            twist = 0f;
            // Draw and charge are zeroed every frame and set only in the attack phases below.
            // Outside an attack they always read 0.
            _bowDraw = 0f;
            _charge = 0f;

            AttackStyle layout = _weaponStyle;
            bool ranged = Server.WeaponFamilies.IsProjectileStyle(layout);

            // && binds before ||: full aim while fighting and not busy, or while an attack runs.
            // Blends at 4 per second, taking 0.25 s end to end.
            _aimBlend = Mathf.MoveTowards(_aimBlend, fighting && !busy || _attackActive ? 1f : 0f, 4f * dt);
            if (!fighting && !_attackActive)
                _aimElevation = Mathf.MoveTowards(_aimElevation, 0f, 30f * dt); // aim relaxes alone

            WeaponPose rest = RestPose(layout);
            WeaponPose ready = ReadyPose(layout);
            // Outside a swing, melee weapons blend only halfway to their ready pose.
            main = WeaponPose.Lerp(rest, ready, ranged ? _aimBlend : _aimBlend * 0.5f);
            off = main.Mirror();

            if (!_attackActive)
            {
                return;
            }

            float since = Time.time - _attackStart;
            float windup = _attackWindup;
            float lockout;

            // Extra shots: the time after the windup restarts at each extra shot, so every shot
            // replays the release.
            AttackStyle style = _attackStyle;
            float extrasDuration = _attackExtra * _attackExtraInterval;
            float beats = since - windup;
            // Example: windup 0.5, two extras every 0.3 s, since = 1.0. beats is 0.5, one extra
            // has fired, so the result is 0.2 s after the latest release. The count is capped at
            // the number of extras, so after the last shot beats keeps growing and the recoil
            // fades.
            if (beats > 0f && _attackExtra > 0)
                beats -= Mathf.Min(_attackExtra, Mathf.FloorToInt(beats / _attackExtraInterval)) *
                         _attackExtraInterval;

            switch (style)
            {
                case AttackStyle.Bow: // slow draw, then release with recoil
                    main = WeaponPose.Lerp(main, ready, Smooth01(since / 0.15f));
                    if (since < windup)
                    {
                        float phase = Mathf.Clamp01(since / windup);
                        // Ease-out draw, 1 − (1 − p)²: fast at first, slowing toward full.
                        _bowDraw = 1f - (1f - phase) * (1f - phase);
                    }
                    else
                    {
                        float recoil = Recoil(beats);
                        main.Pos.z += 0.05f * recoil;
                        main.Euler.x += 10f * recoil;
                    }

                    bodyLean = 3f * _bowDraw;
                    twist = -6f * _bowDraw;
                    // The lockout is the windup, plus all extra shots, plus 0.5 s; past it the
                    // attack clears at the bottom of this method.
                    lockout = windup + extrasDuration + 0.5f;
                    break;
                case AttackStyle.Crossbow:
                    main = WeaponPose.Lerp(main, ready, Smooth01(since / Mathf.Max(0.05f, windup * 0.6f)));
                    if (since >= windup)
                    {
                        float recoil = Recoil(beats);
                        // Kickback toward the gnome with a short pitch-up, then back to aim.
                        main.Pos.z += 0.08f * recoil;
                        main.Euler.x += 15f * recoil;
                        bodyLean = 5f * recoil;
                    }

                    lockout = windup + extrasDuration + 0.5f;
                    break;
                case AttackStyle.Staff: // charge with the weapon raised, then thrust forward
                case AttackStyle.Scroll:
                    // Reaching the ready pose takes 0.15s.
                    main = WeaponPose.Lerp(main, ready, Smooth01(since / 0.15f));
                    if (since < windup)
                    {
                        _charge = Smooth01(since / windup);
                        main.Pos += new Vector3(0f, 0.09f * _charge, -0.06f * _charge);
                        main.Euler += new Vector3(-15f * _charge, 0f, -6f * _charge);
                        bodyLean = 4f * _charge;
                    }
                    else
                    {
                        // 0.08s thrust, 0.3s recovery.
                        float after = beats;
                        // t rises to 1 over the 0.08 s thrust and falls back to 0 over the next
                        // 0.3 s.
                        float t = after < 0.08f
                            ? Smooth01(after / 0.08f)
                            : 1f - Smooth01((after - 0.08f) / 0.3f);
                        main.Pos += new Vector3(0f, 0.09f * (1f - Smooth01(after / 0.3f)), -0.08f * t);
                        main.Euler.x -= 50f * t;
                        lunge = 0.05f * t;
                        bodyLean = -6f * t;
                    }

                    lockout = windup + extrasDuration + 0.4f;
                    break;
                default: // melee: raise, strike, recover
                    // Each melee weapon has its own keys (see GetMeleeKeys). Raising runs to 70% of
                    // the windup, the strike ends a little after it, then the pose recovers.
                    WeaponPose basePose = main;
                    MeleeKey pose = MeleeAt(_attackStyle, since, windup, basePose);
                    // With no weapon holder, only the body keys apply and the weapon pose from
                    // above stays.
                    if (_weaponHolder != null)
                        main = pose.Weapon;
                    bodyLean = pose.Lean;
                    lunge = pose.Lunge;
                    twist = pose.Twist;
                    // Second hand on a dual chop: the same swing, 50 ms later.
                    if (_attackStyle == AttackStyle.DualChop)
                    {
                        MeleeKey mirror = MeleeAt(AttackStyle.DualChop, since - 0.05f, windup, basePose);
                        off = mirror.Weapon.Mirror();
                        // Twist is cleared so the two mirrored swings do not turn the body.
                        twist = 0f;
                    }

                    // Example: windup 0.4 raises until 0.28 s, strikes until 0.46 s and recovers
                    // until 0.76 s, when the attack ends.
                    lockout = windup + MeleeFollowThrough + MeleeRecover;
                    break;
            }

            if (since > lockout) _attackActive = false;
        }

        /// <summary>
        /// 1 at release, then e^(−12t) times a linear fade that reaches 0 at 0.5 s. At 0.1 s it is
        /// about 0.24.
        /// </summary>
        private static float Recoil(float after) =>
            Mathf.Exp(-after * 12f) * Mathf.Clamp01(1f - after / 0.5f);

        /// <summary>Full phase key for one melee cut. Arms and weapon share it, so the hilt and blade stay together.</summary>
        private MeleeKey MeleeAt(AttackStyle style, float since, float windup, WeaponPose rest)
        {
            var restKey = new MeleeKey(rest, lean: 0f, lunge: 0f, twist: 0f);

            GetMeleeKeys(style, rest, out MeleeKey raised, out MeleeKey struck);
            float holdEnd = windup * 0.7f;
            float strikeEnd = windup + MeleeFollowThrough;
            // Before the start, as for the delayed second hand, the pose stays at rest.
            if (since <= 0f) return restKey;
            if (since < holdEnd) return MeleeKey.Lerp(restKey, raised, Smooth01(since / holdEnd));
            if (since < strikeEnd)
                return MeleeKey.Lerp(raised, struck, (since - holdEnd) / Mathf.Max(0.01f, strikeEnd - holdEnd));
            return MeleeKey.Lerp(struck, restKey, Smooth01((since - strikeEnd) / MeleeRecover));
        }

        /// <summary>Raised and struck keys for each style: each melee weapon has its own character.</summary>
        private void GetMeleeKeys(AttackStyle style, WeaponPose rest, out MeleeKey raised, out MeleeKey struck)
        {
            switch (style)
            {
                case AttackStyle.Fist: // the PUNCH is a thrust, not a cut
                    raised = new MeleeKey(rest, lean: 8f, lunge: -0.03f, twist: 10f);
                    struck = new MeleeKey(rest, lean: -14f, lunge: 0.13f, twist: -12f);
                    break;
                case AttackStyle.Stab: // short, from the chest: tip forward, slight pitch-down
                    raised = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0f, 0.02f, 0.1f), new Vector3(-80f, 0f, 0f)),
                        lean: 4f, lunge: 0f, twist: 10f);
                    struck = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0.04f, 0.02f, -0.2f), new Vector3(-88f, 0f, 0f)),
                        lean: -10f, lunge: 0.12f, twist: -10f);
                    break;
                case AttackStyle.Chop: // axe: goes up and comes down with a slight tilt
                    raised = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0f, 0.08f, 0.03f), new Vector3(80f, 0f, 5f)),
                        lean: 8f, lunge: 0f, twist: 6f);
                    struck = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0.03f, -0.04f, -0.12f), new Vector3(-115f, 0f, -5f)),
                        lean: -15f, lunge: 0.1f, twist: -6f);
                    break;
                case AttackStyle.Smash: // hammer: straight vertical slam
                    raised = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0f, 0.1f, 0.04f), new Vector3(85f, 0f, 0f)),
                        lean: 9f, lunge: -0.02f, twist: 4f);
                    struck = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0.02f, -0.05f, -0.13f), new Vector3(-120f, 0f, 0f)),
                        lean: -17f, lunge: 0.11f, twist: -4f);
                    break;
                case AttackStyle.DualChop: // double axe: mirrored angles, no body turn
                    raised = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0f, 0.08f, 0.03f), new Vector3(75f, 0f, 15f)),
                        lean: 7f, lunge: 0f, twist: 0f);
                    struck = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0.05f, -0.04f, -0.12f), new Vector3(-110f, 0f, -25f)),
                        lean: -13f, lunge: 0.09f, twist: 0f);
                    break;
                default: // Sword / bundle, the original cut
                    raised = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0.02f, 0.06f, 0.04f),
                            new Vector3(55f, 0f, 30f)), lean: 6f, lunge: 0f, twist: 12f);
                    struck = new MeleeKey(
                        new WeaponPose(RightHand + new Vector3(0.06f, -0.02f, -0.1f),
                            new Vector3(-105f, 0f, -35f)), lean: -12f, lunge: 0.08f, twist: -14f);
                    break;
            }
        }

        /// <summary>Rest pose: weapon at the side, hands loose. Each layout has its own one.</summary>
        private WeaponPose RestPose(AttackStyle layout)
        {
            switch (layout)
            {
                case AttackStyle.Bow: // bow: in the left hand
                    return new WeaponPose(LeftHand + new Vector3(0f, 0.02f, -0.02f),
                        new Vector3(-8f, 0f, -6f));
                case AttackStyle.Crossbow:
                    return new WeaponPose(RightHand + new Vector3(0.02f, 0f, -0.06f),
                        new Vector3(-110f, 0f, 0f));
                case AttackStyle.Staff: // staff: slight sideways tilt
                    return new WeaponPose(RightHand,
                        new Vector3(-4f, 0f, 8f));
                case AttackStyle.Scroll: // scroll: tilted forward, ready to cast
                    return new WeaponPose(RightHand + new Vector3(0f, 0f, -0.05f),
                        new Vector3(-70f, 0f, 0f));
                default: // Sword/bundle, and the melee rest too
                    return new WeaponPose(RightHand, new Vector3(-35f, 0f, 10f));
            }
        }

        /// <summary>Ready pose: weapon set up for firing or striking, following the aim elevation.</summary>
        private WeaponPose ReadyPose(AttackStyle layout)
        {
            float e = _aimElevation;
            switch (layout)
            {
                case AttackStyle.Bow: // bow held in front, tilted by the aim
                    return new WeaponPose(new Vector3(0.17f, 0.36f, -0.2f),
                        new Vector3(e, 0f, -10f));
                case AttackStyle.Crossbow:
                    return new WeaponPose(new Vector3(-0.03f, 0.36f, -0.2f),
                        new Vector3(-90f + e, 0f, 0f));
                case AttackStyle.Staff: // staff: raised a little, slight sideways tilt
                    return new WeaponPose(RightHand + new Vector3(0f, 0.03f, -0.06f),
                        new Vector3(-15f, 0f, 6f));
                case AttackStyle.Scroll: // scroll: held forward, following the aim
                    return new WeaponPose(RightHand + new Vector3(0f, 0.08f, -0.1f),
                        new Vector3(-80f + e, 0f, 0f));
                default: // Sword/bundle, and the melee ready too
                    return new WeaponPose(RightHand + new Vector3(0f, 0.02f, -0.03f),
                        new Vector3(-50f, 0f, 14f));
            }
        }

        /// <summary>Weapon/off-hand pose. Mirrored across X (the body's mirror axis), with angles to match.</summary>
        private struct WeaponPose
        {
            public Vector3 Pos;
            public Vector3 Euler;

            public WeaponPose(Vector3 pos, Vector3 euler)
            {
                Pos = pos;
                Euler = euler;
            }

            public static WeaponPose Lerp(WeaponPose a, WeaponPose b, float t) =>
                new(Vector3.Lerp(a.Pos, b.Pos, t), Vector3.Lerp(a.Euler, b.Euler, t));

            public WeaponPose Mirror() =>
                new(new Vector3(-Pos.x, Pos.y, Pos.z), new Vector3(Euler.x, -Euler.y, -Euler.z));
        }

        /// <summary>A melee attack's phase with the body posture that goes with it.</summary>
        private struct MeleeKey
        {
            public WeaponPose Weapon;
            public float Lean;
            public float Lunge;
            public float Twist;

            public MeleeKey(WeaponPose weapon, float lean, float lunge, float twist)
            {
                Weapon = weapon;
                Lean = lean;
                Lunge = lunge;
                Twist = twist;
            }

            public static MeleeKey Lerp(MeleeKey a, MeleeKey b, float t) =>
                new(WeaponPose.Lerp(a.Weapon, b.Weapon, t),
                    Mathf.Lerp(a.Lean, b.Lean, t), Mathf.Lerp(a.Lunge, b.Lunge, t),
                    Mathf.Lerp(a.Twist, b.Twist, t));
        }

        private void UpdateCarriedIcon(string itemId)
        {
            // The icon is looked up only when the item changes.
            if (itemId != _carriedShownId)
            {
                _carriedShownId = itemId;
                var icon = itemId != null ? ItemInfo.Get(itemId)?.itemIcon : null;
                _carried.sprite = icon;
                if (icon != null)
                    _carried.transform.localScale = Vector3.one * (0.45f / Mathf.Max(0.01f, icon.bounds.size.y));
            }

            // Hidden when no icon was found, even while carrying an item.
            _carried.enabled = _carried.sprite != null && itemId != null;
        }

        private MeshRenderer[] _weaponRenderers = Array.Empty<MeshRenderer>();
        private int _weaponVersion = -1;

        // Swaps the handheld model when the weapon shown changes.
        private void UpdateWeapon(string itemId)
        {
            // An empty id is treated as no weapon.
            if (string.IsNullOrEmpty(itemId)) itemId = null;

            // A new weapon visuals version means the templates were rebuilt: rebuild the handheld too.
            if (itemId != _weaponShownId || _weaponVersion != WeaponVisuals.Version)
            {
                DestroyWeapon();
                _weaponShownId = itemId;
                _weaponVersion = WeaponVisuals.Version;
                _weaponGaveUp = false;
                _weaponRetryAt = 0f;
                // The style falls back to Fist until the item is known.
                _weaponStyle = AttackStyle.Fist;
            }

            if (itemId == null || _weaponHolder != null || _weaponGaveUp || Time.unscaledTime < _weaponRetryAt)
                return;

            try
            {
                var item = ItemInfo.Get(itemId);
                if (item == null) // resource not loaded yet on the client
                {
                    // The item is retried after 1 s.
                    _weaponRetryAt = Time.unscaledTime + 1f;
                    return;
                }

                // Style from the item first; BuildWeapon replaces it with the template's style.
                _weaponStyle = Server.WeaponFamilies.StyleOf(item as WeaponDataSO);

                var template = WeaponVisuals.GetTemplate(itemId, out float retryIn);
                if (template == null)
                {
                    // A positive retry time means a transient miss; otherwise there is no model
                    // for this item and it is given up for good.
                    if (retryIn > 0f) _weaponRetryAt = Time.unscaledTime + retryIn;
                    else _weaponGaveUp = true;
                    return;
                }

                BuildWeapon(template);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Gnomes: não deu para mostrar a arma {itemId} na mão do gnomo: {e.Message}");
                DestroyWeapon();
                _weaponRetryAt = Time.unscaledTime + 5f; // don't retry every frame over a broken item
            }
        }

        /// <summary>Hangs the template's prefab in the hand, in the rest pose of its style.</summary>
        private void BuildWeapon(WeaponTemplate template)
        {
            if (_body == null || template.Prefab == null) return;
            _weaponTemplate = template;
            _weaponStyle = template.Style;

            var created = new List<MeshRenderer>();
            _weaponHolder = CreateWeaponHolder("Gnomes_Weapon", template, created, out _weaponModel);

            // Dual chop: a second, mirrored model for the other hand.
            if (template.Style == AttackStyle.DualChop)
                _weaponOffHolder = CreateWeaponHolder("Gnomes_WeaponOff", template, created, out _weaponOffModel);

            var rest = RestPose(template.Style);
            _weaponHolder.localPosition = rest.Pos;
            _weaponHolder.localRotation = Quaternion.Euler(rest.Euler);
            if (_weaponOffHolder != null)
            {
                var mirrored = rest.Mirror();
                _weaponOffHolder.localPosition = mirrored.Pos;
                _weaponOffHolder.localRotation = Quaternion.Euler(mirrored.Euler);
            }

            _weaponRenderers = created.ToArray();
            if (Plugin.VerboseLog)
                Plugin.Log.LogInfo(
                    $"Gnomes: {GnomeNet.KindName(Kind)} mostrando a arma {template.ItemId} ({template.Style}, {_weaponRenderers.Length} renderers).");
        }

        private Transform CreateWeaponHolder(string name, WeaponTemplate template, List<MeshRenderer> renderers,
            out Transform model)
        {
            var holder = new GameObject(name);
            holder.layer = _body.gameObject.layer;
            holder.transform.SetParent(_body.transform, false);

            var instance = Instantiate(template.Prefab, holder.transform, false);
            instance.name = "Model";
            instance.SetActive(true);

            model = instance.transform;
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            // Scaling by the length makes the model's 0..1 local axis span the weapon length;
            // WeaponTip and the bow string read that axis.
            model.localScale = Vector3.one * template.Length;

            foreach (var renderer in instance.GetComponentsInChildren<MeshRenderer>(includeInactive: true))
            {
                renderer.enabled = true;
                renderers.Add(renderer);
            }

            return holder.transform;
        }

        private void DestroyWeapon()
        {
            // Destroy takes effect at the end of the frame. The fields are cleared now, so the
            // rest of this frame already sees no weapon.
            if (_weaponHolder != null) Destroy(_weaponHolder.gameObject);
            if (_weaponOffHolder != null) Destroy(_weaponOffHolder.gameObject);
            _weaponHolder = null;
            _weaponOffHolder = null;
            _weaponModel = null;
            _weaponOffModel = null;
            _weaponTemplate = null;
            _weaponRenderers = Array.Empty<MeshRenderer>();
        }

        // ---------- Interaction with player (ICrosshairTarget / IInteractable / IHoldInteractable) ----------

        private static readonly Color HighlightColor = new Color(1.25f, 1.2f, 0.95f, 1f);
        private static readonly Color PopGlowColor = new Color(2.1f, 1.85f, 1.15f, 1f);

        public void Interact(FirstPersonController owner)
        {
            if (IsKnockedOut) return;
            UI.DialogWindow.Instance?.Open(this);
        }

        /// <summary>The local player starts holding the button on a knocked-out gnome: ask the server to revive it.</summary>
        public void OnStartHold(FirstPersonController _Owner)
        {
            try
            {
                // Only the local player starts a revive.
                if (_Owner == null || GameManager.Instance == null || _Owner != GameManager.Instance.LocalPlayer)
                    return;
                // Requires a knocked-out, spawned gnome and a connected client.
                if (!IsKnockedOut || NetId == 0 || !NetworkClient.active || !NetworkClient.isConnected) return;

                _holding = true;
                GnomeNet.SendToServer(new ReviveGnomeMsg { NetId = NetId, Holding = true });
                if (Hud.Instance != null && Hud.Instance.RadialProgress != null)
                {
                    Hud.Instance.RadialProgress.ShowRadialProgressIndicator(true);
                    Hud.Instance.RadialProgress.SetProgress(
                        TryGetState(out var state) ? Mathf.Clamp01(state.ReviveProgress) : 0f);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Gnomes: erro ao começar a reviver: {e.Message}");
            }
        }

        public IEnumerator OnHold(FirstPersonController _Owner)
        {
            // Progress is driven from LateUpdate through UpdateHolding, so this coroutine ends at
            // once.
            yield break;
        }

        public void OnCancelHold(FirstPersonController _Owner)
        {
            if (_holding) StopHolding(sendRelease: true);
        }

        /// <summary>Shows the revive progress from the snapshot, and stops when the gnome is no longer down.</summary>
        private void UpdateHolding(bool hasState, GnomeStateMsg s)
        {
            if (!_holding) return;
            // The gnome is no longer down or its snapshot is gone: stop without sending a release.
            if (!hasState || s.State != GnomeState.KnockedOut)
            {
                StopHolding(sendRelease: false);
                return;
            }

            if (Hud.Instance != null && Hud.Instance.RadialProgress != null)
                Hud.Instance.RadialProgress.SetProgress(Mathf.Clamp01(s.ReviveProgress));
        }

        private void StopHolding(bool sendRelease)
        {
            _holding = false;
            try
            {
                if (sendRelease && NetId != 0 && NetworkClient.active && NetworkClient.isConnected)
                    GnomeNet.SendToServer(new ReviveGnomeMsg { NetId = NetId, Holding = false });
                if (Hud.Instance != null && Hud.Instance.RadialProgress != null)
                    Hud.Instance.RadialProgress.ShowRadialProgressIndicator(false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Gnomes: erro ao parar de reviver: {e.Message}");
            }
        }

        public void OnCrosshairEnter() => SetHighlight(true);

        public void OnCrosshairExit() => SetHighlight(false);

        private void SetHighlight(bool on)
        {
            _highlighted = on;
            for (int i = 0; i < _renderers.Length; i++) Highlight.Set(_renderers[i], on);
        }

        /// <summary>Text by kind and state (already localized). Tables are by kind, which never changes.</summary>
        private static readonly string[] TalkTexts = new string[3];
        private static readonly string[] ReviveTexts = new string[3];
        private static int _interactionVersion = -1;

        public string GetInteractionText()
        {
            int v = Catedral.Lang.Version;
            // Cached texts are rebuilt after a language change.
            if (_interactionVersion != v)
            {
                Array.Clear(TalkTexts, 0, TalkTexts.Length);
                Array.Clear(ReviveTexts, 0, ReviveTexts.Length);
                _interactionVersion = v;
            }

            // Kind is clamped so the index stays within the three cached slots.
            int k = Mathf.Clamp((int)Kind, 0, 2);
            if (IsKnockedOut)
                return _holding
                    ? RevivingText((byte)k)
                    : ReviveTexts[k] ??= T("Segure para reviver ", "Hold to revive ") + GnomeNet.KindName(Kind);
            return TalkTexts[k] ??= T("Falar com ", "Talk to ") + GnomeNet.KindName(Kind);
        }

        /// <summary>Live, plain-language gnome state, built from what this client already sees.</summary>
        public static string StateText(GnomeStateMsg s)
        {
            switch (s.State)
            {
                case GnomeState.Idle:
                    return s.Kind switch
                    {
                        GnomeKind.Seller => s.WantedReason == 0
                            ? T("Esperando minérios no baú", "Waiting for ore in the gnome chest")
                            : Capitalize(s.WantedLabel),
                        GnomeKind.ChestRunner =>
                            s.WantedReason == 0 ? T("Procurando baús", "Looking for chests")
                                : Capitalize(s.WantedLabel),
                        _ => T("Procurando itens", "Looking for items")
                    };
                case GnomeState.Walking:
                    return s.Kind == GnomeKind.Seller
                        ? T("Pegando minérios no baú", "Taking ore from the gnome chest")
                        : T("Indo buscar um item", "Going to fetch an item");
                case GnomeState.Returning:
                    return T("Levando itens ao baú", "Taking items to the gnome chest");
                case GnomeState.StashFull:
                    return T("Baú cheio", "Gnome chest is full");
                case GnomeState.Selling:
                    return T("Levando minérios para a Forja", "Taking ore to the Forge");
                case GnomeState.FetchingChest:
                    return T("Indo buscar um baú", "Going to fetch a chest");
                case GnomeState.CarryingChest:
                    return T("Levando o baú ao anão", "Carrying the chest to the dwarf");
                case GnomeState.WaitingChest:
                    return T("Esperando o anão abrir o baú", "Waiting for the dwarf to open the chest");
                case GnomeState.Fighting:
                    return T("Fúria: atacando monstros", "Rage: attacking monsters");
                case GnomeState.KnockedOut:
                    return T("Nocaute", "Down");
                case GnomeState.GatheringPotion:
                    return s.PotionReserve ? T("Pegando minérios para a reserva", "Gathering ore for the spare potion")
                        : T("Ferido: pegando minérios para a poção", "Hurt: gathering ore for a potion");
                case GnomeState.CraftingPotion:
                    return s.PotionReserve ? T("Fazendo poção de reserva", "Brewing a spare potion")
                        : T("Fazendo poção", "Brewing a potion");
                case GnomeState.DrinkingPotion:
                    return T("Bebendo a poção", "Drinking the potion");
                case GnomeState.RevivingGnome:
                    return RevivingText(s.ReviveTargetKind);
                case GnomeState.Digging:
                    return T("Cavando uma passagem", "Digging a passage");
                case GnomeState.BlowingHorn:
                    return T("Tocando o berrante", "Blowing the horn");
                case GnomeState.SellingWeapons:
                    return T("Levando armas para a fada", "Taking weapons to the fairy");
                default:
                    return "";
            }
        }

        private static string Capitalize(string text)
        {
            // Null or empty text is returned unchanged.
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static readonly string[] RevivingTexts = new string[3];
        private static int _revivingVersion = -1;

        public static string RevivingText(byte targetKind)
        {
            // Kinds above 2 get a generic text that is never cached.
            if (targetKind > 2) return T("Revivendo um gnomo", "Reviving a gnome");
            if (_revivingVersion != Catedral.Lang.Version)
            {
                Array.Clear(RevivingTexts, 0, RevivingTexts.Length);
                _revivingVersion = Catedral.Lang.Version;
            }

            return RevivingTexts[targetKind] ??=
                T("Revivendo ", "Reviving ") + GnomeNet.KindName((GnomeKind)targetKind);
        }

        public string GetInteractionInput() => $"<style=Player/Interact> ";

        public string GetInteractionStatInfo() => string.Empty;

        public float GetInteractionDistance()
        {
            // 6 units normally. For a revive, the configured distance is clamped to 2..6.
            if (!IsKnockedOut) return 6f;
            return Mathf.Clamp(Server.CombatConfig.ReviveMaxDistance, 2f, 6f);
        }

        private bool _detail = true;
        private float _detailCheckAt = -1f;
        /// <summary>
        /// -1 so the first snapshot always counts as new.
        /// </summary>
        private int _lastStateSeq = -1;
        /// <summary>
        /// Far in the past, so the first measured gap clamps to 1 s.
        /// </summary>
        private float _lastStateAt = -10f;
        /// <summary>
        /// Starts at one tick and moves 25% toward each new gap.
        /// </summary>
        private float _stateGap = StateInterval;
        private float _interpDuration = StateInterval;
    }
}
