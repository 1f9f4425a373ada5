/*
 * Server-side health for a gnome worker. Maximum HP is scaled by difficulty, team tomes and level;
 * HP regenerates slowly, and at zero the gnome is knocked out until players or other gnomes
 * standing nearby hold a revive long enough. Start runs only on the server: it sets maximum HP,
 * fills HP, marks the component started and builds an optional hurtbox. From then on Update
 * refreshes maximum HP once a second, ticks either regeneration or the knocked-out state, and
 * switches the hurtbox on and off. Damage arrives through ServerApplyDamage, either directly or
 * through GnomeHurtbox, and SetReviver and SetGnomeReviver register holds that each knocked-out
 * tick prunes.
 */
using System;
using System.Collections.Generic;
using Gnomes.Net;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace Gnomes.Server
{
    internal class GnomeVitals : MonoBehaviour, IDamageable
    {
        /// <summary>
        /// Static registry shared by all instances, kept by OnEnable and OnDisable, and scanned
        /// linearly by Find.
        /// </summary>
        public static readonly List<GnomeVitals> All = new List<GnomeVitals>();

        public float Hp = 1f;
        public float MaxHp = 1f;
        public virtual bool IsKnockedOut { get { return _knockedOut; } }
        public float LastDamagedAt = -100f;
        public float ReviveProgress;
        public float GnomeReviveNoticeAt = -100f;

        /// <summary>
        /// Maps each gnome holding the revive to the Time.time of its last renewal; TickKnockedOut
        /// drops entries older than GnomeHoldGrace.
        /// </summary>
        private readonly Dictionary<GnomeWorker, float> _gnomeRevivers = new Dictionary<GnomeWorker, float>(); // só servidor
        /// <summary>
        /// Scratch list reused each tick, because entries can't be removed from the dictionary
        /// while it is being enumerated.
        /// </summary>
        private readonly List<GnomeWorker> _gnomesToRemove = new List<GnomeWorker>(); // só servidor
        private const float GnomeHoldGrace = 0.3f;
        private GnomeWorker _lastGnomeHolder; // quem segura o revive, para o aviso
        /// <summary>
        /// True when a player was in range on the last knocked-out tick; in that case Revive
        /// credits no gnome, even if one was holding too.
        /// </summary>
        private bool _lastPlayerHeld;

        /// <summary>
        /// Player holds keep a timestamp but don't expire by time; they are removed only on
        /// release, death or distance.
        /// </summary>
        private readonly Dictionary<FirstPersonController, float> _revivers = new Dictionary<FirstPersonController, float>(); // só servidor
        private readonly List<FirstPersonController> _toRemove = new List<FirstPersonController>(); // só servidor

        private bool _knockedOut;
        private GnomeWorker _worker;
        private NetworkIdentity _identity;
        private bool _started;
        /// <summary>
        /// Starts at 0, so the first Update after Start refreshes maximum HP at once.
        /// </summary>
        private float _nextMaxHpUpdate;
        private float _regenTimer;
        /// <summary>
        /// Set by Revive; until then CanBeDamaged stays false.
        /// </summary>
        private float _invulnerableUntil;
        private float _nextErrorLog;
        private Collider _hurtbox;

        public GnomeWorker Worker
        {
            get
            {
                if (_worker == null) _worker = GetComponent<GnomeWorker>();
                return _worker;
            }
        }

        public bool IsAwake
        {
            get
            {
                GnomeWorker w = Worker;
                return w != null && w.Unlocked && w.State != GnomeState.None;
            }
        }
        public bool CanBeDamaged
        {
            // Example: revived at t=10 with ReviveInvulnerableSeconds 3, the gnome takes no damage
            // before t=13.
            get { return NetworkServer.active && _started && isActiveAndEnabled && IsAwake && !_knockedOut && Hp > 0f && Time.time >= _invulnerableUntil; }
        }
        public bool CanBeTargeted
        {
            get
            {
                // Unlike CanBeDamaged, this ignores the post-revive invulnerability, so a freshly
                // revived gnome can be targeted even though hits do nothing yet.
                if (!NetworkServer.active || !_started || !isActiveAndEnabled) return false;
                if (_knockedOut || Hp <= 0f) return false;
                if (!IsAwake) return false;
                _ = Worker.Mover;
                return true;
            }
        }
        /// <summary>
        /// Matches only the exact transform holding the vitals, not a child such as the hurtbox.
        /// </summary>
        public static GnomeVitals Find(Transform t)
        {
            if (t == null) return null;
            for (int i = 0; i < All.Count; i++)
            {
                GnomeVitals v = All[i];
                if (v != null && v.transform == t) return v;
            }
            return null;
        }
        private void Awake()
        {
            _identity = GetComponent<NetworkIdentity>();
        }
        private void OnEnable()
        {
            // The guard stops a repeated enable from adding a duplicate entry.
            if (!All.Contains(this)) All.Add(this);
        }
        private void OnDisable()
        {
            All.Remove(this);
            // Pending holds are dropped, so a re-enabled gnome doesn't resume a revive from stale
            // registrations.
            _revivers.Clear();
            _gnomeRevivers.Clear();
        }

        private void Start()
        {
            // On clients _started stays false, so Update, damage, Heal and targeting all do
            // nothing.
            if (!NetworkServer.active) return;
            // With initial set, HP is only clamped here; the next line then fills it to the new
            // maximum.
            RefreshMaxHp(true);
            Hp = MaxHp;
            _started = true;
            CreateHurtbox();
        }

        private void Update()
        {
            if (!NetworkServer.active || !_started) return;
            try
            {
                if (Time.time >= _nextMaxHpUpdate)
                {
                    _nextMaxHpUpdate = Time.time + 1f;
                    RefreshMaxHp(false);
                }

                // Regeneration runs only while standing; a downed gnome only settles and waits for
                // revivers.
                if (_knockedOut) TickKnockedOut(Time.deltaTime);
                else TickRegen(Time.deltaTime);

                if (_hurtbox != null)
                {
                    // The hurtbox is off while asleep or knocked out, so shots pass through a
                    // downed gnome.
                    bool awake = IsAwake && !_knockedOut;
                    if (_hurtbox.enabled != awake) _hurtbox.enabled = awake;
                }
            }
            catch (Exception ex)
            {
                // An exception skips the rest of this frame's tick and is logged at most every 10
                // seconds.
                LogError("vida", ex);
            }
        }

        // Atualiza a vida máxima pela dificuldade (e pelo bônus de nível). Um aumento soma a diferença
        // aos PV atuais; uma queda só limita os PV ao novo máximo.
        private void RefreshMaxHp(bool initial)
        {
            float diff = 1f;
            // Without a difficulty manager the difficulty counts as 1.
            if (DifficultyManager.Instance != null) diff = DifficultyManager.Instance.GetDifficulty();
            GnomeWorker w = Worker;
            float levelMultiplier = w != null ? w.ExtraLevelHealthMultiplier : 1f;
            // The floor of 1 keeps the maximum positive whatever the multipliers are.
            float newMax = Mathf.Max(1f, CombatConfig.MaxHpForDifficulty(diff) * TeamTomes.HealthMultiplier * levelMultiplier);
            if (Mathf.Abs(newMax - MaxHp) < 0.01f) return;

            float delta = newMax - MaxHp;
            MaxHp = newMax;
            // Example: a maximum going from 100 to 120 with HP 50 gives HP 70, while 120 to 80
            // with HP 100 gives HP 80. While knocked out, HP stays 0.
            if (initial || _knockedOut) { Hp = Mathf.Min(Hp, MaxHp); return; }
            if (delta > 0f) Hp += delta; // aumento: soma a diferença
            Hp = Mathf.Clamp(Hp, 0f, MaxHp);
        }

        // Recuperação lenta: uma fração da vida máxima a cada segundo.
        private void TickRegen(float dt)
        {
            // The timer counts down toward the next regen step; the floor of -1 keeps it from
            // drifting without bound while HP is full.
            _regenTimer = Mathf.Max(-1f, _regenTimer - dt);
            float regen = TeamTomes.RegenPerSecond;
            if (regen <= 0f || _regenTimer > 0f || Hp <= 0f || Hp >= MaxHp) return;
            // The regen value is a fraction of maximum HP applied once per second; with 0.02 and
            // MaxHp 100, HP gains 2 each second.
            Hp = Mathf.Min(MaxHp, Hp + regen * MaxHp);
            _regenTimer = 1f;
        }

        public IDamageable Owner { get { return this; } }
        public NetworkIdentity NetworkIdentity
        {
            get
            {
                if (ReferenceEquals(_identity, null) && this != null) _identity = GetComponent<NetworkIdentity>();
                return _identity;
            }
        }

        public DamageableType Type { get { return DamageableType.Player; } }
        public bool CanTakeDamage(DamageType _Type)
        {
            // Only Materials and Player damage types can hurt a gnome, and only while CanBeDamaged
            // holds.
            return (_Type == DamageType.Materials || _Type == DamageType.Player) && CanBeDamaged;
        }
        public float GetHealthPercentage() { return 0f; }

        public void ServerApplyDamage(DamageResult _Damage, WeaponDataSO.WeaponType _WeaponType, NetworkIdentity _Attacker)
        {
            try
            {
                if (!CanBeDamaged) return;
                // Damage from an attacker carrying a FirstPersonController is dropped, so players
                // never hurt gnomes.
                if (_Attacker != null && _Attacker.GetComponent<FirstPersonController>() != null) return; // FF
                float amount = _Damage.Damage;
                // NaN or non-positive amounts are ignored, so negative damage can't heal.
                if (float.IsNaN(amount) || amount <= 0f) return;
                Hp = Mathf.Max(0f, Hp - amount);
                LastDamagedAt = Time.time;
                if (Hp <= 0f) KnockOut();
            }
            catch (Exception ex)
            {
                LogError("dano", ex);
            }
        }

        // Cura aplicada pelo servidor. Não mexe em gnomo caído e devolve o quanto curou de fato.
        public float Heal(float amount)
        {
            // Returns 0 whenever nothing changed: on clients, before Start, or on a downed gnome.
            if (!NetworkServer.active || !_started || _knockedOut || Hp <= 0f) return 0f;
            if (float.IsNaN(amount) || amount <= 0f) return 0f;
            float before = Hp;
            Hp = Mathf.Min(MaxHp, Hp + amount);
            // Example: with HP 90, MaxHp 100 and amount 25, HP becomes 100 and 10 is returned.
            return Mathf.Max(0f, Hp - before);
        }

        private string DisplayNameIn(bool pt)
        {
            // Uses the kind name when a worker exists; otherwise it falls back to a generic word
            // in the chosen language.
            return Worker == null ? (pt ? "Gnomo" : "Gnome") : GnomeNet.KindName(Worker.Kind);
        }
        private void KnockOut()
        {
            // A repeat call is ignored, so the fall notice is sent once per knockdown.
            if (_knockedOut) return;
            _knockedOut = true;
            Hp = 0f;
            ReviveProgress = 0f;
            _revivers.Clear();
            _gnomeRevivers.Clear();
            _lastGnomeHolder = null;

            // Each notice carries both a Portuguese and an English text.
            GnomeNet.NotifyAll(DisplayNameIn(true) + " caiu " + WhereText(true) + "!", DisplayNameIn(false) + " went down " + WhereText(false) + "!", NoticeStyle.Normal, null);
            Plugin.Log.LogInfo("Gnomes: " + DisplayNameIn(true) + " caiu em " + transform.position + ".");
        }

        // Onde o gnomo caiu: distância da fada e se está na caverna (fora da malha de navegação).
        private string WhereText(bool pt)
        {
            GnomeMover mover = Worker != null ? Worker.Mover : null;
            if (mover == null) return "";
            Vector3 fallenAt = transform.position;
            float dist = Vector3.Distance(fallenAt, mover.Home);
            NavMeshHit hit;
            // A miss within 2 m of the navigation mesh is what makes the message say the gnome is
            // in the cave.
            bool onNavMesh = NavMesh.SamplePosition(fallenAt, out hit, 2f, NavMesh.AllAreas);
            // Under 12 m the message only says "near the fairy"; farther away, a distance of 30.4
            // reads as "30 m from the fairy".
            if (dist < 12f) return pt ? "perto da fada" : "near the fairy";
            if (pt) return onNavMesh ? string.Format("a {0:0} m da fada", dist) : string.Format("na caverna, a {0:0} m da fada", dist);
            return onNavMesh ? string.Format("{0:0} m from the fairy", dist) : string.Format("in the cave, {0:0} m from the fairy", dist);
        }

        private void Revive()
        {
            // The credited gnome is captured before the state is cleared, and only when no player
            // was holding on the last tick.
            GnomeWorker reviver = (!_lastPlayerHeld && _lastGnomeHolder != null) ? _lastGnomeHolder : null;

            _knockedOut = false;
            Hp = MaxHp;
            ReviveProgress = 0f;
            _revivers.Clear();
            _gnomeRevivers.Clear();
            _lastGnomeHolder = null;
            // A negative configured duration counts as none.
            _invulnerableUntil = Time.time + Mathf.Max(0f, CombatConfig.ReviveInvulnerableSeconds);

            if (reviver != null)
                GnomeNet.NotifyAll(GnomeNet.KindName(reviver.Kind) + " reviveu " + DisplayNameIn(true) + ".", GnomeNet.KindName(reviver.Kind) + " revived " + DisplayNameIn(false) + ".", NoticeStyle.Success, null);
            else
                GnomeNet.NotifyAll(DisplayNameIn(true) + " está de pé.", DisplayNameIn(false) + " is back on his feet.", NoticeStyle.Success, null);

            Plugin.Log.LogInfo("Gnomes: " + DisplayNameIn(true) + " revivido" + (reviver != null ? " por " + GnomeNet.KindName(reviver.Kind) : "") + ".");
        }

        // Um jogador segurou/soltou o revive.
        public virtual void SetReviver(FirstPersonController player, bool holding)
        {
            if (!NetworkServer.active || player == null) return;
            // Holds are accepted only while knocked out; a release, or any call while standing,
            // removes the entry.
            if (holding && _knockedOut) _revivers[player] = Time.time;
            else _revivers.Remove(player);
        }

        // Outro gnomo segura o revive; o registro expira se não for renovado dentro de GnomeHoldGrace.
        public void SetGnomeReviver(GnomeWorker gnome, bool holding)
        {
            if (!NetworkServer.active || gnome == null) return;
            if (holding && _knockedOut) _gnomeRevivers[gnome] = Time.time;
            else _gnomeRevivers.Remove(gnome);
        }

        private void TickKnockedOut(float dt)
        {
            // Assenta no chão logo abaixo, a até 8 m/s.
            GnomeMover mover = Worker != null ? Worker.Mover : null;
            float ground;
            // The body drops toward the ground only when it is more than 3 cm above it; at dt 0.02
            // that is at most 0.16 m per frame.
            if (mover != null && mover.TryGroundHeight(transform.position, out ground)
                && transform.position.y - ground > 0.03f)
            {
                Vector3 p = transform.position;
                p.y = Mathf.MoveTowards(p.y, ground, 8f * dt);
                mover.PlaceAt(p);
            }

            float maxDist = Mathf.Max(1f, CombatConfig.ReviveMaxDistance);
            // Players stay registered up to 1.5 m beyond the revive range but count as holders
            // only within it, while gnomes beyond the range are dropped outright.
            float maxDist2 = (maxDist + 1.5f) * (maxDist + 1.5f);
            int holders = 0;

            _toRemove.Clear();
            foreach (KeyValuePair<FirstPersonController, float> kv in _revivers)
            {
                FirstPersonController p = kv.Key;
                // Destroyed, stat-less or dead players are pruned.
                if (p == null || p.PlayerStats == null || p.PlayerStats.isDead) { _toRemove.Add(p); continue; }
                float d2 = (p.transform.position - transform.position).sqrMagnitude;
                if (d2 > maxDist2) { _toRemove.Add(p); continue; }
                if (d2 <= maxDist * maxDist) holders++;
            }
            foreach (FirstPersonController p in _toRemove) _revivers.Remove(p);
            _lastPlayerHeld = holders > 0;

            _gnomesToRemove.Clear();
            _lastGnomeHolder = null;
            foreach (KeyValuePair<GnomeWorker, float> kv in _gnomeRevivers)
            {
                GnomeWorker w = kv.Key;
                // A gnome entry lapses 0.3 s after its last renewal, or when that gnome is
                // disabled, downed or out of range.
                if (w == null || !w.isActiveAndEnabled || Time.time - kv.Value > GnomeHoldGrace
                    || w.Vitals == null || w.Vitals.IsKnockedOut
                    || (w.transform.position - transform.position).sqrMagnitude > maxDist * maxDist)
                {
                    _gnomesToRemove.Add(w);
                    continue;
                }
                holders++;
                // When several gnomes hold, the last valid one in enumeration order gets the
                // credit.
                _lastGnomeHolder = w;
            }
            foreach (GnomeWorker w in _gnomesToRemove) _gnomeRevivers.Remove(w);

            // Example: with ReviveSeconds 5 and dt 0.02, progress grows by 0.004 per frame, so 250
            // frames are needed. Extra holders don't speed it up, and any tick with no holder
            // resets it to 0.
            if (holders > 0) ReviveProgress += dt / Mathf.Max(0.1f, CombatConfig.ReviveSeconds);
            else ReviveProgress = 0f;

            if (ReviveProgress >= 1f) Revive();
        }

        // Caixa que captura tiro/magia do jogador. A camada é opcional (vazia desliga e usa o colisor normal).
        private void CreateHurtbox()
        {
            try
            {
                string layerName = CombatConfig.HurtboxLayer;
                // A blank layer skips the hurtbox; _hurtbox then stays null and Update never
                // toggles it.
                if (string.IsNullOrWhiteSpace(layerName)) return;
                int layer = LayerMask.NameToLayer(layerName.Trim());
                if (layer < 0)
                {
                    Plugin.Log.LogWarning("Gnomes: camada '" + layerName + "' não existe; os gnomos só levam dano pelo colisor normal.");
                    return;
                }

                GameObject box = new GameObject("Gnomes_Hurtbox");
                box.layer = layer;
                // Passing false keeps the local offsets below relative to the gnome.
                box.transform.SetParent(transform, false);

                BoxCollider col = box.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 0.5f, 0f);
                // The box is 0.5 m wide and spans 0.03 m to 0.97 m above the gnome's pivot.
                col.size = new Vector3(0.5f, 0.94f, 0.5f);
                // Matching queriesHitTriggers lets raycasts hit the box either way, and makes it a
                // trigger whenever queries can hit triggers.
                col.isTrigger = Physics.queriesHitTriggers;
                col.enabled = IsAwake;

                // A kinematic, gravity-free body follows the parent's transform without being
                // pushed by physics.
                Rigidbody rb = box.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;

                box.AddComponent<GnomeHurtbox>().Vitals = this;
                _hurtbox = col;
            }
            catch (Exception ex)
            {
                LogError("criar área de dano", ex);
            }
        }

        private void LogError(string what, Exception ex)
        {
            // The throttle is shared by every error source, so one error silences all others for
            // 10 unscaled seconds.
            if (Time.unscaledTime < _nextErrorLog) return;
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro (" + what + "): " + ex);
        }
    }
}
