using System;
using System.Collections.Generic;
using Gnomes.Net;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Gnomes.World;

/// <summary>
/// Client-side feedback for the King's magic shield.
/// <para>
/// A shaded bubble around the King thins as the shield weakens and lights up
/// toward the nearest enemy on a hit.  When the shield breaks, the bubble
/// bursts outward.  When the shield comes back, it regrows.  A fairy carries
/// each heal and restore to the King as a spell: a charge at her staff tip,
/// an orb flying to him, and a burst where it lands.  While the shield is
/// broken, a glow, a turning ring and rising motes mark him.
/// </para>
/// <para>
/// HUD bar: a thin UI-Toolkit bar placed right above the King's HP bar.  It
/// shows the shield fraction, the repair progress while the shield is broken,
/// and a white flash on hits and breaks.
/// </para>
/// <para>
/// Everything is built lazily.  The 3D objects live under their own root, and
/// nothing is added to the King himself.
/// </para>
/// </summary>
[DefaultExecutionOrder(670)]
internal sealed class KingShieldFx : MonoBehaviour
{
    // --- local HUD bar -----------------------------------------------------

    private const float BarGap = 3f;   // px between the shield bar and the King's HP bar below it

    private VisualElement _barContainer; // the King health bar's container at attach time
    private VisualElement _barTrack;     // box holding the King's HP bar - layout reference
    private VisualElement _bar;          // the shield bar, as wide as the HP bar
    private VisualElement _barFill;      // shield power (blue)
    private VisualElement _barShine;     // light band along the top of the fill
    private VisualElement _barRestore;   // repair progress (green)
    private VisualElement _barFlash;     // hit / break flash (white)
    private EventCallback<GeometryChangedEvent> _onTrackGeometry;
    /// <summary>
    /// Set by the layout reference's geometry callback; LayoutBar clears it once that box has a
    /// usable size.
    /// </summary>
    private bool _barLayoutDirty;
    private int _barFillKey = -1;        // last quantized fill
    private int _barRestoreKey = -2;     // repair progress, -1 = hidden
    private int _barFlashKey = -1;       // last quantized flash
    private bool _barShown;
    private float _nextBarAttach;
    private bool _barLogged;

    private static readonly Color BarBack = new Color(0.03f, 0.04f, 0.07f, 0.78f);
    private static readonly Color BarBorder = new Color(0.01f, 0.02f, 0.04f, 0.95f);
    private static readonly Color BarFill = new Color(0.31f, 0.71f, 0.94f, 1f);
    private static readonly Color BarShine = new Color(0.74f, 0.95f, 1f, 0.90f);
    private static readonly Color BarRestore = new Color(0.42f, 1.00f, 0.55f, 1f);

    // --- colours -----------------------------------------------------------

    private static readonly Color Mana = new Color(0.48f, 0.85f, 1f, 1f);
    private static readonly Color ManaLight = new Color(0.74f, 0.95f, 1f, 1f);
    private static readonly Color ManaViolet = new Color(0.78f, 0.53f, 1f, 1f);
    private static readonly Color AuraGreen = new Color(0.42f, 1f, 0.55f, 1f);
    private static readonly Color AuraLight = new Color(0.8f, 1f, 0.78f, 1f);

    // --- bubble: a subdivided icosahedron shaded per face --------------------

    private const int Subdivisions = 2;
    private const float RimPower = 2.6f;
    private const float RimAlpha = 0.85f;
    private const float FaceAlpha = 0.10f;
    private const float ShimmerAlpha = 0.28f;
    private const float HitFlashAlpha = 0.9f;
    private const float SpinSpeed = 5f;           // deg/sec of the bubble's slow spin
    private const float AlphaSteps = 12f;         // alpha quantisation steps
    private const float ColorsNear = 1f / 12f;    // colour rebuild interval near the camera
    private const float ColorsFar = 0.2f;         // colour rebuild interval far from the camera
    private const float ColorsFlash = 1f / 30f;   // colour rebuild interval while a flash or burst plays
    private const float ColorsTurn = 0.9995f;     // view turn that forces a colour rebuild
    private const float InsideBody = 0.26f;       // face alpha with the camera inside the bubble
    private const float InsideAlpha = 0.5f;
    private const float HitProbeRange = 8f;       // enemy search range beyond the bubble's radius
    private GameObject _bubbleGo;
    private Transform _bubbleT;
    private MeshRenderer _bubbleR;
    /// <summary>
    /// -1 forces the first alpha write on a new renderer.
    /// </summary>
    private float _bubbleAlpha = -1f;
    private float _nextBubbleColors;       // no colour rebuild before this
    private bool _bubbleBurst;             // was the break burst drawn last frame
    private Vector3 _lastColorView;        // view direction the colours were built for
    /// <summary>
    /// Kept in world space and turned into bubble space on each colour rebuild.
    /// </summary>
    private Vector3 _hitDir = Vector3.forward;
    private static Mesh _bubbleMesh;
    private static Material _bubbleMaterial;
    private static Vector3[] _bubbleFaces;
    private static Color32[] _bubbleColors;
    private static int[] _bubbleTris;
    private static bool _bubbleTried;
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int TintId = Shader.PropertyToID("_TintColor");
    private static readonly int CullId = Shader.PropertyToID("_Cull");
    private static readonly int RendererColorId = Shader.PropertyToID("_RendererColor");
    private static readonly int FlipId = Shader.PropertyToID("_Flip");
    /// <summary>
    /// Shared by all instances and cleared after each probe.
    /// </summary>
    private static readonly Collider[] HitProbe = new Collider[256];
    private static int _enemyMask = -1;   // resolved lazily on the first hit

    // --- measurements and timing -------------------------------------------

    private const float Margin = 0.4f;
    private const float MinRadius = 1f;
    private const float MaxRadius = 6f;
    private const float FarDistance = 110f;
    private const float SparkDistance = 45f;
    private const float BreakSeconds = 0.45f;
    private const float RestoreSeconds = 0.55f;
    private const float HitSeconds = 0.3f;
    private const float HealPulseSeconds = 0.8f;
    private const float MoteInterval = 0.12f;
    private const int TextureSize = 64;

    private King _king;
    private Vector3 _centerLocal;
    private Vector3 _groundLocal;
    private float _radius = 1.6f;
    private int _seenVersion = -1;
    private float _lastHp = -1f;
    /// <summary>
    /// The -100 timestamps lie far in the past, so no effect is playing at start.
    /// </summary>
    private float _seenBreak = -100f;
    private float _seenRestore = -100f;
    private float _seenHeal = -100f;
    private float _hitAt = -100f;
    private float _breakAt = -100f;
    private float _restoreAt = -100f;
    private float _healAt = -100f;
    private bool _shieldUp;
    private bool _sawNoShield;
    private float _backInTotal;
    private float _breakRadius;
    private float _nextMote;

    // 3D feedback (best effort) ------------------------------------------------

    // built once, shared by every instance; hideFlags survive scene switches
    private static Material _material;
    private static Sprite _ringSprite;
    private static Sprite _glowSprite;
    private static bool _assetsTried;

    private GameObject _root;
    private SpriteRenderer _glow;
    private SpriteRenderer _ring;
    private bool _worldShown = true;

    // --- HUD bar -----------------------------------------------------------

    private void TickBar(bool active, bool broken, float fraction, float restore, float flash)
    {
        var hud = Hud.Instance;
        var healthBar = hud != null ? hud.UIKingHealthBar : null;
        var container = healthBar != null ? healthBar.Container : null;
        // The bar is dropped when the HUD swapped its container, the panel went away, or the bar
        // was moved out. It is rebuilt below.
        if (_bar != null && (container != _barContainer || _bar.panel == null || _bar.parent != container))
            DetachBar();
        if (!active || container == null)
        {
            ShowBar(false);
            return;
        }
        if (_bar == null)
        {
            // Attach attempts are throttled to one every two seconds of unscaled time, including
            // the first one after a detach.
            if (Time.unscaledTime < _nextBarAttach) return;
            _nextBarAttach = Time.unscaledTime + 2f;
            AttachBar(container);
        }
        // Until the HP bar has a real size, the bar stays hidden rather than sitting at a wrong
        // place.
        if (_barLayoutDirty && !LayoutBar())
        {
            ShowBar(false);
            return;
        }
        ShowBar(true);

        // Styles are written only when the quantised value changes. Fill moves in 0.1% steps:
        // fraction 0.4567 becomes key 457 and width 45.7%. A broken shield shows an empty fill.
        int fill = broken ? 0 : Mathf.RoundToInt(Mathf.Clamp01(fraction) * 1000f);
        if (fill != _barFillKey)
        {
            _barFillKey = fill;
            _barFill.style.width = Length.Percent(fill / 10f);
        }
        // -1 stands for hidden, which is why the field starts at -2: the first call always sets
        // display.
        int restoreKey = broken ? Mathf.RoundToInt(Mathf.Clamp01(restore) * 1000f) : -1;
        if (restoreKey != _barRestoreKey)
        {
            _barRestoreKey = restoreKey;
            _barRestore.style.display = restoreKey < 0 ? DisplayStyle.None : DisplayStyle.Flex;
            if (restoreKey >= 0) _barRestore.style.width = Length.Percent(restoreKey / 10f);
        }
        // Flash uses 20 steps and at most 0.8 opacity: flash 0.5 gives key 10 and opacity 0.4.
        int flashKey = Mathf.RoundToInt(Mathf.Clamp01(flash) * 20f);
        if (flashKey != _barFlashKey)
        {
            _barFlashKey = flashKey;
            _barFlash.style.opacity = flashKey / 20f * 0.8f;
        }
    }

    private void AttachBar(VisualElement container)
    {
        // The layout reference is the main HP bar's parent when it can be found, otherwise the
        // whole container.
        var main = container.Q<VisualElement>("KingHealthMainBar");
        var track = main != null && main.parent != null ? main.parent : container;

        _bar = Box("GnomesKingShieldBar", BarBack);
        _bar.style.position = Position.Absolute;
        _bar.style.overflow = Overflow.Hidden;
        var style = _bar.style;
        // The bar is absolutely positioned in the container and clips its fill; LayoutBar sets its
        // rect.
        style.borderTopWidth = style.borderBottomWidth = style.borderLeftWidth = style.borderRightWidth = 1f;
        style.borderTopColor = style.borderBottomColor = style.borderLeftColor = style.borderRightColor = BarBorder;
        _bar.style.display = DisplayStyle.None;

        _barFill = Box("GnomesKingShieldFill", BarFill);
        Stretch(_barFill, true);
        _barFill.style.width = Length.Percent(0f);

        _barShine = Box("GnomesKingShieldShine", BarShine);
        _barShine.style.position = Position.Absolute;
        _barShine.style.left = 0f;
        _barShine.style.right = 0f;
        _barShine.style.top = 0f;
        _barShine.style.height = Length.Percent(34f);
        _barFill.Add(_barShine);

        _barRestore = Box("GnomesKingShieldRestore", BarRestore);
        _barRestore.style.position = Position.Absolute;
        _barRestore.style.left = 0f;
        _barRestore.style.bottom = 0f;
        _barRestore.style.height = Length.Percent(40f);
        _barRestore.style.width = Length.Percent(0f);
        _barRestore.style.display = DisplayStyle.None;

        _barFlash = Box("GnomesKingShieldFlash", Color.white);
        Stretch(_barFlash, false);
        _barFlash.style.opacity = 0f;

        _bar.Add(_barFill);
        _bar.Add(_barRestore);
        _bar.Add(_barFlash);
        container.Add(_bar);
        _barContainer = container;
        _barTrack = track;

        // The delegate is created once and kept, so UnregisterCallback removes the same instance
        // after a reattach.
        if (_onTrackGeometry == null) _onTrackGeometry = _ => _barLayoutDirty = true;
        _barTrack.RegisterCallback(_onTrackGeometry);
        _barLayoutDirty = true;
        _barShown = false;
        // The caches are reset so the next TickBar writes every style of the new elements.
        _barFillKey = _barFlashKey = -1;
        _barRestoreKey = -2;

        // Logged once per instance, not on every reattach.
        if (!_barLogged)
        {
            _barLogged = true;
            Plugin.Log.LogInfo("Gnomes: barra do escudo do Rei presa em cima de '" + track.name + "'.");
        }
    }

