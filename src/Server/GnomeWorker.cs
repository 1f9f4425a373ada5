using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gnomes.Net;
using Gnomes.World;
using Mirror;
using UnityEngine;

namespace Gnomes.Server
{
    /// <summary>
    /// Logica comum dos ajudantes: nivel, velocidade, mochila, cofre e mensagens.
    /// Absorve a maior parte do trabalho antes duplicado em cada classe de trabalhador.
    /// </summary>
    internal abstract class GnomeWorker : MonoBehaviour
    {
        /// <summary>
        /// State is assigned directly for states refreshed every frame, and through SetState on
        /// transitions, because SetState also clears the mover's path.
        /// </summary>
        public GnomeState State = GnomeState.Idle;
        public bool Unlocked = true;
        public int Level = 1;

        // Notificacoes de subida de nivel em lote: varias subidas seguidas viram um so aviso,
        // enviado pouco depois da primeira.
        private int _levelNoticeFrom = -1;
        /// <summary>
        /// This is the send time of the batched notice. Only the first level-up of a batch sets it,
        /// so later ones within 0.4 s join that notice instead of delaying it.
        /// </summary>
        private float _levelNoticeAt;
        private const float LevelNoticeDelay = 0.4f;
        private bool _maxed;
        private float _nextMaxedCheck;
        private const float MaxedCheckInterval = 0.25f;
        /// <summary>
        /// Starts far in the past so IsIdleAtHome stays false until IdleAtHome first runs.
        /// </summary>
        private float _idleAtHomeAt = -100f;
        /// <summary>
        /// Holds the cooldown end time of Notice for each player, keyed by the player's netId.
        /// </summary>
        private readonly Dictionary<uint, float> _nextNoticeByPlayer = new Dictionary<uint, float>();

        public abstract GnomeKind Kind { get; }

        /// <summary>Cada trabalhador implementa a atividade principal aqui.</summary>
        protected abstract void TickWork(float dt);
        public GnomeMover Mover { get; private set; }
        public GnomeVitals Vitals { get; private set; }
        public GnomeCombat Combat { get; private set; }
        public GnomePotion Potion { get; private set; }
        public GnomeReviver Reviver { get; private set; }
        public GnomeDigger Digger { get; private set; }
        public SellerHealThrow HealThrow { get; private set; }
        public GnomeEntity Entity { get; private set; }

        
        public virtual int XpNext => XpForLevel(Level);

        
        public virtual int CarriedCount => 0;
        
        public virtual int CarrySlots => 0;
        
        public virtual string CarriedItemId => null;
        
        public virtual bool IsDepositing => false;
        
        public virtual PickableItem CurrentItemTarget => null;

        
        public virtual float LevelSpeedMultiplier => 1f;
        /// <summary>
        /// Fonte temporaria de velocidade, mantida fora de LevelSpeedMultiplier.
        /// </summary>
        protected virtual float TemporarySpeedMultiplier => 1f;
        /// <summary>Velocidade de trabalho com o upgrade de velocidade.</summary>
        public float BaseWorkSpeed => UpgradeConfig.WorkSpeed(LevelSpeedMultiplier, SpeedLevel);
        /// <summary>Velocidade de trabalho real: nivel x upgrade x bonus temporario.</summary>
        
        public float WorkSpeedMultiplier => BaseWorkSpeed * Mathf.Max(0.1f, TemporarySpeedMultiplier);
        
        
        /// <summary>
        /// Combat speed passes speed upgrade level 0, so the speed upgrade only raises work speed.
        /// The temporary bonus applies to both speeds and never counts below 0.1.
        /// </summary>
        public float CombatBaseSpeedMultiplier => UpgradeConfig.WorkSpeed(LevelSpeedMultiplier, 0) * Mathf.Max(0.1f, TemporarySpeedMultiplier);
        
        
        public float StackMultiplier => UpgradeConfig.StackMultiplierFor(StackLevel);
        
