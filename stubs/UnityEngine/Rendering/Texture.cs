// Stand-in for the Unity engine (not the engine): textures and render textures as Color32 pixel stores, with blits and sprites.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int pixelWidth;
        internal int pixelHeight;
        internal Color32[] store;

        internal Texture()
        {
        }

        public int width
        {
            get { return pixelWidth; }
        }

        public int height
        {
            get { return pixelHeight; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal virtual Color32[] PixelStore()
        {
            return store;
        }

        internal Color Sample(float u, float v)
        {
            Color32[] data = PixelStore();
            if (filterMode == FilterMode.Point)
                return Fetch(data, Mathf.FloorToInt(u * pixelWidth), Mathf.FloorToInt(v * pixelHeight));
            float x = u * pixelWidth - 0.5f, y = v * pixelHeight - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(Fetch(data, x0, y0), Fetch(data, x0 + 1, y0), fx);
            Color top = Color.Lerp(Fetch(data, x0, y0 + 1), Fetch(data, x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        private Color Fetch(Color32[] data, int x, int y)
        {
            Color32 c = data[Wrap(y, pixelHeight) * pixelWidth + Wrap(x, pixelWidth)];
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        private int Wrap(int i, int n)
        {
            switch (wrapMode)
            {
                case TextureWrapMode.Clamp:
                    return Mathf.Clamp(i, 0, n - 1);
                case TextureWrapMode.Mirror:
                    int m = (i % (2 * n) + 2 * n) % (2 * n);
                    return m < n ? m : 2 * n - 1 - m;
                case TextureWrapMode.MirrorOnce:
                    return Mathf.Clamp(i < 0 ? -i - 1 : i, 0, n - 1);
                default:
                    return (i % n + n) % n;
            }
        }

        internal static Color32 ToColor32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float value)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
        }

        internal override Object CloneObject()
        {
            Texture copy = (Texture)base.CloneObject();
            if (store != null) copy.store = (Color32[])store.Clone();
            return copy;
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        internal TextureFormat format;

        /// <summary>
        /// mipChain and linear are ignored and one level of Color32 pixels is stored, unlike Unity,
        /// which builds a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            pixelWidth = width;
            pixelHeight = height;
            format = textureFormat;
            store = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.store.Length; i++) white.store[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])store.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            // Any array length is accepted here; Unity rejects an array whose length differs from
            // width times height.
            store = (Color32[])colors.Clone();
        }

        public void Apply(bool updateMipmaps)
        {
        }

        /// <summary>
        /// Both Apply overloads do nothing, since pixels are read straight from the store;
        /// makeNoLongerReadable is ignored, whereas Unity then stops CPU reads such as GetPixels32.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture nothing is copied, whereas Unity reads from the screen
            // in that case.
            if (from == null) return;
            Color32[] data = from.PixelStore();
            int left = Mathf.RoundToInt(source.xMin), bottom = Mathf.RoundToInt(source.yMin);
            int columns = Mathf.RoundToInt(source.width), rows = Mathf.RoundToInt(source.height);
            for (int y = 0; y < rows; y++)
            {
                int sy = bottom + y, dy = destY + y;
                if (sy < 0 || sy >= from.pixelHeight || dy < 0 || dy >= pixelHeight) continue;
                for (int x = 0; x < columns; x++)
                {
                    int sx = left + x, dx = destX + x;
                    if (sx < 0 || sx >= from.pixelWidth || dx < 0 || dx >= pixelWidth) continue;
                    store[dy * pixelWidth + dx] = data[sy * from.pixelWidth + sx];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaryPool = new List<RenderTexture>();
        internal int depth;
        internal RenderTextureFormat format;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            pixelWidth = width;
            pixelHeight = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        public bool Create()
        {
            PixelStore();
            return true;
        }

        public void Release()
        {
            store = null;
        }

        internal bool IsCreated()
        {
            return store != null;
        }

        internal override Color32[] PixelStore()
        {
            if (store == null) store = new Color32[pixelWidth * pixelHeight];
            return store;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            for (int i = 0; i < temporaryPool.Count; i++)
            {
                RenderTexture pooled = temporaryPool[i];
                // readWrite plays no part in matching a pooled texture, or anywhere else in this
                // stub.
                if (!pooled || pooled.pixelWidth != width || pooled.pixelHeight != height || pooled.depth != depthBuffer || pooled.format != format) continue;
                temporaryPool.RemoveAt(i);
                return pooled;
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            // Pooled textures stay until a matching request reuses them, whereas Unity frees
            // temporaries that go unused for a few frames.
            if (temp != null && !temporaryPool.Contains(temp)) temporaryPool.Add(temp);
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            if (dest == null) return;
            Color32[] target = dest.PixelStore();
            for (int y = 0; y < dest.pixelHeight; y++)
            {
                float v = (y + 0.5f) / dest.pixelHeight * scale.y + offset.y;
                for (int x = 0; x < dest.pixelWidth; x++)
                {
                    float u = (x + 0.5f) / dest.pixelWidth * scale.x + offset.x;
                    target[y * dest.pixelWidth + x] = Texture.ToColor32(source.Sample(u, v));
                }
            }
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Rect rect;
        internal Vector2 pivot;
        internal float pixelsPerUnit;

        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }
}
