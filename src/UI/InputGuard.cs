using HarmonyLib;
using UnityEngine;

namespace Gnomes.UI
{
    /// <summary>
    /// Keeps vanilla menus that open over this mod's windows from restoring a stale GeneralMenu input state
    /// when they close. Such menus are fixed as they open (BaseMenuHandleInputPatch) or when noticed here.
    /// While a fix is pending, a GeneralMenu state with neither one of our windows nor a vanilla menu open is
    /// reset to gameplay; the pending state ends on a resting state, on pause, or after a minute.
    /// </summary>
    internal class InputGuard : MonoBehaviour
    {
        static float _pendingUntil = -1f;                     // Time.unscaledTime deadline; -1 when idle
        const float PendingTimeout = 60f;

        bool _ourWindowWasOpen;
        InputManager.InputState _lastState;
        float _nextCheck;

        /// <summary>
        /// Pending ends by itself once the deadline passes.
        /// </summary>
        static bool Pending => _pendingUntil > Time.unscaledTime;

        /// <summary>
        /// Each mark restarts the full minute.
        /// </summary>
        internal static void MarkPending() => _pendingUntil = Time.unscaledTime + PendingTimeout;
        static void ClearPending() => _pendingUntil = -1f;

        void LateUpdate()
        {
            var input = InputManager.Instance;
            // Without an input manager, all tracking is dropped.
            if (input == null) { _ourWindowWasOpen = false; ClearPending(); return; }
            var state = input.CurrentInputState;
            bool open = OurWindowOpen();

            // A vanilla menu that opened over one of our windows while the state was GeneralMenu has saved
            // that state; fix it before the menu closes.
            if (_ourWindowWasOpen && _lastState == InputManager.InputState.GeneralMenu && IsVanillaMenuState(state)) { MarkPending(); FixOpenMenus(); }

            if (Pending)
            {
                if (state == InputManager.InputState.Gameplay || state == InputManager.InputState.PlayerDead)
                    ClearPending();                            // back to a resting state
                else if (state == InputManager.InputState.PauseMenu || GameManager.Instance == null)
                    ClearPending();                            // paused, or no game
                else if (state != _lastState || Time.unscaledTime >= _nextCheck)
                {
                    bool vanilla = IsVanillaMenuState(state);
                    _nextCheck = Time.unscaledTime + (vanilla ? 1f : 0.25f);
                    if (vanilla) FixOpenMenus();               // a vanilla menu is open: fix its saved state
                    else if (state == InputManager.InputState.GeneralMenu && !open && !VanillaGeneralMenuOpen())
                    {
                        Plugin.Log.LogInfo("Gnomes: input preso em GeneralMenu depois de um menu do jogo; voltando para o jogo.");
                        // Pending is cleared right after restoring, so the reset fires once.
                        GameInput.RestoreGameplay(true);
                        ClearPending();
                    }
                }
            }
            // Stored last: the next frame detects a menu opening from these previous-frame values.
            _ourWindowWasOpen = open;
            _lastState = state;
        }

        // Whether one of this mod's windows is open
        internal static bool OurWindowOpen() =>
            DialogWindow.Instance != null && DialogWindow.Instance.IsOpen ||
            ShopWindow.Instance != null && ShopWindow.Instance.IsOpen ||
            StashWindow.Instance != null && StashWindow.Instance.IsOpen;

        // Any state other than the resting, paused and general-menu ones belongs to a vanilla menu
        static bool IsVanillaMenuState(InputManager.InputState state) =>
            state != InputManager.InputState.GeneralMenu && state != InputManager.InputState.Gameplay &&
            state != InputManager.InputState.PlayerDead && state != InputManager.InputState.GamePaused &&
            state != InputManager.InputState.PauseMenu && state != InputManager.InputState.CursorMenu;

        // The resting state: PlayerDead for a dead local player, Gameplay otherwise
        internal static InputManager.InputState GameplayState()
        {
            var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            return player != null && player.PlayerStats != null && player.PlayerStats.isDead
                ? InputManager.InputState.PlayerDead
                : InputManager.InputState.Gameplay;
        }

        // Replaces a stale saved GeneralMenu in every open vanilla menu with the resting state, so closing
        // that menu does not restore GeneralMenu.
        static void FixOpenMenus()
        {
            var state = GameplayState();
            // Inactive objects are included; the IsOpen check keeps only open menus.
            foreach (var menu in Object.FindObjectsByType(typeof(BaseMenu), FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var openMenu = menu as BaseMenu;
                // Menus that themselves run in GeneralMenu keep their saved state.
                if (openMenu != null && openMenu.IsOpen && openMenu.previousState == InputManager.InputState.GeneralMenu &&
                    openMenu.InputState != InputManager.InputState.GeneralMenu)
                    openMenu.previousState = state;
            }
        }

        // The game's crafting window, or any other vanilla menu that runs in GeneralMenu
        static bool VanillaGeneralMenuOpen()
        {
            if (CraftManager.Instance != null && CraftManager.Instance.craftMenu != null && CraftManager.Instance.craftMenu.IsOpen)
                return true;
            foreach (var menu in Object.FindObjectsByType(typeof(BaseMenu), FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var openMenu = menu as BaseMenu;
                if (openMenu != null && openMenu.IsOpen && openMenu.InputState == InputManager.InputState.GeneralMenu)
                    return true;
            }
            return false;
        }
    }

    // A vanilla BaseMenu saves the current state into PreviousState when it opens and restores it when it
    // closes. Opening while the state is GeneralMenu behind one of this mod's windows would save GeneralMenu;
    // the postfix replaces it with the resting state and arms the guard.
    [HarmonyPatch(typeof(BaseMenu), nameof(BaseMenu.HandleInput))]
    static class BaseMenuHandleInputPatch
    {
        /// <summary>
        /// Evaluated before HandleInput runs, while the current state is still the one the menu is
        /// about to save.
        /// </summary>
        static void Prefix(bool _Show, out bool __state)
        {
            __state = false;
            try
            {
                __state = _Show && InputManager.Instance != null &&
                          InputManager.Instance.CurrentInputState == InputManager.InputState.GeneralMenu &&
                          InputGuard.OurWindowOpen();
            }
            catch { }
        }

        static void Postfix(BaseMenu __instance, bool __state)
        {
            if (!__state) return;
            try
            {
                if (__instance.previousState == InputManager.InputState.GeneralMenu && __instance.InputState != InputManager.InputState.GeneralMenu) // it opened
                {
                    // Arming the guard lets it catch menus that are reached later rather than
                    // through this patch.
                    __instance.previousState = InputGuard.GameplayState();
                    InputGuard.MarkPending();
                }
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Gnomes: não consegui ajustar o menu do jogo: " + ex.Message); }
        }
    }

}
