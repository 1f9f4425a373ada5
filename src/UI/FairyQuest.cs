/*
 * Drives two pieces of UI around the current FairyEntity: a pulsing exclamation glyph drawn in
 * OnGUI while a hat waits to be delivered, and a speech bubble raised through SpeechEvents
 * callbacks. Update resets per-fairy state when the instance changes, then TickMarker eases the
 * fade and the distance-based sprite scale that OnGUI reads to place the glyph. TickSpeech picks a
 * line from ClientState, drops it when a mod window is open or the player is out of range, and
 * keeps that line's child anchor above her head, lifted by the glyph's current rise. The hide
 * callback is keyed by the shown anchor, so HideSpeech runs before any new line is shown.
 */
using System;
using Catedral;
using Gnomes.Net;
using Gnomes.World;
using UnityEngine;
using UnityEngine.Events;

namespace Gnomes.UI
{
    /// <summary>
    /// Fairy chores: a gold exclamation floats above her head for as long as a hat
    /// is waiting to be delivered to her, and her speech bubble tells the player
    /// what to do next.
    /// </summary>
    internal class FairyQuest : MonoBehaviour
    {
        /// <summary>
        /// Gold tint of the ring under the glyph; OnGUI swaps in its own alpha each frame.
        /// </summary>
        internal static readonly Color GlowColor = new Color(1f, 0.86f, 0.45f, 1f);
        const float WorldHeight = 0.9f;
        const float MinArtScale = 2f;
        const float MaxArtScale = 4f;
        const float Gap = 0.22f;           // air between her head and the glyph's foot
        internal const float BobSpeed = 2.4f;    // the bob's angular speed
        internal const float PulseSpeed = 3.2f;  // the glow's angular speed

        const float BobArt = 1f;
        const float FadeInSeconds = 0.3f;
        const float FadeOutSeconds = 0.2f;
        const float AimAlpha = 0.35f;  // the marker's alpha while its rect holds the viewport's center, with an edge pad either way
        const float AimPad = 6f;
        FairyEntity _fairy;
        bool _want;
        /// <summary>
        /// Fade progress from 0 to 1, moved at 1/FadeInSeconds or 1/FadeOutSeconds per second.
        /// </summary>
        float _shown;
        float _scale;        // the sprite's uniform GUI scale right now, shrunk with distance
        float _targetScale;  // the scale for the current distance
        /// <summary>
        /// Multiplier on the glyph's alpha, eased toward AimAlpha while the screen center sits on
        /// it and back to 1 otherwise.
        /// </summary>
        float _aim = 1f;

        // Her speech bubble: shown once she's roughly in front of the player within ten
        // meters (a step farther hides it, a step back inside shows it again) and no
        // other mod window is open.
        const float SpeechDistance = 10f;
        const float SpeechAngle = 60f;
        const float SpeechSecondsPerLetter = 0.03f;
        const int SpeechMaxWidth = 338;
        /// <summary>
        /// Leave limits are looser than enter limits, so a player standing on the border doesn't
        /// make the bubble flicker.
        /// </summary>
        const float SpeechLeaveDistance = 10.5f;
        const float SpeechLeaveAngle = 70f;
        const float SpeechMargin = 0.1f;
        const float BubbleLift = 2.5f;
        const float BubbleFarDistance = 20f;
        const float BubbleFarScale = 0.25f;
        /// <summary>
        /// Line indices also index _speechAnchors, giving each line its own anchor.
        /// </summary>
        const int LineBringHat = 0, LineGiveHat = 1;
        readonly Transform[] _speechAnchors = new Transform[2];
        Hud _speechHud;
        /// <summary>
        /// -1 means no bubble is up; _speechPt records the language it was shown in.
        /// </summary>
        int _speechLine = -1;
        bool _speechPt = true;

        void Awake()
        {
            // Skips Unity's layout pass; OnGUI only draws into explicit rects.
            useGUILayout = false;
            CreateSpeechAnchors();
        }

        /// <summary>
        /// Drops the bubble so it doesn't linger on an anchor once this component stops ticking.
        /// </summary>
        void OnDisable() => HideSpeech();

        void Update()
        {
            var fairy = FairyEntity.Current;
            if (fairy != _fairy)
            {
                // The bubble belongs to the old fairy; zeroing the scale makes TickMarker snap to
                // the new target instead of easing from a stale size.
                HideSpeech();
                _fairy = fairy;
                _shown = 0;
                _scale = _targetScale = 0;
            }
            var cam = fairy != null ? GnomeCamera.Get() : null;
            // Capped so a frame hitch can't finish a fade in one step.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            TickMarker(fairy, cam, dt);
            TickSpeech(fairy, cam);
        }

