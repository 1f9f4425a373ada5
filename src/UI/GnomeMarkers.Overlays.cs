/*
 * Draws screen-space cards above active gnomes and small frame markers above hanging hats, and
 * keeps the hats listed on the HUD compass. On every frame, Update refreshes the compass on a
 * half-second timer. When occluded gnomes are to be hidden, it also re-raycasts each gnome's head
 * on a staggered timer and stores the result in the _occlusion cache. On each repaint, OnGUI
 * rebuilds _markers from scratch: Collect lays out the gnome cards, CollectHats adds the hat
 * markers, and Insert keeps both sorted nearest first. Separate then lifts overlapping cards
 * upward, and the list is drawn farthest first so nearer cards paint on top.
 */
using UnityEngine;

namespace Gnomes.UI
{
    internal partial class GnomeMarkers
    {
        // ---- per-frame work: occlusion raycasts + compass sync -------------------
        private void Update()
        {
            // Compass sync runs before the early returns, so hats stay on the compass even when
            // markers are off or no gnome exists.
            SyncCompass();
            // Collect reads the occlusion results only when occluded markers are hidden, so
            // otherwise no raycasts are spent.
            if (!MarkerConfig.On || MarkerConfig.ShowWhenOccluded || Gnomes.World.GnomeEntity.All.Count == 0)
                return;
            var cam = Gnomes.World.GnomeCamera.Get();
            if (cam == null)
                return;
            // Entries are keyed by instance ID and never removed one by one, so the whole cache is
            // dropped once it holds more than 32. A dropped gnome is simply rechecked at once,
            // because a missing entry reads as the default struct with NextCheck 0.
            if (_occlusion.Count > 32)
                _occlusion.Clear();
            float now = Time.unscaledTime;
            var camPos = cam.transform.position;
            foreach (var g in Gnomes.World.GnomeEntity.All)
            {
                if (g == null)
                    continue;
                int id = g.GetInstanceID();
                _occlusion.TryGetValue(id, out var oc);
                if (now < oc.NextCheck)
                    continue;
                var head = g.transform.position + Vector3.up * GnomeHud.TagHeight;
                // The low three ID bits add 0 to 0.07 s, so gnomes fall due on different frames;
                // e.g. ID 13 (13 & 7 = 5) is rechecked 0.30 s later.
                oc.NextCheck = now + OcclusionInterval + (id & 7) * 0.01f;
                // Within 18 units (324 is 18 squared) a head counts as visible and no raycast is
                // made. The gnome's own transform is passed along with the two points.
                oc.Blocked = (head - camPos).sqrMagnitude > 324f && Gnomes.Server.PhysicsUtil.IsBlocked(camPos, head, g.transform);
                _occlusion[id] = oc;
            }
        }

        // ---- drawing -------------------------------------------------------------
        private void OnGUI()
        {
            // Only the Repaint event collects and draws; otherwise the Layout and input events of
            // the same frame would repeat all this work.
            if (Event.current.type != EventType.Repaint || !MarkerConfig.On)
                return;
            if (Cursor.visible || (Gnomes.World.GnomeEntity.All.Count == 0 && Gnomes.World.HatEntity.All.Count == 0))
                return;
            var cam = Gnomes.World.GnomeCamera.Get();
            var player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            if (cam == null || player == null)
                return;
            // In Unity, GUI with a lower depth is drawn on top, so this overlay sits behind OnGUI
            // content with depth below 10.
            GUI.depth = 10;
            Ui.EnsureStyles();
            // Both style caches must be ready before Collect, which measures text widths through
            // Style.
            EnsureStyles();
            Collect(cam, player);
            if (_markers.Count == 0)
                return;
            Separate();
            var previous = GUI.color;
            // Walking the nearest-first list backwards paints the farthest marker first, leaving
            // nearer ones on top.
            for (int i = _markers.Count - 1; i >= 0; i--)
            {
                var m = _markers[i];
                Draw(in m);
            }
            GUI.color = previous;
        }