    /// <summary>Places the bar just above the HP bar's box.  False while that box has no usable size yet.</summary>
    private bool LayoutBar()
    {
        var world = _barTrack.worldBound;
        // worldBound reads NaN or a zero size before the first layout pass. The dirty flag stays
        // set, and the next frame tries again.
        if (float.IsNaN(world.width) || float.IsNaN(world.height) || world.width <= 1f || world.height <= 0.5f) return false;
        var local = _barContainer.WorldToLocal(world);
        if (float.IsNaN(local.width) || local.width <= 1f) return false;
        // Height is 45% of the HP bar, rounded and kept in 5..10 px. An HP bar 16 px tall gives 7
        // px, and the bar's top then sits 10 px above the HP bar's top.
        float height = Mathf.Clamp(Mathf.Round(local.height * 0.45f), 5f, 10f);
        _bar.style.left = local.x;
        _bar.style.width = local.width;
        _bar.style.height = height;
        _bar.style.top = local.y - height - BarGap;
        _barLayoutDirty = false;
        return true;
    }

    private void ShowBar(bool show)
    {
        if (_bar == null || show == _barShown) return;
        _barShown = show;
        _bar.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void DetachBar()
    {
        if (_barTrack != null && _onTrackGeometry != null)
        {
            // Failures here are swallowed, so teardown always reaches the reset below.
            try { _barTrack.UnregisterCallback(_onTrackGeometry); }
            catch { }
        }
        if (_bar != null)
        {
            try { _bar.RemoveFromHierarchy(); }
            catch { }
        }
        _bar = _barFill = _barShine = _barRestore = _barFlash = null;
        _barContainer = _barTrack = null;
        _barShown = false;
    }

    private static VisualElement Box(string name, Color color)
    {
        // Ignoring picking keeps the bar from taking pointer events from the HUD under it.
        return new VisualElement
        {
            name = name,
            pickingMode = PickingMode.Ignore,
            style = { backgroundColor = color },
        };
    }

    /// <summary>
    /// leftOnly leaves the right edge free, so width alone sets how much is filled.
    /// </summary>
    private static void Stretch(VisualElement e, bool leftOnly)
    {
        e.style.position = Position.Absolute;
        e.style.left = 0f;
        e.style.top = 0f;
        e.style.bottom = 0f;
        if (!leftOnly) e.style.right = 0f;
    }

    // --- bubble ------------------------------------------------------------

    /// <summary>
    /// Draws the bubble: it thins with the shield, flickers when low, bursts
    /// outward on a break and regrows after a restore.  False when nothing is drawn.
    /// </summary>
    private bool DrawBubble(float now, Vector3 center, Camera cam, float distance, float far, bool broken, float hit)
    {
        float radius = _radius;
        float size, alpha;
        bool burst = false;
        float regrow = 0f;
        // While a restore is pending (held or still flying), no bubble is drawn even though the
        // shield is up. It appears once FlushSummon sets _restoreAt.
        if (_summonPending) return false;   // the bubble waits for the repair light to land

        float breakT = (now - _breakAt) / BreakSeconds;
        if (breakT >= 0f && breakT < 1f)
        {
            // Quadratic ease-out over BreakSeconds: at breakT 0.5 the shell has covered 75% of the
            // way to the burst size.
            float grow = 1f - (1f - breakT) * (1f - breakT);
            // The burst grows by at least half a metre, even when the break radius is smaller than
            // the bubble.
            size = Mathf.Lerp(radius, Mathf.Max(radius + 0.5f, _breakRadius), grow);
            // Fades from 0.9 to 0 over the burst: at breakT 0.5 it is 0.9 × 0.5^1.6 ≈ 0.30.
            alpha = Mathf.Pow(1f - breakT, 1.6f) * 0.9f;
            burst = true;
        }
        else
        {
            // Outside the burst window, a broken shield draws no bubble; the glow and ring in
            // DrawWorld mark it instead.
            if (broken) return false;
            float fraction = ClientState.ShieldFraction;
            // Base alpha runs from 0.34 at an empty shield to 0.80 at full, with a slow ±3%
            // breathing. For example, fraction 0.5 gives 0.57.
            alpha = (0.34f + 0.46f * fraction) * (0.94f + 0.06f * Mathf.Sin(now * 2.1f));
            // Below 30% the bubble flickers fast, losing up to 40% of its alpha.
            if (fraction < 0.3f) alpha *= 0.8f + 0.2f * Mathf.Sin(now * 21f);
            alpha += hit * 0.25f;
            float restoreT = (now - _restoreAt) / RestoreSeconds;
            if (restoreT >= 0f && restoreT < 1f)
            {
                regrow = 1f - restoreT;
                // Grows from 2% of the radius with an overshoot. EaseOutBack peaks near 1.1 at
                // restoreT 0.6, so the shell briefly exceeds its radius before it settles.
                size = radius * Mathf.LerpUnclamped(0.02f, 1f, EaseOutBack(restoreT));
                // The normal alpha fades in over the first 1/3.5 ≈ 0.29 of the regrow, while an
                // extra flash of up to 0.55 fades out quadratically.
                alpha = alpha * Mathf.Clamp01(restoreT * 3.5f) + regrow * regrow * 0.55f;
            }
            else size = radius;
        }

        // Within 0.5 to 1.3 bubble sizes of the centre, alpha drops toward half, so a camera near
        // or inside the shell is not filled by it.
        alpha *= Mathf.Lerp(0.5f, 1f, Smooth(size * 0.5f, size * 1.3f, distance));
        alpha = Mathf.Clamp01(alpha * far);
        if (alpha <= 0.004f || !EnsureBubble()) return false;

        _bubbleT.SetPositionAndRotation(center, Quaternion.Euler(18f, now * SpinSpeed, 0f));
        _bubbleT.localScale = new Vector3(size, size, size);
        SetBubbleAlpha(alpha);

        var view = distance > 0.01f ? (cam.transform.position - center) / distance : Vector3.forward;
        // Colours are rebuilt on a timer, when the burst starts or ends, or when the view has
        // turned by more than about 1.8° (cos 0.9995).
        if (now >= _nextBubbleColors || burst != _bubbleBurst || Vector3.Dot(view, _lastColorView) < ColorsTurn)
        {
            bool lively = burst || hit > 0f || regrow > 0f;
            // 30 rebuilds a second while anything animates, 12 near the camera, and 5 beyond
            // SparkDistance.
            _nextBubbleColors = now + (lively ? ColorsFlash : distance > SparkDistance ? ColorsFar : ColorsNear);
            _lastColorView = view;
            UpdateBubbleColors(now, cam, burst, hit);
        }
        _bubbleBurst = burst;
        _bubbleR.enabled = true;
        return true;
    }

    private void HideBubble()
    {
        if (_bubbleR != null && _bubbleR.enabled) _bubbleR.enabled = false;
    }

    private void SetBubbleAlpha(float alpha)
    {
        // The material is static and shared by every instance, so this alpha applies to all
        // bubbles. Changes under 0.002 are skipped, and the -1 start forces the first write.
        if (_bubbleMaterial == null || Mathf.Abs(alpha - _bubbleAlpha) < 0.002f) return;
        _bubbleAlpha = alpha;
        var color = new Color(1f, 1f, 1f, alpha);
        // The tint goes to whichever colour property the shader exposes.
        if (_bubbleMaterial.HasProperty(ColorId)) _bubbleMaterial.SetColor(ColorId, color);
        if (_bubbleMaterial.HasProperty(BaseColorId)) _bubbleMaterial.SetColor(BaseColorId, color);
        if (_bubbleMaterial.HasProperty(TintId)) _bubbleMaterial.SetColor(TintId, color);
    }

    /// <summary>
    /// Per-face colours: a bright rim, a faint face, a slow shimmer and the hit
    /// flash toward the attacker.  Faces turned away are drawn first so the
    /// transparent shell sorts back to front.
    /// </summary>
    private void UpdateBubbleColors(float now, Camera cam, bool burst, float hit)
    {
        var eye = _bubbleT.InverseTransformPoint(cam.transform.position);
        var hitDir = _bubbleT.InverseTransformDirection(_hitDir);
        var shimmer = new Vector3(Mathf.Cos(now * 0.55f), 0.5f * Mathf.Sin(now * 0.31f), Mathf.Sin(now * 0.55f)).normalized;
        // The mesh is a unit sphere scaled by the bubble size, so an eye distance below 1 in local
        // space means the camera is inside. inside then climbs toward 1 at the centre and lifts
        // the face alpha toward InsideBody.
        float inside = 1f - Mathf.Clamp01(eye.magnitude);
        float rim = burst ? 0.65f : RimAlpha;
        float face = burst ? 0.45f : Mathf.Lerp(FaceAlpha, InsideBody, inside);
        int first = 0;
        int last = _bubbleTris.Length;
        for (int i = 0; i < _bubbleFaces.Length; i++)
        {
            var normal = _bubbleFaces[i];
            var toEye = eye - normal;
            float length = toEye.magnitude;
            // This is the cosine between the face normal and the direction from the face to the
            // eye: 1 head-on, 0 at the silhouette, negative for faces turned away. With the eye
            // inside the bubble, every face comes out negative, so all of them go to the front of
            // the index list.
            float facing = length > 0.0001f ? Vector3.Dot(normal, toEye) / length : 1f;
            float edge = 1f - Mathf.Abs(facing);
            // Rim term: edge is 1 at the silhouette. With RimPower 2.6, a face at facing 0.5 gains
            // 0.85 × 0.5^2.6 ≈ 0.14, and a head-on face gains nothing.
            float a = face + rim * Mathf.Pow(edge, RimPower);

            int v = i * 3;
            int slot;
            // Faces turned away from the eye fill the index list from the front, and faces turned
            // toward it fill it from the back. Each face takes exactly one slot, so the two
            // cursors meet once every face is placed. With culling off, the far half of the shell
            // is drawn before the near half.
            if (facing < 0f)
            {
                slot = first;
                first += 3;
            }
            else
            {
                last -= 3;
                slot = last;
            }
            _bubbleTris[slot] = v;
            _bubbleTris[slot + 1] = v + 1;
            _bubbleTris[slot + 2] = v + 2;

            float sweep = Vector3.Dot(normal, shimmer);
            if (sweep > 0f)
            {
                // The sixth power keeps the shimmer to a narrow patch: a sweep of 0.8 adds 0.28 ×
                // 0.26 ≈ 0.07.
                sweep *= sweep;
                a += ShimmerAlpha * sweep * sweep * sweep;
            }

            var color = Color.Lerp(Mana, ManaLight, Mathf.Clamp01(edge * 1.2f));
            if (hit > 0f)
            {
                float toward = Vector3.Dot(normal, hitDir);
                if (toward > 0f)
                {
                    // Sixth power of the cosine toward the attacker. A face 30° off the hit
                    // direction (0.866) keeps 0.42 of the flash, and one 60° off keeps about
                    // 0.016.
                    toward *= toward;
                    toward *= toward * toward;
                    a += HitFlashAlpha * hit * toward;
                    color = Color.Lerp(color, ManaLight, hit * toward);
                }
            }
            // During the burst the colour is replaced outright, so the hit tint never shows on a
            // breaking shell.
            if (burst) color = Color.Lerp(ManaViolet, ManaLight, Mathf.Clamp01(edge * 1.4f));
            // Alpha is clamped and rounded to one of 13 levels (0, 1/12 .. 1), so rim plus flash
            // above 1 saturates.
            color.a = Steps(a, AlphaSteps);
            Color32 packed = color;
            _bubbleColors[v] = packed;
            _bubbleColors[v + 1] = packed;
            _bubbleColors[v + 2] = packed;
        }
        _bubbleMesh.SetColors(_bubbleColors);
        // The reordered index list is written back on every rebuild. false skips the bounds pass,
        // so the bounds stay those of the unit sphere set at build time.
        _bubbleMesh.SetTriangles(_bubbleTris, 0, false);
    }

    /// <summary>Points the hit flash at the nearest enemy around the King.</summary>
    private void ReadHitDirection(Vector3 center)
    {
        // Beyond FarDistance no probe runs, and the previous hit direction stays.
        if (CameraDistance(center) > FarDistance) return;
        // Forces a colour rebuild on the next bubble draw, so the flash faces the new direction.
        _nextBubbleColors = 0f;
        // The mask is looked up once. 0 means neither layer exists, and the probe is then skipped
        // for good.
        if (_enemyMask == -1) _enemyMask = LayerMask.GetMask("Enemy", "EnemyHitbox");
        if (_enemyMask == 0) return;

        // Triggers are included, so trigger-only hitboxes count. At most 256 colliders are
        // returned; any beyond that are ignored.
        int count = Physics.OverlapSphereNonAlloc(center, _radius + HitProbeRange, HitProbe, _enemyMask,
            QueryTriggerInteraction.Collide);
        float best = float.MaxValue;
        var nearest = Vector3.zero;
        for (int i = 0; i < count; i++)
        {
            var col = HitProbe[i];
            if (col == null) continue;
            var offset = col.bounds.center - center;
            float sq = offset.sqrMagnitude;
            // A collider centred on the bubble's centre gives no direction and is skipped.
            if (sq > 0.0001f && sq < best)
            {
                best = sq;
                nearest = offset;
            }
        }
        // The static buffer is cleared so it keeps no references to colliders after the probe.
        for (int i = 0; i < count; i++) HitProbe[i] = null;
        // With no enemy in range, the previous direction is kept.
        if (nearest.sqrMagnitude > 0.0001f) _hitDir = nearest.normalized;
    }

    private bool EnsureBubble()
    {
        // The bubble lives under _root and dies with it; EnsureAssets clears these references when
        // it rebuilds the root.
        if (_bubbleR != null && _bubbleGo != null) return true;
        // Needs _material from EnsureAssets, and a root to parent to.
        if (!BuildBubbleAssets() || _root == null) return false;
        _bubbleGo = new GameObject("Bubble");
        _bubbleGo.transform.SetParent(_root.transform, false);
        _bubbleGo.AddComponent<MeshFilter>().sharedMesh = _bubbleMesh;
        _bubbleR = _bubbleGo.AddComponent<MeshRenderer>();
        _bubbleR.sharedMaterial = _bubbleMaterial;
        _bubbleR.shadowCastingMode = ShadowCastingMode.Off;
        _bubbleR.receiveShadows = false;
        _bubbleR.lightProbeUsage = LightProbeUsage.Off;
        _bubbleR.reflectionProbeUsage = ReflectionProbeUsage.Off;
        _bubbleR.enabled = false;
        _bubbleT = _bubbleGo.transform;
        // A new renderer needs its alpha and colours written again, so both caches are reset.
        _bubbleAlpha = -1f;
        _nextBubbleColors = 0f;
        _lastColorView = Vector3.zero;
        return true;
    }

    private static bool BuildBubbleAssets()
    {
        if (_bubbleMesh != null && _bubbleMaterial != null) return true;
        // A failed build is not retried. The flag is static, so one failure turns the bubble off
        // for every instance.
        if (_bubbleTried) return false;
        _bubbleTried = true;
        // The bubble copies the sprite material, so it can only be built after EnsureAssets has
        // picked one.
        if (_material == null) return false;

        _bubbleMaterial = new Material(_material)
        {
            name = "Gnomes_KingShieldBubbleMaterial",
            hideFlags = HideFlags.HideAndDontSave,
            renderQueue = 3100,
        };
        if (_bubbleMaterial.HasProperty("_MainTex")) _bubbleMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (_bubbleMaterial.HasProperty("_BaseMap")) _bubbleMaterial.SetTexture("_BaseMap", Texture2D.whiteTexture);
        // A white texture leaves vertex colour times tint as the final colour.
        _bubbleMaterial.mainTexture = Texture2D.whiteTexture;
        // Culling off lets the far side of the shell show through and keeps the bubble visible
        // from inside.
        if (_bubbleMaterial.HasProperty(CullId)) _bubbleMaterial.SetInt(CullId, 0);
        if (_bubbleMaterial.HasProperty(RendererColorId)) _bubbleMaterial.SetColor(RendererColorId, Color.white);
        if (_bubbleMaterial.HasProperty(FlipId)) _bubbleMaterial.SetVector(FlipId, Vector4.one);

        _bubbleMesh = BuildSphereMesh(Subdivisions);
        // Two subdivisions give 320 faces (20 × 4²).
        Plugin.Log.LogInfo($"Gnomes: bolha do escudo do Rei com {_bubbleFaces.Length} faces (shader '{_bubbleMaterial.shader?.name}').");
        return true;
    }

    /// <summary>Flat-shaded unit sphere: an icosahedron subdivided, three own vertices per face.</summary>
    private static Mesh BuildSphereMesh(int subdivisions)
    {
        float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
        var corners = new[]
        {
            new Vector3(-1f, phi, 0f), new Vector3(1f, phi, 0f), new Vector3(-1f, -phi, 0f), new Vector3(1f, -phi, 0f),
            new Vector3(0f, -1f, phi), new Vector3(0f, 1f, phi), new Vector3(0f, -1f, -phi), new Vector3(0f, 1f, -phi),
            new Vector3(phi, 0f, -1f), new Vector3(phi, 0f, 1f), new Vector3(-phi, 0f, -1f), new Vector3(-phi, 0f, 1f),
        };
        // The twelve icosahedron corners are pushed onto the unit sphere before subdividing.
        for (int i = 0; i < corners.Length; i++) corners[i] = corners[i].normalized;

        var faces = new[]
        {
            0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
            1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
            3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
            4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
        };
        int faceCount = faces.Length / 3;
        // Each subdivision quadruples the faces: 20, 80, 320.
        for (int i = 0; i < subdivisions; i++) faceCount *= 4;

        // Vertices are not shared: three per face, so each face carries one flat normal and one
        // colour.
        var vertices = new List<Vector3>(faceCount * 3);
        for (int i = 0; i < faces.Length; i += 3)
            Subdivide(corners[faces[i]], corners[faces[i + 1]], corners[faces[i + 2]], subdivisions, vertices);

        int count = vertices.Count;
        var normals = new Vector3[count];
        var uvs = new Vector2[count];
        var tris = new int[count];
        _bubbleFaces = new Vector3[count / 3];
        _bubbleColors = new Color32[count];
        var clear = new Color32(255, 255, 255, 0);
        for (int f = 0; f < _bubbleFaces.Length; f++)
        {
            int v = f * 3;
            // The face normal points to the face's centroid; UpdateBubbleColors reads it from
            // _bubbleFaces.
            var normal = (vertices[v] + vertices[v + 1] + vertices[v + 2]).normalized;
            _bubbleFaces[f] = normal;
            for (int k = v; k < v + 3; k++)
            {
                normals[k] = normal;
                uvs[k] = new Vector2(0.5f, 0.5f);
                // Starts as an identity index list. The same array is kept in _bubbleTris and
                // reordered in place on every colour rebuild.
                tris[k] = k;
                // Faces start fully transparent until the first colour rebuild.
                _bubbleColors[k] = clear;
            }
        }

        var mesh = new Mesh
        {
            name = "Gnomes_KingShieldBubbleMesh",
            hideFlags = HideFlags.HideAndDontSave,
        };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        _bubbleTris = tris;
        mesh.SetColors(_bubbleColors);
        mesh.RecalculateBounds();
        // Marked dynamic because colours and indices are rewritten several times a second.
        mesh.MarkDynamic();
        return mesh;
    }

    private static void Subdivide(Vector3 a, Vector3 b, Vector3 c, int level, List<Vector3> into)
    {
        if (level <= 0)
        {
            into.Add(a);
            into.Add(b);
            into.Add(c);
            return;
        }
        // Edge midpoints are renormalised so the new vertices lie on the sphere.
        var ab = (a + b).normalized;
        var bc = (b + c).normalized;
        var ca = (c + a).normalized;
        // The four children keep the parent's winding: three corner triangles and the middle one.
        Subdivide(a, ab, ca, level - 1, into);
        Subdivide(ab, b, bc, level - 1, into);
        Subdivide(ca, bc, c, level - 1, into);
        Subdivide(ab, bc, ca, level - 1, into);
    }

    // --- heal cast: the fairy's orb to the King --------------------------------

    private const float CastFlightSeconds = 0.554f;
    private const float CastBurstSeconds = 0.3f;
    private const float ChargeInterval = 0.045f;
    private const float TrailInterval = 0.028f;
    private const float CastSoundDistance = 40f;

    private int _castStage;                 // 0 none, 1 charge, 2 flight, 3 burst
    private float _castStart;
    private float _castShotAt;
    private float _castFlight;              // seconds of travel
    private float _castArc;                 // apex height above the straight line
    private float _castBurstAt;
    private float _castNextSpark;
    private Vector3 _castFrom;              // the staff tip
    private Vector3 _castTo;                // where the King is, right now
    private Vector3 _castAt;
    private bool _castFromFairy;
    private float _castRadius = 1.6f;
    private bool _healPending;              // the heal lands when the orb gets there
    private SpriteRenderer _castTip;
    private SpriteRenderer _castHalo;
    private SpriteRenderer _castCore;
    private SpriteRenderer _castFlash;

    /// <summary>True while a spell is in progress - so a new orb never stomps one already out.</summary>
    private bool CastBusy => _castStage != 0;

    /// <summary>Starts the spell.  False if there is nobody to cast it or a spell is already running.</summary>
    private bool BeginCast(Vector3 target, Vector3 fairyFallback)
    {
        var fairy = FairyEntity.Current;
        // Vector3.zero means no fallback position, so with no fairy as well there is nobody to
        // cast from.
        if (fairy == null && fairyFallback == Vector3.zero) return false;
        // A heal and a restore never run at once; both begin methods check both.
        if (CastBusy || SummonBusy) return false;
        // A fairy already busy with another animation is not interrupted.
        if (fairy != null && (fairy.Casting || fairy.Twirling || fairy.Summoning)) return false;
        if (!EnsureAssets() || !EnsureCastSprites()) return false;
        // Clears any sprites left on from a previous spell.
        HideCast();
        _castFromFairy = fairy != null;
        _castFrom = fairy != null ? fairy.StaffTipWorld : fairyFallback;
        _castAt = _castFrom;
        _castTo = target;
        _castRadius = _radius;
        _castStart = Time.unscaledTime;
        _castNextSpark = 0f;
        _castStage = 1;
        // The fairy's animation starts only after every check has passed, so a false return leaves
        // her untouched.
        fairy?.BeginCast(target);
        return true;
    }

    /// <summary>Drops the spell with no effect.</summary>
    private void CancelCast()
    {
        _castStage = 0;
        HideCast();
    }

    private enum CastStep { None, Shot, Burst, Cancel }

    /// <summary>
    /// One step of the cast.  Shot is returned on the frame the orb leaves the
    /// staff, Burst on the frame it reaches the King, and Cancel when the spell
    /// is dropped.
    /// </summary>
    private CastStep TickCast(Camera cam, Vector3 target, bool kingAlive)
    {
        if (_castStage == 0) return CastStep.None;
        // The spell is dropped when the King is gone, the shield is no longer active, or a root
        // rebuild discarded the sprites.
        if (!kingAlive || !ClientState.ShieldActive || _castTip == null || _castHalo == null
            || _castCore == null || _castFlash == null)
        {
            CancelCast();
            return CastStep.Cancel;
        }
        _castTo = target;                   // follow the King if he stepped away

        var now = Time.unscaledTime;
        switch (_castStage)
        {
            case 1:  return AimCast(now, cam);
            case 2:  return FlyCast(now, cam);
            default: return BurstCast(now, cam);
        }
    }

    private CastStep AimCast(float now, Camera cam)
    {
        var fairy = FairyEntity.Current;
        if (fairy != null)
        {
            _castFrom = fairy.StaffTipWorld;   // she keeps moving while she charges
            _castAt = _castFrom;
        }
        else if (_castFromFairy)
        {
            CancelCast();                   // the fairy left before the spell landed
            return CastStep.Cancel;
        }

        // The charge lasts 0.646 s of unscaled time, and charge runs 0..1 over it.
        float charge = Mathf.Clamp01((now - _castStart) / 0.646f);
        DrawCastTip(cam, now, charge);
        if (now - _castStart < 0.646f) return CastStep.None;

        _castShotAt = now;
        float distance = Vector3.Distance(_castFrom, _castTo);
        _castFlight = Mathf.Max(0.05f, CastFlightSeconds);
        // The arc is 12% of the distance, kept in 0.5..3 m: a 10 m cast peaks 1.2 m above the
        // straight line.
        _castArc = Mathf.Clamp(distance * 0.12f, 0.5f, 3f);
        _castStage = 2;
        // The tip sprite goes off; the halo and core carry on as the orb.
        Off(_castTip);
        ShotSparks();
        return CastStep.Shot;
    }

    private CastStep FlyCast(float now, Camera cam)
    {
        // linear along the flight, lifted by a parabolic arc
        float u = _castFlight > 0.01f ? Mathf.Clamp01((now - _castShotAt) / _castFlight) : 1f;
        // 4u(1-u) is 0 at both ends and 1 at u 0.5, so the orb rises exactly _castArc at
        // mid-flight and lands on the King.
        _castAt = Vector3.Lerp(_castFrom, _castTo, u) + Vector3.up * (_castArc * 4f * u * (1f - u));
        DrawCastOrb(cam, now, u);
        TrailSparks(now);
        if (u < 1f) return CastStep.None;

        // The stage moves on the frame u reaches 1, so Burst is reported once.
        _castBurstAt = now;
        _castStage = 3;
        Off(_castHalo);
        Off(_castCore);
        BurstSparks();
        return CastStep.Burst;
    }

    private CastStep BurstCast(float now, Camera cam)
    {
        float t = Mathf.Clamp01((now - _castBurstAt) / CastBurstSeconds);
        if (t >= 1f)
        {
            // The burst ends quietly; the heal already played on the Burst frame.
            _castStage = 0;
            HideCast();
            return CastStep.None;
        }

        // a fading flash where the orb reached the King
        if (CastFade(cam, _castTo, out var fade))
        {
            // The flash grows from 1.1 to 2.7 bubble radii, while its alpha falls as (1-t)² from
            // RimAlpha.
            float size = _castRadius * Mathf.Lerp(1.1f, 2.7f, t);
            Place(_castFlash, _castTo, cam.transform.rotation, size,
                WithAlpha(AuraLight, (1f - t) * (1f - t) * RimAlpha * fade));
        }
        else Off(_castFlash);
        return CastStep.None;
    }

    /// <summary>The orb drawn at her staff tip while she is still charging it.</summary>
    private void DrawCastTip(Camera cam, float now, float charge)
    {
        if (!CastFade(cam, _castFrom, out var fade)) { Off(_castTip); Off(_castHalo); Off(_castCore); return; }
        var rot = cam.transform.rotation;

        // it flickers and brightens as the charge builds
        float flicker = 1f + 0.12f * Mathf.Sin(now * 26f);
        // Squaring the charge makes the orb swell late: at half charge it has a quarter of its
        // growth.
        float c = charge * charge;
        Place(_castTip, _castFrom, rot, (0.22f + 0.55f * c) * flicker, WithAlpha(AuraGreen, (0.25f + 0.6f * c) * fade));
        Place(_castCore, _castFrom, rot, (0.08f + 0.2f * c) * flicker, WithAlpha(AuraLight, (0.4f + 0.6f * c) * fade));
        Off(_castHalo);

        ChargeSparks(now, charge);
    }

    /// <summary>The orb travelling, a touch bigger toward the end of the trip.</summary>
    private void DrawCastOrb(Camera cam, float now, float t)
    {
        if (!CastFade(cam, _castAt, out var fade)) { Off(_castHalo); Off(_castCore); return; }
        var rot = cam.transform.rotation;

        float flicker = 1f + 0.1f * Mathf.Sin(now * 30f);
        // Up to 25% larger on arrival.
        float swell = 1f + 0.25f * t;
        Place(_castHalo, _castAt, rot, 0.85f * swell * flicker, WithAlpha(AuraGreen, 0.55f * fade));
        Place(_castCore, _castAt, rot, 0.3f * swell * flicker, WithAlpha(AuraLight, 0.95f * fade));
        Off(_castTip);
    }

    private static bool CastFade(Camera cam, Vector3 at, out float fade)
    {
        fade = 0f;
        if (cam == null) return false;
        float d = Vector3.Distance(cam.transform.position, at);
        // The game's fairy fog times a fade that takes everything out between 82.5 m and
        // FarDistance (110 m).
        fade = FairyAura.Fog(d) * (1f - Smooth(82.5f, FarDistance, d));
        return fade > 0.004f;
    }

    private void ChargeSparks(float now, float charge)
    {
        var fx = GnomeLevelFx.Instance;
        if (fx == null || now < _castNextSpark || CameraDistance(_castFrom) > SparkDistance) return;
        _castNextSpark = now + ChargeInterval;
        // Sparks start closer in and live shorter as the charge builds: life 0.3 to 0.16 s,
        // radius 0.9 to 0.35.
        float life = Mathf.Lerp(0.3f, 0.16f, charge);
        float radius = Mathf.Lerp(0.9f, 0.35f, charge);
        float height = UnityEngine.Random.Range(-0.45f, 0.45f);
        fx.SpawnStaffSpark(_castFrom, UnityEngine.Random.value * Mathf.PI * 2f,
            radius, -radius / life, height, -height / (life * 0.65f), life,
            UnityEngine.Random.Range(0.035f, 0.07f),
            UnityEngine.Random.value < 0.4f ? AuraLight : AuraGreen, 3f);
    }

    private void ShotSparks()
    {
        var fx = GnomeLevelFx.Instance;
        if (fx == null || CameraDistance(_castFrom) > SparkDistance) return;
        Vector3 dir = _castTo - _castFrom;
        dir.y = 0f;
        // The direction is flattened to the ground plane and turned into an angle about the up
        // axis. Sparks fan out within ±0.9 rad of it.
        float toward = dir.sqrMagnitude > 0.01f ? Mathf.Atan2(dir.z, dir.x) : 0f;
        for (int i = 0; i < 12; i++)
        {
            float ang = toward + UnityEngine.Random.Range(-0.9f, 0.9f);
            float life = UnityEngine.Random.Range(0.2f, 0.36f);
            fx.SpawnWorldSpark(_castFrom, ang, 0.1f,
                UnityEngine.Random.Range(1.6f, 3.4f), UnityEngine.Random.Range(-0.1f, 0.25f),
                UnityEngine.Random.Range(-0.8f, 0.8f), life, UnityEngine.Random.Range(0.045f, 0.08f),
                i % 3 == 0 ? AuraLight : AuraGreen, 2f);
        }
    }

    private void TrailSparks(float now)
    {
        var fx = GnomeLevelFx.Instance;
        if (fx == null || now < _castNextSpark || CameraDistance(_castAt) > SparkDistance) return;
        _castNextSpark = now + TrailInterval;
        fx.SpawnWorldSpark(_castAt, UnityEngine.Random.value * Mathf.PI * 2f,
            UnityEngine.Random.Range(0.02f, 0.09f), 0.1f,
            UnityEngine.Random.Range(-0.05f, 0.05f), UnityEngine.Random.Range(-0.5f, -0.1f),
            UnityEngine.Random.Range(0.18f, 0.34f), UnityEngine.Random.Range(0.04f, 0.075f),
            UnityEngine.Random.value < 0.35f ? AuraLight : AuraGreen, 1.5f);
    }

    private void BurstSparks()
    {
        var fx = GnomeLevelFx.Instance;
        if (fx == null || CameraDistance(_castTo) > SparkDistance) return;
        float size = _castRadius;
        fx.SpawnWorldRing(_castTo, size * 0.2f, size * 1.2f, 0f, 0.05f, 0.4f, 0.07f, AuraLight);
        for (int i = 0; i < 14; i++)
        {
            float ang = i / 14f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.12f, 0.12f);
            fx.SpawnWorldSpark(_castTo, ang, size * 0.25f,
                UnityEngine.Random.Range(1.2f, 2.6f), UnityEngine.Random.Range(-size * 0.4f, size * 0.4f),
                UnityEngine.Random.Range(-0.6f, 1.2f), UnityEngine.Random.Range(0.35f, 0.6f),
                UnityEngine.Random.Range(0.05f, 0.09f),
                i % 3 == 0 ? AuraLight : AuraGreen, 1.2f);
        }
    }