        public int ExtraSlots => UpgradeConfig.ExtraSlotsFor(SlotLevel);
        
        /// <summary>
        /// XP needed is XpBase + XpPerLevel * level, passed through RoundTo5 and never below 5.
        /// Negative levels count as 0. With XpBase 20 and XpPerLevel 10, level 3 needs 50.
        /// </summary>
        public static int XpForLevel(int level)
        {
            return Mathf.Max(5, TeamProgress.RoundTo5(Plugin.XpBase + (double)Plugin.XpPerLevel * Mathf.Max(0, level)));
        }
        
        public int StackLimitFor(string itemId) => GnomeBrain.StackLimit(itemId, StackMultiplier);
        /// <summary>Slots base da mochila para o nivel atual, mais os do upgrade.</summary>
        protected int BackpackSlots => GnomeBrain.SlotsForLevel(Level) + ExtraSlots;
        /// <summary>
        /// Aplica XP de combate e derrotas. Gnomos difundem notificacoes normais de subida de nivel.
        /// Retorna true quando ultrapassou um ou mais niveis.
        /// </summary>
        public bool AddXp(int amount)
        {
            // Zero or negative amounts never lower Xp.
            if (amount <= 0)
                return false;
            // Guarda contra estouro do contador de XP em grandes baus/multiplicadores.
            Xp = amount > int.MaxValue / 2 - Xp ? int.MaxValue / 2 : Xp + amount;  // saturar, nao transbordar para negativo
            return ConsumeXp();
        }

        private bool ConsumeXp()
        {
            int oldLevel = Level;
            // The cap is MaxLevel until TickMaxed sets _maxed, so one large gain stops at level 99
            // here.
            int cap = LevelCap;
            while (Xp >= XpNext && Level < cap)
            {
                Xp -= XpNext;
                Level++;
            }
            // At the cap, at most one level's worth of XP is kept. TickMaxed spends it once the
            // extra levels open, so a gain that crosses 99 carries over at most one level.
            if (Level >= cap)
                Xp = Mathf.Min(Xp, XpNext);
            if (Level == oldLevel)
                return false;

            // Lote: dentro de um tempo e colapsado em uma subida por gnomo.
            if (_levelNoticeFrom < 0)
            {
                _levelNoticeFrom = oldLevel;
                _levelNoticeAt = Time.time + LevelNoticeDelay;
            }
            OnLevelUp(oldLevel);
            return true;
        }

        /// <summary>
        /// Hook: nivel novo alcancado.
        /// </summary>
        protected virtual void OnLevelUp(int fromLevel) { }

        /// <summary>Mensagem por gnomo e idioma para um nivel alcancado.</summary>
        protected virtual string LevelUpNotice(int fromLevel, bool pt)
        {
            string basic = pt ? $"{GnomeNet.KindName(Kind)} subiu para o nível {Level}!"
                              : $"{GnomeNet.KindName(Kind)} reached level {Level}!";
            if (ExtraLevels <= 0)
                return basic;
            return basic + " " + ExtraLevelBonus(ExtraLevels, pt);
        }
        
        
        /// <summary>Verdadeiro depois de alcancar MaxLevel; cada nivel seguinte da bonus.</summary>
        public bool Maxed => _maxed;
        
        /// <summary>
        /// Level 104 gives 5. Any level up to MaxLevel gives 0.
        /// </summary>
        public int ExtraLevels => Mathf.Max(0, Level - MaxLevel);
        
        /// <summary>
        /// A negative configured percentage counts as 0. With 5 extra levels and 2 percent, the
        /// multiplier is 1 + 5 * 0.02 = 1.1.
        /// </summary>
        public float ExtraLevelDamageMultiplier => 1f + ExtraLevels * PercentOf(Plugin.ExtraLevelDamagePercent);
        
        public float ExtraLevelHealthMultiplier => 1f + ExtraLevels * PercentOf(Plugin.ExtraLevelHealthPercent);
        private static float PercentOf(float percent) => Mathf.Max(0f, percent) / 100f;
        
