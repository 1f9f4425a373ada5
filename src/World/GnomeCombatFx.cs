/*
 * Client-side visuals and sounds for gnome attacks, driven by two network events: an attack start
 * (OnAttack) and its server result (OnAttackResult). Each start becomes a pooled ActiveAttack that
 * LateUpdate advances every frame: a nocked arrow or bolt, or a growing orb, during the windup;
 * then either a melee impact once a result arrives, or one or more pooled Flight records that move
 * a model along a parabola to the target. Models come from shared template objects and are
 * recycled through per-template stacks; game particle prefabs get their own per-prefab pool with a
 * lifetime; short-lived sparks live in a fixed, capped slot list. Sounds come from the local
 * player's networked audio table, use sources borrowed from AudioManager, and are handed back once
 * their clip ends. Every entry point catches exceptions and reports them through a throttled
 * logger, so one bad frame does not stop the effects.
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
    // Efeitos visuais e sonoros dos ataques dos gnomes, reproduzidos nos clientes.
    //
    // - Melee ("SWORD_USE_*"): som de swing durante o windup e faiscas no impacto.
    // - Arco: flecha de madeira com penas, encaixada na corda; som "BOW_LOADING" ao
    //   comecar e "BOW_SHOOT" ao soltar, com a corda do arco esticada ate o nock.
    // - Besta: bolt (sem penas) sobre a calha.
    // - Cajado e pergaminho: esfera emissiva que cresce na ponta, com faiscas,
    //   disparada como projetil de luz pulsante.
    // - Se o servidor informa esquiva, o ataque pendente ou o voo recem-disparado some.
    // Assets do jogo sao usados quando disponiveis; sem eles, modelos voxel proprios.
    [DefaultExecutionOrder(600)]
    internal class GnomeCombatFx : MonoBehaviour
    {
        /// <summary>
        /// Read from CombatConfig on every use, so a change applies to the next model or prefab
        /// spawned; when false, the voxel templates are used and SpawnGameFx spawns nothing.
        /// </summary>
        private static bool UseGameEffects => CombatConfig.UseGameEffects;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component; a
        /// second instance that awakes replaces it.
        /// </summary>
        public static GnomeCombatFx Instance { get; private set; }

        /// <summary>
        /// Caps on simultaneous attack records, flights and spark slots; anything over a cap is
        /// silently not shown.
        /// </summary>
        private const int MaxAttacks = 48;
        private const int MaxFlights = 64;
        private const int MaxSparks = 180;

        /// <summary>
        /// Property IDs cached once; both _BaseColor and _Color are written by Tint so either
        /// colour property name a shader uses gets the tint.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Voxel palette for the built-in arrow, bolt and orb models.
        /// </summary>
        private static readonly Color32 Wood = new Color32(138, 94, 52, 255);
        private static readonly Color32 WoodDark = new Color32(74, 50, 30, 255);
        private static readonly Color32 Steel = new Color32(200, 206, 214, 255);
        private static readonly Color32 Feather = new Color32(242, 238, 230, 255);
        private static readonly Color32 FeatherRed = new Color32(208, 58, 46, 255);
        private static readonly Color32 White = new Color32(255, 255, 255, 255);
        private static readonly Color32 OrbInner = new Color32(255, 255, 255, 255);
        private static readonly Color32 OrbOuter = new Color32(200, 216, 255, 255);
        /// <summary>
        /// Melee impact sparks are warm yellow; non-magic projectile impacts use the dusty
        /// ArrowPuffColor instead of the weapon's magic colour.
        /// </summary>
        private static readonly Color MeleeSparkColor = new Color(1f, 0.88f, 0.55f, 1f);
        private static readonly Color ArrowPuffColor = new Color(0.85f, 0.78f, 0.62f, 1f);

        /// <summary>
        /// Audio table that _soundIndex was built from; when the local player's table changes, the
        /// cache is cleared.
        /// </summary>
        private NetworkedAudioDataSo _soundDb;
        /// <summary>
        /// Root of the template objects; it is created inactive, so templates never render and only
        /// their instantiated copies appear.
        /// </summary>
        private Transform _templates;
        /// <summary>
        /// Parent of every spawned model and game effect; destroying it in OnDestroy removes active
        /// and pooled instances together.
        /// </summary>
        private Transform _active;
        private GameObject _arrowTpl;
        private GameObject _boltTpl;
        private GameObject _orbTpl;
        private GameObject _sparkTpl;
        private GameObject _stringTpl;
        /// <summary>
        /// Unscaled time before which LogError stays silent.
        /// </summary>
        private float _nextErrorLog;

        /// <summary>
        /// One spawned copy of a template, with its renderers cached so they can be re-enabled and
        /// tinted without searching the hierarchy each frame.
        /// </summary>
        private sealed class FxInstance
        {
            public GameObject Go;
            public Transform T;
            public Renderer[] Renderers;
            /// <summary>
            /// Key of the pool stack the instance returns to; Release ignores instances without it.
            /// </summary>
            public GameObject Template;
        }

        /// <summary>
        /// Per-attack state from the attack message until the windup, release, extras and result
        /// handling are done; records are reused through _freeAttacks.
        /// </summary>
        private sealed class ActiveAttack
        {
            public GnomeEntity Entity;
            public GnomeAttackMsg Msg;
            public float Start;
            public WeaponFxData Fx;
            /// <summary>
            /// Live target transform, or null when the target id is 0 or not spawned; Offset is the
            /// message's target point relative to it, so the aim follows the target's movement.
            /// </summary>
            public Transform Target;
            public Vector3 Offset;
            /// <summary>
            /// Last known aim point, updated by TargetPoint while the target is active and kept
            /// as-is once it disappears.
            /// </summary>
            public Vector3 LastTarget;
            /// <summary>
            /// Becomes true when the windup ends; unreleased attacks are the ones a new attack or a
            /// dodge discards.
            /// </summary>
            public bool Released;
            public bool SwingSound;
            public float NextSpark;
            // Modelos posicionados a cada frame.
            public FxInstance Nocked; // flecha/bolt encaixada
            public FxInstance StringTop;
            public FxInstance StringBottom;
            public FxInstance Orb; // esfera carregando (cajado/pergaminho)
            public GameFx ChargeParticle;
            /// <summary>
            /// Set only for non-projectile attacks by OnAttackResult; until then the melee branch
            /// of TickAttack waits for it.
            /// </summary>
            public bool HasResult;
            public AttackResult Result;
            /// <summary>
            /// Number of extra shots already launched; also selects the extra target (ExtraDone -
            /// 1) in LaunchExtra.
            /// </summary>
            public int ExtraDone;
            // Alvos dos disparos adicionais (ate 8); o indice i corresponde ao extra n. i+1.
            public int ExtraTargetCount;
            public readonly Transform[] ExtraTargets = new Transform[8];
            public readonly Vector3[] ExtraOffsets = new Vector3[8];
            public readonly float[] ExtraTravels = new float[8];
        }

        /// <summary>
        /// One pooled instance of a game particle prefab, with its systems and trails cached for
        /// clearing and replaying on reuse.
        /// </summary>
        private sealed class GameFx
        {
            public GameObject Go;
            public GameObject Prefab;
            /// <summary>
            /// The instance's scale at creation, restored on reuse because callers such as
            /// UpdateCharge rescale it.
            /// </summary>
            public Vector3 Scale;
            public ParticleSystem[] Systems;
            public TrailRenderer[] Trails;
            /// <summary>
            /// Time.time at which TickGameFx returns it to the pool.
            /// </summary>
            public float ReleaseAt;
        }

        /// <summary>
        /// A launched projectile moving from Start to its target over Duration seconds; records are
        /// reused through _freeFlights.
        /// </summary>
        private sealed class Flight
        {
            public GnomeEntity Entity;
            public AttackStyle Style;
            public FxInstance Model; // flecha, bolt ou esfera
            public GameFx Trail;
            public WeaponFxData Fx;
            public Transform Target;
            public Vector3 Offset;
            public Vector3 LastTarget;
            public Vector3 Start;
            /// <summary>
            /// Position from the previous frame; the model faces the per-frame movement, so it
            /// follows the tangent of the arc.
            /// </summary>
            public Vector3 LastPos;
            public float StartTime;
            public float Duration; // travel
            public float Arc; // fator de arco parabolico
            public float NextSpark;
            public Color Color;
        }

        /// <summary>
        /// A slot in _sparks that keeps its own FxInstance; the instance is deactivated and
        /// reactivated rather than returned to the template pool.
        /// </summary>
        private sealed class Spark
        {
            public FxInstance I;
            public Vector3 Velocity;
            public float Age;
            public float Life;
            public float Size;
            public float Gravity;
            /// <summary>
            /// False means the slot is free for SpawnSpark to reuse.
            /// </summary>
            public bool Active;
        }

        /// <summary>
        /// Live attacks, flights and spark slots; the free stacks hold finished records so no new
        /// objects are allocated in steady play.
        /// </summary>
        private readonly List<ActiveAttack> _attacks = new List<ActiveAttack>();
        private readonly List<Flight> _flights = new List<Flight>();
        private readonly List<Spark> _sparks = new List<Spark>();
        private readonly Stack<ActiveAttack> _freeAttacks = new Stack<ActiveAttack>();
        private readonly Stack<Flight> _freeFlights = new Stack<Flight>();
        /// <summary>
        /// Per-template stacks of inactive FxInstances; Get pops from them and Release pushes onto
        /// them, without any size limit.
        /// </summary>
        private readonly Dictionary<GameObject, Stack<FxInstance>> _pool =
            new Dictionary<GameObject, Stack<FxInstance>>();
        /// <summary>
        /// Per-prefab stacks of inactive game effects, each limited to MaxGameFxPooledPerPrefab
        /// entries.
        /// </summary>
        private readonly Dictionary<GameObject, Stack<GameFx>> _gamePool =
            new Dictionary<GameObject, Stack<GameFx>>();
        /// <summary>
        /// Game effects currently playing; an entry is pooled either when its ReleaseAt passes or
        /// when its owner releases it early.
        /// </summary>
        private readonly List<GameFx> _gameActive = new List<GameFx>();
        private readonly List<PlayingSound> _sounds = new List<PlayingSound>();
        /// <summary>
        /// Sound id to index in the current audio table; -1 is stored for ids that were not found,
        /// so misses are not searched again.
        /// </summary>
        private readonly Dictionary<string, int> _soundIndex = new Dictionary<string, int>();
        /// <summary>
        /// One property block reused by every Tint call; it is cleared before each use, so no tint
        /// carries over to the next instance.
        /// </summary>
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

        /// <summary>
        /// Up to 16 extra shots are shown, but only 8 extra targets are stored; extras beyond the
        /// eighth aim at the main target.
        /// </summary>
        private const int MaxExtraShown = 16;
        /// <summary>
        /// Equals the voxel arrow's 21 voxels at 0.02 per voxel; half of it puts the arrow's centre
        /// ahead of the nock so its tail rests on the string.
        /// </summary>
        private const float ArrowLength = 0.42f;
        private const float BoltScale = 0.7f;
        /// <summary>
        /// Seconds after the windup that a melee attack waits for a server result before ending
        /// without an impact.
        /// </summary>
        private const float ResultTimeout = 1f;
        /// <summary>
        /// A dodge only removes a flight of the gnome that started at most this many seconds ago.
        /// </summary>
        private const float LateCancelSeconds = 0.3f;
        /// <summary>
        /// Limit on game effects alive at once; it is checked only when no pooled instance can be
        /// reused.
        /// </summary>
        private const int MaxGameFxActive = 96;
        private const int MaxGameFxPooledPerPrefab = 12;

        /// <summary>
        /// An AudioSource borrowed from AudioManager, kept so it can be returned when the clip
        /// ends.
        /// </summary>
        private struct PlayingSound
        {
            public AudioSource Source;
            public AudioClip Clip;
            public AudioManager Manager;
            /// <summary>
            /// Unscaled time at which the source is handed back.
            /// </summary>
            public float StopAt;
        }

        /// <summary>
        /// Subscribes to the network attack events; OnDestroy unsubscribes the same two handlers.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            GnomeNet.OnGnomeAttack += OnAttack;
            GnomeNet.OnGnomeAttackResult += OnAttackResult;
        }

        /// <summary>
        /// Lets other code play a sound through the same lookup, distance cut-off and source
        /// handling as the attack sounds.
        /// </summary>
        public void PlayGameSound(string id, Vector3 pos, float volume)
        {
            PlaySound(id, pos, volume);
        }

        /// <summary>
        /// Destroying the two roots takes every spawned, pooled and template object with them;
        /// pooled records then point at destroyed objects and are skipped by the null checks.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            GnomeNet.OnGnomeAttack -= OnAttack;
            GnomeNet.OnGnomeAttackResult -= OnAttackResult;
            if (_active != null)
            {
                Destroy(_active.gameObject);
            }
            if (_templates != null)
            {
                Destroy(_templates.gameObject);
            }
        }

        /// <summary>
        /// Handles an attack start: finds the gnome by network id, starts its own attack, discards
        /// its unreleased attack state, then fills a pooled ActiveAttack that LateUpdate will
        /// advance.
        /// </summary>
        private void OnAttack(GnomeAttackMsg m)
        {
            try
            {
                GnomeEntity entity = FindEntity(m.NetId);
                if (entity == null)
                {
                    return;
                }
                // The entity is told about the attack before the cap check, so its own handling
                // still happens even when no effect is spawned.
                entity.BeginAttack(m);

                // Um gnome so' carrega uma arma; estado velho do mesmo ataque e' descartado.
                for (int i = _attacks.Count - 1; i >= 0; i--)
                {
                    if (_attacks[i].Entity == entity && !_attacks[i].Released)
                    {
                        FreeAttack(_attacks[i]);
                        _attacks.RemoveAt(i);
                    }
                }
                // Checked after the discard, so a gnome that replaces its own pending attack never
                // hits the cap because of it.
                if (_attacks.Count >= MaxAttacks)
                {
                    return;
                }
                // Templates are built lazily on the first attack, before any model is taken from
                // them.
                EnsureTemplates();

                // Every field is reset below because the record may come from a finished attack.
                ActiveAttack a = _freeAttacks.Count > 0 ? _freeAttacks.Pop() : new ActiveAttack();
                a.Entity = entity;
                a.Msg = m;
                a.Start = Time.time;
                // Weapon visuals come from the weapon in the gnome's last known state, or
                // GetFx(null) when there is no state.
                a.Fx = WeaponVisuals.GetFx(entity.TryGetState(out GnomeStateMsg gs) ? gs.WeaponItemId : null);
                a.Target = ResolveTarget(m.TargetNetId);
                // Offset is zero without a live target; TargetPoint then keeps returning the
                // message's target point.
                a.Offset = a.Target != null ? m.TargetPos - a.Target.position : Vector3.zero;
                a.LastTarget = m.TargetPos;
                a.Released = false;
                a.SwingSound = false;
                a.NextSpark = 0f;
                a.HasResult = false;
                // Default used until a result arrives; only the melee path reads it, and only
                // after HasResult is set.
                a.Result = AttackResult.Hit;
                a.ExtraDone = 0;
                // Extra targets are resolved once at start; their transforms are followed later,
                // as for the main target.
                ResolveExtraTargets(a, m);
                _attacks.Add(a);

                switch (m.Style)
                {
                    case AttackStyle.Bow:
                        // O nock comeca no som de carregar o arco.
                        PlaySound("BOW_LOADING", entity.transform.position, 0.6f);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogError("começar ataque", ex);
            }
        }

        /// <summary>
        /// Handles the server result. A cancel (dodge) discards the gnome's pending attack work or,
        /// if there is none, its newest recent flight; any other result goes to one melee attack
        /// still waiting for one.
        /// </summary>
        private void OnAttackResult(GnomeAttackResultMsg m)
        {
            try
            {
                GnomeEntity entity = FindEntity(m.NetId);
                if (entity == null)
                {
                    return;
                }
                if (m.Result == AttackResult.Cancelled)
                {
                    // Esquiva: ataques ainda nao soltos (ou com extras pendentes) sao descartados;
                    // se nao houver nenhum, o voo recem-disparado e' cancelado.
                    bool removedPending = false;
                    for (int i = _attacks.Count - 1; i >= 0; i--)
                    {
                        ActiveAttack a = _attacks[i];
                        if (a.Entity != entity)
                        {
                            continue;
                        }
                        // A projectile attack that has already fired its main shot but still has
                        // extras queued counts as pending, so a dodge also stops the remaining
                        // extras.
                        bool releasedWithPendingExtras = a.Released
                            && WeaponFamilies.IsProjectileStyle(a.Msg.Style)
                            && a.ExtraDone < ExtraCount(a);
                        if (!a.Released || releasedWithPendingExtras)
                        {
                            FreeAttack(a);
                            _attacks.RemoveAt(i);
                            removedPending = true;
                        }
                    }
                    if (!removedPending)
                    {
                        CancelLateFlight(entity);
                    }
                    // The entity is told about the cancel whether or not any visual was removed.
                    entity.CancelAttack();
                    return;
                }
                // Only the first non-projectile attack of this gnome without a result gets it, one
                // result per message; projectile flights do not use results.
                for (int i = 0; i < _attacks.Count; i++)
                {
                    ActiveAttack a = _attacks[i];
                    if (a.Entity == entity && !a.HasResult && !WeaponFamilies.IsProjectileStyle(a.Msg.Style))
                    {
                        a.HasResult = true;
                        a.Result = m.Result;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("resultado do ataque", ex);
            }
        }

        /// <summary>
        /// Runs every frame: attacks first, so a flight launched this frame is placed at its start
        /// by the flight loop in the same frame, then flights, sparks, game effects and sound
        /// bookkeeping.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                float now = Time.time;
                // Iterating backwards keeps indices valid when finished entries are removed.
                for (int i = _attacks.Count - 1; i >= 0; i--)
                {
                    ActiveAttack a = _attacks[i];
                    if (TickAttack(a, now))
                    {
                        _attacks.RemoveAt(i);
                        FreeAttack(a);
                    }
                }
                // A flight is done when it reaches its target or its model was destroyed;
                // FreeFlight pools its model and trail.
                for (int i = _flights.Count - 1; i >= 0; i--)
                {
                    Flight f = _flights[i];
                    if (TickFlight(f, now))
                    {
                        _flights.RemoveAt(i);
                        FreeFlight(f);
                    }
                }
                // Sparks advance by frame delta; the other timers compare against absolute times.
                TickSparks(Time.deltaTime);
                TickGameFx(now);
                TickSounds();
            }
            catch (Exception ex)
            {
                LogError("efeitos de ataque", ex);
            }
        }

        // True quando o ataque terminou.
        private bool TickAttack(ActiveAttack a, float now)
        {
            // Returns true when the attack is finished. Before the windup ends it animates the
            // weapon; at release a projectile style launches and then fires extras on schedule,
            // while other styles wait for the server result and show an impact on a hit.
            GnomeEntity entity = a.Entity;
            // A despawned or disabled gnome ends the attack at once; FreeAttack then pools its
            // models.
            if (entity == null || !entity.isActiveAndEnabled)
            {
                return true;
            }
            float t = now - a.Start;
            // Windup is at least 0.05 s, so charge progress never divides by zero and even a
            // zero-windup attack shows one animated frame.
            float windup = Mathf.Max(0.05f, a.Msg.Windup);
            // Computed every frame so LastTarget keeps tracking the target while it exists.
            Vector3 target = TargetPoint(a.Target, a.Offset, ref a.LastTarget);
            AttackStyle style = a.Msg.Style;

            if (!a.Released)
            {
                switch (style)
                {
                    case AttackStyle.Bow:
                        UpdateNockedArrow(a, entity);
                        break;
                    case AttackStyle.Crossbow:
                        UpdateNockedBolt(a, entity);
                        break;
                    case AttackStyle.Staff:
                    case AttackStyle.Scroll:
                        // Charge fraction: at t = 0.3 s with a 0.6 s windup the orb is half grown.
                        UpdateCharge(a, entity, now, Mathf.Clamp01(t / windup));
                        break;
                    default: // melee
                        // O swing toca em ~70% do windup ("SWORD_USE_*", 3 variacoes).
                        if (!a.SwingSound && t >= windup * 0.7f)
                        {
                            a.SwingSound = true;
                            // SwingSound is set for every style in this branch, but
                            // AttackStyle.Melee itself plays no swing sound.
                            if (style != AttackStyle.Melee)
                                PlaySound(SwingSoundId(), entity.transform.position, 0.8f);
                        }
                        break;
                }
                // The release happens on the first frame at or after the windup.
                if (t < windup)
                {
                    return false;
                }
                a.Released = true;
                if (WeaponFamilies.IsProjectileStyle(style))
                {
                    // Launch fires the main shot immediately; extras start one ExtraInterval
                    // later.
                    Launch(a, entity, target, now);
                    a.ExtraDone = 0;
                    // With no extras the attack ends here; otherwise the branch below fires the
                    // extras on later frames.
                    return ExtraCount(a) == 0; // sem extras: termina agora; com extras: segue no else
                }
            }
            else if (WeaponFamilies.IsProjectileStyle(style))
            {
                // Spacing between extras, at least 0.02 s.
                float cd = Mathf.Max(0.02f, a.Msg.ExtraInterval);
                int extraCount = ExtraCount(a);
                // Extra n fires at windup + n * cd: with windup 0.5 s, interval 0.1 s and 3 extras
                // they fire at 0.6, 0.7 and 0.8 s; after a long frame, several fire in one pass.
                while (a.ExtraDone < extraCount && t >= windup + (a.ExtraDone + 1) * cd)
                {
                    a.ExtraDone++;
                    LaunchExtra(a, entity, target, now);
                }
                // The attack ends in the frame that fires the last extra.
                return a.ExtraDone >= extraCount;
            }

            // Non-projectile attacks wait at least 0.03 s past the windup before looking at the
            // result.
            if (t < windup + 0.03f)
            {
                return false;
            }
            // Sem resultado do servidor, desiste apos ResultTimeout.
            if (!a.HasResult)
            {
                // With no result, the attack ends silently once one second has passed since the
                // windup.
                return t > windup + ResultTimeout;
            }
            // Both the server result and the message's own Hit flag must agree before an impact is
            // shown.
            if (a.Result == AttackResult.Hit && a.Msg.Hit)
            {
                MeleeImpact(a, target);
            }
            return true;
        }

        /// <summary>
        /// Picks one of the three swing variants with equal chance, because Random.Range excludes
        /// 3.
        /// </summary>
        private static string SwingSoundId()
        {
            switch (UnityEngine.Random.Range(0, 3))
            {
                case 0: return "SWORD_USE_01";
                case 1: return "SWORD_USE_02";
                default: return "SWORD_USE_03";
            }
        }

        // Flecha esticada no arco: nock na corda, e a corda do arco (dois segmentos
        // voxel) e a flecha sao posicionadas a cada frame.
        private void UpdateNockedArrow(ActiveAttack a, GnomeEntity entity)
        {
            // The string ends and nock come from the entity each frame; without them only the
            // arrow is placed and the string segments are not drawn.
            bool stringsOk = entity.TryGetBowString(out Vector3 stringTop, out Vector3 stringBottom, out Vector3 nock);
            Vector3 aim = entity.AimForward;
            if (a.Nocked == null)
            {
                a.Nocked = Get(ArrowTemplate(a.Fx));
            }
            if (a.Nocked != null)
            {
                // The arrow points along the aim direction with its centre half an arrow length
                // ahead of the nock.
                a.Nocked.T.SetPositionAndRotation(nock + aim * (ArrowLength * 0.5f), Quaternion.LookRotation(aim));
                ShowRenderers(a.Nocked);
            }
            // String segments are taken from the pool only once the bow string positions are
            // known.
            if (!stringsOk)
            {
                return;
            }
            if (a.StringTop == null)
            {
                a.StringTop = Get(_stringTpl);
            }
            if (a.StringBottom == null)
            {
                a.StringBottom = Get(_stringTpl);
            }
            // Each string half runs from one bow tip to the nock, so the string shows as pulled
            // back to where the arrow sits; 0.008 is its thickness.
            Stretch(a.StringTop, stringTop, nock, 0.008f);
            Stretch(a.StringBottom, stringBottom, nock, 0.008f);
            // Re-tinted every frame with no emission, in a light string colour.
            TintNeutral(a.StringTop, new Color(0.92f, 0.9f, 0.82f, 1f));
            TintNeutral(a.StringBottom, new Color(0.92f, 0.9f, 0.82f, 1f));
        }

        // Bolt alinhada sobre a calha da besta.
        private void UpdateNockedBolt(ActiveAttack a, GnomeEntity entity)
        {
            // The bolt sits at the entity's crossbow bolt point, facing the aim direction.
            Vector3 aim = entity.AimForward;
            bool modelArrow = a.Fx.ArrowModel != null && UseGameEffects;
            if (a.Nocked == null)
            {
                a.Nocked = Get(modelArrow ? a.Fx.ArrowModel : _boltTpl);
            }
            if (a.Nocked == null) return;
            a.Nocked.T.SetPositionAndRotation(entity.CrossbowBolt, Quaternion.LookRotation(aim));
            // A game arrow model is shrunk to 70% to serve as a bolt; the voxel bolt keeps its
            // built size.
            if (modelArrow) a.Nocked.T.localScale = Vector3.one * BoltScale;
            ShowRenderers(a.Nocked);
        }

        // Cajado/pergaminho: esfera na ponta que cresce, com faiscas convergindo.
        private void UpdateCharge(ActiveAttack a, GnomeEntity entity, float now, float charge)
        {
            // The orb stays at the weapon tip; sparks are pulled into it and an optional game
            // particle charges alongside.
            Vector3 tip = entity.WeaponTip;
            Color color = a.Fx.MagicColor;
            if (a.Orb == null)
            {
                a.Orb = Get(_orbTpl);
                // Tinted once, when taken from the pool, with emission at 2.5 times the magic
                // colour.
                Tint(a.Orb, color, 2.5f);
            }
            if (a.Orb != null)
            {
                // Pulse of plus or minus 10% at 30 radians per second, on top of the charge
                // growth.
                float pulse = 1f + 0.1f * Mathf.Sin(now * 30f);
                a.Orb.T.position = tip;
                a.Orb.T.rotation = Quaternion.Euler(now * 200f, now * 140f, 0f);
                // Scale grows from 0.15 to 0.8 with charge: at half charge 0.475, times the pulse.
                a.Orb.T.localScale = Vector3.one * Mathf.Lerp(0.15f, 0.8f, charge) * pulse;
                ShowRenderers(a.Orb);
            }
            if (now >= a.NextSpark)
            {
                // A new converging spark every 0.045 s.
                a.NextSpark = now + 0.045f;
                Vector3 from = tip + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.18f, 0.3f);
                // Each spark starts 0.18 to 0.3 m from the tip and moves toward it at distance /
                // 0.25 per second with no gravity, so it reaches the tip as its 0.25 s life ends.
                SpawnSpark(from, (tip - from) / 0.25f, 0.25f, 0.025f, color, 0f);
            }
            if (UseGameEffects && a.Fx.ChargeParticle != null)
            {
                if (a.ChargeParticle == null || a.ChargeParticle.Go == null)
                {
                    // Lifetime of at least 5 s, or windup + 3 s, so it outlives the windup; Launch
                    // releases it earlier.
                    a.ChargeParticle = SpawnGameFx(a.Fx.ChargeParticle.gameObject, tip, Quaternion.identity,
                        Mathf.Max(5f, a.Msg.Windup + 3f));
                    if (a.ChargeParticle != null)
                    {
                        // The particle is spawned at 60% of its prefab scale.
                        a.ChargeParticle.Go.transform.localScale = a.ChargeParticle.Scale * 0.6f;
                    }
                }
                if (a.ChargeParticle != null && a.ChargeParticle.Go != null)
                {
                    a.ChargeParticle.Go.transform.position = tip;
                }
            }
        }

        // Solta o projetil: o visual sai da arma e voa ate o alvo.
        private void Launch(ActiveAttack a, GnomeEntity entity, Vector3 target, float now)
        {
            // Fires the main shot: magic styles reuse the charging orb and other styles the nocked
            // model, so the projectile leaves exactly where it was drawn.
            AttackStyle style = a.Msg.Style;
            FxInstance model;
            Vector3 start;
            if (WeaponFamilies.IsMagicStyle(style))
            {
                // If no orb exists yet, a new one is taken and tinted like the charging orb.
                model = a.Orb != null ? a.Orb : Get(_orbTpl); // cajado/pergaminho
                if (a.Orb == null)
                {
                    Tint(model, a.Fx.MagicColor, 2.5f);
                }
                // The model now belongs to the flight; clearing the field keeps FreeAttack from
                // pooling it a second time.
                a.Orb = null;
                start = entity.WeaponTip;
                // The charge particle stops at release rather than waiting for its lifetime.
                ReleaseGameFx(a.ChargeParticle);
                a.ChargeParticle = null;
            }
            else
            {
                // Without a nocked model, the same template choice as the nocking methods is used.
                model = a.Nocked ?? Get(style == AttackStyle.Crossbow
                    ? (a.Fx.ArrowModel != null && UseGameEffects ? a.Fx.ArrowModel : _boltTpl)
                    : ArrowTemplate(a.Fx));
                a.Nocked = null;
                // The nocked model's current position is the start; without a model the weapon tip
                // is used.
                start = model != null ? model.T.position : entity.WeaponTip;
            }
            // Releasing the segments makes the drawn string vanish at the shot; for non-bow styles
            // they are already null and Release ignores them.
            Release(a.StringTop); // arco destensiona ao disparar
            Release(a.StringBottom);
            a.StringTop = a.StringBottom = null;
            // The main shot uses the message's travel time and the attack's main target.
            StartFlight(a, entity, model, start, a.Target, a.Offset, target, a.Msg.Travel, now);
        }

        // Numero de disparos extras exibidos (limitado a MaxExtraShown).
        private static int ExtraCount(ActiveAttack a)
        {
            // Extra shots shown, at most 16: a message with 20 extras shows 16.
            return Mathf.Min(a.Msg.Extra, MaxExtraShown);
        }

        // Resolve os alvos dos extras a partir da mensagem de ataque.
        private static void ResolveExtraTargets(ActiveAttack a, GnomeAttackMsg m)
        {
            // Reset first so a reused record never keeps targets from an earlier attack.
            a.ExtraTargetCount = 0;
            if (m.ExtraNetIds == null || m.ExtraPos == null)
            {
                return;
            }
            // Limited by both message arrays and the 8 slots: 10 ids with 6 positions resolve 6
            // targets.
            int n = Mathf.Min(Mathf.Min(m.ExtraNetIds.Length, m.ExtraPos.Length), a.ExtraTargets.Length);
            for (int i = 0; i < n; i++)
            {
                Transform t = ResolveTarget(m.ExtraNetIds[i]);
                a.ExtraTargets[i] = t;
                // Offset is zero for an unresolved id, so that extra flies to its message
                // position.
                a.ExtraOffsets[i] = t != null ? m.ExtraPos[i] - t.position : Vector3.zero;
                // Per-extra travel when the array covers this index, else the main shot's travel
                // time.
                a.ExtraTravels[i] = m.ExtraTravel != null && i < m.ExtraTravel.Length ? m.ExtraTravel[i] : m.Travel;
            }
            a.ExtraTargetCount = n;
        }

        // Idx -1 = shot principal; idx >= 0 = índice dentro de Msg.ExtraPos
        // igual ao extra nº index+1.
        private static void ExtraAim(ActiveAttack a, int index, Vector3 main,
            out Transform t, out Vector3 offset, out Vector3 point, out float travel)
        {
            // Negative or out-of-range indices aim at the main target with the main travel time.
            if (index < 0 || index >= a.ExtraTargetCount)
            {
                t = a.Target;
                offset = a.Offset;
                point = main;
                travel = a.Msg.Travel;
                return;
            }
            t = a.ExtraTargets[index];
            offset = a.ExtraOffsets[index];
            travel = a.ExtraTravels[index];
            // Works on a copy of the message position, so a missing target always yields its
            // original point rather than the live position.
            Vector3 last = a.Msg.ExtraPos[index];
            point = TargetPoint(t, offset, ref last);
        }

        // Mesma forma do projetil principal (esfera de luz para magico, flecha ou bolt).
        private void LaunchExtra(ActiveAttack a, GnomeEntity entity, Vector3 target, float now)
        {
            // ExtraDone has already been incremented, so the first extra uses index 0; the out
            // parameter replaces the main target point with this extra's point.
            ExtraAim(a, a.ExtraDone - 1, target, out Transform extraTarget, out Vector3 extraOffset,
                out target, out float extraTravel);
            AttackStyle style = a.Msg.Style;
            FxInstance model;
            Vector3 start;
            if (WeaponFamilies.IsMagicStyle(style))
            {
                // Each magic extra gets a fresh orb, since the charging orb left with the main
                // shot.
                model = Get(_orbTpl);
                Tint(model, a.Fx.MagicColor, 2.5f);
                start = entity.WeaponTip;
            }
            else if (style == AttackStyle.Crossbow)
            {
                bool modelArrow = a.Fx.ArrowModel != null && UseGameEffects;
                model = Get(modelArrow ? a.Fx.ArrowModel : _boltTpl);
                if (model != null && modelArrow) model.T.localScale = Vector3.one * BoltScale;
                start = entity.CrossbowBolt;
            }
            else // arco: flecha a partir do nock
            {
                model = Get(ArrowTemplate(a.Fx));
                // Bow extras leave from the nock position with the same half-length offset as the
                // nocked arrow, or from the weapon tip when the string is unknown.
                start = entity.TryGetBowString(out Vector3 st, out Vector3 sb, out Vector3 nock)
                    ? nock + entity.AimForward * (ArrowLength * 0.5f)
                    : entity.WeaponTip;
            }
            StartFlight(a, entity, model, start, extraTarget, extraOffset, target, extraTravel, now);
        }

        private void StartFlight(ActiveAttack a, GnomeEntity entity, FxInstance model, Vector3 start,
            Transform targetT, Vector3 targetOffset, Vector3 target, float travel, float now)
        {
            // Shared by the main shot and extras: plays the shot sound and muzzle effect, then
            // turns the model into a pooled Flight unless the model is missing or the flight cap
            // is reached.
            AttackStyle style = a.Msg.Style;
            bool magic = WeaponFamilies.IsMagicStyle(style);
            // The weapon's own shoot sound wins; otherwise magic plays nothing (PlaySound ignores
            // null) and other styles play BOW_SHOOT.
            PlaySound(!string.IsNullOrEmpty(a.Fx.ShootSound) ? a.Fx.ShootSound : magic ? null : "BOW_SHOOT",
                start, 0.8f);
            Vector3 toTarget = target - start;
            // Guards LookRotation against a zero vector when the target point is almost at the
            // start.
            Quaternion aim = toTarget.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(toTarget)
                : Quaternion.identity;
            // The muzzle effect plays even when no projectile model can be shown.
            SpawnGameFx(a.Fx.MuzzleFx, start, aim, 3f); // clarão na boca da arma
            if (model == null)
            {
                return;
            }
            // Teto de voos por cliente atingido: o modelo volta ao pool.
            if (_flights.Count >= MaxFlights)
            {
                Release(model);
                return;
            }
            // Distance to the target, used below for the arc height.
            float dist = toTarget.magnitude;
            Flight f = _freeFlights.Count > 0 ? _freeFlights.Pop() : new Flight();
            f.Entity = entity;
            f.Style = style;
            f.Model = model;
            f.Fx = a.Fx;
            f.Target = targetT;
            f.Offset = targetOffset;
            f.LastTarget = target;
            f.Start = start;
            f.LastPos = start;
            f.StartTime = now;
            // At least 0.05 s, which also keeps the progress division in TickFlight finite.
            f.Duration = Mathf.Max(0.05f, travel);
            // Arco parabolico caracteristico de cada arma.
            f.Arc = style == AttackStyle.Bow ? Mathf.Min(1.2f, dist * 0.07f)
                 : style == AttackStyle.Crossbow ? Mathf.Min(0.5f, dist * 0.03f)
                 : Mathf.Min(0.4f, dist * 0.025f);
            f.NextSpark = 0f;
            f.Color = a.Fx.MagicColor;
            f.Trail = null;
            if (UseGameEffects && a.Fx.ProjectileFx != null)
            {
                // The projectile trail lives 3 s past the flight; FreeFlight releases it at
                // impact.
                f.Trail = SpawnGameFx(a.Fx.ProjectileFx, start, aim, f.Duration + 3f);
            }
            // Placed and aimed at the start now, so it does not appear for a frame at its pooled
            // position.
            model.T.SetPositionAndRotation(start, aim);
            _flights.Add(f);
        }

        /// <summary>
        /// Moves the flight along a parabola to the live target and returns true at arrival, after
        /// spawning impact sparks and the impact prefab.
        /// </summary>
        private bool TickFlight(Flight f, float now)
        {
            if (f.Model == null || f.Model.Go == null)
            {
                return true;
            }
            // Progress from 0 to 1 over Duration, clamped so late frames land exactly on the
            // target.
            float u = Mathf.Clamp01((now - f.StartTime) / f.Duration);
            Vector3 target = TargetPoint(f.Target, f.Offset, ref f.LastTarget);
            Vector3 pos = Vector3.Lerp(f.Start, target, u);
            // Parabola peaking at Arc metres at the midpoint (4 × Arc × 0.5 × 0.5 = Arc); for 10 m
            // a bow arcs 0.7 m (cap 1.2), a crossbow 0.3 m (cap 0.5), anything else 0.25 m (cap
            // 0.4).
            pos.y += 4f * f.Arc * u * (1f - u);
            Vector3 move = pos - f.LastPos;
            // Rotation is only updated when the model moved noticeably, avoiding a zero-vector
            // LookRotation.
            if (move.sqrMagnitude > 1e-6f)
            {
                f.Model.T.rotation = Quaternion.LookRotation(move);
            }
            f.Model.T.position = pos;
            f.LastPos = pos;
            ShowRenderers(f.Model);

            bool magic = WeaponFamilies.IsMagicStyle(f.Style);
            if (magic)
            {
                // Magic projectiles pulse between 0.68 and 0.92 in scale and shed a small spark
                // every 0.03 s.
                f.Model.T.localScale = Vector3.one * (0.8f + 0.12f * Mathf.Sin(now * 35f));
                if (now >= f.NextSpark)
                {
                    f.NextSpark = now + 0.03f;
                    SpawnSpark(pos + UnityEngine.Random.insideUnitSphere * 0.04f,
                        UnityEngine.Random.insideUnitSphere * 0.3f, 0.3f, 0.03f, f.Color, 0f);
                }
            }
            if (f.Trail != null && f.Trail.Go != null)
            {
                f.Trail.Go.transform.SetPositionAndRotation(pos, f.Model.T.rotation);
            }
            // The impact is handled only on the frame progress reaches 1.
            if (u < 1f)
            {
                return false;
            }

            // Impacto: faiscas e efeito de impacto no ponto final.
            if (magic)
            {
                // Magic impacts burst 14 coloured sparks with no gravity; arrow and bolt impacts
                // use 6 slower, falling dust sparks.
                Burst(target, f.Color, 14, 1.6f, 0.5f, 0.035f, 0f);
            }
            else
            {
                Burst(target, ArrowPuffColor, 6, 0.7f, 0.3f, 0.025f, 1.5f);
            }
            // SpawnGameFx ignores a null prefab, so a missing weapon data or impact effect only
            // skips that part.
            SpawnGameFx(f.Fx != null ? f.Fx.ImpactFx : null, target, Quaternion.identity, 4f);
            return true;
        }

        // Esquiva em voo: o voo mais recente do gnome (disparado ha pouco) desaparece
        // no meio do caminho.
        private void CancelLateFlight(GnomeEntity entity)
        {
            // Removes only the newest flight of this gnome started within the last 0.3 s; older
            // flights continue to their impact.
            float now = Time.time;
            int best = -1;
            for (int i = 0; i < _flights.Count; i++)
            {
                Flight f = _flights[i];
                if (f.Entity != entity || now - f.StartTime > LateCancelSeconds)
                {
                    continue;
                }
                // Later StartTime wins, so among two shots 0.1 s and 0.2 s old the 0.1 s one is
                // removed.
                if (best < 0 || f.StartTime > _flights[best].StartTime)
                {
                    best = i;
                }
            }
            if (best < 0)
            {
                return;
            }
            Flight newest = _flights[best];
            _flights.RemoveAt(best);
            FreeFlight(newest);
        }

        // Impacto do melee: faiscas, particulas da arma e som.
        private void MeleeImpact(ActiveAttack a, Vector3 point)
        {
            // Eight fast falling sparks, the weapon's hit particles if it has any, and a hit
            // sound.
            Burst(point, MeleeSparkColor, 8, 2.2f, 0.35f, 0.022f, 6f);
            if (a.Fx.HitParticles != null)
            {
                SpawnGameFx(a.Fx.HitParticles.gameObject, point, Quaternion.identity, 3f);
            }
            // Plain Melee style hits play at volume 0.5, the other styles in this path at 0.8.
            PlaySound("SWORD_HIT", point, a.Msg.Style == AttackStyle.Melee ? 0.5f : 0.8f);
        }

        /// <summary>
        /// Spawns count sparks in random directions biased upward, each with 50–100% of speed and
        /// 70–120% of life.
        /// </summary>
        private void Burst(Vector3 point, Color color, int count, float speed, float life, float size, float gravity)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                // Vertical part mapped into 0.2 to 1.0 before scaling, so no spark starts
                // downward: y = -0.5 becomes 0.6.
                dir.y = Mathf.Abs(dir.y) * 0.8f + 0.2f;
                SpawnSpark(point, dir * (speed * UnityEngine.Random.Range(0.5f, 1f)),
                    life * UnityEngine.Random.Range(0.7f, 1.2f), size, color, gravity);
            }
        }

        /// <summary>
        /// Returns a playing instance of the prefab, reused from its pool when possible; returns
        /// null when game effects are off, the prefab is null or the active limit is reached with
        /// nothing pooled.
        /// </summary>
        private GameFx SpawnGameFx(GameObject prefab, Vector3 pos, Quaternion rotation, float life)
        {
            if (!UseGameEffects || prefab == null)
            {
                return null;
            }
            GameFx g = null;
            if (_gamePool.TryGetValue(prefab, out Stack<GameFx> stack))
            {
                // Pooled entries whose object was destroyed are dropped on the way.
                while (stack.Count > 0 && g == null)
                {
                    GameFx pooled = stack.Pop();
                    if (pooled.Go != null)
                    {
                        g = pooled;
                    }
                }
            }
            if (g == null)
            {
                // The active limit is checked only for new instances; reused pooled ones are not
                // counted against it.
                if (_gameActive.Count >= MaxGameFxActive)
                {
                    return null;
                }
                EnsureRoots();
                // New instances are parented under the active root so OnDestroy removes them.
                GameObject go = Instantiate(prefab, pos, rotation, _active);
                g = new GameFx
                {
                    Go = go,
                    Prefab = prefab,
                    Scale = go.transform.localScale,
                    Systems = go.GetComponentsInChildren<ParticleSystem>(true),
                    Trails = go.GetComponentsInChildren<TrailRenderer>(true)
                };
                foreach (ParticleSystem system in g.Systems)
                {
                    if (system == null) continue;
                    var main = system.main;
                    // Destroy and Disable stop actions are switched off so the particle system
                    // cannot destroy or hide a pooled object on its own; only ReleaseGameFx
                    // deactivates it.
                    if (main.stopAction == ParticleSystemStopAction.Destroy
                        || main.stopAction == ParticleSystemStopAction.Disable)
                        main.stopAction = ParticleSystemStopAction.None;
                }
            }
            else
            {
                // Reuse restores the spawn transform and original scale before reactivating.
                g.Go.transform.SetPositionAndRotation(pos, rotation);
                g.Go.transform.localScale = g.Scale;
                g.Go.SetActive(true);
                foreach (TrailRenderer trail in g.Trails)
                {
                    if (trail != null) trail.Clear();
                }
                foreach (ParticleSystem system in g.Systems)
                {
                    if (system == null) continue;
                    // Old particles and trail points are cleared first so nothing from the
                    // previous use shows at the new spot.
                    system.Clear(false);
                    system.Play(false);
                }
            }
            // At least 0.1 s of life.
            g.ReleaseAt = Time.time + Mathf.Max(0.1f, life);
            _gameActive.Add(g);
            return g;
        }

        /// <summary>
        /// Stops and hides an instance and pools it; an instance not in the active list (already
        /// released or null) is ignored, so releasing twice is harmless.
        /// </summary>
        private void ReleaseGameFx(GameFx fx)
        {
            // Remove runs before the Go check, so a destroyed instance still leaves the active
            // list.
            if (fx == null || !_gameActive.Remove(fx) || fx.Go == null)
            {
                return;
            }
            foreach (ParticleSystem system in fx.Systems)
            {
                if (system != null)
                {
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            fx.Go.SetActive(false);
            if (!_gamePool.TryGetValue(fx.Prefab, out Stack<GameFx> stack))
            {
                _gamePool[fx.Prefab] = stack = new Stack<GameFx>();
            }
            // At most 12 idle instances per prefab are kept; further ones are destroyed.
            if (stack.Count < MaxGameFxPooledPerPrefab)
            {
                stack.Push(fx);
            }
            else
            {
                Destroy(fx.Go);
            }
        }

        /// <summary>
        /// Drops entries destroyed elsewhere and pools those whose lifetime has passed.
        /// </summary>
        private void TickGameFx(float now)
        {
            for (int i = _gameActive.Count - 1; i >= 0; i--)
            {
                GameFx g = _gameActive[i];
                if (g.Go == null)
                {
                    _gameActive.RemoveAt(i);
                    continue;
                }
                if (now >= g.ReleaseAt)
                {
                    ReleaseGameFx(g);
                }
            }
        }

        /// <summary>
        /// Reuses the first inactive slot or adds one up to MaxSparks; when all 180 are busy, the
        /// spark is simply not spawned.
        /// </summary>
        private void SpawnSpark(Vector3 pos, Vector3 velocity, float life, float size, Color color, float gravity)
        {
            Spark s = null;
            int n = _sparks.Count;
            // Linear scan for a free slot; the list never holds more than 180 entries.
            for (int i = 0; i < n; i++)
            {
                Spark cand = _sparks[i];
                if (!cand.Active)
                {
                    s = cand;
                    break;
                }
            }
            if (s == null)
            {
                // No free slot and the cap reached: nothing is spawned.
                if (_sparks.Count >= MaxSparks)
                {
                    return;
                }
                s = new Spark();
                _sparks.Add(s);
            }
            // A slot keeps its instance between uses; a new one is taken only for a fresh slot or
            // after the object was destroyed.
            if (s.I == null || s.I.Go == null)
            {
                EnsureTemplates();
                s.I = Get(_sparkTpl);
                if (s.I == null)
                {
                    return;
                }
            }
            else
            {
                s.I.Go.SetActive(true);
            }
            s.Active = true;
            s.Age = 0f;
            s.Life = Mathf.Max(0.05f, life);
            s.Size = size;
            s.Gravity = gravity;
            s.Velocity = velocity;
            s.I.T.SetPositionAndRotation(pos, UnityEngine.Random.rotation);
            s.I.T.localScale = Vector3.one * size;
            Tint(s.I, color, 1.5f);
            ShowRenderers(s.I);
        }

        /// <summary>
        /// Moves each active spark with its velocity and gravity and shrinks it until its life runs
        /// out, then hides it and frees the slot.
        /// </summary>
        private void TickSparks(float dt)
        {
            int n = _sparks.Count;
            for (int i = 0; i < n; i++)
            {
                Spark s = _sparks[i];
                if (!s.Active)
                {
                    continue;
                }
                if (s.I == null || s.I.Go == null)
                {
                    s.Active = false;
                    continue;
                }
                s.Age += dt;
                float u = s.Age / s.Life;
                if (u >= 1f)
                {
                    s.Active = false;
                    s.I.Go.SetActive(false);
                    continue;
                }
                // Gravity only pulls down, in units per second squared; sparks spawned with 0 fly
                // straight.
                s.Velocity += Vector3.down * (s.Gravity * dt);
                s.I.T.position += s.Velocity * dt;
                // Size falls as 1 - u²: three quarters at half life, reaching the 0.001 floor at
                // the end.
                s.I.T.localScale = Vector3.one * Mathf.Max(0.001f, s.Size * (1f - u * u));
                ShowRenderers(s.I);
            }
        }

        // Instancia (poolada) com o modelo a partir do template compartilhado.
        private FxInstance Get(GameObject template)
        {
            // Returns an active instance of the template, reusing a pooled one when possible; null
            // only when the template is null.
            if (template == null)
            {
                return null;
            }
            if (_pool.TryGetValue(template, out Stack<FxInstance> stack))
            {
                // Destroyed pooled entries are skipped and dropped.
                while (stack.Count > 0)
                {
                    FxInstance inst = stack.Pop();
                    if (inst.Go == null)
                    {
                        continue;
                    }
                    inst.Go.SetActive(true);
                    return inst;
                }
            }
            EnsureRoots();
            // Copies are placed under the active root with local transform values; callers
            // position them.
            GameObject go = Instantiate(template, _active, false);
            go.SetActive(true);
            return new FxInstance
            {
                Go = go,
                T = go.transform,
                Renderers = go.GetComponentsInChildren<Renderer>(true),
                Template = template
            };
        }

        /// <summary>
        /// Deactivates the instance and pushes it onto its template's stack; null, destroyed or
        /// template-less instances are ignored.
        /// </summary>
        private void Release(FxInstance instance)
        {
            if (instance == null || instance.Go == null || instance.Template == null)
            {
                return;
            }
            instance.Go.SetActive(false);
            // Scale is reset because callers rescale pooled models (orb growth, bolt size, string
            // stretch).
            instance.T.localScale = Vector3.one;
            if (!_pool.TryGetValue(instance.Template, out Stack<FxInstance> stack))
            {
                _pool[instance.Template] = stack = new Stack<FxInstance>();
            }
            stack.Push(instance);
        }

        /// <summary>
        /// Pools every model and particle still owned by the attack, clears references and pushes
        /// the record onto the free stack.
        /// </summary>
        private void FreeAttack(ActiveAttack a)
        {
            Release(a.Nocked);
            Release(a.StringTop);
            Release(a.StringBottom);
            Release(a.Orb);
            ReleaseGameFx(a.ChargeParticle);
            a.Nocked = a.StringTop = a.StringBottom = a.Orb = null;
            a.ChargeParticle = null;
            a.Entity = null;
            a.Target = null;
            a.Fx = null;
            // Only the slots used by this attack are cleared; the ExtraTargetCount reset makes
            // later slots unreachable anyway.
            for (int i = 0; i < a.ExtraTargetCount; i++)
            {
                a.ExtraTargets[i] = null;
            }
            a.ExtraTargetCount = 0;
            _freeAttacks.Push(a);
        }

        /// <summary>
        /// Pools the flight's model and trail and clears references before reuse.
        /// </summary>
        private void FreeFlight(Flight f)
        {
            Release(f.Model);
            ReleaseGameFx(f.Trail);
            f.Model = null;
            f.Trail = null;
            f.Entity = null;
            f.Target = null;
            f.Fx = null;
            _freeFlights.Push(f);
        }

        private static void ShowRenderers(FxInstance instance)
        {
            // Turns on every renderer of the instance; called each frame a model is positioned.
            Renderer[] renderers = instance.Renderers;
            int n = renderers.Length;
            for (int i = 0; i < n; i++)
            {
                Renderer r = renderers[i];
                if (r != null)
                {
                    r.enabled = true;
                }
            }
        }

        // Tinge de cor (e emissao).
        private void Tint(FxInstance instance, Color color, float emission)
        {
            // Applies the colour to the base colour properties and the emission colour scaled by
            // emission through the shared property block, so the template material itself is not
            // changed.
            if (instance == null)
            {
                return;
            }
            // Clearing first keeps values from the previous instance's tint out of this one.
            _mpb.Clear();
            _mpb.SetColor(BaseColorId, color);
            _mpb.SetColor(ColorId, color);
            // With emission 2.5 a colour of (0.4, 0.6, 1) emits (1, 1.5, 2.5), giving HDR glow.
            _mpb.SetColor(EmissionId, color * emission);
            foreach (var r in instance.Renderers)
            {
                if (r != null)
                {
                    r.SetPropertyBlock(_mpb);
                }
            }
        }

        private void TintNeutral(FxInstance instance, Color color)
        {
            // Emission 0 gives black emission, so the model shows only its base colour.
            Tint(instance, color, 0f);
        }

        // Segmento esticado de uma ponta a outra (corda do arco).
        private static void Stretch(FxInstance instance, Vector3 a, Vector3 b, float thickness)
        {
            // Scales a unit segment to run from a to b with the given square thickness along its
            // local Z axis.
            if (instance == null)
            {
                return;
            }
            Vector3 d = b - a;
            float length = d.magnitude;
            // A near-zero span has no direction for LookRotation, so the segment is hidden
            // instead.
            if (length < 0.0001f)
            {
                instance.Go.SetActive(false);
                return;
            }
            if (!instance.Go.activeSelf)
            {
                instance.Go.SetActive(true);
            }
            // Centred between the two ends and turned to face along them.
            instance.T.SetPositionAndRotation((a + b) * 0.5f, Quaternion.LookRotation(d));
            instance.T.localScale = new Vector3(thickness, thickness, length);
            ShowRenderers(instance);
        }

        private UnityEngine.GameObject ArrowTemplate(WeaponFxData fx)
        {
            // The weapon's arrow model only when game effects are on, otherwise the voxel arrow.
            if (fx == null || fx.ArrowModel == null || !UseGameEffects) return _arrowTpl;
            return fx.ArrowModel;
        }

        // ===== Utilidades =====

        private static GnomeEntity FindEntity(uint netId)
        {
            // Linear search over all gnome entities by network id; null when none matches.
            foreach (GnomeEntity g in GnomeEntity.All)
            {
                if (g != null && g.NetId == netId)
                {
                    return g;
                }
            }
            return null;
        }

        private static Transform ResolveTarget(uint netId)
        {
            // Id 0 means no target.
            if (netId == 0)
            {
                return null;
            }
            if (NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity id) && id != null)
            {
                return id.transform;
            }
            // No host, tenta tambem os objetos spawnados pelo servidor.
            if (NetworkServer.active && NetworkServer.spawned.TryGetValue(netId, out id) && id != null)
            {
                return id.transform;
            }
            return null;
        }

        private static Vector3 TargetPoint(Transform target, Vector3 offset, ref Vector3 last)
        {
            // Returns the target's position plus offset while it is active, remembering it in
            // last; once the target is gone or inactive, last stays frozen.
            if (target != null && target.gameObject.activeInHierarchy)
            {
                last = target.position + offset;
            }
            return last;
        }

        private void PlaySound(string id, Vector3 pos, float volume)
        {
            // Plays one random clip of the id's sound entry at pos; does nothing when the id is
            // empty, attack sounds are off, or the sound is out of range.
            if (string.IsNullOrEmpty(id) || !CombatConfig.AttackSounds)
            {
                return;
            }
            try
            {
                Camera cam = GnomeCamera.Get();
                // 2025 is 45 squared, compared against squared distance.
                if (cam != null && (cam.transform.position - pos).sqrMagnitude > 2025f)
                {
                    return; // mais longe que 45m: nao se ouve
                }
                var local = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
                var fpsAudio = local != null ? local.FPSAudioPlayer : null;
                var db = fpsAudio != null ? fpsAudio.networkedAudioDataSo : null;
                var mgr = AudioManager.Instance;
                // No local player audio table, no AudioManager, or 12 sounds already playing: the
                // sound is dropped.
                if (db == null || db.sounds == null || mgr == null || _sounds.Count >= 12)
                {
                    return;
                }
                // The cache holds indices into one specific table, so a new table invalidates it.
                if (db != _soundDb)
                {
                    _soundDb = db;
                    _soundIndex.Clear();
                }
                // Found and missing ids both go into the cache, so each id is searched at most
                // once per table.
                if (!_soundIndex.TryGetValue(id, out int index))
                {
                    index = -1;
                    for (int i = 0; i < db.sounds.Length; i++)
                    {
                        if (db.sounds[i].soundID == id)
                        {
                            index = i;
                            break;
                        }
                    }
                    _soundIndex[id] = index;
                }
                if (index < 0)
                {
                    return;
                }
                SoundData sd = db.sounds[index];
                if (sd.clips == null || sd.clips.Length == 0)
                {
                    return;
                }
                // Random.Range with ints excludes the upper bound, so every clip index is valid.
                AudioClip clip = sd.clips[UnityEngine.Random.Range(0, sd.clips.Length)];
                if (clip == null)
                {
                    return;
                }
                AudioSource source = mgr.GetFreeSource();
                if (source == null)
                {
                    return;
                }
                // Reparented to the manager and then placed at the sound's position.
                source.transform.SetParent(mgr.transform, false);
                source.transform.position = pos;
                source.outputAudioMixerGroup = fpsAudio.mixerGroup;
                source.loop = false;
                // Fully 3D, so distance and direction from the listener apply.
                source.spatialBlend = 1f;
                // Table volume times the call volume, clamped: 0.9 × 0.8 gives 0.72.
                source.volume = Mathf.Clamp01(sd.volume * volume);
                source.pitch = 1f;
                if (sd.useCustomRolloff)
                {
                    source.rolloffMode = sd.rolloffMode;
                    source.minDistance = sd.minDistance;
                    source.maxDistance = sd.maxDistance;
                    if (sd.rolloffMode == AudioRolloffMode.Custom && sd.customRolloff != null)
                    {
                        source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, sd.customRolloff);
                    }
                }
                else
                {
                    source.rolloffMode = AudioRolloffMode.Logarithmic;
                }
                source.clip = clip;
                source.enabled = true;
                source.Play();
                // Tracked until just before the clip's end on unscaled time (clip length minus
                // 0.05 s, at least 0.05 s), then TickSounds hands the source back.
                _sounds.Add(new PlayingSound
                {
                    Source = source,
                    Clip = clip,
                    Manager = mgr,
                    StopAt = Time.unscaledTime + Mathf.Max(0.05f, clip.length - 0.05f)
                });
            }
            catch (Exception ex)
            {
                LogError("som de ataque", ex);
            }
        }

        private void TickSounds()
        {
            // Hands back sources whose clip has ended, and drops tracking for sources that are no
            // longer this component's to return.
            float now = Time.unscaledTime;
            for (int i = _sounds.Count - 1; i >= 0; i--)
            {
                PlayingSound ps = _sounds[i];
                // A source counts as still ours only if it and its manager exist, the manager is
                // still the current one, and the source still holds our clip.
                bool stillMine = ps.Source != null && ps.Manager != null
                    && ps.Manager == AudioManager.Instance
                    && ps.Source.clip == ps.Clip;
                if (!stillMine || now >= ps.StopAt)
                {
                    _sounds.RemoveAt(i);
                    if (stillMine)
                    {
                        ps.Manager.ReturnToPool(ps.Source);
                    }
                }
            }
        }

        private void EnsureRoots()
        {
            // Creates the two roots on first use; both survive scene loads.
            if (_active == null)
            {
                var go = new GameObject("Gnomes_CombatFx");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _active = go.transform;
            }
            if (_templates == null)
            {
                var go = new GameObject("Gnomes_CombatFxTemplates");
                // Inactive before use, so templates created under it never render.
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                _templates = go.transform;
            }
        }

        private void EnsureTemplates()
        {
            // Builds any missing template; a template destroyed elsewhere is rebuilt on the next
            // call.
            EnsureRoots();
            if (_arrowTpl == null)
            {
                // Arrow of 21 voxels and bolt of 15 at 0.02 m each, 0.42 m and 0.3 m long.
                _arrowTpl = CreateTemplate("Arrow", BuildArrow(21, Wood, Steel, true), 0.02f, false);
            }
            if (_boltTpl == null)
            {
                _boltTpl = CreateTemplate("Bolt", BuildArrow(15, WoodDark, Steel, false), 0.02f, false);
            }
            if (_orbTpl == null)
            {
                _orbTpl = CreateTemplate("Orb", BuildOrb(), 0.04f, true);
            }
            if (_sparkTpl == null)
            {
                // Spark and string templates are single white voxels at size 1, scaled and tinted
                // per use; sparks glow, the string does not.
                var model = new VoxelModel(1, 1, 1);
                model.Set(0, 0, 0, White);
                _sparkTpl = CreateTemplate("Spark", model, 1f, true);
            }
            if (_stringTpl == null)
            {
                var model = new VoxelModel(1, 1, 1);
                model.Set(0, 0, 0, White);
                _stringTpl = CreateTemplate("BowString", model, 1f, false);
            }
        }

        private GameObject CreateTemplate(string name, VoxelModel model, float voxel, bool emissive)
        {
            // Builds a template: a parent object with a Model child holding the voxel mesh and a
            // material over its texture atlas.
            var go = new GameObject("Gnomes_Fx_" + name);
            go.transform.SetParent(_templates, false);
            var child = new GameObject("Model");
            child.transform.SetParent(go.transform, false);
            // Lowers the model by half its height in world units (SizeY × voxel size).
            child.transform.localPosition = new Vector3(0f, -model.SizeY * voxel * 0.5f, 0f);
            Mesh mesh = model.BuildMesh(voxel, "Gnomes_Fx_" + name + "_Mesh", out Texture2D atlas, false);
            Material material = VoxelLibrary.CreateMaterial(atlas, "Gnomes_Fx_" + name + "_Material");
            // Emission is enabled only when the shader has the property; white emission over the
            // atlas lets Tint's emission colour control the glow.
            if (emissive && material != null && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                if (material.HasProperty("_EmissionMap"))
                {
                    material.SetTexture("_EmissionMap", atlas);
                }
                material.SetColor("_EmissionColor", Color.white);
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Emissive models neither cast nor receive shadows; solid models do both.
            renderer.shadowCastingMode = emissive ? ShadowCastingMode.Off : ShadowCastingMode.On;
            renderer.receiveShadows = !emissive;
            return go;
        }

        // Flecha de madeira com ponta de aco e penas, em voxel: eixo Z com a ponta
        // voltada para +Z. Besta (feathers=false): haste curta sem penas.
        private static VoxelModel BuildArrow(int length, Color32 shaft, Color32 tip, bool feathers)
        {
            // 3 × 3 × length grid; the shaft runs along the centre column from z = 2 to length -
            // 3.
            var m = new VoxelModel(3, 3, length);
            m.Fill(1, 1, 2, 1, 1, length - 3, shaft);
            // A cross-shaped steel collar at z = length - 3 with a two-voxel point in front of it.
            m.Fill(0, 1, length - 3, 2, 1, length - 3, tip);
            m.Fill(1, 0, length - 3, 1, 2, length - 3, tip);
            m.Fill(1, 1, length - 2, 1, 1, length - 1, tip);
            Color32 far = feathers ? FeatherRed : shaft;
            // Four fins over z = 0 to 3: white side fins and red top and bottom fins for an arrow;
            // for a bolt all four take the shaft colour.
            m.Fill(0, 1, 0, 0, 1, 3, feathers ? Feather : shaft);
            m.Fill(2, 1, 0, 2, 1, 3, feathers ? Feather : shaft);
            m.Fill(1, 0, 0, 1, 0, 3, far);
            m.Fill(1, 2, 0, 1, 2, 3, far);
            // The rearmost two centre voxels are shaft colour.
            m.Fill(1, 1, 0, 1, 1, 1, shaft); // encaixe (nock)
            return m;
        }

        // Esfera voxel: nucleo claro e um anel externo.
        private static VoxelModel BuildOrb()
        {
            // Filled by squared distance from the centre: 19 inner voxels (≤ 2) and 38 outer
            // voxels (3 to 5); the eight far corners stay empty.
            var m = new VoxelModel(5, 5, 5);
            for (int x = 0; x < 5; x++)
            {
                for (int y = 0; y < 5; y++)
                {
                    for (int z = 0; z < 5; z++)
                    {
                        int dx = x - 2, dy = y - 2, dz = z - 2;
                        int d = dx * dx + dy * dy + dz * dz;
                        if (d <= 2)
                        {
                            m.Set(x, y, z, OrbInner);
                        }
                        else if (d <= 5)
                        {
                            m.Set(x, y, z, OrbOuter);
                        }
                    }
                }
            }
            return m;
        }

        private void LogError(string what, Exception ex)
        {
            // At most one error is logged per 10 s of unscaled time; errors in between are
            // dropped.
            if (Time.unscaledTime < _nextErrorLog)
            {
                return;
            }
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro (" + what + "): " + ex);
        }
    }
}