    private bool EnsureCastSprites()
    {
        if (_castTip != null && _castHalo != null && _castCore != null && _castFlash != null) return true;
        // Needs the root, the shared glow sprite and the material. The sprites are built again
        // after a root rebuild cleared the references.
        if (_root == null || _glowSprite == null || _material == null) return false;
        _castFlash = AddSprite("CastFlash");
        _castHalo = AddSprite("CastHalo");
        _castTip = AddSprite("CastTip");
        _castCore = AddSprite("CastCore");
        Setup(_castFlash, _glowSprite);
        Setup(_castHalo, _glowSprite);
        Setup(_castTip, _glowSprite);
        Setup(_castCore, _glowSprite);
        return true;
    }

    private void HideCast()
    {
        Off(_castTip);
        Off(_castHalo);
        Off(_castCore);
        Off(_castFlash);
    }

    private static void Off(SpriteRenderer sr)
    {
        if (sr != null && sr.enabled) sr.enabled = false;
    }

    // --- shield restore: the fairy's light to the King ----------------------
    // The restore is flown like a heal: a charge at her staff tip with a rune
    // at her feet, a light to the King, and a ring where it lands.  The bubble
    // regrows when it arrives.

    private const float SummonSpeed = 34f;
    private const float SummonFlightMin = 0.2f;
    private const float SummonFlightMax = 0.5f;
    private const float SummonLandSeconds = 0.35f;
    private const float SummonChargeInterval = 0.04f;
    private const float SummonTrailInterval = 0.022f;
    private const float SummonRuneSize = 2.4f;
    private const float SummonRuneSpin = 46f;
    private const float SummonTailBack = 0.9f;