        private void Collect(Camera cam, FirstPersonController player)
        {
            _markers.Clear();
            // Layout scale follows screen height relative to 1080, clamped to 0.7 to 2.5; e.g.
            // 1440 px gives 1.33, and 720 px gives 0.67, which clamps to 0.7.
            float k = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
            // Font sizes shrink to 70% when no game font is available.
            float fontK = Ui.GameFont != null ? 1f : 0.7f;
            float maxDist = MarkerConfig.MaxDistance;
            // Min and max are reordered so a swapped configuration still shrinks cards with
            // distance.
            float minScale = Mathf.Min(MarkerConfig.MinScale, MarkerConfig.MaxScale);
            float maxScale = Mathf.Max(MarkerConfig.MinScale, MarkerConfig.MaxScale);
            bool showWhenOccluded = MarkerConfig.ShowWhenOccluded;
            var playerPos = player.transform.position;

            foreach (var gnome in Gnomes.World.GnomeEntity.All)
            {
                // Idle gnomes, disabled objects and gnomes whose state can't be read get no card.
                if (gnome == null || !gnome.isActiveAndEnabled || !gnome.TryGetState(out var s) || s.State == Gnomes.Net.GnomeState.Idle)
                    continue;
                bool knocked = s.State == Gnomes.Net.GnomeState.KnockedOut;
                var anchor = gnome.transform.position + Vector3.up * (knocked ? GnomeHud.KnockedTagHeight : GnomeHud.TagHeight);
                float distance = Vector3.Distance(playerPos, anchor);
                // Alpha rises from 0 at GnomeHud.TagMaxDistance to 1 at AppearBand (2.5) units
                // beyond it, so no card shows closer than that distance.
                float appear = Mathf.Clamp01((distance - GnomeHud.TagMaxDistance) / AppearBand);
                if (!knocked)
                {
                    // Knocked-out gnomes bypass both the distance cut-off and the occlusion test,
                    // so they are marked at any range.
                    if (distance > maxDist)
                        continue;
                    // Cards fade out near the limit over max(2, 8% of MaxDistance); e.g.
                    // MaxDistance 100 gives an 8-unit band, so a gnome at 96 units has its alpha
                    // halved.
                    appear *= Mathf.Clamp01((maxDist - distance) / Mathf.Max(2f, maxDist * 0.08f));
                    if (!showWhenOccluded && _occlusion.TryGetValue(gnome.GetInstanceID(), out var oc) && oc.Blocked)
                        continue;
                }
                if (appear <= 0.01f)
                    continue;
                var sp = cam.WorldToScreenPoint(anchor);
                // A z at or below 0.1 means the anchor is behind or at the camera; anchors off
                // screen are dropped rather than clamped to the edge.
                if (sp.z <= 0.1f || sp.x < 0f || sp.x > Screen.width || sp.y < 0f || sp.y > Screen.height)
                    continue;
                // ds runs from 0 at TagMaxDistance to 1 at ScaleFarDistance (90).
                float ds = Mathf.Clamp01((distance - GnomeHud.TagMaxDistance) / (ScaleFarDistance - GnomeHud.TagMaxDistance));
                float m = Mathf.Lerp(maxScale, minScale, Mathf.Sqrt(ds)) * k; // sqrt: gentler shrink at mid-range
                // Scale snaps to eighths with a floor of 0.375. E.g. ds 0.25 gives sqrt 0.5; with
                // scales 0.5 to 1.5 the lerp gives 1.0, times k 1.333 is 1.333, which rounds to
                // 11/8 = 1.375.
                m = Mathf.Max(0.375f, Mathf.Round(m * 8f) / 8f);
                // Only the four listed states get a status line; any other state leaves Status
                // null, which makes Draw show the HP bar. HpFill stays full when MaxHp is about
                // zero, to avoid dividing by it.
                var mk = new Marker
                {
                    Kind = s.Kind,
                    Knocked = knocked,
                    Angry = s.Angry && !knocked,
                    Status = s.State == Gnomes.Net.GnomeState.RevivingGnome ? RevivingLabel(s.ReviveTargetKind)
                        : s.State == Gnomes.Net.GnomeState.Digging ? DiggingLabel
                        : s.State == Gnomes.Net.GnomeState.BlowingHorn ? HornLabel
                        : s.State == Gnomes.Net.GnomeState.SellingWeapons ? SellingWeaponsLabel : null,
                    HpFill = s.MaxHp > 0.01f ? Mathf.Clamp01(s.Hp / s.MaxHp) : 1f,
                    Revive = Mathf.Clamp01(s.ReviveProgress),
                    Meters = Mathf.RoundToInt(distance),
                    Distance = distance,
                    Alpha = appear,
                    Scale = m,
                };
                // Font sizes are always even and at least 12; e.g. m 1.375 with the game font
                // gives 2 × round(15.125) = 30 for the name and 2 × round(11) = 22 for the
                // distance.
                mk.NameSize = Mathf.Max(12, 2 * Mathf.RoundToInt(11f * m * fontK));
                mk.DistSize = Mathf.Max(12, 2 * Mathf.RoundToInt(8f * m * fontK));
                // The icon is a multiple of 8 and at least 16; e.g. m 1.375 gives round(4.125) × 8
                // = 32. The badge is the icon plus padding on both sides.
                mk.Icon = Mathf.Max(16f, Mathf.Round(24f * m / 8f) * 8f);
                mk.Pad = Mathf.Max(2f, Mathf.Round(3f * m));
                mk.Badge = mk.Icon + mk.Pad * 2f;
                mk.Gap = Mathf.Max(3f, Mathf.Round(5f * m));
                mk.LineH = Mathf.Round(mk.Badge * 0.62f);
                // Only knocked cards reserve a row under the name, which DrawKnocked fills.
                mk.StatusH = knocked ? Mathf.Round(mk.DistSize * 0.95f) : 0f;
                mk.NameW = Ui.TextWidth(Gnomes.Net.GnomeNet.KindName(s.Kind), Style(mk.NameSize));
                mk.DistW = Ui.TextWidth(DistanceText(mk.Meters), Style(mk.DistSize));
                // For knocked cards the status width is the label plus a 12×m margin.
                float statusW = knocked
                    ? Ui.TextWidth(KnockedLabel, Style(mk.DistSize)) + 12f * m
                    : (mk.Status != null ? Ui.TextWidth(mk.Status, Style(mk.DistSize)) : 0f);
                // The column fits the name, gap and distance on one line, or the status text, and
                // is at least 56×m wide so short names still leave room for the HP bar.
                mk.ColW = Mathf.Max(mk.NameW + mk.Gap + mk.DistW, Mathf.Max(statusW, Mathf.Round(56f * m)));
                mk.PointerH = Mathf.Max(3f, Mathf.Round(6f * m / 3f) * 3f);
                float boxW = mk.Badge + mk.Gap + mk.ColW;
                float boxBottom = mk.LineH - Mathf.Round(2f * m) + mk.StatusH + 1f;
                // The box covers the badge plus pointer or the text column, whichever is taller;
                // Separate uses it for overlap tests and Draw uses it as the origin.
                float boxH = Mathf.Max(mk.Badge + mk.PointerH, boxBottom);
                mk.Items = GnomeItemBar.Get(s.NetId);
                if (mk.Items != null)
                {
                    // The item row sits below the knocked row, 4×m below the badge when a status
                    // line shows, or directly under the badge otherwise.
                    float rowTop = knocked ? Mathf.Max(mk.Badge, boxBottom + 1f) : (mk.Status != null ? mk.Badge + Mathf.Round(4f * m) : mk.Badge);
                    mk.ItemSize = Mathf.Max(ItemMinSquare, Mathf.Round(ItemSquare * m));
                    mk.ItemGap = Mathf.Max(2f, Mathf.Round(2f * m));
                    mk.ItemTop = rowTop + Mathf.Round(4f * m);
                    // The box widens to fit the item row, so Separate also keeps item rows apart.
                    boxW = Mathf.Max(boxW, mk.Badge + mk.Gap + GnomeItemBar.Width(mk.Items, mk.ItemSize, mk.ItemGap));
                    boxH = Mathf.Max(boxH, mk.ItemTop + mk.ItemSize);
                }
                float x = Mathf.Round(sp.x);
                // Screen points start at the bottom-left while GUI starts at the top-left, so y is
                // flipped.
                float gy = Mathf.Round(Screen.height - sp.y);
                // The badge is centred horizontally on the anchor and lifted so the pointer tip
                // ends on it.
                mk.Box = new Rect(x - Mathf.Round(mk.Badge / 2f), gy - mk.Badge - mk.PointerH, boxW, boxH);
                Insert(in mk);
            }
            // Hats reuse the same scale factors and join the same distance-sorted list.
            CollectHats(cam, playerPos, k, fontK, minScale, maxScale);
        }

