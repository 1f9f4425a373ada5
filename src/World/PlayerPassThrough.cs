namespace Gnomes.World
{
    using System.Collections.Generic;
    using HarmonyLib;
    using UnityEngine;

    /// <summary>
    /// Faz o personagem do jogador (CharacterController) atravessar os gnomos: a cada
    /// 0,25s, ignora as colisões entre o controlador e os colliders de cada gnomo. O
    /// controlador é re-pego a cada tick para não ficar com referência velha.
    /// Trade-off: eles também deixam de segurar o jogador.
    /// </summary>
    internal class PlayerPassThrough : MonoBehaviour
    {
        private float _nextApply;
        private bool _errorLogged;

        private void Update()
        {
            // Unscaled time keeps the 0.25s throttle running while the time scale is zero.
            if (Time.unscaledTime < _nextApply) return;
            // The timer advances before the work, so a throwing tick is not retried every frame.
            _nextApply = Time.unscaledTime + 0.25f;
            if (GnomeEntity.All.Count == 0) return;

            try
            {
                FirstPersonController local = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
                Apply(local);
                // múltiplos jogadores: aplica também nos outros controladores locais
                foreach (FirstPersonController fpc in FirstPersonController.LocalPlayers)
                {
                    // Skips the local player, which was already handled just above.
                    if (fpc != null && fpc != local) Apply(fpc);
                }
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged; later ones are swallowed silently.
                if (!_errorLogged) { _errorLogged = true; Plugin.Log.LogWarning("Gnomes: erro ao deixar os jogadores atravessarem os gnomos: " + e.Message); }
            }
        }

        private void Apply(FirstPersonController player)
        {
            if (player == null) return;
            CharacterController cc = player.Controller;
            if (cc == null) return;
            foreach (GnomeEntity gnome in GnomeEntity.All)
            {
                if (gnome != null) Ignore(cc, gnome);
            }
        }

        private void Ignore(CharacterController controller, Component root)
        {
            if (root == null) return;
            // The reused list avoids an allocation per gnome. Passing true also gathers colliders
            // on inactive children.
            root.GetComponentsInChildren(true, _colliders);
            foreach (Collider c in _colliders)
            {
                // Reapplied every tick, so gnomes or colliders that appeared since the last tick
                // are covered too.
                if (c != null && c != controller) Physics.IgnoreCollision(controller, c, true);
            }
            _colliders.Clear();
        }

        private readonly List<Collider> _colliders = new List<Collider>();
    }
}
