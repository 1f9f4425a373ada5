using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gnomes.World
{
    /// <summary>
    /// The fairy's glow: two soft, round gradient plates behind her, drawn as sprites that face the
    /// camera. No Unity light is involved, so it casts no shadow, and it fades out with distance
    /// and fog.
    /// </summary>
    internal sealed class FairyAura
    {
        /// <summary>
        /// How far behind her the inner plate sits, away from the camera. The outer plate sits
        /// OuterBehind further back so the two plates never coincide.
        /// </summary>
        private const float Push = 0.35f;
        /// <summary>
        /// Added to Push for the outer plate, so it sits 0.37 behind her against the inner's 0.35.
        /// </summary>
        private const float OuterBehind = 0.02f;

        /// <summary>
        /// Exponent of the radial falloff; with 3.2 the raw curve still holds exp(-3.2) ≈ 0.041 at
        /// the rim, which BuildSprite subtracts.
        /// </summary>
        private const float Falloff = 3.2f;

        private const int TextureSize = 64;

        // Shared across fairies: the pixels are the same for everyone.
        private static Sprite _sprite;
        private static Material _material;
        /// <summary>
        /// Set on the first attempt whether it succeeds or not, so a failure is logged once and
        /// every later Create returns null.
        /// </summary>
        private static bool _assetsTried;

        private readonly GameObject _root;
        private readonly Transform _innerT;
        private readonly Transform _outerT;
        private readonly SpriteRenderer _inner;
        private readonly SpriteRenderer _outer;
        /// <summary>
        /// Starts true so the Hide in Create really disables the plates; Hide returns early when
        /// this is already false.
        /// </summary>
        private bool _shown = true;

        /// <summary>
        /// World units, because the sprite is built one unit square.
        /// </summary>
        private static readonly Vector2 InnerSize = new Vector2(2.3f, 2.8f);
        private static readonly Vector2 OuterSize = new Vector2(3.6f, 4.3f);

        private static readonly Color InnerColor = new Color(1f, 0.9f, 0.58f, 1f);
        private static readonly Color OuterColor = new Color(0.9f, 0.97f, 0.86f, 1f);

        private FairyAura(GameObject root, SpriteRenderer inner, SpriteRenderer outer)
        {
            _root = root;
            _inner = inner;
            _outer = outer;
            _innerT = inner.transform;
            _outerT = outer.transform;
        }

        public static FairyAura Create()
        {
            GameObject go = new GameObject("Gnomes_FairyAura");

            // Outer first so the warmer inner plate draws on top of it.
            SpriteRenderer outer = AddPlate(go.transform, "Outer");
            SpriteRenderer inner = AddPlate(go.transform, "Inner");

            // Probe for assets once; the plates share them. Without a sprite material there is
            // nothing to draw the plates with.
            if (!EnsureAssets(inner))
            {
                // Destroying the root also removes both child plates.
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // All auras share one sprite and material; Destroy removes only the root, never these.
            inner.sprite = outer.sprite = _sprite;
            inner.sharedMaterial = outer.sharedMaterial = _material;

            FairyAura aura = new FairyAura(go, inner, outer);
            aura.Hide();
            return aura;
        }

        private static SpriteRenderer AddPlate(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.shadowCastingMode = ShadowCastingMode.Off;
            sr.receiveShadows = false;
            sr.lightProbeUsage = LightProbeUsage.Off;
            sr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return sr;
        }

        /// <summary>Strength of the glow at a given distance: faded in up close, weighted by the
        /// active fog, and faded out across the detail range.</summary>
        public void Tick(Camera cam, Vector3 body, float charge, float burst, bool highlighted, float now)
        {
            Transform camT = cam.transform;
            Vector3 camPos = camT.position;
            Vector3 toBody = body - camPos;
            float dist = toBody.magnitude;

            // Fades in between 0.9 and 2.4 units; at 1.65 it is 0.5.
            float close = Smooth(0.9f, 2.4f, dist);
            float envelope = close * Fog(dist);
            float detail = FairyConfig.DetailDistance;
            if (detail > 0f)
            {
                // With DetailDistance 45 the fade runs from 29.25 to 39.6, reaching zero before
                // 45. Skipped when detail is 0, since Smooth would divide by zero.
                envelope *= 1f - Smooth(detail * 0.65f, detail * 0.88f, dist);
            }
            // Nearly invisible plates are disabled rather than drawn.
            if (envelope <= 0.002f)
            {
                Hide();
                return;
            }

            // Steady breathing, with charge, burst and highlight adding on top.
            float innerAlpha = 0.36f * (1f + Mathf.Sin(now * 1.9f) * 0.14f) + charge * 0.3f + burst * 0.45f + (highlighted ? 0.06f : 0f);
            float outerAlpha = 0.15f * (1f + Mathf.Sin(now * 1.25f + 1.3f) * 0.18f) + charge * 0.18f + burst * 0.35f;

            // Bigger both ways when charging or bursting.
            float innerScale = 1f + charge * 0.18f + burst * 0.45f;
            float outerScale = 1f + charge * 0.3f + burst * 0.7f;

            // Unit vector away from the camera, so the plates always sit behind her as seen. Near
            // zero distance the camera's forward stands in to avoid dividing by almost nothing.
            Vector3 facing = dist > 0.01f ? toBody / dist : camT.forward;
            // Copying the camera rotation keeps each plate parallel to the view plane.
            Quaternion rot = camT.rotation;

            _innerT.SetPositionAndRotation(body + facing * Push, rot);
            _innerT.localScale = new Vector3(InnerSize.x * innerScale, InnerSize.y * innerScale, 1f);
            _outerT.SetPositionAndRotation(body + facing * (Push + OuterBehind), rot);
            _outerT.localScale = new Vector3(OuterSize.x * outerScale, OuterSize.y * outerScale, 1f);

            Color c = InnerColor;
            c.a = Mathf.Clamp01(innerAlpha * envelope);
            _inner.color = c;
            c = OuterColor;
            c.a = Mathf.Clamp01(outerAlpha * envelope);
            _outer.color = c;

            // Lets the next Hide disable the plates again.
            _shown = true;
            if (!_inner.enabled)
            {
                _inner.enabled = true;
            }
            if (!_outer.enabled)
            {
                _outer.enabled = true;
            }
        }

        /// <summary>False once the root object has been destroyed.</summary>
        public bool Alive => _root != null;

        public void Hide()
        {
            if (!_shown)
            {
                return;
            }
            _shown = false;
            // Unity-null checks also cover plates already destroyed with the root.
            if (_inner != null)
            {
                _inner.enabled = false;
            }
            if (_outer != null)
            {
                _outer.enabled = false;
            }
        }

        public void Destroy()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
            }
        }

        private static float Smooth(float from, float to, float x)
        {
            float t = Mathf.Clamp01((x - from) / (to - from));
            // Smoothstep: 0 at from, 1 at to, zero slope at both ends.
            return t * t * (3f - 2f * t);
        }

        /// <summary>How visible an object at this distance is under the scene's fog, 0 (gone) to 1
        /// (clear), using Unity's fog equations. With fog off this is always 1.</summary>
        internal static float Fog(float distance)
        {
            if (!RenderSettings.fog)
            {
                return 1f;
            }
            switch (RenderSettings.fogMode)
            {
                case FogMode.Linear:
                    float start = RenderSettings.fogStartDistance;
                    float end = RenderSettings.fogEndDistance;
                    // A degenerate range counts as no fog.
                    return end > start ? Mathf.Clamp01((end - distance) / (end - start)) : 1f;
                case FogMode.Exponential:
                    // Density 0.02 at distance 50 gives exp(-1) ≈ 0.37.
                    return Mathf.Exp(-RenderSettings.fogDensity * distance);
                // Covers ExponentialSquared.
                default:
                    float x = RenderSettings.fogDensity * distance;
                    return Mathf.Exp(-x * x);
            }
        }

        /// <summary>Resolve the sprite and material once; false if the plates cannot render
        /// (the caller then destroys both plates).</summary>
        private static bool EnsureAssets(SpriteRenderer probe)
        {
            if (_assetsTried)
            {
                // Later calls only report the cached result.
                return _sprite != null && _material != null;
            }
            _assetsTried = true;

            // Reuse the renderer's default material if it is supported.
            Material existing = probe.sharedMaterial;
            if (existing != null && existing.shader != null && existing.shader.isSupported)
            {
                _material = existing;
            }
            else
            {
                Shader shader = Shader.Find("Sprites/Default")
                                ?? Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
                if (shader != null && shader.isSupported)
                {
                    _material = new Material(shader)
                    {
                        name = "Gnomes_FairyAuraMaterial",
                        hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                    };
                }
            }

            if (_material == null)
            {
                Plugin.Log.LogWarning("Gnomes: sem material de sprite para a aura da fada (ela fica sem aura).");
                return false;
            }

            _sprite = BuildSprite();
            return _sprite != null;
        }

        /// <summary>White ramped to zero at the edge of the disc. The colour is applied per plate;
        /// this texture only carries the falloff.</summary>
        private static Sprite BuildSprite()
        {
            Texture2D tex = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = UnityEngine.HideFlags.HideAndDontSave,
                name = "Gnomes_FairyAuraTexture",
            };

            Color32[] pixels = new Color32[TextureSize * TextureSize];
            float half = TextureSize * 0.5f;
            float floor = Mathf.Exp(-Falloff);

            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    // Pixel centres mapped onto -1..1; pixel 0 lands at -0.984.
                    float dx = (x + 0.5f - half) / half;
                    float dy = (y + 0.5f - half) / half;

                    float intensity;
                    float u = dx * dx + dy * dy;
                    if (u >= 1f)
                    {
                        // Everything outside the circle is exactly zero.
                        intensity = 0f;
                    }
                    else
                    {
                        // Shifted and rescaled so the centre is 1 and the rim exactly 0, with no
                        // step at the edge. For u = 0.5: (0.202 − 0.041) / 0.959 ≈ 0.168, alpha
                        // 43.
                        intensity = (Mathf.Exp(-Falloff * u) - floor) / (1f - floor);
                    }

                    pixels[y * TextureSize + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(intensity) * 255f));
                }
            }

            tex.SetPixels32(pixels);
            // Drops the CPU copy; pixels cannot be read back afterwards.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            // Pixels-per-unit equals the texture size, so the sprite is one unit square with its
            // pivot centred.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, TextureSize, TextureSize), new Vector2(0.5f, 0.5f), TextureSize, 0, SpriteMeshType.FullRect);
            sprite.name = "Gnomes_FairyAuraSprite";
            sprite.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