        /// <summary>
        /// Insertion keeps _markers in ascending Distance. Equal distances go after existing
        /// entries, so ties keep collection order.
        /// </summary>
        private void Insert(in Marker m)
        {
            int i = _markers.Count;
            while (i > 0 && _markers[i - 1].Distance > m.Distance)
                i--;
            _markers.Insert(i, m);
        }

        /// <summary>Hanging hats get a small frame marker, sorted in with the gnome cards by distance.</summary>
        private void CollectHats(Camera cam, Vector3 playerPos, float k, float fontK, float minScale, float maxScale)
        {
            // Hats skip the max-distance and occlusion filters that gnome cards use.
            for (int i = 0; i < Gnomes.World.HatEntity.All.Count; i++)
            {
                var hat = Gnomes.World.HatEntity.All[i];
                if (hat == null || !hat.isActiveAndEnabled)
                    continue;
                var anchor = hat.transform.position + Vector3.up * HatMarkerHeight; // hanging height
                float distance = Vector3.Distance(playerPos, anchor);
                // Hats are hidden within HatHideDistance (3) and fully shown at 5.5 units; e.g. at
                // 4.25 units alpha is 0.5.
                float appear = Mathf.Clamp01((distance - HatHideDistance) / HatAppearBand);
                if (appear <= 0.01f)
                    continue;
                var sp = cam.WorldToScreenPoint(anchor);
                if (sp.z <= 0.1f || sp.x < 0f || sp.x > Screen.width || sp.y < 0f || sp.y > Screen.height)
                    continue;
                float ds = Mathf.Clamp01((distance - HatHideDistance) / (ScaleFarDistance - HatHideDistance));
                float m = Mathf.Lerp(maxScale, minScale, Mathf.Sqrt(ds)) * k;
                m = Mathf.Max(0.375f, Mathf.Round(m * 8f) / 8f);
                var mk = new Marker
                {
                    Kind = hat.Kind,
                    Hat = true,
                    Meters = Mathf.RoundToInt(distance),
                    Distance = distance,
                    Alpha = appear,
                    Scale = m,
                };
                // Hat names use a base size of 10, one smaller than gnome names.
                mk.NameSize = Mathf.Max(12, 2 * Mathf.RoundToInt(10f * m * fontK));
                mk.DistSize = Mathf.Max(12, 2 * Mathf.RoundToInt(8f * m * fontK));
                mk.Icon = Mathf.Max(16f, Mathf.Round(24f * m / 8f) * 8f);
                mk.Pad = Mathf.Max(2f, Mathf.Round(3f * m));
                mk.Badge = mk.Icon + mk.Pad * 2f;
                mk.Gap = Mathf.Max(3f, Mathf.Round(5f * m));
                mk.LineH = Mathf.Round(mk.Badge * 0.62f);
                mk.NameW = Ui.TextWidth(Gnomes.Net.GnomeNet.HatName(hat.Kind), Style(mk.NameSize));
                mk.DistW = Ui.TextWidth(DistanceText(mk.Meters), Style(mk.DistSize));
                // The hat column stacks the name over the distance, so it only needs the wider of
                // the two. The box is just badge plus pointer tall.
                mk.ColW = Mathf.Max(mk.NameW, mk.DistW);
                mk.PointerH = Mathf.Max(3f, Mathf.Round(6f * m / 3f) * 3f);
                float x = Mathf.Round(sp.x);
                float gy = Mathf.Round(Screen.height - sp.y);
                mk.Box = new Rect(x - Mathf.Round(mk.Badge / 2f), gy - mk.Badge - mk.PointerH, mk.Badge + mk.Gap + mk.ColW, mk.Badge + mk.PointerH);
                Insert(in mk);
            }
        }