    private int _sumStage;                  // 0 none, 1 charge, 2 flight, 3 landed
    private float _sumStart;
    private float _sumLightAt;
    private float _sumFlight;
    private float _sumLandAt;
    private float _sumNextSpark;
    private Vector3 _sumFrom;               // the staff tip
    private Vector3 _sumTo;                 // the point the shield comes back to
    private Vector3 _sumAt;
    private Vector3 _sumGround;             // where the rune is, by her feet
    private float _sumRadius = 1.6f;
    private bool _sumFromFairy;
    private bool _sumHasGround;
    private bool _summonPending;            // the bubble regrows when the light lands

    // a restore that cannot be flown yet is held up to this long, then the
    // shield simply closes
    private bool _sumQueued;
    private float _sumQueueUntil;
    private Vector3 _sumQueueTarget;
    private Vector3 _sumQueueFairy;
    private const float SummonQueueSeconds = 6f;

    private SpriteRenderer _sumTip;
    private SpriteRenderer _sumBeam;
    private SpriteRenderer _sumTail;
    private SpriteRenderer _sumFlash;
    private SpriteRenderer _sumRune;
    private static Sprite _runeSprite;

    private bool SummonBusy => _sumStage != 0;

    // a held restore is not started while the game is paused
    private static bool GamePaused => Time.timeScale <= 0.01f;

    private bool BeginSummon(Vector3 target, Vector3 fairyFallback)
    {
        var fairy = FairyEntity.Current;
        if (fairy == null && fairyFallback == Vector3.zero) return false;
        if (CastBusy || SummonBusy) return false;
        if (fairy != null && (fairy.Casting || fairy.Twirling || fairy.Summoning)) return false;
        if (!EnsureAssets() || !EnsureSummonSprites()) return false;
        HideSummon();

        _sumFromFairy = fairy != null;
        _sumFrom = fairy != null ? fairy.StaffTipWorld : fairyFallback;
        _sumAt = _sumFrom;
        _sumTo = target;
        _sumRadius = _radius;
        // The rune needs the fairy's feet, so a restore flown from a fallback position has no
        // rune.
        _sumHasGround = fairy != null;
        _sumGround = fairy != null ? fairy.transform.position + Vector3.up * 0.05f : _sumFrom;
        _sumStart = Time.unscaledTime;
        _sumNextSpark = 0f;
        _sumStage = 1;

        fairy?.BeginSummon(target);
        return true;
    }