        public string ExtraLevelBonusText => ExtraLevelBonus(ExtraLevels);

        /// <summary>Texto do bonus dos niveis extras.</summary>
        public static string ExtraLevelBonus(int extraLevels) => ExtraLevelBonus(extraLevels, Catedral.Lang.Pt);

        /// <summary>Texto do bonus dos niveis extras no idioma do chamador (notificacoes por gnomo).</summary>
        public static string ExtraLevelBonus(int extraLevels, bool pt)
        {
            if (extraLevels <= 0)
                return "";
            float d = extraLevels * Plugin.ExtraLevelDamagePercent;
            float h = extraLevels * Plugin.ExtraLevelHealthPercent;
            // Damage and health percentages within 0.01 of each other are shown as one combined
            // figure.
            if (Mathf.Abs(d - h) < 0.01f)
                return pt ? $"+{PercentText(d, true)} de dano e vida" : $"+{PercentText(d, false)} damage and health";
            return pt ? $"+{PercentText(d, true)} de dano e +{PercentText(h, true)} de vida"
                      : $"+{PercentText(d, false)} damage and +{PercentText(h, false)} health";
        }

        /// <summary>Percentual formatado sem zeros finais: 7.5 -> "7.5%", 10 -> "10%".</summary>
        public static string PercentText(float value) => PercentText(value, Catedral.Lang.Pt);

        public static string PercentText(float value, bool pt)
        {
            // InvariantCulture always produces a dot as the separator, whatever the machine's
            // culture. The pt branch then swaps it for a comma, so 7.5 becomes "7,5%" or "7.5%".
            string s = value.ToString("0.#", CultureInfo.InvariantCulture);
            return (pt ? s.Replace('.', ',') : s) + "%";
        }
        private int LevelCap => _maxed ? LevelCeiling : MaxLevel;

        // Intervalado: a checagem nao precisa rodar a cada tick de cada gnomo.
        private void TickMaxed()
        {
            // This check runs at most every 0.25 s, so reaching MaxLevel can take up to that long
            // to open the extra levels.
            if (Time.time < _nextMaxedCheck)
                return;
            _nextMaxedCheck = Time.time + MaxedCheckInterval;
            bool nowMaxed = Level >= MaxLevel;
            // The Legendary notice fires only when the flag turns on. Dropping below MaxLevel just
            // clears the flag, with no notice.
            if (nowMaxed != _maxed)
            {
                _maxed = nowMaxed;
                if (nowMaxed)
                {
                    GnomeNet.NotifyAll(
                        $"{GnomeNet.KindName(Kind)} chegou ao nível {MaxLevel}: cada nível extra dá mais dano e vida.",
                        $"{GnomeNet.KindName(Kind)} reached level {MaxLevel}: every extra level gives more damage and health.",
                        NoticeStyle.Legendary);
                    Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} liberou os níveis extras (nível {Level}/{MaxLevel}).");
                }
            }
            // Recebeu XP de sobra antes de liberar os niveis extras: continua subindo os niveis na hora.
            if (_maxed && Xp >= XpNext && Level < LevelCeiling)
                ConsumeXp();
        }

        private void TickLevelNotice()
        {
            // Once the delay has passed, this sends one notice naming the level recorded at the
            // start of the batch and the current Level.
            if (_levelNoticeFrom < 0 || Time.time < _levelNoticeAt)
                return;
            int from = _levelNoticeFrom;
            _levelNoticeFrom = -1;
            GnomeNet.NotifyAll(LevelUpNotice(from, true), LevelUpNotice(from, false), NoticeStyle.Success);
            Plugin.Log.LogInfo($"Gnomes: {GnomeNet.KindName(Kind)} subiu do nível {from} para {Level}.");
        }