        // ---- compass: hanging hats tracked on the HUD compass --------------------
        private void SyncCompass()
        {
            // Unscaled time keeps the half-second cadence independent of Time.timeScale.
            if (Time.unscaledTime < _nextCompassSync)
                return;
            _nextCompassSync = Time.unscaledTime + CompassSyncSeconds;
            try
            {
                var compass = Hud.Instance != null ? Hud.Instance.HudCompass : null;
                // When the compass instance changes, the remembered keys are forgotten without
                // being removed from the old compass, so every hat is re-added to the new one.
                if (!ReferenceEquals(compass, _compass))
                {
                    _compassHats.Clear();
                    _compass = compass;
                }
                // Nothing is tracked until a compass exists with its compassSO set.
                if (ReferenceEquals(compass, null) || compass.compassSO == null)
                    return;
                _hatsNow.Clear();
                for (int i = 0; i < Gnomes.World.HatEntity.All.Count; i++)
                {
                    var hat = Gnomes.World.HatEntity.All[i];
                    // Inactive hats and hats with NetId 0 take the same skip path.
                    uint id = hat != null && hat.isActiveAndEnabled ? hat.NetId : 0u;
                    if (id == 0u)
                        continue;
                    _hatsNow.Add(id);
                    if (_compassHats.ContainsKey(id))
                        continue;
                    // The key is stored so that removal later uses the same string.
                    string key = "GNOMES_HAT_" + id;
                    compass.AddTrackedCompassObject(key, hat.transform.position, Gnomes.World.PixelArt.HatItemSprite(hat.Kind), CompassMarkerSize);
                    _compassHats[id] = key;
                }
                // Every id in _hatsNow was added to _compassHats above, so equal counts mean no
                // tracked hat has vanished and the removal scan can be skipped.
                if (_compassHats.Count == _hatsNow.Count)
                    return;
                // Vanished ids are gathered into a list first, because a Dictionary can't be
                // modified while it is enumerated.
                _compassGone.Clear();
                foreach (var pair in _compassHats)
                {
                    if (!_hatsNow.Contains(pair.Key))
                        _compassGone.Add(pair.Key);
                }
                foreach (uint id in _compassGone)
                {
                    compass.RemoveTrackedCompassObject(_compassHats[id]);
                    _compassHats.Remove(id);
                }
            }
            catch (System.Exception e)
            {
                // Any exception from the compass calls is caught here so Update keeps running, and
                // is passed to Ui.LogOnce under a fixed key.
                Ui.LogOnce("chapéu na bússola", e);
            }
        }

