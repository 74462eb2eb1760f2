// Stand-in for the Unity engine's rendering types (Renderer, Mesh, Material, textures, Graphics,
// ImageConversion): only the members this project, its example and its tests call. Textures hold
// real pixel arrays, row 0 at the bottom as in Unity; the "GPU" is those arrays.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material _shared;
        private bool _ownMaterial;

        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }

        public Material sharedMaterial
        {
            get => _shared;
            set { _shared = value; _ownMaterial = false; }
        }

        // The first read makes this renderer's own copy, which sharedMaterial returns from then on.
        public Material material
        {
            get
            {
                if (!_ownMaterial && _shared != null)
                {
                    _shared = new Material(_shared) { name = _shared.name + " (Instance)" };
                    _ownMaterial = true;
                }
                return _shared;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];

        /// <summary>
        /// Always true in this stub; in Unity a mesh imported without Read/Write enabled reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; private set; }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Material : Object
    {
        // The texture slots a shader would declare.
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        /// <summary>
        /// Takes texture property names where Unity's constructor takes a Shader.
        /// </summary>
        public Material(params string[] textureProperties)
        {
            foreach (var p in textureProperties) _textures[p] = null;
        }

        public Material(Material source)
        {
            _textures = new Dictionary<string, Texture>(source._textures);
        }

        public bool HasProperty(string name) => _textures.ContainsKey(name);

        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;

        public void SetTexture(string name, Texture value)
        {
            if (HasProperty(name)) _textures[name] = value;
        }

        // Nothing here sets a tiling, so every slot keeps Unity's default.
        public Vector2 GetTextureScale(string name) => Vector2.one;
        public Vector2 GetTextureOffset(string name) => Vector2.zero;
    }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        // Bilinear sample at a texture coordinate, wrapped by wrapMode.
        internal Color32 Sample(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color32 a = At(x0, y0), b = At(x0 + 1, y0), c = At(x0, y0 + 1), d = At(x0 + 1, y0 + 1);
            byte Mix(byte p, byte q, byte r, byte s) =>
                (byte)Mathf.RoundToInt(Mathf.Lerp(Mathf.Lerp(p, q, fx), Mathf.Lerp(r, s, fx), fy));
            return new Color32(Mix(a.r, b.r, c.r, d.r), Mix(a.g, b.g, c.g, d.g), Mix(a.b, b.b, c.b, d.b), Mix(a.a, b.a, c.a, d.a));
        }

        private Color32 At(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }
            else
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            return pixels[y * width + x];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        // Uploading is a no-op: the pixel array is the texture.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies a block of the active render texture into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int w, int h) => Resize(w, h);

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always a new texture here, with depthBuffer and format ignored; Unity may hand back a
        /// pooled one released earlier with ReleaseTemporary, so old pixels can remain in it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        // Draws source into dest, sampling at texCoord = uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Unity runs a shader on the GPU; here each destination pixel takes a bilinear Sample
            // of source, always bilinear whatever the source's settings.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    dest.pixels[y * dest.width + x] = source.Sample(u, v);
                }
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG (or any image StbImageSharp reads) into the texture, resizing it.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored and the pixels stay readable; in Unity, true drops the
            // CPU copy after upload. Unity also reads only PNG and JPG data.
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    tex.pixels[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return true;
        }
    }
}