        protected virtual void Awake()
        {
            Mover = GetComponent<GnomeMover>();
            Vitals = GetComponent<GnomeVitals>();
            Combat = GetComponent<GnomeCombat>();
            Potion = GetComponent<GnomePotion>();
            Reviver = GetComponent<GnomeReviver>();
            HealThrow = GetComponent<SellerHealThrow>();
            Digger = GetComponent<GnomeDigger>();
            Entity = GetComponent<GnomeEntity>();
        }
        /// <summary>
        /// The order of steps sets the priority: knocked out, horn, potion, revive, heal throw,
        /// combat, dig, then TickWork. Each branch that claims the frame returns.
        /// </summary>
        protected virtual void Update()
        {
            if (!NetworkServer.active)
                return;
            float dt = Time.deltaTime;
            TickLevelNotice();
            TickMaxed();
            if (Unlocked)
                KeepStashSpot();
            Mover.TickBackground();
            // Every frame starts at combat speed. Branches that walk for work raise it to
            // WorkSpeedMultiplier, and put it back when they don't claim the frame.
            Mover.SpeedMultiplier = CombatBaseSpeedMultiplier;
            if (Vitals != null && Vitals.IsKnockedOut)
            {
                // OnKnockedOut runs once per knockout, on the transition into it.
                if (State != GnomeState.KnockedOut)
                {
                    OnKnockedOut();
                    State = GnomeState.KnockedOut;
                }
                return;
            }
            // This is the first frame after recovering from a knockout.
            if (State == GnomeState.KnockedOut)
            {
                OnRevived();
                SetState(GnomeState.Idle);
            }
            // Durante a partida, o diretor coordena a trombeta.
            var director = GnomeDirector.Instance;
            if (director != null && director.InMatch)
                GnomeHorn.Tick(director.Workers);
            // While the horn window is open the gnome does nothing else, not even combat.
            if (Time.time < HornUntil)
            {
                State = GnomeState.BlowingHorn;
                return;
            }
            if (State == GnomeState.BlowingHorn)
            {
                HornUntil = 0f;
                SetState(GnomeState.Idle);
            }
            // This is computed before the potion and heal branches, because both take it.
            bool engaged = Unlocked && Combat != null && Combat.IsEngaged;

            // Tomar uma poção tem prioridade sobre cavar, bater e curar, mas nao sobre a propria
            // trombeta (poção so comeca depois que o toque termina).
            if (Unlocked && Potion != null && Potion.Tick(dt, engaged))
            {
                // Assigned directly instead of through SetState, so the path is not reset on every
                // frame the potion runs.
                State = Potion.DisplayState;
                return;
            }
            if (Unlocked && Reviver != null)
            {
                Mover.SpeedMultiplier = WorkSpeedMultiplier;
                if (Reviver.Tick(dt))
                {
                    State = GnomeState.RevivingGnome;
                    return;
                }
                Mover.SpeedMultiplier = CombatBaseSpeedMultiplier;
            }
            // Clears a leftover potion or revive state once those ticks stop claiming the frame.
            if (IsPotionState(State) || State == GnomeState.RevivingGnome)
                SetState(GnomeState.Idle);

            // Curar um aliado tem prioridade sobre bater. Terminada a cura, o combate segue normalmente.
            if (Unlocked && HealThrow != null)
            {
                // A corrida ate o aliado usa a velocidade de trabalho.
                Mover.SpeedMultiplier = WorkSpeedMultiplier;
                if (HealThrow.Tick(dt, engaged))
                    return;
                Mover.SpeedMultiplier = CombatBaseSpeedMultiplier;
            }
            if (Unlocked && Combat != null && Combat.Tick(dt))
            {
                if (State != GnomeState.Fighting)
                {
                    OnCombatStarted();
                    State = GnomeState.Fighting;
                }
                return;
            }
            if (State == GnomeState.Fighting)
                SetState(GnomeState.Idle);

            // Digging and TickWork both run at work speed.
            Mover.SpeedMultiplier = WorkSpeedMultiplier;
            if (Unlocked && Digger != null && Digger.Tick(dt))
            {
                State = GnomeState.Digging;
                return;
            }
            if (State == GnomeState.Digging)
                SetState(GnomeState.Idle);
            TickWork(dt);
        }
        