        void TickMarker(FairyEntity fairy, Camera cam, float dt)
        {
            _want = fairy != null && ClientState.AnyHatToDeliver;
            // At 60 fps a fade-in steps about 0.056 per frame, about 18 frames to full.
            _shown = Mathf.MoveTowards(_shown, _want ? 1 : 0,
                dt / (_want ? FadeInSeconds : FadeOutSeconds));
            if (_shown <= 0 || fairy == null || cam == null)
                return;
            // Distance along the camera's view axis; behind or nearly at the camera, the last
            // scale is kept.
            float depth = Vector3.Dot(MarkerFoot(fairy) - cam.transform.position, cam.transform.forward);
            if (depth <= 0.1f)
                return;
            // 1080 rows give 1, 2160 give 2; 720 rows give 0.67, raised to 0.7, for which the
            // range is 2 to 3.
            float dpu = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
            // For dpu 1 the scale range is 2 to 4; for dpu 2 it is 4 to 8. minScale is the lower
            // bound and maxScale the upper bound.
            float minScale = Mathf.Max(MinArtScale, Mathf.Round(MinArtScale * dpu));
            float maxScale = Mathf.Max(minScale, Mathf.Round(MaxArtScale * dpu));
            // At 1080 rows, 60° field of view and 5 m the density is about 187 px/m, so 0.9 * 187
            // / 20 ≈ 8.4, clamped to 4; at 20 m it is about 2.1.
            float target = Mathf.Clamp(
                WorldHeight * PixelsPerMeter(cam, depth) / 20f, minScale, maxScale);
            // Retargets only on a change above 0.6 and rounds to a whole scale, so a target
            // hovering near 2.5 doesn't flip between 2 and 3 every frame.
            if (_targetScale <= 0 || Mathf.Abs(target - _targetScale) > 0.6f)
                _targetScale = Mathf.Clamp(Mathf.Round(target), minScale, maxScale);
            // The first frame after a reset snaps; later frames ease at 12 scale units per second.
            _scale = _scale <= 0 ? _targetScale
                : Mathf.MoveTowards(_scale, _targetScale, dt * 12);
        }

        void OnGUI()
        {
            if (_shown <= 0 || _scale <= 0 || _fairy == null
                || Event.current.type != EventType.Repaint) return;
            // The glyph is hidden whenever the cursor is visible.
            if (Cursor.visible) return;
            var cam = GnomeCamera.Get();
            if (cam == null) return;
            Vector3 sp = cam.WorldToScreenPoint(MarkerFoot(_fairy));
            if (sp.z <= 0.1f) return;
            // Growing, BackOut overshoots to about 1.1 near _shown 0.58; shrinking, the size falls
            // linearly from full to 0.7.
            float shrink = _want ? BackOut(_shown) : Mathf.Lerp(0.7f, 1f, _shown);
            // A 9 by 20 unit glyph; at scale 3 and full size it is 27 by 60 pixels.
            float w = Mathf.Round(9 * _scale * shrink);
            float h = Mathf.Round(20f * _scale * shrink);
            if (w < 1 || h < 1) return;
            float now = Time.unscaledTime;
            // The bob lifts the glyph 0 to 2 * BobArt * scale pixels, 0 to 6 at scale 3.
            float bob = Mathf.Round((1 + Mathf.Sin(now * BobSpeed)) * BobArt * _scale);
            // GUI y runs down from the top while screen points run up, so the rect's bottom edge
            // sits at the foot minus the bob.
            var rect = new Rect(Mathf.Round(sp.x - w / 2),
                Mathf.Round(Screen.height - sp.y - h - bob),
                w, h);
            // Culled only once it lies more than its own height off screen.
            if (rect.xMax < -h || rect.x > Screen.width + h
                || rect.yMax < -h || rect.y > Screen.height + h) return;
            float gx = Screen.width * 0.5f, gy = Screen.height * 0.5f;
            bool aim = gx > rect.x - AimPad && gx < rect.xMax + AimPad
                && gy > rect.y - AimPad && gy < rect.yMax + AimPad;
            _aim = Mathf.MoveTowards(_aim, aim ? AimAlpha : 1f,
                Mathf.Min(Time.unscaledDeltaTime, 0.1f) * 5);
            // Fading in, alpha is full once _shown reaches 0.4; fading out it follows _shown.
            float alpha = (_want ? Mathf.Clamp01(_shown * 2.5f) : _shown) * _aim;
            // The gold ring's pulse, drawn under the glyph.
            GUI.depth = 11;
            var prev = GUI.color;
            GUI.color = Color.white;
            float pulse = Pulse(now);
            // The ring spans 1.9 to 2.2 glyph heights, centered on the glyph.
            float ringW = h * (1.9f + 0.3f * pulse);
            Ui.Glow(new Rect(rect.center.x - ringW / 2, rect.center.y - ringW / 2,
                    ringW, ringW), new Color(GlowColor.r, GlowColor.g, GlowColor.b, (0.3f + 0.2f * pulse) * alpha));
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(rect, PixelArt.Exclaim, ScaleMode.StretchToFill, true);
            // Restores the tint so later GUI drawing is unaffected.
            GUI.color = prev;
        }

