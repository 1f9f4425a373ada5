namespace Gnomes.World
{
    using UnityEngine;

    /// <summary>
    /// Realce do que está na mira: um MaterialPropertyBlock que clareia a cor base
    /// (cobre URP e Built-in) — mais barato que duplicar material por objeto.
    /// </summary>
    internal static class Highlight
    {
        private static MaterialPropertyBlock _block;

        public static void Set(Renderer renderer, bool on)
        {
            if (renderer == null) return;
            // One block shared by all renderers, filled fresh on each call.
            if (_block == null) _block = new MaterialPropertyBlock();
            // Reads the existing block first so other per-renderer overrides survive.
            renderer.GetPropertyBlock(_block);
            // Components above 1 brighten the base color; off writes plain white rather than
            // removing the override.
            Color c = on ? new Color(1.25f, 1.2f, 0.95f, 1f) : Color.white;
            _block.SetColor("_BaseColor", c);
            _block.SetColor("_Color", c);
            renderer.SetPropertyBlock(_block);
        }
    }
}