        public virtual void SetState(GnomeState state)
        {
            State = state;
            Mover.ResetPath();
        }

        /// <summary>Comum a todo ajudante: cancela deslocamento e deixa o corpo para quem socorrer.</summary>
        protected virtual void OnKnockedOut()
        {
            Mover.ResetPath();
            Mover.CancelProbe();
            Potion?.Cancel("caiu");
            Reviver?.Cancel("caiu");
            HealThrow?.Cancel("caiu");
            Digger?.Cancel("caiu");
            // Desmaiou tocando: o toque acaba.
            CancelHorn();
        }

        
        // --- Trombeta -----------------------------------------------------------------------

        // Toque do portao: trabalho em andamento e combate sao interrompidos e o gnomo PARA para
        // soprar. Como um desmaio curto: Update fica preso ate o fim da janela.
        
        /// <summary>
        /// Para o gnomo para soprar o berrante (toque do portao). Trabalho e combate sao
        /// interrompidos; o Update fica preso ate o fim da janela.
        /// </summary>
        public void BeginHorn(float delay, Vector3 gate)
        {
            // Prioridade da trombeta: interrompe poção, reviver, cura e escavacao.
            Potion?.Cancel("vai tocar o berrante");
            Reviver?.Cancel("vai tocar o berrante");
            HealThrow?.Cancel("vai tocar o berrante");
            Digger?.Cancel("vai tocar o berrante");
            // Combat is only paused here, while the other tasks are cancelled.
            Combat?.PauseForHorn();
            OnHornStarted();
            // Sopra virado para o portao.
            Mover.FaceTowards(gate);
            // A negative delay counts as 0.
            HornUntil = Time.time + GnomeHornMsg.HoldSeconds(Mathf.Max(0f, delay), GnomeHorn.BlowSeconds);
            Mover.HoldStillUntil = HornUntil;   // fica parado de verdade ate acabar de soprar
            State = GnomeState.BlowingHorn;
        }

        /// <summary>
        /// Solta o gnomo do toque agora, sem esperar o fim da janela.
        /// </summary>
        
        public void CancelHorn()
        {
            // Nothing to do when no horn window is open.
            if (HornUntil <= 0f)
                return;
            // The hold is cleared only if it is still the one the horn set, so a later hold from
            // another source survives.
            if (Mover != null && Mover.HoldStillUntil == HornUntil)
                Mover.HoldStillUntil = 0f;
            HornUntil = 0f;
        }

        /// <summary>Hook: o gnomo voltou depois de desmaiar.</summary>
        protected virtual void OnRevived() { }

        /// <summary>
        /// Hook: o gnomo vai soprar a trombeta. Parar combate e cura, resetar trajetoria
        /// por classe. Prioridade da trombeta: tudo para soprar.
        /// </summary>
        protected virtual void OnHornStarted() => OnCombatStarted();

        // --- Poções -------------------------------------------------------------------------

        
        public static bool IsPotionState(GnomeState state) => state == GnomeState.CraftingPotion ||
                                                               state == GnomeState.DrinkingPotion ||
                                                               state == GnomeState.GatheringPotion;

        /// <summary>Começa a reviver um aliado: cancela cura e escavacao e pausa o combate.</summary>
        public void BeginRevive()
        {
            HealThrow?.Cancel("vai reviver um gnomo");
            Digger?.Cancel("vai reviver um gnomo");
            // Combat is paused only while fighting. OnReviveStarted runs only on the first call,
            // so repeated calls don't reset the path again.
            if (State == GnomeState.Fighting)
                Combat?.PauseForRevive();
            if (State != GnomeState.RevivingGnome)
                OnReviveStarted();
        }

        
        /// <summary>Começa a usar uma poção: cancela as outras tarefas e pausa o combate.</summary>
        public void BeginPotion(bool drinkOnly = false)
        {
            Reviver?.Cancel("vai beber uma poção");
            HealThrow?.Cancel("vai beber uma poção");
            Digger?.Cancel("vai beber uma poção");
            if (State == GnomeState.Fighting)
                Combat?.PauseForPotion();
            // Likewise, the potion hook runs only when no potion state is already active.
            if (!IsPotionState(State))
                OnPotionStarted(drinkOnly);
        }