        /// <summary>
        /// Ranges 0 to 1.
        /// </summary>
        internal static float Pulse(float now) => 0.5f + 0.5f * Mathf.Sin(now * PulseSpeed);

        static Vector3 HeadTop(FairyEntity fairy) => fairy.BodyWorld + Vector3.up * 0.7525f;

        static Vector3 MarkerFoot(FairyEntity fairy) => HeadTop(fairy) + Vector3.up * Gap;

        // The glyph's world rise over a column's pixel density at its depth.
        float MarkerRise(float pixelsPerMeter)
        {
            if (_shown <= 0 || _scale <= 0) return 0;
            // World meters the glyph takes above her head; at scale 3 and 187 px/m, 0.22 + 66 /
            // 187 ≈ 0.57 m at full fade.
            return _shown * (Gap + 22 * _scale / pixelsPerMeter);
        }

        static float PixelsPerMeter(Camera cam, float depth)
        {
            // Orthographic cameras use a fixed 60°; the clamp keeps the tangent finite.
            float fov = cam.orthographic ? 60f : Mathf.Clamp(cam.fieldOfView, 20, 150);
            return Screen.height / (2 * Mathf.Max(0.1f, depth) * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad));
        }

        internal static float BackOut(float t)
        {
            // Ease-out with overshoot: t 0 gives 0, t 1 gives 1, and the peak is about 1.1 near t
            // 0.58.
            t = Mathf.Clamp01(t) - 1;
            return 1 + 2.70158f * t * t * t + 1.70158f * t * t;
        }

        /// <summary>
        /// Any index other than LineGiveHat yields the bring-hat text; Lang.T picks Portuguese or
        /// English.
        /// </summary>
        static string SpeechLine(int line) => line == LineGiveHat
            ? Lang.T("Você achou um chapéu! Me entregue que eu invoco o gnomo.",
                "You found a hat! Hand it to me and I'll summon the gnome.")
            : Lang.T("Os monstros lançaram magia em meus companheiros, prendendo a alma de cada um no próprio chapéu. Mate os monstros para recuperar os chapéus e traga-os a mim, e eu chamarei de volta o dono de cada alma presa neles.",
                "The monsters cast a spell on my companions, binding each one's soul inside its own hat. Kill the monsters to take the hats back, bring them to me, and I will call home the owner of every soul trapped in them.");

        void CreateSpeechAnchors()
        {
            for (int i = 0; i < _speechAnchors.Length; i++)
            {
                var go = new GameObject("Gnomes_FairySpeech" + i);
                // Children of this object, so they are destroyed with it.
                go.transform.SetParent(transform, false);
                _speechAnchors[i] = go.transform;
            }
        }

        void TickSpeech(FairyEntity fairy, Camera cam)
        {
            var hud = Hud.Instance;
            // A new Hud forgets the shown line without a hide call, as that bubble belonged to the
            // old HUD.
            if (hud != _speechHud)
            {
                _speechHud = hud;
                _speechLine = -1;
            }
            int line = fairy != null && hud != null ? CurrentLine() : -1;
            // Passes whether a bubble is up so SpeechInRange applies the looser leave limits.
            if (line >= 0 && (ModWindowOpen() || !SpeechInRange(fairy, _speechLine >= 0)))
                line = -1;
            // After a language switch the bubble is hidden, so the comparison below sees -1 and
            // reshows it in the new language this frame.
            if (_speechLine >= 0 && _speechPt != Lang.Pt)
                HideSpeech();
            if (line != _speechLine)
            {
                HideSpeech();
                // With no listener, _speechLine stays -1 and showing is retried each frame.
                if (line >= 0 && SpeechEvents.OnShowSpeechBubble != null)
                {
                    PlaceSpeechAnchor(fairy, cam, _speechAnchors[line]);
                    _speechLine = line;
                    ShowSpeech(line);
                }
            }
            else if (_speechLine >= 0)
                PlaceSpeechAnchor(fairy, cam, _speechAnchors[_speechLine]);
        }