        /// <summary>Readable markers over the crowd: greedy pass from nearest to farthest, pushing any card up
        /// until it clears the ones already placed.</summary>
        private void Separate()
        {
            // The loop starts at 1, so the nearest marker never moves. Each later marker is tested
            // only against the nearer ones already placed.
            for (int i = 1; i < _markers.Count; i++)
            {
                var mk = _markers[i];
                var b = mk.Box;
                // Up to 6 passes are made, because moving above one card can land on another;
                // after the last pass the card stays where it is.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    bool overlapped = false;
                    for (int j = 0; j < i; j++)
                    {
                        var o = _markers[j].Box;
                        if (b.Overlaps(o))
                        {
                            // The card moves to 2 px above the box it hit; e.g. o.y 300 and height
                            // 50 give b.y 248.
                            b.y = o.y - b.height - 2f;
                            overlapped = true;
                        }
                    }
                    if (!overlapped)
                        break;
                }
                // Markers that didn't move keep Shifted false and so keep their pointer.
                if (Mathf.Approximately(b.y, mk.Box.y))
                    continue;
                mk.Box = b;
                // Shifted suppresses the pointer, since the card no longer sits over its target.
                mk.Shifted = true;
                _markers[i] = mk;
            }
        }

        /// <summary>A frame marker for a hanging hat: wooden frame, the hat's own icon inside,
        /// its colour on the pointer, plus the same name + distance as a gnome card.</summary>
        private void DrawHat(in Marker m)
        {
            float a = m.Alpha;
            float f = m.Scale;
            var pad = m.Pad;
            var badge = new Rect(m.Box.x, m.Box.y, m.Badge, m.Badge);
            var color = Gnomes.World.PixelArt.HatItemColor(m.Kind);
            if (!m.Shifted)
            {
                // The pointer is 5/3 as wide as it is tall, matching the 5×3 pointer grid; e.g.
                // height 9 gives width 15.
                float pw = Mathf.Round(m.PointerH * 5f / 3f);
                var pos = new Rect(Mathf.Round(badge.center.x - pw / 2f), badge.yMax - 1f, pw, m.PointerH);
                // A drop shadow comes first: the same shape offset by 1 px in black at 35% of the
                // marker alpha.
                GUI.color = new Color(0f, 0f, 0f, 0.35f * a);
                GUI.DrawTexture(new Rect(pos.x + 1f, pos.y + 1f, pos.width, pos.height), PointerTexture);
                GUI.color = new Color(color.r, color.g, color.b, a);
                GUI.DrawTexture(pos, PointerTexture);
            }
            GUI.color = new Color(0f, 0f, 0f, 0.35f * a);
            FrameStyle.Draw(new Rect(badge.x + 1f, badge.y + 2f, badge.width, badge.height), false, false, false, false);
            GUI.color = new Color(color.r, color.g, color.b, a);
            FrameStyle.Draw(badge, false, false, false, false);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(new Rect(badge.x + pad, badge.y + pad, m.Icon, m.Icon), Gnomes.World.PixelArt.HatItemIcon(m.Kind, false));
            GUI.color = Color.white;

            float colX = badge.xMax + m.Gap;
            // The name sits on the top line and the distance on the bottom line beside the frame.
            Ui.Outlined(new Rect(colX, badge.y - Mathf.Round(2f * f), m.NameW + 4f, m.LineH), Gnomes.Net.GnomeNet.HatName(m.Kind), Style(m.NameSize),
                new Color(1f, 0.93f, 0.78f, a), Mathf.Max(1f, 1.3f * f));
            Ui.Outlined(new Rect(colX, badge.yMax - m.LineH + Mathf.Round(3f * f), m.DistW + 4f, m.LineH), DistanceText(m.Meters), Style(m.DistSize),
                new Color(Ui.Muted.r, Ui.Muted.g, Ui.Muted.b, a), Mathf.Max(1f, 1f * f));
        }