    private void CancelSummon()
    {
        _sumStage = 0;
        // This also drops a held restore, but it leaves _summonPending to the caller.
        _sumQueued = false;
        HideSummon();
    }

    /// <summary>Holds a restore until a fairy can fly it, for a few seconds at most.</summary>
    private void QueueSummon(Vector3 target, Vector3 fairyFallback)
    {
        _sumQueued = true;
        _sumQueueTarget = target;
        _sumQueueFairy = fairyFallback;
        // The deadline is measured in scaled time, so the wait does not run out while the game is
        // paused.
        _sumQueueUntil = Time.time + SummonQueueSeconds;
        // From here the bubble stays hidden until FlushSummon runs.
        _summonPending = true;
    }

    /// <summary>Starts a held restore when possible; closes the shield without it when nobody can fly it in time.</summary>
    private void TrySummonQueued(float now, King king)
    {
        if (!_sumQueued) return;
        // A shield that went away or broke again drops the held restore and its regrow together.
        if (king == null || !ClientState.ShieldActive || ClientState.ShieldBroken)
        {
            _sumQueued = false;
            _summonPending = false;
            return;
        }
        // With no fairy and no fallback position, nobody can fly the restore, so the bubble
        // regrows at once.
        if (FairyEntity.Current == null && _sumQueueFairy == Vector3.zero)
        {
            _sumQueued = false;
            FlushSummon(now, king);            // no one to fly it: just close
            return;
        }
        // A start that fails (fairy busy, another spell running) is retried every frame until the
        // deadline.
        if (!GamePaused && BeginSummon(_sumQueueTarget, _sumQueueFairy))
        {
            _sumQueued = false;
            _summonPending = true;
            return;
        }
        if (Time.time > _sumQueueUntil)
        {
            _sumQueued = false;
            FlushSummon(now, king);            // waited long enough - close now
        }
    }

    private enum SummonStep { None, Light, Land, Cancel }

    /// <summary>
    /// One step of the restore.  Light is returned on the frame the light
    /// leaves her staff, Land on the frame it reaches the King, and Cancel when
    /// the spell is dropped.
    /// </summary>
    private SummonStep TickSummon(Camera cam, Vector3 target, bool kingAlive)
    {
        if (_sumStage == 0) return SummonStep.None;
        if (!kingAlive || !ClientState.ShieldActive || ClientState.ShieldBroken
            || _sumTip == null || _sumBeam == null || _sumTail == null || _sumFlash == null || _sumRune == null)
        {
            CancelSummon();
            return SummonStep.Cancel;
        }
        _sumTo = target;                    // follow the King if he stepped away

        var now = Time.unscaledTime;
        switch (_sumStage)
        {
            case 1:  return RaiseSummon(now, cam);
            case 2:  return FlySummon(now, cam);
            default: return LandSummon(now, cam);
        }
    }

    private SummonStep RaiseSummon(float now, Camera cam)
    {
        var fairy = FairyEntity.Current;
        if (fairy != null)
        {
            _sumFrom = fairy.StaffTipWorld;
            _sumAt = _sumFrom;
            _sumGround = fairy.transform.position + Vector3.up * 0.05f;
        }
        else if (_sumFromFairy)
        {
            CancelSummon();
            return SummonStep.Cancel;
        }

        // The charge lasts 1.171 s of unscaled time.
        float charge = Mathf.Clamp01((now - _sumStart) / 1.171f);
        DrawSummonTip(cam, now, charge);
        DrawRune(cam, now, charge, 1f);
        if (now - _sumStart < 1.171f) return SummonStep.None;

        _sumLightAt = now;
        float distance = Vector3.Distance(_sumFrom, _sumTo);
        // Flight time follows the distance at 34 m/s, kept in 0.2..0.5 s. 10 m gives 0.29 s, and
        // anything under 6.8 m takes 0.2 s.
        _sumFlight = Mathf.Clamp(distance / SummonSpeed, SummonFlightMin, SummonFlightMax);
        _sumStage = 2;
        Off(_sumTip);
        LightSparks();
        return SummonStep.Light;
    }

    private SummonStep FlySummon(float now, Camera cam)
    {
        float u = _sumFlight > 0.01f ? Mathf.Clamp01((now - _sumLightAt) / _sumFlight) : 1f;
        // Smoothstep: the light leaves and arrives slowly and is fastest mid-way.
        float shaped = u * u * (3f - 2f * u);
        _sumAt = Vector3.Lerp(_sumFrom, _sumTo, shaped);
        DrawSummonLight(cam, now, u);
        DrawRune(cam, now, 1f, 1f - u);     // the rune fades out as the light travels
        TrailSummonSparks(now);
        if (u < 1f) return SummonStep.None;

        _sumLandAt = now;
        _sumStage = 3;
        // Only the landing flash remains after this point.
        Off(_sumBeam);
        Off(_sumTail);
        Off(_sumRune);
        LandSparks();
        return SummonStep.Land;
    }

    private SummonStep LandSummon(float now, Camera cam)
    {
        float t = Mathf.Clamp01((now - _sumLandAt) / SummonLandSeconds);
        if (t >= 1f)
        {
            _sumStage = 0;
            HideSummon();
            return SummonStep.None;
        }
        // a fading flash where the light reached the King
        if (CastFade(cam, _sumTo, out var fade))
        {
            // The landing flash grows from 0.5 to 2.4 radii and fades as (1-t)² from 0.8.
            float size = _sumRadius * Mathf.Lerp(0.5f, 2.4f, t);
            Place(_sumFlash, _sumTo, cam.transform.rotation, size, WithAlpha(ManaLight, (1f - t) * (1f - t) * 0.8f * fade));
        }
        else Off(_sumFlash);
        return SummonStep.None;
    }

    /// <summary>The light charging at her staff tip.</summary>
    private void DrawSummonTip(Camera cam, float now, float charge)
    {
        if (!CastFade(cam, _sumFrom, out var fade)) { Off(_sumTip); Off(_sumBeam); Off(_sumTail); return; }
        var rot = cam.transform.rotation;

        float flicker = 1f + 0.1f * Mathf.Sin(now * 18f);
        float c = charge * charge;
        Place(_sumTip, _sumFrom, rot, (0.2f + 0.7f * c) * flicker, WithAlpha(Mana, (0.2f + 0.65f * c) * fade));
        Place(_sumBeam, _sumFrom, rot, (0.07f + 0.24f * c) * flicker, WithAlpha(ManaLight, (0.35f + 0.65f * c) * fade));
        Off(_sumTail);

        ChargeSummonSparks(now, charge);
    }

    /// <summary>The light travelling, with a tail behind it.</summary>
    private void DrawSummonLight(Camera cam, float now, float t)
    {
        if (!CastFade(cam, _sumAt, out var fade)) { Off(_sumBeam); Off(_sumTail); return; }
        var rot = cam.transform.rotation;

        float flicker = 1f + 0.08f * Mathf.Sin(now * 34f);
        Place(_sumBeam, _sumAt, rot, 0.34f * flicker, WithAlpha(ManaLight, 0.95f * fade));

        Vector3 dir = _sumAt - _sumFrom;
        if (dir.sqrMagnitude > 0.01f)
        {
            // The tail trails 0.9 m behind at the start and 0.27 m at the end.
            float back = SummonTailBack * (1f - t * 0.7f);
            Place(_sumTail, _sumAt - dir.normalized * back, rot,
                0.75f + 0.5f * (1f - t), WithAlpha(Mana, 0.4f * (1f - t * 0.5f) * fade));
        }
        else Off(_sumTail);
        Off(_sumTip);
    }

    /// <summary>The rune on the ground at her feet: it opens with the charge and fades as the light travels.</summary>
    private void DrawRune(Camera cam, float now, float open, float fadeOut)
    {
        // Hidden when there is no ground point or once the rune has faded out.
        if (!_sumHasGround || fadeOut <= 0.01f || !CastFade(cam, _sumGround, out var fade)) { Off(_sumRune); return; }
        float opened = Mathf.Clamp01(open);
        float size = SummonRuneSize * (0.1f + 0.9f * opened);
        float shown = (0.25f + 0.55f * opened) * fadeOut * fade *
            (0.9f + 0.1f * Mathf.Sin(now * 5.5f));
        if (shown <= 0.004f) { Off(_sumRune); return; }
        var color = Color.Lerp(Mana, ManaViolet, 0.35f);
        color.a = Mathf.Clamp01(shown);
        // Laid flat (90° about X) and spun 46°/s about the vertical.
        Place(_sumRune, _sumGround, Quaternion.Euler(90f, now * SummonRuneSpin, 0f), size, color);
    }

    private void ChargeSummonSparks(float now, float charge)
    {
        var fx = GnomeLevelFx.Instance;
        if (fx == null || now < _sumNextSpark || CameraDistance(_sumFrom) > SparkDistance) return;
        _sumNextSpark = now + SummonChargeInterval;
        float life = Mathf.Lerp(0.36f, 0.2f, charge);
        float radius = Mathf.Lerp(1.1f, 0.4f, charge);
        float height = UnityEngine.Random.Range(-1.1f, -0.2f);
        fx.SpawnStaffSpark(_sumFrom, UnityEngine.Random.value * Mathf.PI * 2f,
            radius, -radius / life, height, -height / (life * 0.65f), life,
            UnityEngine.Random.Range(0.035f, 0.07f),
            UnityEngine.Random.value < 0.4f ? ManaLight : Mana, 2.4f);
    }

    private void LightSparks()
    {
        var fx = GnomeLevelFx.Instance;
        if (fx == null || CameraDistance(_sumFrom) > SparkDistance) return;
        Vector3 dir = _sumTo - _sumFrom;
        dir.y = 0f;
        float toward = dir.sqrMagnitude > 0.01f ? Mathf.Atan2(dir.z, dir.x) : 0f;
        for (int i = 0; i < 14; i++)
        {
            float ang = toward + UnityEngine.Random.Range(-0.7f, 0.7f);
            float life = UnityEngine.Random.Range(0.22f, 0.4f);
            fx.SpawnWorldSpark(_sumFrom, ang, 0.12f,
                UnityEngine.Random.Range(1.8f, 3.8f), UnityEngine.Random.Range(-0.15f, 0.2f),
                UnityEngine.Random.Range(-0.9f, 0.6f), life, UnityEngine.Random.Range(0.045f, 0.085f),
                i % 3 == 0 ? ManaLight : (i % 3 == 1 ? Mana : ManaViolet), 2f);
        }
    }

    private void TrailSummonSparks(float now)
    {
        var fx = GnomeLevelFx.Instance;
        if (fx == null || now < _sumNextSpark || CameraDistance(_sumAt) > SparkDistance) return;
        _sumNextSpark = now + SummonTrailInterval;
        fx.SpawnWorldSpark(_sumAt, UnityEngine.Random.value * Mathf.PI * 2f,
            UnityEngine.Random.Range(0.02f, 0.1f), 0.12f,
            UnityEngine.Random.Range(-0.06f, 0.06f), UnityEngine.Random.Range(-0.4f, 0.1f),
            UnityEngine.Random.Range(0.2f, 0.38f), UnityEngine.Random.Range(0.04f, 0.08f),
            UnityEngine.Random.value < 0.4f ? ManaLight : Mana, 1.5f);
    }

    private void LandSparks()
    {
        var fx = GnomeLevelFx.Instance;
        if (fx == null || CameraDistance(_sumTo) > SparkDistance) return;
        float size = _sumRadius;
        fx.SpawnWorldRing(_sumTo, size * 0.1f, size * 1.1f, 0f, 0.05f, 0.35f, 0.08f, ManaLight);
    }

    private bool EnsureSummonSprites()
    {
        if (_sumTip != null && _sumBeam != null && _sumTail != null && _sumFlash != null && _sumRune != null) return true;
        if (_root == null || _glowSprite == null || _material == null) return false;
        if (_runeSprite == null) _runeSprite = BuildRune();
        // The rune sprite is built on first use; without it the restore cannot be flown.
        if (_runeSprite == null) return false;
        _sumRune = AddSprite("SummonRune");
        _sumFlash = AddSprite("SummonFlash");
        _sumTail = AddSprite("SummonTail");
        _sumTip = AddSprite("SummonTip");
        _sumBeam = AddSprite("SummonBeam");
        Setup(_sumRune, _runeSprite);
        Setup(_sumFlash, _glowSprite);
        Setup(_sumTail, _glowSprite);
        Setup(_sumTip, _glowSprite);
        Setup(_sumBeam, _glowSprite);
        return true;
    }

