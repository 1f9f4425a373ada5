/*
 * Draws client-side celebration effects around gnomes and other world points: pooled spinning
 * spark meshes, glowing rings that grow or shrink, and floating text drawn through IMGUI. Play and
 * Spawn methods push entries into three lists. LateUpdate ages the sparks and rings each frame,
 * moves them around their anchor and returns expired ones to the pool. OnGUI projects the live
 * floaters to the screen. Meshes, the shared material and a persistent root object are built
 * lazily by EnsureAssets on the first spawn, and colours vary per instance only through a
 * MaterialPropertyBlock. Errors in PlayLevelUp, PlayUpgrade and LateUpdate are caught and logged
 * at most once every ten seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gnomes.World
{
    /// <summary>Efeitos visuais do evento de evolução: explosão de centelhas e anel em cima do gnomo que acabou de
    /// evoluir, mais um texto que sobe e se dissolve. Tudo local ao cliente.</summary>
    [DefaultExecutionOrder(650)]
    internal class GnomeLevelFx : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so
        /// destroying an older instance cannot null out a newer one.
        /// </summary>
        public static GnomeLevelFx Instance;

        /// <summary>
        /// Pool caps. Once a pool is full and has no inactive entry, new sparks or rings are
        /// dropped without notice. A level-up uses 34 sparks and 2 rings, so about 7 full bursts
        /// fit in the spark pool and 6 in the ring pool.
        /// </summary>
        private const int MaxSparks = 240;
        private const int MaxRings = 12;
        private const int MaxFloaters = 10;
        /// <summary>
        /// Compared squared in Audible, so the limit is 900 square units.
        /// </summary>
        private const float SoundDistance = 30f;

        private static readonly Color LevelGold = new Color(1f, 0.78f, 0.28f, 1f);
        private static readonly Color LevelLight = new Color(1f, 0.95f, 0.65f, 1f);
        private static readonly Color LevelText = new Color(1f, 0.776f, 0.475f, 1f);

        /// <summary>
        /// Property IDs are cached once so Tint does not hash the names on every spawn.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Parent of every pooled renderer, marked DontDestroyOnLoad in CreateRoot and destroyed
        /// with this component.
        /// </summary>
        private Transform _root;
        private Mesh _sparkMesh;
        private Mesh _ringMesh;
        private Material _material;
        private readonly List<Spark> _sparks = new List<Spark>();
        private readonly List<Ring> _rings = new List<Ring>();
        private readonly List<Floater> _floaters = new List<Floater>();
        /// <summary>
        /// Shared by every Tint call and cleared before each use, so no colour from a previous
        /// spawn leaks into the next renderer.
        /// </summary>
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        private GUIStyle _bigStyle, _smallStyle;
        private Font _stylesFont;
        /// <summary>
        /// Unscaled time before which LogError stays silent.
        /// </summary>
        private float _nextErrorLog;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root.gameObject);
            }
        }

        /// <summary>
        /// Pooled state for one spark. T and R belong to a reused GameObject, and SpawnSpark resets
        /// every other field. Angle, Radius and Height are polar coordinates around the anchor, and
        /// the Speed fields are their per-second rates.
        /// </summary>
        private sealed class Spark
        {
            public Transform T;
            public MeshRenderer R;
            public GnomeEntity Anchor;
            public bool StaffTip;
            public Vector3 Origin;
            public float Age;
            public float Life;
            public float Size;
            public float Angle;
            public float AngularSpeed;
            public float Radius;
            public float RadiusSpeed;
            public float Height;
            public float RiseSpeed;
            public bool Active;
        }

        /// <summary>
        /// Pooled state for one ring. It moves between Radius0/Y0 and Radius1/Y1 over Life seconds
        /// while its thickness falls to zero.
        /// </summary>
        private sealed class Ring
        {
            public Transform T;
            public MeshRenderer R;
            public GnomeEntity Anchor;
            public Vector3 Origin;
            public float Age;
            public float Life;
            public float Radius0;
            public float Radius1;
            public float Y0;
            public float Y1;
            public float Thickness;
            public bool Active;
        }

        /// <summary>
        /// A struct, so any change to a list entry must be written back, as OnGUI does. Start is in
        /// unscaled time, so floaters keep running and expire even when the time scale is zero.
        /// </summary>
        private struct Floater
        {
            public GnomeEntity Anchor;
            public Vector3 Origin;
            public float Start;
            public float Duration;
            public string Text;
            public Color Color;
            public bool Big;
        }

        // ---------------- API pública (outras vias desenham reusando o mesmo pool) ----------------

        /// <summary>Centelha que sai de um ponto fixo do mundo (não de um gnomo): mesma física, cores via o chamador.</summary>
        public void SpawnWorldSpark(Vector3 origin, float angle, float radius, float radiusSpeed, float height,
            float rise, float life, float size, Color color, float angularSpeed)
        {
            // A null anchor makes AnchorPoint return the stored origin unchanged, so the spark
            // circles a fixed point.
            SpawnSpark(null, origin, angle, radius, radiusSpeed, height, rise, life, size, color, angularSpeed);
        }

        /// <summary>Centelha da ponta da varinha da Ely: como <c>SpawnWorldSpark</c>, mas a origem de
        /// cada partícula é a PONTA VIVA da varinha, relida todo frame (<c>StaffTipWorld</c>) — assim a trilha segue o
        /// gesto. Mesmo pool/física; só não fica presa ao ponto de nascença como as de ponto fixo.</summary>
        public void SpawnStaffSpark(Vector3 origin, float angle, float radius, float radiusSpeed, float height,
            float rise, float life, float size, Color color, float angularSpeed)
        {
            // Here origin is only the fallback position, kept while the fairy is missing or
            // inactive.
            SpawnSpark(null, origin, angle, radius, radiusSpeed, height, rise, life, size, color, angularSpeed, staffTip: true);
        }

        /// <summary>Anel que muda de raio e altura e se afina até sumir, num ponto fixo do mundo.</summary>
        public void SpawnWorldRing(Vector3 origin, float radius0, float radius1, float y0, float y1, float life,
            float thickness, Color color)
        {
            // With a null anchor the ring stays at origin for its whole life.
            SpawnRing(null, origin, radius0, radius1, y0, y1, life, thickness, color);
        }

        /// <summary>Texto que sobe e se dissolve num ponto do mundo; substitui o anterior do mesmo tamanho que também
        /// não está preso a um gnomo.</summary>
        public void AddWorldFloater(Vector3 origin, string text, Color color, bool big, float duration)
        {
            // All world floaters share the null anchor, so a new one replaces any earlier world
            // floater with the same Big flag.
            AddFloater(null, origin, text, color, big, duration);
        }

        public void PlayLevelUp(GnomeEntity gnome, int level)
        {
            // A missing gnome plays nothing at all, not even the sound.
            if (gnome == null) return;
            try
            {
                gnome.PlayPop(0.22f, 0.55f);
                Vector3 origin = gnome.transform.position;
                // 34 sparks are spaced evenly around the circle with up to 0.15 rad of jitter
                // each. Every third spark uses the light colour, and the rest blend from gold up
                // to halfway toward orange.
                for (int i = 0; i < 34; i++)
                {
                    float angle = i / 34f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.15f, 0.15f);
                    Color color = i % 3 == 0 ? LevelLight : Color.Lerp(LevelGold, new Color(1f, 0.6f, 0.15f), UnityEngine.Random.value * 0.5f);
                    // Argument order is radius, radiusSpeed, height, rise, life, size, colour,
                    // angularSpeed. Here each spark starts 0.18–0.42 out, drifts outward at
                    // 0.25–0.7 per second and rises at 0.9–1.8 per second for 1.1–1.8 seconds.
                    SpawnSpark(gnome, origin, angle, UnityEngine.Random.Range(0.18f, 0.42f), UnityEngine.Random.Range(0.25f, 0.7f), UnityEngine.Random.Range(0.05f, 0.5f), UnityEngine.Random.Range(0.9f, 1.8f), UnityEngine.Random.Range(1.1f, 1.8f), UnityEngine.Random.Range(0.028f, 0.05f), color, UnityEngine.Random.Range(2.2f, 3.6f));
                }
                // A flat ring that widens from 0.15 to 1.3 near the ground, then a second that
                // narrows from 0.45 to 0.3 while climbing from 0.1 to 1.45.
                SpawnRing(gnome, origin, 0.15f, 1.3f, 0.04f, 0.04f, 0.75f, 0.05f, LevelGold);
                SpawnRing(gnome, origin, 0.45f, 0.3f, 0.1f, 1.45f, 0.9f, 0.035f, LevelLight);
                // The big floater replaces any earlier big floater on the same gnome, so rapid
                // level-ups show only the latest level.
                AddFloater(gnome, origin, LevelUpText(level), LevelText, big: true, duration: 1.9f);
                // The sound is gated, but the visuals always spawn wherever the gnome is.
                if (Audible(origin))
                {
                    UI.GameSounds.PlayUi("UPGRADE_UI_VALIDATION", 1f);
                }
            }
            catch (Exception ex) { LogError("efeito de nível", ex); }
        }

        /// <summary>
        /// Smaller version of the level-up burst, coloured by upgrade track. The floater text reads
        /// the already-updated value from s.
        /// </summary>
        public void PlayUpgrade(GnomeEntity gnome, Server.UpgradeTrack track, in Net.GnomeStateMsg s)
        {
            if (gnome == null) return;
            try
            {
                gnome.PlayPop(0.1f, 0.35f);
                Vector3 origin = gnome.transform.position;
                Color color = TrackColor(track);
                Color lighter = Color.Lerp(color, Color.white, 0.55f);
                // 16 sparks alternate between the track colour and a version 55% of the way to
                // white.
                for (int i = 0; i < 16; i++)
                {
                    float angle = i / 16f * Mathf.PI * 2f + UnityEngine.Random.Range(-0.2f, 0.2f);
                    SpawnSpark(gnome, origin, angle, UnityEngine.Random.Range(0.2f, 0.35f), UnityEngine.Random.Range(0.1f, 0.35f), UnityEngine.Random.Range(0.1f, 0.6f), UnityEngine.Random.Range(0.8f, 1.3f), UnityEngine.Random.Range(0.7f, 1.2f), UnityEngine.Random.Range(0.022f, 0.038f), i % 2 == 0 ? color : lighter, UnityEngine.Random.Range(2f, 3f));
                }
                SpawnRing(gnome, origin, 0.2f, 0.95f, 0.05f, 0.05f, 0.55f, 0.035f, color);
                string text;
                switch (track)
                {
                    case Server.UpgradeTrack.Speed: text = Catedral.Lang.T("Velocidade ", "Speed ") + Server.UpgradeConfig.SpeedText(s.SpeedMultiplier); break;
                    case Server.UpgradeTrack.Stack: text = Catedral.Lang.T("Pilhas ", "Stack ") + Server.UpgradeConfig.StackText(s.StackPercent); break;
                    case Server.UpgradeTrack.ChestCapacity: text = Catedral.Lang.T("Leva ", "Carries ") + Server.UpgradeConfig.ChestCapacityText(s.ChestCapacity); break;
                    // Any track not listed above, including future values, is labelled as slots.
                    default: text = Catedral.Lang.T("Espaços ", "Slots ") + Server.UpgradeConfig.SlotsText(s.ExtraSlots); break;
                }
                // Uses the small style, so it can sit on the same gnome alongside a big level-up
                // floater without replacing it.
                AddFloater(gnome, origin, text, lighter, big: false, duration: 1.5f);
                if (Audible(origin))
                {
                    UI.GameSounds.PlayUi("UPGRADE_UI_VALIDATION", 0.55f);
                }
            }
            catch (Exception ex) { LogError("efeito de melhoria", ex); }
        }

        /// <summary>
        /// Any unlisted track falls through to the default colour, matching the default text branch
        /// in PlayUpgrade.
        /// </summary>
        private static Color TrackColor(Server.UpgradeTrack track)
        {
            switch (track)
            {
                case Server.UpgradeTrack.Speed: return new Color(0.5f, 0.9f, 1f, 1f);
                case Server.UpgradeTrack.Stack: return new Color(0.66f, 0.83f, 1f, 1f);
                case Server.UpgradeTrack.ChestCapacity: return new Color(1f, 0.78f, 0.4f, 1f);
                default: return new Color(0.56f, 0.85f, 0.66f, 1f);
            }
        }

        /// <summary>
        /// Keyed by level and only valid for the language version in _levelUpTextsVersion. The -1
        /// start forces a clear on the first call.
        /// </summary>
        private static readonly Dictionary<int, string> LevelUpTexts = new Dictionary<int, string>();
        private static int _levelUpTextsVersion = -1;

        /// <summary>Evita uma concatenação nova por level-up num servidor de muitos parentes.</summary>
        private static string LevelUpText(int level)
        {
            // When the language version changes, the cache is emptied so earlier strings in the
            // old language are not reused.
            if (_levelUpTextsVersion != Catedral.Lang.Version)
            {
                LevelUpTexts.Clear();
                _levelUpTextsVersion = Catedral.Lang.Version;
            }

            string text;
            if (!LevelUpTexts.TryGetValue(level, out text))
            {
                text = Catedral.Lang.T("Nível " + level + "!", "Level " + level + "!");
                LevelUpTexts[level] = text;
            }

            return text;
        }

        /// <summary>
        /// While the shop or dialog window is open, the sound always plays, whatever the distance.
        /// Otherwise it needs a local player within SoundDistance of pos, and with no player it
        /// stays silent.
        /// </summary>
        private static bool Audible(Vector3 pos)
        {
            if ((UI.ShopWindow.Instance != null && UI.ShopWindow.Instance.IsOpen) ||
                (UI.DialogWindow.Instance != null && UI.DialogWindow.Instance.IsOpen))
            {
                return true;
            }

            FirstPersonController player = GameManager.Instance != null ? GameManager.Instance.LocalPlayer : null;
            return player != null && (player.transform.position - pos).sqrMagnitude <= SoundDistance * SoundDistance;
        }

        // late update: as centelhas seguem o gnomo mesmo quando o movimento dele é escrito por último (LateUpdate)
        private void LateUpdate()
        {
            try
            {
                // Scaled delta, so sparks and rings freeze while the time scale is zero, unlike
                // floaters, which expire on unscaled time.
                float dt = Time.deltaTime;
                TickSparks(dt);
                TickRings(dt);
                // Iterates backwards so RemoveAt does not skip the entry that shifts into the
                // removed slot.
                for (int i = _floaters.Count - 1; i >= 0; i--)
                {
                    if (Time.unscaledTime - _floaters[i].Start > _floaters[i].Duration)
                    {
                        _floaters.RemoveAt(i);
                    }
                }
            }
            catch (Exception ex) { LogError("efeitos de evolução", ex); }
        }

        /// <summary>Onde ancora a efeito: o próprio gnomo se ele ainda existe e está ativo, senão o ponto de morte guardado.</summary>
        private static Vector3 AnchorPoint(GnomeEntity anchor, ref Vector3 origin)
        {
            // Writes through the ref on every frame the gnome is active, so once the gnome is
            // destroyed or disabled the effect stays at the last position seen.
            if (anchor != null && anchor.isActiveAndEnabled)
            {
                origin = anchor.transform.position;
            }

            return origin;
        }

        /// <summary>Mesma coisa para a Ely: volta ao ponto salvo quando ela some (diálogo, etc.) — não há morte.</summary>
        private static Vector3 StaffPoint(ref Vector3 origin)
        {
            var fairy = FairyEntity.Current;
            // Same pattern as AnchorPoint: the stored origin follows the staff tip while the fairy
            // is active, then stays at the last tip position.
            if (fairy != null && fairy.isActiveAndEnabled) origin = fairy.StaffTipWorld;
            return origin;
        }

        private void SpawnSpark(GnomeEntity anchor, Vector3 origin, float angle, float radius, float radiusSpeed,
            float height, float rise, float life, float size, Color color, float angularSpeed, bool staffTip = false)
        {
            // With no material nothing can be drawn, so the spawn is skipped.
            if (!EnsureAssets()) return;

            Spark spark = null;
            for (int i = 0; i < _sparks.Count; i++)
            {
                // A destroyed pooled object compares equal to null in Unity, so entries with a
                // missing T are never reused.
                if (!_sparks[i].Active && _sparks[i].T != null) { spark = _sparks[i]; break; }
            }

            if (spark == null)
            {
                if (_sparks.Count >= MaxSparks) return;
                spark = new Spark();
                // Allocation only happens while the pool is below MaxSparks, so each pool grows to
                // its cap once and is reused after that.
                CreateRenderer("Spark", _sparkMesh, out spark.T, out spark.R);
                _sparks.Add(spark);
            }

            spark.Active = true;
            spark.Anchor = anchor;
            spark.StaffTip = staffTip;
            spark.Origin = origin;
            spark.Age = 0f;
            // Life gets a floor of 0.1 s, which keeps Age / Life in PlaceSpark finite.
            spark.Life = Mathf.Max(0.1f, life);
            spark.Size = size;
            spark.Angle = angle;
            // A random sign scales the extra 35% share, so the final speed is 1.35 or 0.65 times
            // the input and always keeps its sign. For example, 3 becomes 4.05 or 1.95 rad per
            // second.
            spark.AngularSpeed = angularSpeed * (UnityEngine.Random.value < 0.5f ? 1f : -1f) * 0.35f + angularSpeed;
            spark.Radius = radius;
            spark.RadiusSpeed = radiusSpeed;
            spark.Height = height;
            spark.RiseSpeed = rise;
            spark.T.gameObject.SetActive(true);
            spark.T.rotation = UnityEngine.Random.rotation;
            Tint(spark.R, color, 2.2f);
            // Placed at once so the first frame does not flash at the pooled object's old
            // position.
            PlaceSpark(spark);
        }

        private void PlaceSpark(Spark sp)
        {
            Vector3 anchor = sp.StaffTip ? StaffPoint(ref sp.Origin) : AnchorPoint(sp.Anchor, ref sp.Origin);
            // phase runs 0→1 over the spark's life. The rise factor (1 − 0.35·phase) slows the
            // climb toward the end.
            float phase = sp.Age / sp.Life;
            float radius = sp.Radius + sp.RadiusSpeed * sp.Age;
            float height = sp.Height + sp.RiseSpeed * sp.Age * (1f - 0.35f * phase);
            sp.T.position = anchor + new Vector3(Mathf.Cos(sp.Angle) * radius, height, Mathf.Sin(sp.Angle) * radius);
            // Size grows to full over the first eighth of life, shrinks as 1 − phase², and
            // flickers between 0.8 and 1.0. For example, at phase 0.5 a size of 0.04 gives
            // 0.04·1·0.75 = 0.03 before flicker. The 0.0005 floor avoids a zero scale.
            float scale = sp.Size * Mathf.Min(1f, phase * 8f) * (1f - phase * phase) *
                          (0.8f + 0.2f * Mathf.Sin(sp.Age * 28f));
            sp.T.localScale = Vector3.one * Mathf.Max(0.0005f, scale);
        }

        private void TickSparks(float dt)
        {
            for (int i = 0; i < _sparks.Count; i++)
            {
                Spark sp = _sparks[i];
                if (!sp.Active) continue;
                // The object was destroyed outside the pool, so the entry is retired instead of
                // touched.
                if (sp.T == null) { sp.Active = false; continue; }

                sp.Age += dt;
                if (sp.Age >= sp.Life)
                {
                    sp.Active = false;
                    // The anchor is released so the pool holds no reference to the gnome after the
                    // spark ends.
                    sp.Anchor = null;
                    sp.R.enabled = false;
                    sp.T.gameObject.SetActive(false);
                    continue;
                }

                sp.Angle += sp.AngularSpeed * dt;
                sp.T.Rotate(0f, 240f * dt, 0f, Space.Self);
                PlaceSpark(sp);
                // Re-enabled each live frame because retiring a spark disables its renderer and
                // the next spawn does not turn it back on.
                sp.R.enabled = true;
            }
        }

        private void SpawnRing(GnomeEntity anchor, Vector3 origin, float radius0, float radius1, float y0, float y1,
            float life, float thickness, Color color)
        {
            if (!EnsureAssets()) return;

            Ring ring = null;
            for (int i = 0; i < _rings.Count; i++)
            {
                if (!_rings[i].Active && _rings[i].T != null) { ring = _rings[i]; break; }
            }

            if (ring == null)
            {
                if (_rings.Count >= MaxRings) return;
                ring = new Ring();
                CreateRenderer("Ring", _ringMesh, out ring.T, out ring.R);
                _rings.Add(ring);
            }

            ring.Active = true;
            ring.Anchor = anchor;
            ring.Origin = origin;
            ring.Age = 0f;
            // Unlike sparks, ring life has no lower bound.
            ring.Life = life;
            ring.Radius0 = radius0;
            ring.Radius1 = radius1;
            ring.Y0 = y0;
            ring.Y1 = y1;
            ring.Thickness = thickness;
            ring.T.gameObject.SetActive(true);
            // Rotation is reset because the ring mesh must lie flat around the anchor's up axis.
            ring.T.rotation = Quaternion.identity;
            Tint(ring.R, color, 2f);
            PlaceRing(ring);
        }

        private static void PlaceRing(Ring ring)
        {
            Vector3 anchor = AnchorPoint(ring.Anchor, ref ring.Origin);
            // An ease-out curve: phase 0.5 gives eased 0.75, so most of the size and height change
            // happens early. Thickness shrinks linearly on the unclamped phase and is floored at
            // 0.0005.
            float phase = Mathf.Clamp01(ring.Age / ring.Life);
            float eased = 1f - (1f - phase) * (1f - phase);
            float radius = Mathf.Lerp(ring.Radius0, ring.Radius1, eased);
            float thickness = ring.Thickness * (1f - phase);
            ring.T.position = anchor + Vector3.up * Mathf.Lerp(ring.Y0, ring.Y1, eased);
            // The unit ring mesh is scaled so that X and Z set the radius and Y sets the
            // thickness.
            ring.T.localScale = new Vector3(radius, Mathf.Max(0.0005f, thickness), radius);
        }

        private void TickRings(float dt)
        {
            for (int i = 0; i < _rings.Count; i++)
            {
                Ring ring = _rings[i];
                if (!ring.Active) continue;
                if (ring.T == null) { ring.Active = false; continue; }

                ring.Age += dt;
                if (ring.Age >= ring.Life)
                {
                    ring.Active = false;
                    ring.Anchor = null;
                    ring.R.enabled = false;
                    ring.T.gameObject.SetActive(false);
                    continue;
                }

                PlaceRing(ring);
                ring.R.enabled = true;
            }
        }

        private void AddFloater(GnomeEntity anchor, Vector3 origin, string text, Color color, bool big, float duration)
        {
            // Floaters with the same anchor (including null) and size are replaced, not stacked.
            for (int i = _floaters.Count - 1; i >= 0; i--)
            {
                if (_floaters[i].Anchor == anchor && _floaters[i].Big == big) _floaters.RemoveAt(i);
            }

            // Entries are only ever appended, so index 0 is the oldest and is the one dropped when
            // the list is full.
            if (_floaters.Count >= MaxFloaters) _floaters.RemoveAt(0);
            _floaters.Add(new Floater
            {
                Anchor = anchor, Origin = origin, Start = Time.unscaledTime, Duration = duration,
                Text = text, Color = color, Big = big
            });
        }

        private void OnGUI()
        {
            // Drawn only on Repaint, so the text is not laid out again for input and layout
            // events.
            if (_floaters.Count == 0 || Event.current.type != EventType.Repaint) return;

            Camera cam = GnomeCamera.Get();
            if (cam == null) return;

            EnsureStyles();
            GUI.depth = -999;
            // Sizes are authored for 1080 lines: 720p gives 0.667, clamped to 0.7, and 2160p gives
            // 2.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);

            for (int i = 0; i < _floaters.Count; i++)
            {
                Floater f = _floaters[i];
                if (f.Anchor != null && f.Anchor.isActiveAndEnabled)
                {
                    f.Origin = f.Anchor.transform.position; // o texto acompanha o gnomo
                }

                // The struct copy is written back so the updated origin persists once the gnome is
                // gone.
                _floaters[i] = f;
                float phase = Mathf.Clamp01((Time.unscaledTime - f.Start) / f.Duration);
                // Text starts 1.95 (big) or 1.55 (small) above the origin and rises a further 0.55
                // or 0.45, fast at first because of the square root.
                Vector3 pos = f.Origin + Vector3.up * ((f.Big ? 1.95f : 1.55f) + (f.Big ? 0.55f : 0.45f) * Mathf.Sqrt(phase));
                // Floaters more than 40 units from the camera are not drawn. A non-positive z
                // means the point is behind the camera.
                if ((cam.transform.position - pos).sqrMagnitude > 40f * 40f) continue;

                Vector3 sp = cam.WorldToScreenPoint(pos);
                if (sp.z <= 0f) continue;

                float t1 = Mathf.Clamp01(phase / 0.16f);
                // A pop-in over the first 16% of the floater's life. pop is 0 at t1 = 0 (zoom
                // 0.2), about 1.025 at t1 = 0.5 (a slight overshoot), and 1 at t1 = 1.
                float pop = 1f + 2.2f * (t1 - 1f) * (t1 - 1f) * (t1 - 1f) + 1.2f * (t1 - 1f) * (t1 - 1f);
                float zoom = Mathf.LerpUnclamped(0.2f, 1f, pop);
                // Fully opaque until phase 0.72, then linear fade to 0 at phase 1.
                float alpha = phase < 0.72f ? 1f : 1f - (phase - 0.72f) / 0.28f;

                GUIStyle style = f.Big ? _bigStyle : _smallStyle;
                int baseSize = style == _bigStyle ? 46 : 28;
                // Shrunk to 70% when no game font is loaded, and never smaller than 8 points.
                style.fontSize = Mathf.Max(8, Mathf.RoundToInt(baseSize * scale * zoom * (UI.Ui.GameFont != null ? 1f : 0.7f)));

                float w = 600f * scale, h = 80f * scale;
                // Screen Y is flipped because GUI coordinates start at the top-left while
                // WorldToScreenPoint starts at the bottom-left.
                var rect = new Rect(sp.x - w * 0.5f, Screen.height - sp.y - h * 0.5f, w, h);
                // Only big floaters get the glow, which fades from alpha 0.35 to 0 over the first
                // half of their life.
                if (f.Big && phase < 0.5f)
                {
                    UI.Ui.Glow(new Rect(sp.x - 150f * scale, rect.center.y - 60f * scale, 300f * scale, 120f * scale),
                        new Color(1f, 0.8f, 0.35f, 0.35f * (1f - phase * 2f)));
                }

                Color col = f.Color;
                col.a = alpha;
                UI.Ui.Outlined(rect, f.Text, style, col, Mathf.Max(1.2f, (f.Big ? 2.4f : 1.6f) * scale), true);
            }
        }

        private void EnsureStyles()
        {
            UI.Ui.EnsureStyles(); // fonte do jogo antes
            Font font = UI.Ui.GameFont;
            // Styles are rebuilt whenever the game font changes, for example once it finishes
            // loading after the first draw.
            if (_bigStyle != null && font == _stylesFont) return;

            _stylesFont = font;
            _bigStyle = new GUIStyle(GUI.skin.label)
            {
                font = font, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow, fontSize = 46
            };
            _bigStyle.normal.textColor = Color.white;
            _smallStyle = new GUIStyle(_bigStyle) { fontSize = 28 };
        }

        // ---------------- assets e renderização por cores por instância ----------------

        private bool EnsureAssets()
        {
            // Fast path after the first successful call, which still recreates the root if it was
            // destroyed.
            if (_material != null && _sparkMesh != null && _ringMesh != null)
            {
                if (_root == null) CreateRoot();
                return true;
            }

            if (_sparkMesh == null)
            {
                // A 3×3×3 grid with seven filled voxels, the centre and its six face neighbours,
                // forming a small 3D cross.
                var model = new VoxelModel(3, 3, 3);
                var full = new Color32(255, 255, 255, 255); // branco: a cor vem da MaterialPropertyBlock por instância
                model.Set(1, 1, 1, full);
                model.Set(0, 1, 1, full);
                model.Set(2, 1, 1, full);
                model.Set(1, 0, 1, full);
                model.Set(1, 2, 1, full);
                model.Set(1, 1, 0, full);
                model.Set(1, 1, 2, full);
                Texture2D atlas;
                // At a voxel size of 1/3, the three-voxel shape is one unit across, so localScale
                // in PlaceSpark sets its size directly.
                _sparkMesh = model.BuildMesh(1f / 3f, "Gnomes_LevelSparkMesh", out atlas, false);
                // a centelha pivota no próprio centro
                Vector3[] vs = _sparkMesh.vertices;
                for (int i = 0; i < vs.Length; i++) vs[i] -= new Vector3(0f, 0.5f, 0f);
                _sparkMesh.vertices = vs;
                _sparkMesh.RecalculateBounds();
                _material = VoxelLibrary.CreateMaterial(atlas, "Gnomes_LevelFxMaterial");
                // A white base emission lets the per-instance EmissionColor from Tint set the glow
                // colour.
                if (_material != null && _material.HasProperty("_EmissionColor"))
                {
                    // emissão que acompanha a cor de cada instância
                    _material.EnableKeyword("_EMISSION");
                    if (_material.HasProperty("_EmissionMap")) _material.SetTexture("_EmissionMap", atlas);
                    _material.SetColor("_EmissionColor", Color.white);
                    _material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
            }

            // The ring mesh is built even when the material failed, and the false return then
            // stops every spawn.
            if (_ringMesh == null) _ringMesh = BuildRingMesh(40);
            if (_material == null) return false;
            if (_root == null) CreateRoot();
            return true;
        }

        private void CreateRoot()
        {
            var go = new GameObject("Gnomes_LevelFx");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _root = go.transform;
            // The old pooled objects were children of the lost root, so their entries are dropped
            // and the pools regrow under the new root.
            _sparks.Clear();
            _rings.Clear();
        }

        private void CreateRenderer(string name, Mesh mesh, out Transform t, out MeshRenderer renderer)
        {
            var go = new GameObject(name);
            // Parented to the root without keeping world position, so every pooled object lives
            // under one persistent object.
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            // Shadows are off because these small emissive effects only light themselves.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            t = go.transform;
        }

        private void Tint(Renderer renderer, Color color, float emission)
        {
            _mpb.Clear();
            // Both colour names are set so the tint applies whether the shader reads _BaseColor or
            // _Color. Emission is the colour scaled by 2.2 for sparks and 2 for rings.
            _mpb.SetColor(BaseColorId, color);
            _mpb.SetColor(ColorId, color);
            _mpb.SetColor(EmissionId, color * emission);
            renderer.SetPropertyBlock(_mpb);
        }

        /// <summary>Anel deitado de raio interno 0.85 e externo 1, de y=-0.5 a y=+0.5 (dimensionado pela escala),
        /// com faces de cima, de baixo, de fora e de dentro.</summary>
        private static Mesh BuildRingMesh(int segments)
        {
            // Each segment adds four quads of four vertices and six indices, so 16 vertices and 24
            // indices per segment. With 40 segments that is 640 vertices.
            var vertices = new List<Vector3>(segments * 16);
            var normals = new List<Vector3>(segments * 16);
            var triangles = new List<int>(segments * 24);
            var uvs = new List<Vector2>(segments * 16);

            // Vertices are not shared between quads, so each face keeps its own flat normal.
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                // Every vertex uses the same UV, so the whole ring samples one spot of the
                // material texture.
                for (int k = 0; k < 4; k++) { normals.Add(normal); uvs.Add(new Vector2(0.5f / 16f, 0.5f / 16f)); }
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }

            for (int i = 0; i < segments; i++)
            {
                float a0 = i / (float)segments * Mathf.PI * 2f;
                float a1 = (i + 1) / (float)segments * Mathf.PI * 2f;
                Vector3 u0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                Vector3 u1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                const float inner = 0.85f, outer = 1f;
                Vector3 top = Vector3.up * 0.5f;
                Vector3 bottom = Vector3.down * 0.5f;

                Quad(u0 * inner + top, u1 * inner + top, u1 * outer + top, u0 * outer + top, Vector3.up);
                Quad(u0 * outer + bottom, u1 * outer + bottom, u1 * inner + bottom, u0 * inner + bottom, Vector3.down);
                // The outer wall's normal is the segment's mid-direction, and the inner wall uses
                // the opposite direction.
                Quad(u0 * outer + bottom, u0 * outer + top, u1 * outer + top, u1 * outer + bottom, (u0 + u1).normalized);
                Quad(u1 * inner + bottom, u1 * inner + top, u0 * inner + top, u0 * inner + bottom, -(u0 + u1).normalized);
            }

            // HideAndDontSave keeps the mesh out of saved scenes and the hierarchy.
            var mesh = new Mesh { name = "Gnomes_LevelRingMesh", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private void LogError(string what, Exception ex)
        {
            if (Time.unscaledTime < _nextErrorLog) return;
            // Later errors within ten seconds of a logged one are dropped, so a failure that
            // repeats every frame does not flood the log.
            _nextErrorLog = Time.unscaledTime + 10f;
            Plugin.Log.LogError("Gnomes: erro (" + what + "): " + ex);
        }
    }
}
