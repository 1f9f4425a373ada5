namespace Gnomes.World
{
    using Mirror;
    using UnityEngine;

    /// <summary>
    /// O baú comunitário no mundo: fica fechado até um gnome estar depositando por perto
    /// — a tampa abre nesse momento e fecha sozinha um instante depois (se a janela do baú
    /// estiver aberta, ela fica até fechar).
    /// </summary>
    internal class StashEntity : MonoBehaviour, IInteractable, ICrosshairTarget
    {
        /// <summary>O baú ativo da cena.</summary>
        public static StashEntity Current;

        /// <summary>Inventário do baú.</summary>
        public Gnomes.Server.StashInventory Inventory;

        private Renderer[] _renderers;
        private Transform _lidHinge; // dobradiça local da tampa
        private NetworkIdentity _identity;
        private float _lidAngle;

        private const float LidOpenAngle = 75f; // graus no eixo X da dobradiça

        /// <summary>
        /// 0 when the object has no NetworkIdentity.
        /// </summary>
        public uint NetId => _identity != null ? _identity.netId : 0;

        public void Init(Renderer[] renderers, Transform lidHinge)
        {
            _renderers = renderers;
            _lidHinge = lidHinge;
        }

        private const float LidLingerSeconds = 0.8f; // tampa fica aberta um instante após parar de depositar
        /// <summary>
        /// Starts far in the past so the lid is closed at spawn.
        /// </summary>
        private float _openUntil = -100f;

        // A tampa roda no LateUpdate, depois das mudanças de estado do Update.
        // Tampa animada, não troca instantânea.
        private void LateUpdate()
        {
            bool open = Gnomes.UI.StashWindow.Instance != null && Gnomes.UI.StashWindow.Instance.IsOpen;
            if (!open)
            {
                foreach (GnomeEntity g in GnomeEntity.All)
                {
                    // 9 is a squared distance, so a depositing gnome within 3 units opens the lid.
                    if (g != null && g.TryGetState(out Gnomes.Net.GnomeStateMsg st) && st.Depositing && (g.transform.position - transform.position).sqrMagnitude < 9f)
                    { open = true; break; }
                }
            }
            // a cada frame em que alguém deposita o "abrir-até" renova, então a tampa só
            // fecha depois de o depósito acabar (sem ficar abrindo e fechando a cada crédito)
            if (open) _openUntil = Time.time + LidLingerSeconds;
            // Stays true for 0.8s after the last frame with a reason to open.
            bool hold = Time.time < _openUntil;

            float target = hold ? LidOpenAngle : 0f;
            // Once settled, the hinge is no longer rewritten each frame.
            if (_lidAngle == target) return;
            // Opens faster than it closes: 75° takes about 0.29s at 260°/s and about 0.42s at
            // 180°/s.
            float speed = hold ? 260f : 180f;
            _lidAngle = Mathf.MoveTowards(_lidAngle, target, speed * Time.deltaTime);
            // The hinge comes from Init, which must run before the lid first moves.
            _lidHinge.localRotation = Quaternion.Euler(_lidAngle, 0f, 0f);
        }

        private void Awake() => _identity = GetComponent<NetworkIdentity>();

        /// <summary>
        /// The last enabled chest becomes Current.
        /// </summary>
        private void OnEnable() => Current = this;

        private void OnDisable()
        {
            // Clears only if no other chest has taken over since.
            if (Current == this) Current = null;
        }

        public void Interact(FirstPersonController owner) => Gnomes.UI.StashWindow.Instance?.Open(this);

        public void OnCrosshairEnter() => SetHighlight(true);
        public void OnCrosshairExit() => SetHighlight(false);

        private void SetHighlight(bool on)
        {
            if (_renderers == null) return;
            for (int i = 0; i < _renderers.Length; i++) Highlight.Set(_renderers[i], on);
        }

        public string GetInteractionText()
        {
            // With 12 used of 40 slots this gives "Gnome Chest (12/40)" in English; with no stash
            // state, just the name.
            string used = Gnomes.Net.ClientState.HasStash
                ? " (" + Gnomes.Net.ClientState.StashUsedSlots + "/" + Gnomes.Net.ClientState.Stash.Slots + ")"
                : "";
            return Catedral.Lang.T("Baú dos Gnomos", "Gnome Chest") + used;
        }

        public string GetInteractionInput() => "<style=Player/Interact> ";

        public string GetInteractionStatInfo() => string.Empty;

        public float GetInteractionDistance() => 4f;
    }
}