    private void HideSummon()
    {
        Off(_sumTip);
        Off(_sumBeam);
        Off(_sumTail);
        Off(_sumFlash);
        Off(_sumRune);
    }

    private void LateUpdate()
    {
        // Any exception drops pending spells and hides the world effects, so nothing stays stuck
        // on screen.
        try { Tick(); }
        catch (Exception ex)
        {
            LogError("escudo do Rei", ex);
            _healPending = false;
            _summonPending = false;
            CancelCast();
            CancelSummon();
            HideWorld();
        }
    }

    private void OnDisable()
    {
        // Also hands back borrowed audio sources and pooled particles.
        DetachBar();
        StopAllSounds();
        ReleaseGameFx(force: true);
        _healPending = false;
        _summonPending = false;
        CancelCast();
        CancelSummon();
        HideWorld();
    }

    private void OnDestroy()
    {
        // The root is kept across scene loads, so it is destroyed here.
        if (_root != null) Destroy(_root);
    }

    // --- orchestration -----------------------------------------------------

    private void Tick()
    {
        float now = Time.time;
        var king = CurrentKing();
        // State is read first, so a pulse that arrived this frame starts its spell in the same
        // frame.
        ReadShield(now, king);
        DriveCast(now, king);
        DriveSummon(now, king);
        TickSounds();
        ReleaseGameFx(force: false);

        bool up = ClientState.ShieldActive;
        bool broken = ClientState.ShieldBroken;
        // The hit flash decays linearly over HitSeconds and shows only on an intact, active
        // shield.
        float hit = up && !broken
            ? Mathf.Clamp01(1f - (now - _hitAt) / HitSeconds)
            : 0f;

        // HUD bar: the flash follows the later of a hit and a break
        float breakFlash = Mathf.Clamp01(1f - (now - _breakAt) / BreakSeconds);
        TickBar(up && king != null, broken, ClientState.ShieldFraction, RestoreProgress(broken),
            Mathf.Max(hit, breakFlash));

        // With no King or no active shield, the bar was already hidden above, and the world
        // effects go too.
        if (king == null || !up) { HideWorld(); return; }
        var cam = GnomeCamera.Get();
        if (cam == null || !EnsureAssets()) { HideWorld(); return; }
        DrawWorld(now, king, cam, broken, hit);
    }

    /// <summary>The King, or null between scenes.</summary>
    private King CurrentKing()
    {
        var m = LevelManager.Instance;
        var king = m != null ? m.King : null;
        // A destroyed or disabled King counts as none.
        if (king == null || king.IsDestroyed || !king.isActiveAndEnabled) return null;
        if (king != _king)
        {
            _king = king;
            Measure(king);          // a new King: measure him again
        }
        return king;
    }

    /// <summary>Local-space points the feedback anchors to, captured once per King.</summary>
    private void Measure(King king)
    {
        var t = king.transform;
        var col = king.col != null ? king.col : king.GetComponent<Collider>();

        // first choice: the King's collider
        Bounds wanted = default;
        bool have = false;
        string source = "colisor";
        if (col != null && col.enabled)
        {
            wanted = col.bounds;
            // A collider with near-zero size is treated as missing.
            have = wanted.size.sqrMagnitude > 0.01f;
        }
        if (!have)
        {
            // no usable collider: the renderers' bounds
            source = "modelo";
            foreach (var r in king.GetComponentsInChildren<Renderer>())
            {
                if (r == null || r is ParticleSystemRenderer) continue;   // particles stay out
                if (!have) wanted = r.bounds; else wanted.Encapsulate(r.bounds);
                have = true;
            }
        }
        if (!have || wanted.size.sqrMagnitude < 0.01f)
        {
            // last resort: a default box above his feet
            source = "padrão";
            wanted = new Bounds(t.position + Vector3.up * 1.2f,
                                new Vector3(1.4f, 2.4f, 1.4f));
        }

        // Stored in the King's local space, so the anchors follow him as he moves and turns.
        _centerLocal = t.InverseTransformPoint(wanted.center);
        _groundLocal = t.InverseTransformPoint(
            new Vector3(wanted.center.x, wanted.min.y, wanted.center.z));

        // the sphere encloses the box's largest extent plus a margin
        var e = wanted.extents;
        // Largest half-extent plus the margin, kept in 1..6 m. Extents (0.5, 1.2, 0.5) give 1.6 m,
        // and the fallback box gives the same.
        _radius = Mathf.Clamp(Mathf.Max(e.x, Mathf.Max(e.y, e.z)) + Margin, MinRadius, MaxRadius);

        Plugin.Log.LogInfo($"Gnomes: escudo do Rei com raio {_radius:0.00} m (medido pelo {source}).");
    }

    /// <summary>Where the King's shield anchors sit right now.</summary>
    private void Points(King king, out Vector3 center, out Vector3 ground)
    {
        var t = king.transform;
        center = t.TransformPoint(_centerLocal);
        // The ground point sits 4 cm above the bottom of the measured box.
        ground = t.TransformPoint(_groundLocal) + Vector3.up * 0.04f;
    }

    /// <summary>
    /// Turns the replicated shield state and pulses into local feedback.  The
    /// server stays the authority; this only schedules effects.
    /// </summary>
    private void ReadShield(float now, King king)
    {
        // --- shield state ---
        int version = ClientState.KingShieldVersion;
        // State is compared by version number, so unchanged state costs nothing per frame.
        if (version != _seenVersion)
        {
            _seenVersion = version;
            if (!ClientState.HasKingShield)
            {
                ResetTracking();        // no shield: nothing is scheduled, nothing stays
            }
            else
            {
                var shield = ClientState.KingShield;
                // A shield with zero max HP counts as absent, and a broken one as not alive.
                bool alive = shield.MaxHp > 0f && !shield.Broken;

                // --- plain hit: flash the bubble toward the attacker ---
                if (alive && _lastHp >= 0f && shield.Hp < _lastHp - 0.01f)
                {
                    _hitAt = now;
                    if (king != null)
                    {
                        Points(king, out var hitCenter, out _);
                        ReadHitDirection(hitCenter);
                    }
                }
                _lastHp = alive ? shield.Hp : -1f;
                // While broken, the largest BackIn seen is kept as the total repair time for
                // RestoreProgress. Any other state resets it to 0.
                _backInTotal = shield.MaxHp > 0f && shield.Broken ? Mathf.Max(_backInTotal, shield.BackIn) : 0f;

                // --- shield appears without a restore pulse: regrow it here ---
                bool was = _shieldUp;
                _shieldUp = shield.MaxHp > 0f;
                // A restore pulse flies its own spell; this branch catches a shield that appears
                // without one.
                if (_shieldUp && !was && shield.Event != KingShieldEvent.Restore)
                {
                    _restoreAt = now;
                    // Effects play only if the shield was seen missing before. A shield that is
                    // already up when first seen just regrows, without sound or sparks.
                    if (_sawNoShield && king != null && !shield.Broken) RestoreEffects(king);
                }
                if (!_shieldUp) _sawNoShield = true;
            }
        }

        // --- break: the burst and its sound ---
        var bk = ClientState.ShieldBreak;
        // Pulses are told apart by their timestamp, so each new one is handled once; Fresh then
        // drops old ones.
        if (bk.At != _seenBreak)
        {
            _seenBreak = bk.At;
            if (Fresh(bk))
            {
                _breakAt = now;
                // The burst always reaches at least one metre past the bubble.
                _breakRadius = Mathf.Max(_radius + 1f, bk.Radius);
                if (king != null) BreakEffects(king);
            }
        }

        // --- restore: the fairy flies a light to the King; the bubble regrows when it lands ---
        var rs = ClientState.ShieldRestore;
        if (rs.At != _seenRestore)
        {
            _seenRestore = rs.At;
            if (Fresh(rs) && king != null)
            {
                if (SummonBusy) CancelSummon();     // a newer restore replaces the one still playing
                Points(king, out var center, out _);
                // A zero position from the pulse means none was sent, so the King's current centre
                // is used.
                var target = rs.KingPos != Vector3.zero ? rs.KingPos : center;
                QueueSummon(target, rs.FairyPos);
            }
        }

        // --- heal: the fairy's orb; the heal feedback plays when it reaches the King ---
        var hl = ClientState.ShieldHeal;
        if (hl.At != _seenHeal)
        {
            _seenHeal = hl.At;
            if (Fresh(hl) && king != null)
            {
                FlushHeal(now, king);                     // a heal still in flight lands now
                Points(king, out var center, out _);
                var target = hl.KingPos != Vector3.zero ? hl.KingPos : center;
                if (BeginCast(target, hl.FairyPos)) _healPending = true;
                else HealNow(now, king);                  // no fairy to cast: the heal plays in place
            }
        }
    }

    /// <summary>Drives the heal cast and lands the heal when the orb arrives or the cast is dropped.</summary>
    private void DriveCast(float now, King king)
    {
        // With no spell running, a heal left pending lands now.
        if (!CastBusy) { FlushHeal(now, king); return; }
        Vector3 target = default;
        bool kingAlive = king != null;
        // Without a King the target stays at zero, and TickCast then cancels the spell.
        if (kingAlive) Points(king, out target, out _);
        var step = TickCast(GnomeCamera.Get(), target, kingAlive);
        if (step == CastStep.Shot)
        {
            // the orb left her staff: a sound at her tip, the heal waits for the arrival
            if (CameraDistance(_castFrom) < CastSoundDistance)
                PlaySound(false, MagicSoundId, _castFrom, 0.35f, 1.5f);
            return;
        }
        if (step != CastStep.Burst && step != CastStep.Cancel) return;
        FlushHeal(now, king);                             // the orb arrived, or the cast was dropped - either way the heal plays
    }

    /// <summary>Lands a pending heal, at most once.</summary>
    private void FlushHeal(float now, King king)
    {
        if (!_healPending) return;
        _healPending = false;
        if (king != null) HealNow(now, king);
    }

    private void HealNow(float now, King king)
    {
        _healAt = now;
        HealEffects(king);
    }

    /// <summary>Drives the restore: starts a held one when possible and regrows the bubble when the light lands.</summary>
    private void DriveSummon(float now, King king)
    {
        // Held restores are tried first, so one that starts now is ticked in the same frame.
        TrySummonQueued(now, king);
        if (!SummonBusy)
        {
            // A pending regrow with neither a running nor a held restore lands at once.
            if (!_sumQueued) FlushSummon(now, king);
            return;
        }
        Vector3 target = default;
        bool kingAlive = king != null;
        if (kingAlive) Points(king, out target, out _);
        var step = TickSummon(GnomeCamera.Get(), target, kingAlive);
        switch (step)
        {
            case SummonStep.Light:
                if (CameraDistance(_sumFrom) < CastSoundDistance)
                    PlaySound(false, MagicSoundId, _sumFrom, 0.4f, 1.1f);
                break;
            case SummonStep.Land:
            case SummonStep.Cancel:
                FlushSummon(now, king);                 // the light arrived, or the spell was dropped
                break;
        }
    }

    /// <summary>Regrows the bubble for a pending restore, at most once, and only while the shield is up.</summary>
    private void FlushSummon(float now, King king)
    {
        if (!_summonPending) return;
        _summonPending = false;
        if (king != null && ClientState.ShieldActive && !ClientState.ShieldBroken) RestoreNow(now, king);
    }

    private void RestoreNow(float now, King king)
    {
        _restoreAt = now;
        RestoreEffects(king);
    }

    /// <summary>
    /// A pulse is played only if it was ever set (At above the -100 sentinel)
    /// and is recent; stale pulses are ignored.
    /// </summary>
    private static bool Fresh(in ClientState.ShieldPulse p)
    {
        return p.At > -50f && p.Age < 1.5f;
    }

    private void ResetTracking()
    {
        // Everything returns to its starting sentinel, so the next shield seen is treated as a
        // fresh appearance.
        _shieldUp = _sawNoShield = false;
        _lastHp = -1f;
        _backInTotal = 0f;
        _hitAt = _breakAt = _restoreAt = _healAt = -100f;
        _seenBreak = _seenRestore = _seenHeal = -100f;
        _healPending = false;
        _summonPending = false;
        CancelCast();
        CancelSummon();
    }

