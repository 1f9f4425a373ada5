using Mirror;
using UnityEngine;

namespace Gnomes.UI
{
    // Helpers de input e UI compartilhados pelas janelas do mod.
    internal static class GameInput
    {
        // Devolve o controle ao jogador quando uma janela fecha: o estado gameplay depende de vivo/morto.
        public static void RestoreGameplay(bool restore)
        {
            // Leaves input alone unless it is still in GeneralMenu, so a state set by something
            // else is not overwritten.
            if (!restore || InputManager.Instance == null || InputManager.Instance.CurrentInputState != InputManager.InputState.GeneralMenu)
            {
                return;
            }
            FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            bool dead = player != null && player.PlayerStats != null && player.PlayerStats.isDead;
            // A dead player gets PlayerDead, not Gameplay.
            InputManager.Instance.SetState(dead ? InputManager.InputState.PlayerDead : InputManager.InputState.Gameplay, true);
        }

        // Release explícito da captura do mouse pelo IMGUI (GUIUtility.hotControl).
        public static void ReleaseMouseCapture()
        {
            // Zero means no control holds the mouse.
            if (GUIUtility.hotControl != 0)
            {
                GUIUtility.hotControl = 0;
            }
        }

        public static Texture2D SolidTex(Color c)
        {
            // HideAndDontSave keeps the texture across scene loads and out of automatic unloading;
            // the caller owns it.
            Texture2D t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }
    }
}