        private void Draw(in Marker m)
        {
            if (m.Hat)
            {
                DrawHat(in m);
                return;
            }
            float a = m.Alpha;
            float f = m.Scale;
            var pad = m.Pad;
            var badge = new Rect(m.Box.x, m.Box.y, m.Badge, m.Badge);
            // Pulse swings between 0.3 and 1.0 at 6 rad/s, about 0.95 cycles per second. It drives
            // both the knocked badge colour and the DrawKnocked border.
            float pulse = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 6f);
            Color col;
            // Knocked badges are red, with green and blue pulsing; otherwise the badge takes the
            // kind's hat colour.
            if (m.Knocked)
                col = new Color(1f, 0.28f * pulse + 0.1f, 0.22f * pulse + 0.08f, 1f);
            else
                Gnomes.World.PixelArt.HatColors(m.Kind, out col, out _);

            // Pointer under the card — only when it stayed stacked under its gnome.
            if (!m.Shifted)
            {
                float pw = Mathf.Round(m.PointerH * 5f / 3f);
                var pos = new Rect(Mathf.Round(badge.center.x - pw / 2f), badge.yMax - 1f, pw, m.PointerH);
                GUI.color = new Color(0f, 0f, 0f, 0.35f * a);
                GUI.DrawTexture(new Rect(pos.x + 1f, pos.y + 1f, pos.width, pos.height), PointerTexture);
                GUI.color = new Color(col.r, col.g, col.b, a);
                GUI.DrawTexture(pos, PointerTexture);
            }