    /// <summary>0..1 progress of the repair while the shield is broken.</summary>
    private float RestoreProgress(bool broken)
    {
        if (!broken || _backInTotal <= 0.01f) return 0f;
        // For example, a total of 10 s with 4 s left gives 0.6.
        return Mathf.Clamp01(1f - ClientState.ShieldBackIn / _backInTotal);
    }

    /// <summary>
    /// The bubble, and while <paramref name="broken"/> a glow, a turning ring
    /// at his feet and rising motes.
    /// </summary>
    private void DrawWorld(float now, King king, Camera cam, bool broken, float hit)
    {
        Points(king, out var center, out var ground);
        float s = _radius;
        var camTr = cam.transform;
        var toCam = camTr.position - center;
        float camDist = toCam.magnitude;
        var viewDir = camDist > 0.01f ? toCam / camDist : -camTr.forward;
        float fog = FairyAura.Fog(camDist) * (1f - Smooth(82.5f, FarDistance, camDist));
        if (fog <= 0.002f) { HideWorld(); return; }
        bool markOn = false, ringOn = false;

        bool bubbleOn = DrawBubble(now, center, cam, camDist, fog, broken, hit);

        if (broken)
        {
            var rot = camTr.rotation;
            // The glow and ring fade in over the first half second after the break.
            float shown = Mathf.Clamp01((now - _breakAt) / 0.5f);
            // The heal pulse decays linearly over HealPulseSeconds, brightening both glow and
            // ring.
            float heal = Mathf.Clamp01(1f - (now - _healAt) / HealPulseSeconds);

            // a soft glow between him and the eye, brighter for a moment after a heal
            float mark = ((0.2f + 0.06f * Mathf.Sin(now * 2.6f)) * shown + heal * 0.25f) * fog * Smooth(0.4f, 1.5f, camDist);
            if (mark > 0.004f)
            {
                float markSize = 0.5f * s;     // pulled toward the camera by half a radius
                // Width is scaled by (camDist + markSize) / camDist, with camDist floored at 0.5.
                // Radius 1.6 at 10 m gives 2.6 × 1.6 × 10.8 / 10 ≈ 4.5 m.
                float markW = 2.6f * s * (camDist + markSize) / Mathf.Max(0.5f, camDist);
                Place(_glow, center - viewDir * markSize, rot, markW, WithAlpha(AuraGreen, Mathf.Clamp01(mark)));
                markOn = true;
            }

            // the turning ring at his feet
            float alpha = ((0.6f + 0.15f * Mathf.Sin(now * 3.2f)) * shown + heal * 0.35f) * fog;
            if (alpha > 0.004f)
            {
                // Flat on the floor, turning 25°/s.
                _ring.transform.SetPositionAndRotation(ground, Quaternion.Euler(90f, 0f, now * 25f));
                float size = s * (2.2f + 0.2f * heal);
                _ring.transform.localScale = new Vector3(size, size, 1f);
                _ring.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
                if (!_ring.enabled) _ring.enabled = true;
                ringOn = true;
            }

            // motes rising from the ring
            if (camDist < SparkDistance && now >= _nextMote && GnomeLevelFx.Instance != null)
            {
                // One mote every 0.12 s, only within SparkDistance.
                _nextMote = now + MoteInterval;
                GnomeLevelFx.Instance.SpawnWorldSpark(
                    ground, UnityEngine.Random.Range(0f, Mathf.PI * 2f),
                    s * UnityEngine.Random.Range(0.55f, 1.05f), -0.08f,
                    UnityEngine.Random.Range(0f, 0.25f), UnityEngine.Random.Range(0.7f, 1.3f),
                    UnityEngine.Random.Range(1.1f, 1.7f), UnityEngine.Random.Range(0.045f, 0.075f),
                    UnityEngine.Random.value < 0.35f ? AuraLight : AuraGreen, 0.5f);
            }
        }

        // Marks the world as shown, so the next HideWorld does its work.
        _worldShown = true;
        if (!bubbleOn) HideBubble();
        if (!markOn && _glow.enabled) _glow.enabled = false;
        if (!ringOn && _ring.enabled) _ring.enabled = false;
    }

    private static void Place(SpriteRenderer sr, Vector3 position, Quaternion rotation, float size, Color color)
    {
        // Size is in metres, since every sprite is one world unit across.
        var t = sr.transform;
        t.SetPositionAndRotation(position, rotation);
        t.localScale = new Vector3(size, size, 1f);
        sr.color = color;
        if (!sr.enabled) sr.enabled = true;
    }

    private void HideWorld()
    {
        // Repeated hides are skipped; a caller that needs a forced hide sets _worldShown first.
        if (!_worldShown) return;
        _worldShown = false;
        HideBubble();
        if (_glow != null) _glow.enabled = false;
        if (_ring != null) _ring.enabled = false;
    }

    private static float CameraDistance(Vector3 p)
    {
        var cam = GnomeCamera.Get();
        // With no camera the distance is infinite, so every effect gated on a maximum distance is
        // skipped.
        return cam != null ? Vector3.Distance(cam.transform.position, p) : float.MaxValue;
    }

    // --- effects -----------------------------------------------------------