        /// <summary>Hook da escolha de poção: parar de bater/mirar e resetar a trajetoria por classe.</summary>
        protected virtual void OnPotionStarted(bool drinkOnly) => OnCombatStarted();

        /// <summary>
        /// Hook: comecou a reviver um aliado.
        /// </summary>
        protected virtual void OnReviveStarted() => OnCombatStarted();

        
        /// <summary>Verdadeiro se o gnomo esteve parado em casa ha menos de meio segundo.</summary>
        public bool IsIdleAtHome => Time.time - _idleAtHomeAt < 0.5f;

        /// <summary>Hook: combate comecou. Cancelar escavacao e resetar trajetoria por classe.</summary>
        protected virtual void OnCombatStarted()
        {
            Digger?.Cancel("entrou em combate");
            Mover.ResetPath();
            Mover.CancelProbe();
        }

        
        /// <summary>Cavando: cada subclasse decide se pode começar a cavar do tipo pedido.</summary>
        public virtual bool CanStartDig(DigKind kind) => false;

        
        /// <summary>Hook: começa a cavar.</summary>
        public virtual void BeginDig(DigKind kind) { }

        /// <summary>
        /// Encerra a tarefa de cavar: <paramref name="opened"/> diz se a passagem foi aberta.
        /// </summary>
        public virtual void EndDig(bool opened)
        {
            SetState(GnomeState.Idle);
        }

        
        /// <summary>
        /// Hook: caminho ate o ponto de escavacao.
        /// </summary>
        public virtual void OnDigWalk(List<Vector3> corners, bool viaNavmesh) { }

        /// <summary>
        /// Verdadeiro se o alvo da escavacao ainda e valido.
        /// </summary>
        public virtual bool IsDigTargetValid(NetworkBehaviour target) => true;

        /// <summary>
        /// Verdadeiro se ja existe um caminho ate este alvo.
        /// </summary>
        public virtual bool DigTargetHasRoute(NetworkBehaviour target) => false;

        /// <summary>
        /// Hook: uma passagem ate <paramref name="target"/> foi aberta.
        /// </summary>
        public virtual void OnPassageOpened(NetworkBehaviour target) { }

        /// <summary>
        /// <paramref name="why"/> diz por que o gnomo nao quer cavar ate o alvo.
        /// </summary>
        public virtual bool WantsReach(NetworkBehaviour target, DigPlanner.Context pocket, int budgetLeft, out string why)
        {
            why = "este gnomo não cava para chegar";
            return false;
        }

        public virtual void FillState(ref GnomeStateMsg msg) { }
        public virtual void FillBackpack(BackpackContent content) { }

        /// <summary>Comum: fica parado no seu ponto de casa, virado para fora.</summary>
        protected void IdleAtHome(float dt)
        {
            // Stamped on every call; IsIdleAtHome reads it with a 0.5 s window.
            _idleAtHomeAt = Time.time;
            // Facing is set only when MoveTo returns true. The +180 turns the gnome away from the
            // home rotation's forward direction.
            if (Mover.MoveTo(Mover.Home + HomeOffset(), 0.5f, dt, true))
                Mover.Yaw = Mover.HomeRotation.eulerAngles.y + 180f;
        }
        