            // Badge.
            GUI.color = new Color(0f, 0f, 0f, 0.35f * a);
            FrameStyle.Draw(new Rect(badge.x + 1f, badge.y + 2f, badge.width, badge.height), false, false, false, false);
            GUI.color = new Color(col.r, col.g, col.b, a);
            FrameStyle.Draw(badge, false, false, false, false);
            // Knocked icons get a grey tint; other icons keep full colour.
            GUI.color = m.Knocked ? new Color(0.8f, 0.8f, 0.85f, a) : new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(new Rect(badge.x + pad, badge.y + pad, m.Icon, m.Icon), Gnomes.World.PixelArt.HatIcon(m.Kind, m.Knocked));
            GUI.color = Color.white;

            // Data column.
            float colX = badge.xMax + m.Gap;
            var nameStyle = Style(m.NameSize);
            var distStyle = Style(m.DistSize);
            float lineH = m.LineH;
            var nameRect = new Rect(colX, badge.y - Mathf.Round(2f * f), m.NameW + 4f, lineH);
            // Red for anger wins over the knocked grey, but Collect already clears Angry for
            // knocked gnomes.
            var nameCol = m.Angry ? new Color(1f, 0.42f, 0.36f, a) : (m.Knocked ? new Color(0.8f, 0.8f, 0.83f, a) : new Color(1f, 0.93f, 0.78f, a));
            Ui.Outlined(nameRect, Gnomes.Net.GnomeNet.KindName(m.Kind), nameStyle, nameCol, Mathf.Max(1f, 1.3f * f));
            // The distance follows the name on the same line, pushed down by a fifth of the font
            // size difference; e.g. sizes 30 and 22 give 2 px.
            var distRect = new Rect(nameRect.xMax - 4f + m.Gap, nameRect.y + Mathf.Round((m.NameSize - m.DistSize) * 0.2f), m.DistW + 4f, lineH);
            Ui.Outlined(distRect, DistanceText(m.Meters), distStyle, new Color(Ui.Muted.r, Ui.Muted.g, Ui.Muted.b, a), Mathf.Max(1f, 1f * f));
            // The bottom row shows exactly one of: knocked bar, status text or HP bar.
            if (m.Knocked)
            {
                DrawKnocked(new Rect(colX, nameRect.yMax + 1f, m.ColW, m.StatusH), in m, distStyle, pulse);
            }
            else if (m.Status != null)
            {
                Ui.Outlined(new Rect(colX, badge.yMax - lineH + Mathf.Round(4f * f), m.ColW + 4f, lineH), m.Status, distStyle,
                    new Color(1f, 0.85f, 0.4f, a), Mathf.Max(1f, 1f * f));
            }
            else
            {
                // The HP bar is max(3, round(6f)) tall and sits one pad above the badge bottom.
                DrawHpBar(new Rect(colX, badge.yMax - pad - Mathf.Max(3f, Mathf.Round(6f * f)), m.ColW, Mathf.Max(3f, Mathf.Round(6f * f))), m.HpFill, a);
            }
            if (m.Items != null)
                GnomeItemBar.Draw(m.Items, colX, badge.y + m.ItemTop, m.ItemSize, m.ItemGap, m.DistSize, a);
        }
    }
}