    private void BreakEffects(King king)
    {
        Points(king, out var center, out var ground);
        float s = _radius;
        float expand = _breakRadius;
        float d = CameraDistance(center);

        // The sound is heard within 70 m, rings show up to FarDistance, and sparks only within
        // 67.5 m.
        if (d < 70f) PlaySound(false, MagicSoundId, center, 1f, 0.72f);   // low-pitched: the shield shatters
        var fx = GnomeLevelFx.Instance;
        if (fx == null || d > FarDistance) return;

        // an expanding ring at the floor and around him, and a shower of sparks thrown outward
        fx.SpawnWorldRing(ground, s * 0.8f, expand, 0.06f, 0.06f, 0.55f, 0.16f, Mana);
        fx.SpawnWorldRing(center, s * 0.9f, expand * 0.7f, 0f, 0.25f, 0.4f, 0.08f, ManaViolet);
        if (d > 67.5f) return;
        for (int i = 0; i < 40; i++)
        {
            float ang = i / 40f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.08f, 0.08f);
            var col = i % 3 == 0 ? ManaLight : (i % 3 == 1 ? Mana : ManaViolet);
            // Sparks start at 0.9 radius and move outward fast enough to cover the gap to the
            // burst size in about 0.55 s, scaled by 0.6..1.05.
            fx.SpawnWorldSpark(center, ang, s * 0.9f, (expand - s) / 0.55f * UnityEngine.Random.Range(0.6f, 1.05f),
                UnityEngine.Random.Range(-s * 0.6f, s * 0.6f), UnityEngine.Random.Range(-0.3f, 0.9f),
                UnityEngine.Random.Range(0.45f, 0.75f), UnityEngine.Random.Range(0.07f, 0.12f), col, 0f);
        }
    }

    private void RestoreEffects(King king)
    {
        Points(king, out var center, out var ground);
        float s = _radius;
        float d = CameraDistance(center);

        if (d < CastSoundDistance) PlaySound(false, MagicSoundId, center, 0.4f, 1.35f);
        var fx = GnomeLevelFx.Instance;
        if (fx == null || d > SparkDistance) return;

        // sparks that stream back in toward him, then a soft ring at his feet
        for (int i = 0; i < 18; i++)
        {
            float ang = i / 18f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.1f, 0.1f);
            // Sparks start at 1.5 radii with a negative radial speed, so they stream inward.
            fx.SpawnWorldSpark(center, ang, s * 1.5f, -s * 1.1f,
                UnityEngine.Random.Range(-s * 0.5f, s * 0.6f), 0f,
                0.6f, UnityEngine.Random.Range(0.06f, 0.09f), i % 2 == 0 ? ManaLight : Mana, 0.8f);
        }
        fx.SpawnWorldRing(ground, s * 0.5f, s * 1.05f, 0.05f, 0.05f, 0.45f, 0.06f, ManaLight);
    }

    /// <summary>The heal arriving at the King: sound, the game's heal particle, a ring and rising sparks.</summary>
    private void HealEffects(King king)
    {
        Points(king, out var center, out var ground);
        float s = _radius;
        // Everything, sound included, is skipped beyond SparkDistance.
        if (CameraDistance(center) > SparkDistance) return;

        PlaySound(true, HealSoundId, center, 0.3f, 1f);
        PlayHealFx(ground);

        var fx = GnomeLevelFx.Instance;
        if (fx == null) return;
        fx.SpawnWorldRing(ground, s * 0.5f, s * 1.3f, 0.05f, 0.05f, 0.7f, 0.07f, AuraGreen);
        for (int i = 0; i < 10; i++)
        {
            fx.SpawnWorldSpark(ground, UnityEngine.Random.Range(0f, Mathf.PI * 2f),
                s * UnityEngine.Random.Range(0.4f, 0.9f), 0.1f, 0.1f,
                UnityEngine.Random.Range(1.6f, 2.4f), UnityEngine.Random.Range(0.7f, 1.1f),
                UnityEngine.Random.Range(0.06f, 0.09f), i % 2 == 0 ? AuraLight : AuraGreen, 1.2f);
        }
    }

    // --- game particles / sounds -------------------------------------------

    private const string HealFxId = "MAGICAL_HEAL_FEEDBACK";
    private const string MagicSoundId = "UPGRADE_UI_SHOW";
    private const string HealSoundId = "HEAL";
    private readonly List<GameFx> _gameFx = new List<GameFx>(2);
    private readonly List<ShieldSound> _sounds = new List<ShieldSound>(4);
    private readonly Dictionary<string, int> _uiSounds = new Dictionary<string, int>();
    private readonly Dictionary<string, int> _playerSounds = new Dictionary<string, int>();
    private NetworkedAudioDataSo _uiDb;
    private NetworkedAudioDataSo _playerDb;

    private void PlayHealFx(Vector3 ground)
    {
        var vm = VFXPoolManager.Instance;
        // At most two game particles are borrowed at once, and a missing pool entry is skipped.
        if (vm == null || vm.vfxPools == null || !vm.vfxPools.ContainsKey(HealFxId) || _gameFx.Count >= 2) return;
        var ps = vm.GetPooledParticle(HealFxId);
        if (ps == null) return;
        ps.transform.position = ground + Vector3.up * 0.1f;
        // Turned so the system's forward axis points straight up.
        ps.transform.rotation = Quaternion.AngleAxis(-90f, Vector3.right);
        ps.transform.localScale = Vector3.one;
        ps.Play();
        // Handed back to the pool after 2 s of scaled time.
        _gameFx.Add(new GameFx { Pool = vm, Particle = ps, ReleaseAt = Time.time + 2f });
    }

    private void ReleaseGameFx(bool force)
    {
        for (int i = _gameFx.Count - 1; i >= 0; i--)
        {
            var g = _gameFx[i];
            // A particle whose pool is gone or was replaced is only forgotten, not returned.
            bool stale = g.Pool == null || g.Particle == null || g.Pool != VFXPoolManager.Instance;
            // force returns everything at once; OnDisable uses it.
            if (!stale && !force && Time.time < g.ReleaseAt) continue;
            _gameFx.RemoveAt(i);
            if (!stale)
            {
                try { g.Pool.ReturnParticleToPool(HealFxId, g.Particle); }
                catch (Exception ex) { LogError("devolver a partícula de cura", ex); }
            }
        }
    }

    private struct GameFx
    {
        public VFXPoolManager Pool;
        public ParticleSystem Particle;
        public float ReleaseAt;
    }

    private void PlaySound(bool playerList, string id, Vector3 position, float volume, float pitch)
    {
        try
        {
            var am = AudioManager.Instance;
            // At most four borrowed sources at once.
            if (am == null || _sounds.Count >= 4) return;
            var localPlayer = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            var fpa = localPlayer != null ? localPlayer.FPSAudioPlayer : null;
            // playerList picks the local player's networked sound list; otherwise the UI list is
            // used.
            var db = playerList
                ? (fpa != null ? fpa.networkedAudioDataSo : null)     // the local player's sound list
                : am.uiAudioDataSo;
            int idx = FindSound(db, id, playerList);
            if (idx < 0) return;
            var s = db.sounds[idx];
            if (s.clips == null || s.clips.Length == 0) return;
            var clip = s.clips[UnityEngine.Random.Range(0, s.clips.Length)];
            if (clip == null) return;
            var src = am.GetFreeSource();
            if (src == null) return;
            src.transform.SetParent(am.transform, false);
            src.transform.position = position;
            src.outputAudioMixerGroup = fpa != null ? fpa.mixerGroup : am.uiMixerGroup;
            src.loop = false;
            // Fully 3D, with logarithmic falloff between 4 m and 80 m.
            src.spatialBlend = 1f;
            src.rolloffMode = UnityEngine.AudioRolloffMode.Logarithmic;
            src.minDistance = 4f;
            src.maxDistance = 80f;
            src.volume = Mathf.Clamp01(s.volume * volume);
            src.pitch = pitch;
            src.clip = clip;
            src.enabled = true;
            src.Play();
            // Kept until the clip ends at this pitch, less 0.08 s. A 1.2 s clip at pitch 0.72
            // lasts 1.67 s, so it is returned after 1.59 s.
            float len = clip.length / Mathf.Max(0.1f, pitch);
            _sounds.Add(new ShieldSound { Source = src, Clip = clip, Manager = am, StopAt = Time.unscaledTime + Mathf.Max(0.05f, len - 0.08f) });
        }
        catch (Exception ex) { LogError("som do escudo do Rei", ex); }
    }

    /// <summary>Finds a clip by soundID in a networked list, memoised per list; the cache resets when the list changes.</summary>
    private int FindSound(NetworkedAudioDataSo db, string id, bool playerList)
    {
        if (db == null || db.sounds == null) return -1;
        var cache = playerList ? _playerSounds : _uiSounds;
        // Each cache belongs to one list instance, and a different list clears it.
        if (playerList ? db != _playerDb : db != _uiDb)
        {
            cache.Clear();
            if (playerList) _playerDb = db; else _uiDb = db;
        }
        if (!cache.TryGetValue(id, out int idx))
        {
            idx = -1;
            for (int i = 0; i < db.sounds.Length; i++)
                if (db.sounds[i].soundID == id) { idx = i; break; }
            cache[id] = idx;                         // cache misses too: no per-play scan
        }
        // The bound check covers a cached index after the same list got shorter.
        return idx < 0 || idx >= db.sounds.Length ? -1 : idx;
    }

    private struct ShieldSound
    {
        public AudioSource Source;
        public AudioClip Clip;
        public AudioManager Manager;
        public float StopAt;
    }

    /// <summary>Returns finished sources to the pool, and drops those the manager has taken back.</summary>
    private void TickSounds()
    {
        float now = Time.unscaledTime;
        for (int i = _sounds.Count - 1; i >= 0; i--)
        {
            var s = _sounds[i];
            // A source counts as ours only while the same manager is current and the source still
            // holds our clip. A source the pool gave to someone else is dropped without being
            // touched.
            bool alive = s.Source != null && s.Manager != null
                && s.Manager == AudioManager.Instance && s.Source.clip == s.Clip;
            if (alive && now < s.StopAt) continue;
            _sounds.RemoveAt(i);
            if (alive) Return(in s);
        }
    }

    private void StopAllSounds()
    {
        foreach (var s in _sounds)
            if (s.Source != null && s.Manager != null && s.Source.clip == s.Clip) Return(in s);
        _sounds.Clear();
    }

    private static void Return(in ShieldSound s)
    {
        // Pitch and volume are reset before the source goes back, since PlaySound changed both.
        s.Source.pitch = 1f;
        s.Source.volume = 1f;
        s.Manager.ReturnToPool(s.Source);
    }

    // --- 3D feedback assets --------------------------------------------------

    /// <summary>
    /// Builds the root object with its glow and ring sprites; the material and
    /// sprites are made once.  Rebuilds the root after a scene switch destroyed it.
    /// </summary>
    private bool EnsureAssets()
    {
        // Any missing piece leads to a rebuild of the whole root.
        if (_root != null && _glow != null && _ring != null) return true;
        // Once the first attempt found no material, the 3D feedback stays off and only the bar
        // remains.
        if (_assetsTried && _material == null) return false;

        // A partial root is destroyed with all its children, so every child reference is cleared
        // with it.
        if (_root != null) { Destroy(_root); _bubbleGo = null; _bubbleR = null; _bubbleT = null; _castTip = _castHalo = _castCore = _castFlash = null; _sumTip = _sumBeam = _sumTail = _sumFlash = _sumRune = null; }
        _root = new GameObject("Gnomes_KingShield");
        // The root survives scene loads; OnDestroy removes it.
        DontDestroyOnLoad(_root);
        _glow = AddSprite("Glow");
        _ring = AddSprite("Ring");

        if (!_assetsTried)
        {
            // only on the first build: pick the sprite material and draw the sprites
            _assetsTried = true;
            var mat = _glow.sharedMaterial;
            // First choice is the material a new SpriteRenderer gets by default, if its shader
            // runs on this platform.
            if (mat != null && mat.shader != null && mat.shader.isSupported) _material = mat;
            else
            {
                var shader = Shader.Find("Sprites/Default") ??
                             Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
                if (shader != null && shader.isSupported)
                    _material = new Material(shader)
                    {
                        name = "Gnomes_KingShieldMaterial",
                        hideFlags = HideFlags.HideAndDontSave,
                    };
            }
            if (_material == null)
            {
                Plugin.Log.LogWarning("Gnomes: sem material de sprite para o escudo do Rei (fica só a barra).");
                Destroy(_root);
                _root = null;
                _glow = _ring = null;
                _castTip = _castHalo = _castCore = _castFlash = null;
                _sumTip = _sumBeam = _sumTail = _sumFlash = _sumRune = null;
                return false;
            }
            _ringSprite = BuildRing();       // ring at his feet while broken
            _glowSprite = BuildGlow();       // shared glow sprite
        }
        Setup(_glow, _glowSprite);
        Setup(_ring, _ringSprite);
        // Forces HideWorld to do its work on the freshly built sprites.
        _worldShown = true;
        HideWorld();
        return true;
    }

    private SpriteRenderer AddSprite(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.shadowCastingMode = ShadowCastingMode.Off;
        sr.receiveShadows = false;
        sr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        sr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return sr;
    }

    private static void Setup(SpriteRenderer sr, Sprite sprite)
    {
        sr.sprite = sprite;
        sr.sharedMaterial = _material;
        sr.enabled = false;
    }

    /// <summary>Ring sprite: a hard shell, a glow under it, eight ticks, an inner band and a faint wash.</summary>
    private static Sprite BuildRing()
    {
        const int size = TextureSize;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                Polar(x, y, out var d, out var a);
                Color c = Color.clear;
                if (d <= 1f)
                {
                    // Angular distance to the nearest multiple of 45°, so the ticks mark eight
                    // directions, each under 4° to either side.
                    float sector = Mathf.Abs(Mathf.DeltaAngle(a, Mathf.Round(a / 45f) * 45f));
                    if (d > 0.93f) c = WithAlpha(AuraLight, 0.95f);               // hard shell
                    else if (d > 0.86f) c = WithAlpha(AuraGreen, 0.55f);          // shell glow
                    else if (d > 0.72f && d < 0.8f && sector < 4f) c = WithAlpha(AuraLight, 0.85f);   // ticks
                    else if (d > 0.6f && d < 0.64f) c = WithAlpha(AuraGreen, 0.35f);   // inner band
                    else c = WithAlpha(AuraGreen, Steps(0.05f + 0.08f * d, AlphaSteps));
                }
                pixels[y * size + x] = c;
            }
        return MakeSprite(pixels, size, FilterMode.Point, "Gnomes_KingShieldRing");
    }

    /// <summary>Soft round glow, fading to nothing at the edge.</summary>
    private static Sprite BuildGlow()
    {
        const int size = 32;
        var pixels = new Color32[size * size];
        float half = size / 2f;
        float floor = Mathf.Exp(-3.2f);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = (x + 0.5f - half) / half;
                float dy = (y + 0.5f - half) / half;
                float sq = dx * dx + dy * dy;
                // A Gaussian minus its value at the edge, rescaled, so alpha is 1 at the centre
                // and exactly 0 at the circle.
                float a = sq < 1f ? (Mathf.Exp(-3.2f * sq) - floor) / (1f - floor) : 0f;
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
            }
        return MakeSprite(pixels, size, FilterMode.Bilinear, "Gnomes_KingShieldGlow");
    }

    /// <summary>The rune laid on the ground at her feet: an outer ring, six tick marks, an inner ring and a faint wash.</summary>
    private static Sprite BuildRune()
    {
        const int size = TextureSize;
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                Polar(x, y, out var d, out var a);
                float alpha = 0f;
                if (d <= 1f)
                {
                    // Same as the ring, but with six ticks every 60°.
                    float tick = Mathf.Abs(Mathf.DeltaAngle(a, Mathf.Round(a / 60f) * 60f));
                    if (d > 0.94f) alpha = 0.95f;                                   // outer ring
                    else if (d > 0.88f) alpha = 0.4f;                               // and the glow under it
                    else if (d > 0.62f && d < 0.84f && tick < 5f) alpha = 0.85f;   // the ticks around it
                    else if (d > 0.5f && d < 0.55f) alpha = 0.5f;                   // the inner ring
                    else alpha = 0.05f + 0.06f * d;                                 // faint wash across the circle
                }
                // White carrying only alpha; DrawRune supplies the colour.
                pixels[y * size + x] = WithAlpha(new Color(1f, 1f, 1f, 0f), Steps(alpha, AlphaSteps));
            }
        return MakeSprite(pixels, size, FilterMode.Point, "Gnomes_KingShieldRune");
    }

    /// <summary>Polar coords of a pixel in the 64px sprites (d: 0 center .. 1 edge, angle in deg).</summary>
    private static void Polar(int x, int y, out float d, out float angle)
    {
        const float r = 32f;
        // Dividing by r - 0.5 puts the centres of the edge pixels at d = 1: pixel 0 gives (0.5 -
        // 32) / 31.5 = -1.
        float dx = (x + 0.5f - r) / (r - 0.5f);
        float dy = (y + 0.5f - r) / (r - 0.5f);
        d = Mathf.Sqrt(dx * dx + dy * dy);
        angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
    }

    private static float Steps(float a, float steps)
    {
        // For example, 0.3 with 12 steps becomes 4/12 ≈ 0.33; the input is clamped first.
        return Mathf.Round(Mathf.Clamp01(a) * steps) / steps;
    }

    private static Color WithAlpha(Color c, float a)
    {
        return new Color(c.r, c.g, c.b, a);
    }

    private static Sprite MakeSprite(Color32[] pixels, int size, FilterMode filter, string name)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            filterMode = filter,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
            name = name + "Texture",
        };
        tex.SetPixels32(pixels);
        tex.Apply(false, true);   // non-readable: the CPU copy is released
        var sprite = Sprite.Create(tex, new Rect(0, 0, size, size),
                                   new Vector2(0.5f, 0.5f), size, 0, SpriteMeshType.FullRect);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>Ease-in-out between two edges (Hermite), 0 at from, 1 at to.</summary>
    private static float Smooth(float from, float to, float x)
    {
        float t = Mathf.Clamp01((x - from) / (to - from));
        return t * t * (3f - 2f * t);
    }

    /// <summary>Overshooting ease (back.out), 0->1.</summary>
    private static float EaseOutBack(float t)
    {
        const float c = 1.70158f;
        float x = t - 1f;
        // 0 at t 0 and 1 at t 1, peaking near 1.1 at t 0.6.
        return 1f + (c + 1f) * x * x * x + c * x * x;
    }

    /// <summary>Rate-limited error log: at most one line every ten seconds.</summary>
    private float _nextErrorLog;

    private void LogError(string what, Exception ex)
    {
        // One line every ten seconds of unscaled time; errors in between are dropped.
        if (Time.unscaledTime < _nextErrorLog) return;
        _nextErrorLog = Time.unscaledTime + 10f;
        Plugin.Log.LogError($"Gnomes: erro ({what}): {ex}");
    }
}