        /// <summary>
        /// Spreads gnomes 0.9 m apart along the home's right axis, with bunk 1 at the center: bunk
        /// 0 sits at -0.9 m and bunk 2 at +0.9 m.
        /// </summary>
        protected Vector3 HomeOffset() => Mover.HomeRotation * new Vector3((BunkIndex - 1) * 0.9f, 0f, 0f);
        public Vector3 ReserveStashSpot()
        {
            return WorkSpots.Stash.Take(GetInstanceID(), StashSpots, DepositSpot);
        }

        /// <summary>Mantem reservado o ponto do cofre em que o gnomo esta.</summary>
        private void KeepStashSpot()
        {
            // Only the first spot within AtSpotDistance (0.8 m) is refreshed. If the gnome stands
            // on no spot, nothing is reserved.
            if (StashSpots == null || StashSpots.Count == 0)
                return;
            Vector3 position = transform.position;
            for (int i = 0; i < StashSpots.Count; i++)
            {
                if (NearSpot(StashSpots[i], position, AtSpotDistance))
                {
                    WorkSpots.Stash.Take(GetInstanceID(), StashSpots[i]);
                    return;
                }
            }
        }

        
        /// <summary>Verdadeiro se o gnomo está parado perto de um dos pontos do cofre.</summary>
        public bool IsAtStashSpot(float distance)
        {
            Vector3 position = transform.position;
            // With no stash spots, the deposit spot is checked instead.
            if (StashSpots == null || StashSpots.Count == 0)
                return NearSpot(DepositSpot, position, distance);
            for (int i = 0; i < StashSpots.Count; i++)
            {
                if (NearSpot(StashSpots[i], position, distance))
                    return true;
            }
            return false;
        }

        /// <summary>Horizontal e altura caibam: os pontos do cofre ficam no chao da casa, nao no teto.</summary>
        private static bool NearSpot(Vector3 spot, Vector3 pos, float distance)
        {
            var offset = spot - pos;
            // Height and horizontal distance are checked separately. A spot 0.6 m away and 1.0 m
            // higher is near for distance 0.8, but one 1.5 m higher never is.
            if (Mathf.Abs(offset.y) >= 1.5f)
                return false;
            offset.y = 0f;
            return offset.sqrMagnitude <= distance * distance;
        }
        

        // Espera encurtada quando outro gnomo ja esta mexendo no cofre.
        public const float StashOpenSkipSeconds = 0.25f;
        /// <summary>
        /// Another gnome's use counts for only 0.25 s after its last MarkUsingStash.
        /// </summary>
        private const float StashUseFreshSeconds = 0.25f;

        // (idInstancia, tempo da ultima batida), zerado por ResetStashUsers.
        private static readonly List<(int id, float at)> StashUsers = new List<(int, float)>();

        /// <summary>Zera o controle de gnomos no cofre.</summary>
        public static void ResetStashUsers() => StashUsers.Clear();

        /// <summary>O gnomo registra que mexeu no cofre agora.</summary>
        public void MarkUsingStash()
        {
            // StashUsers is static and shared by every gnome. It holds one entry per instance ID,
            // refreshed in place, and entries are removed only by ResetStashUsers.
            int id = GetInstanceID();
            float now = Time.time;
            for (int i = 0; i < StashUsers.Count; i++)
            {
                if (StashUsers[i].id == id)
                {
                    StashUsers[i] = (id, now);
                    return;
                }
            }
            StashUsers.Add((id, now));
        }

        
        /// <summary>Verdadeiro se outro gnomo mexeu no cofre neste instante.</summary>
        public bool StashAlreadyOpen
        {
            get
            {
                int id = GetInstanceID();
                float now = Time.time;
                for (int i = 0; i < StashUsers.Count; i++)
                {
                    // The gnome's own entry never counts.
                    if (StashUsers[i].id != id && now - StashUsers[i].at < StashUseFreshSeconds)
                        return true;
                }
                return false;
            }
        }

