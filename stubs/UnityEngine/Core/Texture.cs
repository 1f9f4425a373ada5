// Stand-in for Unity's Texture, Texture2D, Sprite and Font (UnityEngine): textures keep their pixels; nothing is uploaded.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum FontStyle { Normal, Bold, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft = 3, MiddleCenter, MiddleRight, LowerRight = 8 }
    public enum ScaleMode { StretchToFill, ScaleToFit = 2 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        // Pixel (0, 0) is the bottom-left one, rows go up.
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;
        /// <summary>
        /// An array shorter than the texture fills only its own length here and leaves the
        /// remaining pixels as they were, unlike Unity, which rejects an array smaller than width
        /// times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            return y * width + x;
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Nothing is uploaded, and makeNoLongerReadable only clears isReadable: GetPixel and
            // SetPixel keep working afterwards, unlike Unity, where reading a texture that is no
            // longer readable fails.
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // Local bounds in world units, centred by the pivot.
        public Bounds bounds => new Bounds((Vector3)((rect.size * 0.5f - pivot) / pixelsPerUnit), (Vector3)(rect.size / pixelsPerUnit));

        // pivot is normalized on input and in pixels on the sprite, as in Unity.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
            => new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
            };
    }

    public class Font : Object
    {
    }
}