        static int CurrentLine()
        {
            // No team gives no line; a deliverable hat wins; otherwise the bring-hat line shows
            // while any gnome kind is locked, and nothing once all are unlocked.
            if (!ClientState.HasTeam)
                return -1;
            if (ClientState.AnyHatToDeliver)
                return LineGiveHat;
            foreach (var kind in GnomeNet.AllKinds)
                if (!ClientState.GnomeUnlocked(kind))
                    return LineBringHat;
            return -1;
        }

        static bool SpeechInRange(FairyEntity fairy, bool shown)
        {
            var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            if (player == null)
                return false;
            var delta = player.transform.position - fairy.transform.position;
            float limit = shown ? SpeechLeaveDistance : SpeechDistance;
            if (delta.sqrMagnitude > limit * limit)
                return false;
            // While she twirls, casts or summons, the angle test is skipped: a bubble already up
            // stays and a hidden one doesn't appear.
            if (fairy.Twirling || fairy.Casting || fairy.Summoning)
                return shown;
            delta.y = 0;
            // Within 0.2 m horizontally the angle is meaningless, so she counts as facing the
            // player.
            if (delta.sqrMagnitude < 0.04f)
                return true;
            var facing = fairy.FacingWorld;
            facing.y = 0;
            // Opens within 60° of her facing and stays open out to 70°.
            return Vector3.Angle(facing, delta) <= (shown ? SpeechLeaveAngle : SpeechAngle);
        }

        static bool ModWindowOpen() =>
            (ShopWindow.Instance != null && ShopWindow.Instance.IsOpen)
            || (StashWindow.Instance != null && StashWindow.Instance.IsOpen)
            || (DialogWindow.Instance != null && DialogWindow.Instance.IsOpen);

        void PlaceSpeechAnchor(FairyEntity fairy, Camera cam, Transform anchor)
        {
            Vector3 head = HeadTop(fairy);
            Vector3 eye = head;
            float rise = SpeechMargin;
            if (cam != null)
            {
                eye = cam.transform.position;
                float depth = Vector3.Dot(head - eye, cam.transform.forward);
                if (depth > 0.1f)
                    rise += MarkerRise(PixelsPerMeter(cam, depth));
            }
            Vector3 contact = head + Vector3.up * rise;
            // The scale depends on the anchor's distance, which depends on the scale, so one
            // estimate is refined once; at 10 m from the eye the scale is 0.625 and the drop
            // 1.5625 m.
            Vector3 firstEstimate = contact - Vector3.up * (BubbleLift * BubbleScale(eye, contact));
            anchor.position = contact - Vector3.up * (BubbleLift * BubbleScale(eye, firstEstimate));
        }

        static float BubbleScale(Vector3 eye, Vector3 at) =>
            Mathf.Lerp(1f, BubbleFarScale, Mathf.InverseLerp(0, BubbleFarDistance, Vector3.Distance(eye, at)));

        void ShowSpeech(int line)
        {
            try
            {
                // Stored so TickSpeech can notice a later language switch.
                _speechPt = Lang.Pt;
                SpeechEvents.OnShowSpeechBubble?.Invoke(_speechAnchors[line], SpeechLine(line),
                    SpeechSecondsPerLetter, SpeechMaxWidth);
            }
            catch (Exception e) { Ui.LogOnce("balão da fada", e); }
        }

        void HideSpeech()
        {
            if (_speechLine < 0)
                return;
            var anchor = _speechAnchors[_speechLine];
            // Cleared before the callback so a throwing listener can't leave the bubble marked as
            // shown.
            _speechLine = -1;
            try { SpeechEvents.OnHideSpeechBubble?.Invoke(anchor); }
            catch (Exception e) { Ui.LogOnce("balão da fada", e); }
        }

    }
}