        /// <summary>Encurta a espera ao interagir com o cofre se outro gnomo ja o esta mexendo.</summary>
        public float StashWaitFor(float normal)
        {
            // With normal 1.0 the wait drops to 0.25. Waits already shorter than 0.25 are kept as
            // they are.
            return StashAlreadyOpen ? Mathf.Min(normal, StashOpenSkipSeconds) : normal;
        }
        
        /// <summary>Verdadeiro se o item é uma arma que não seja ferramenta de escavação nem escudo.</summary>
        public static bool IsWeapon(ItemDataSO data)
        {
            var weapon = data as WeaponDataSO;
            // Digging tools are excluded even when they are a WeaponDataSO.
            return weapon != null && !(data is DiggingToolDataSO) && weapon.WType != WeaponDataSO.WeaponType.Shield;
        }
        
        /// <summary>Verdadeiro quando o slot tem um item comum no estado padrão (elegível para recrutar).</summary>
        public static bool IsNormalSlot(InventorySystem inv, int slot)
        {
            // A null inventory, an out-of-range slot or a special item slot is never a normal
            // slot.
            if (inv != null && inv.InventoryEntries != null && slot >= 0 && slot < inv.InventoryEntries.Count &&
                !PlayerEquipment.IsSlotSpecialItem(slot))
            {
                var entry = inv.InventoryEntries[slot];
                return entry.slotParameters.IsDefault();
            }
            return false;
        }

        /// <summary>Mensagem de aviso (1.5s de recarencia).</summary>
        protected void Notice(FirstPersonController owner, string pt, string en, bool force = false)
        {
            if (owner == null)
                return;
            uint playerNetId = owner.netId;
            // force skips the cooldown check, but it still restarts the 1.5 s cooldown.
            if (!force && _nextNoticeByPlayer.TryGetValue(playerNetId, out float next) && Time.time < next)
                return;
            _nextNoticeByPlayer[playerNetId] = Time.time + 1.5f;
            GnomeNet.Notify(owner.connectionToClient, pt, en);
        }
        public int Xp;
        public int CarriedPotions;

        
        public string WeaponItemId;
        
        /// <summary>Faixa de raridade (0 a 4) de um nivel.</summary>
        public static int RarityForLevel(int level) => Mathf.Clamp((Mathf.Max(1, level) - 1) / LevelsPerRarityTier, 0, RarityTierCount - 1);
        /// <summary>Nivel da primeira ficha daquela raridade: 1, 21, 41, 61, 81.</summary>
        public static int TierStartLevel(int tier) => tier < 0 ? 1 :
            (tier < RarityTierCount ? tier * LevelsPerRarityTier + 1 : -1);
        public StashEntity Stash;
        public TeamProgress Team;
        public Vector3 DepositSpot;
        public List<Vector3> StashSpots;
        public Vector3 SummonSpot;
        public int BunkIndex;
        
        public int SpeedLevel;
        
        public int StackLevel;
        
        public int SlotLevel;
        
        public int UnlockedTracks;
        
        public int ChestCapacityLevel;
        
        public int SellSpeedLevel;
        
        public int ForgeMultLevel;
        
        public int DoubleLevel;
        
        /// <summary>Nivel a partir do qual cada nivel extra da bonus.</summary>
        public const int MaxLevel = 99;
        /// <summary>Numero de niveis por faixa visual de raridade.</summary>
        public const int LevelsPerRarityTier = 20;
        /// <summary>Teto absoluto do contador de nivel.</summary>
        public const int LevelCeiling = 9999;
        /// <summary>
        /// With 20 levels per tier, levels 1 to 20 are tier 0 and level 81 onward is tier 4.
        /// RarityForLevel treats levels below 1 as 1, and TierStartLevel returns -1 past tier 4.
        /// </summary>
        public const int RarityTierCount = 5;
        
        /// <summary>Janela em que o gnomo fica parado soprando o berrante.</summary>
        public float HornUntil;
        /// <summary>
        /// Only KeepStashSpot uses this distance.
        /// </summary>
        private const float AtSpotDistance = 0.8f;
    }
}
