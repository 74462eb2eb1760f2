/*
 * Builds recoloured copies of the game's cloth textures for a chosen look and caches them by
 * source texture and look. GetTinted composites the underwear layer. Bundled masks give a
 * per-pixel brightness and coverage for the legs or chest cloth, and an optional style mask,
 * fitted through the renderer's tiling, cuts briefs, bikini, thong or boxers. GetWholeTinted
 * instead recolours a whole mesh texture, shading it by its own brightness. Both draw procedural
 * or authored patterns per texel. Both register each result in a reverse index so SourceOf can map
 * it back to its source, and Sweep and ClearAll destroy results that are no longer wanted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LoinclothOfShame
{
    /// <summary>
    /// Tints the game's own cloth texture to the player's chosen look.
    ///
    /// No colour survives from the source, only its brightness. Brightness from a bundled mask
    /// picks out the fabric and shades the look's colour across it:
    ///
    ///   colour = pattern colour * ((1 - ClothDetail) + ClothDetail * min(1, brightness / reference)) * Brightness
    ///
    /// where the reference is the 85th percentile of the mask's foreground brightness. The mask's
    /// softened coverage decides how strongly the tint replaces the source; on the naked form it
    /// fades the source out instead.
    /// </summary>
    internal static class TextureTinter
    {
        /// <summary>
        /// Upscaled, CPU-readable copies of source textures, keyed by the source's instance ID and
        /// reused by every composite of that source.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> _readable = new();

        /// <summary>
        /// Bundled leg and chest masks, loaded lazily by EnsureMasks; the flag below is sticky, so
        /// once either fails to load, neither is tried again.
        /// </summary>
        private static Texture2D _maskLegs, _maskChest;
        private static bool _masksLoadFailed;
        /// <summary>
        /// Keyed by (chest, width, height), so each mask is analysed once per resolution a source
        /// upscales to.
        /// </summary>
        private static readonly Dictionary<(bool, int, int), Mask> _maskCache = new();

        private sealed class Mask
        {
            /// <summary>
            /// Rec. 601 luma of each mask pixel, 0 to 255, row-major at the cached resolution.
            /// </summary>
            public byte[] Brightness;
            /// <summary>
            /// Softened fabric coverage from BuildCoverage, 0 meaning the source shows through
            /// untouched and 255 meaning the tint fully replaces it.
            /// </summary>
            public byte[] Coverage;
            public int Reference; // brightness regarded as full cloth
        }

        // Brightness at or below this counts as background.
        private const int Threshold = 13;

        // Sources are upscaled until their shorter side reaches this.
        const int MinOutputSize = 1024;

        // Motif art is a 16x16 square padded by one texel on each side.
        private const int MotifTile = 18;
        private const int MotifPad = 1;

        /// <summary>
        /// Finished composites keyed by (source instance ID, chest flag, look string); the string
        /// folds in the sex, fit and chest eligibility for underwear, or a "whole/" prefix for mesh
        /// composites.
        /// </summary>
        private static readonly Dictionary<(int, bool, string), Entry> _tinted = new();
        /// <summary>
        /// Reverse index from a composite's own instance ID to its entry, used by SourceOf and kept
        /// in step with _tinted on every add and removal.
        /// </summary>
        private static readonly Dictionary<int, Entry> _byTintedId = new();

        private sealed class Entry
        {
            public Texture2D Tinted;
            public int TintedId;
            public Texture Source;
            /// <summary>
            /// Time.realtimeSinceStartup of the last request or SourceOf lookup; Sweep drops
            /// entries idle for more than thirty seconds.
            /// </summary>
            public float LastUsed;
        }

        /// <summary>
        /// Style masks for both bodies are needed together: if either is missing, the sticky
        /// failure flag turns every later style request into null, and Composite falls back to the
        /// plain tint.
        /// </summary>
        private static Texture2D _stylesMale, _stylesFemale;
        private static bool _stylesLoadFailed;
        /// <summary>
        /// Sampled style pixels keyed by sex, size and the shifted tiling vector; cleared by
        /// ClearAll.
        /// </summary>
        private static readonly Dictionary<(bool, int, int, Vector4), Color32[]> _styleCache = new();

        /// <summary>
        /// The style mask for this body, sampled through the renderer's texture scale and offset
        /// at the requested resolution, cached per size and fit.
        /// </summary>
        private static Color32[] GetStyleMask(bool female, int w, int h, Vector4 st)
        {
            if (_stylesLoadFailed) return null;

            if (_stylesMale == null)
            {
                _stylesMale = LoadMask("UndieStyles_male.png");
                if (_stylesMale != null) _stylesMale.wrapMode = TextureWrapMode.Clamp;
            }
            if (_stylesFemale == null)
            {
                _stylesFemale = LoadMask("UndieStyles_female.png");
                if (_stylesFemale != null) _stylesFemale.wrapMode = TextureWrapMode.Clamp;
            }
            // A failed load is remembered, so a missing resource is logged once rather than every
            // frame.
            if (_stylesMale == null || _stylesFemale == null) { _stylesLoadFailed = true; return null; }

            // The key carries the same 0.035 vertical shift that the offset below applies.
            var key = (female, w, h, new Vector4(st.x, st.y, st.z, st.w + 0.035f));
            // Vector4 equality is exact on floats, so only an identical fit hits this cache;
            // GetTinted's three-decimal key rounding does not apply here.
            if (_styleCache.TryGetValue(key, out var px)) return px;

            // A near-zero tiling scale is treated as 1 so the inversion below cannot divide by
            // zero.
            float sx = Mathf.Abs(st.x) < 0.0001f ? 1f : st.x;
            float sy = Mathf.Abs(st.y) < 0.0001f ? 1f : st.y;
            var scale = new Vector2(1f / sx, 1f / sy);
            // This inverts the renderer's tiling (uv' = uv * st.xy + st.zw), so the mask lands on
            // the mesh as the renderer shows it; for st = (2, 1, 0.5, 0) the blit uses scale (0.5,
            // 1) and offset (-0.25, -0.035). Clamp wrap mode keeps samples outside 0..1 on the
            // edge texels instead of repeating the mask.
            var offset = new Vector2(-st.z / sx, -st.w / sy - 0.035f);

            var tex = MakeReadable(female ? _stylesFemale : _stylesMale, w, h, scale, offset);
            px = tex.GetPixels32();
            // Only the pixel array is kept; the temporary readable texture is destroyed at once.
            UnityEngine.Object.Destroy(tex);

            _styleCache[key] = px;
            return px;
        }

        /// <summary>
        /// Which channel of the style mask carries a variant: red/green/blue/alpha for briefs/bikini/
        /// thong/boxers.
        /// </summary>
        private static int StyleChannel(Color32 s, UndieStyle style)
        {
            // Any unlisted style reads as 0, which Composite treats as nothing of that variant
            // drawn.
            switch (style)
            {
                case UndieStyle.Briefs: return s.r;
                case UndieStyle.Bikini: return s.g;
                case UndieStyle.Thong:  return s.b;
                case UndieStyle.Boxers: return s.a;
                default:                return 0;
            }
        }

        private static Texture2D LoadMask(string filename)
        {
            // Manifest resource names are the default namespace plus folder path with dots, so the
            // PNGs must be embedded under an Assets folder.
            var key = $"LoinclothOfShame.Assets.{filename}";

            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(key);
            if (stream == null) { LoinclothOfShamePlugin.Log?.LogWarning($"Missing embedded resource '{key}'"); return null; }

            // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full
            // or the stream ends.
            var bytes = new byte[stream.Length];
            int read = 0;
            while (read < bytes.Length)
            {
                int n = stream.Read(bytes, read, bytes.Length - read);
                if (n <= 0) break;
                read += n;
            }

            // The 2x2 size is a placeholder; decoding the PNG resizes the texture to the image's
            // own dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
            if (!LoadImage(tex, bytes))
            {
                LoinclothOfShamePlugin.Log?.LogWarning($"Couldn't decode '{filename}'");
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            tex.name = Path.GetFileNameWithoutExtension(filename);
            return tex;
        }

        private static MethodInfo _loadImage;
        private static bool _loadImageLookedUp;

        /// <summary>PNG decoding lives in ImageConversion, looked up by reflection.</summary>
        private static bool LoadImage(Texture2D tex, byte[] bytes)
        {
            // The lookup runs once; a failed lookup leaves _loadImage null and every later call
            // returns false without searching again.
            if (!_loadImageLookedUp)
            {
                _loadImageLookedUp = true;
                // First tries the ImageConversion module by assembly-qualified name, then scans
                // every loaded assembly for the type.
                var t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                     ?? AppDomain.CurrentDomain.GetAssemblies()
                               .Select(a => a.GetType("UnityEngine.ImageConversion"))
                               .FirstOrDefault(x => x != null);
                // The three-argument overload is preferred; its last argument, passed as false
                // below, keeps the decoded texture readable so it can be blitted and sampled.
                _loadImage = t?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static,
                                          null, new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null)
                          ?? t?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static,
                                          null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                if (_loadImage == null)
                    LoinclothOfShamePlugin.Log?.LogWarning("UnityEngine.ImageConversion.LoadImage not found");
            }
            if (_loadImage == null) return false;
            var args = _loadImage.GetParameters().Length == 3
                ? new object[] { tex, bytes, false }
                : new object[] { tex, bytes };
            // Invoke returns a boxed bool; the pattern test turns a null or non-bool result into
            // false.
            return _loadImage.Invoke(null, args) is true;
        }

        private static bool EnsureMasks()
        {
            if (_masksLoadFailed) return false;
            if (_maskLegs == null) _maskLegs = LoadMask("StartingRagsLegs_d.png");
            if (_maskChest == null) _maskChest = LoadMask("StartingRagsChest_d.png");
            // Both masks are required, and a failure is remembered for good, so GetTinted returns
            // null from then on.
            if (_maskLegs == null || _maskChest == null) { _masksLoadFailed = true; return false; }
            return true;
        }

        /// <summary>
        /// The mask as a brightness number and a coverage number per pixel.
        /// </summary>
        private static Mask GetMask(bool chest, int w, int h)
        {
            var key = (chest, w, h);
            if (_maskCache.TryGetValue(key, out var cached)) return cached;

            // The mask is blitted to the source's upscaled size so mask pixels line up one-to-one
            // with source pixels.
            var tex = MakeReadable(chest ? _maskChest : _maskLegs, w, h);
            var px = tex.GetPixels32();
            UnityEngine.Object.Destroy(tex);

            var brightness = new byte[px.Length];

            // The clip ceiling is the 85th percentile of *foreground* brightness, not of all of it.
            var hist = new int[256];
            int foreground = 0;
            for (int i = 0; i < px.Length; i++)
            {
                // Rec. 601 luma in integers: pure white gives (255*299 + 255*587 + 255*114) / 1000
                // = 255.
                int lum = (px[i].r * 299 + px[i].g * 587 + px[i].b * 114) / 1000;
                brightness[i] = (byte)lum;
                if (lum > Threshold) { hist[lum]++; foreground++; }
            }

            var coverage = BuildCoverage(brightness, w, h);

            // For 10,000 foreground pixels, want is 8,500, and the first brightness bin at which
            // the running count reaches that becomes the reference.
            int want = (int)(foreground * 0.85f);
            int seen = 0;
            int reference = 255;
            for (int lum = 0; lum < 256; lum++)
            {
                seen += hist[lum];
                // The floor of 14 sits one above Threshold and keeps 1 / Reference finite; an
                // all-background mask has want 0 and stops at bin 0, giving 14.
                if (seen >= want) { reference = Mathf.Max(lum, Threshold + 1); break; }
            }

            var mask = new Mask { Brightness = brightness, Coverage = coverage, Reference = reference };
            _maskCache[key] = mask;
            return mask;
        }

        /// <summary>
        /// Smoothstep thresholding from 0.4 to 0.6.
        /// </summary>
        private static float Hard(float x)
        {
            // Below 0.4 this gives 0, above 0.6 it gives 1, and 0.5 maps to 0.5 with a smooth
            // S-curve between.
            float f = Mathf.Clamp01((x - 0.4f) / 0.2f);
            return f * f * (3f - 2f * f);
        }

        /// <summary>
        /// The mask's coverage, softened: the foreground is box-blurred (separably, radius w/128,
        /// at least 2) and run through a smoothstep. Background pixels whose blur stays under
        /// 0.75 stay empty.
        /// </summary>
        private static byte[] BuildCoverage(byte[] brightness, int w, int h)
        {
            int n = w * h;
            // At 1024 texels wide the radius is 8, a 17-texel window; narrow masks still blur over
            // at least 5 texels.
            int r = Mathf.Max(2, w / 128);
            var mask = new float[n];
            // Coverage starts as a hard 0 or 1 per pixel from the same background threshold
            // GetMask uses.
            for (int i = 0; i < n; i++) mask[i] = brightness[i] > Threshold ? 1f : 0f;

            var tmp = new float[n];
            // Horizontal pass: a running sum slides along each row, so each texel costs one add
            // and one subtract whatever the radius.
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                float acc = 0f;
                int count = 0;
                // Primes the window for x = 0 with texels 0..r; count tracks how many in-range
                // texels it holds, so edges average only real texels instead of padding with
                // zeros.
                for (int x = -r; x <= r; x++) if (x >= 0 && x < w) { acc += mask[row + x]; count++; }
                for (int x = 0; x < w; x++)
                {
                    // The window is stored before sliding, so it covers x - r..x + r clipped to
                    // the row.
                    tmp[row + x] = acc / count;
                    int add = x + r + 1, rem = x - r;
                    if (add < w) { acc += mask[row + add]; count++; }
                    if (rem >= 0) { acc -= mask[row + rem]; count--; }
                }
            }

            var blur = new float[n];
            // Vertical pass over the horizontal result, the same sliding window down each column,
            // making a separable square box blur.
            for (int x = 0; x < w; x++)
            {
                float acc = 0f;
                int count = 0;
                for (int y = -r; y <= r; y++) if (y >= 0 && y < h) { acc += tmp[y * w + x]; count++; }
                for (int y = 0; y < h; y++)
                {
                    blur[y * w + x] = acc / count;
                    int add = y + r + 1, rem = y - r;
                    if (add < h) { acc += tmp[add * w + x]; count++; }
                    if (rem >= 0) { acc -= tmp[rem * w + x]; count--; }
                }
            }

            var coverage = new byte[n];
            for (int i = 0; i < n; i++)
            {
                // Background is filled only where at least three quarters of its neighbourhood is
                // cloth, which closes small holes without growing the outline.
                if (mask[i] == 0f && blur[i] < 0.75f) continue;
                // A smoothstep from blur 0.5 to 0.7: a cloth pixel at an edge with blur 0.6 gets t
                // = 0.5 and coverage 127; blur 0.7 or more gives 255.
                float t = Mathf.Clamp01((blur[i] - 0.5f) / 0.2f);
                coverage[i] = (byte)(t * t * (3f - 2f * t) * 255f);
            }
            return coverage;
        }

        /// <summary>
        /// Rescale onto the GPU and read back.
        /// </summary>
        private static Texture2D MakeReadable(Texture source, int w, int h) =>
            MakeReadable(source, w, h, Vector2.one, Vector2.zero);

        /// <summary>
        /// Rescale with a transform applied by the blit: <c>texCoord = uv * scale + offset</c>. With
        /// scale 1 and offset 0 this is the plain rescale above.
        /// </summary>
        private static Texture2D MakeReadable(Texture source, int w, int h, Vector2 scale, Vector2 offset)
        {
            // The temporary render texture is borrowed from Unity's pool and returned below; the
            // caller owns the returned Texture2D and must destroy it.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            // Blit draws the source into rt with the texture-coordinate transform; bilinear
            // sampling in the blit does the rescale.
            Graphics.Blit(source, rt, scale, offset);
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // ReadPixels copies from whichever render texture is active, so rt must be made active
            // first, and Apply pushes the copy back to the GPU.
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply();
            // The previous active target is restored, so callers mid-render keep their own target.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return tex;
        }

        private static Texture2D GetReadable(Texture source)
        {
            int id = source.GetInstanceID();
            // The null test uses Unity's overloaded equality, so a cached copy that has been
            // destroyed is rebuilt instead of returned.
            if (_readable.TryGetValue(id, out var readable) && readable != null) return readable;

            // Upscale by a whole factor until the shorter side reaches MinOutputSize.
            int factor = Mathf.Max(1, Mathf.CeilToInt(MinOutputSize / (float)Mathf.Max(1, Mathf.Min(source.width, source.height))));

            // A 512x256 source gets factor ceil(1024 / 256) = 4 and becomes 2048x1024; a
            // 2048-square source keeps factor 1, so nothing is ever downscaled.
            readable = MakeReadable(source, source.width * factor, source.height * factor);
            readable.name = source.name + "_readable";
            _readable[id] = readable;
            return readable;
        }

        private static string LookKey(ShameRecord look, bool female)
        {
            // Every naked look shares one key whatever its colours, pattern or sex, because the
            // naked composite ignores them all.
            if (look.Naked) return "naked";
            return $"{ShameSync.PackColor(look.Color)}/{ShameSync.PackColor(look.Color2)}/{(int)look.Pattern}/{(int)look.Style}/{(female ? 'f' : 'm')}";
        }

        // --- pattern drawing (pure functions of look color, texel position and cell size) ---

        /// <summary>Two fixed contrast colours that motifs can draw with.</summary>
        private static readonly Color Dark  = new Color(0.10f, 0.10f, 0.11f);
        private static readonly Color Light = new Color(0.95f, 0.95f, 0.92f);

        /// <summary>
        /// Fractional part that stays in [0, 1) for negatives too: Frac(-0.25) is 0.75.
        /// </summary>
        static float Frac(float v) => v - Mathf.Floor(v);

        /// <summary>Deterministic per-cell hash, so a flower's shape doesn't just slide with its centre.</summary>
        static int Hash(int x, int y)
        {
            // Multiplication binds tighter than XOR and overflow wraps in the default unchecked
            // context, so any cell coordinates, negatives included, yield a value.
            int h = x * 73856093 ^ y * 19349663;
            h ^= h >> 13;
            // Callers mask the low bits, so the final sign does not matter.
            return h * 1274126177;
        }

        /// <summary>A pattern slot's colour: which of the three colours it draws with.</summary>
        static Color PickColor(int which, Color c0, Color c1, Color c2) => which switch
        {
            1 => c1, 2 => c2,
            3 => Dark, 4 => Light,
            _ => c0,
        };

        /// <summary>
        /// An imported motif at a cell position: which grid square the texel falls in, and which
        /// texel of the motif that square holds. Odd rows shift half a square.
        /// </summary>
        static int MotifAt(string[] art, float x, float y, float cell)
        {
            // Sixteen art texels span exactly one cell, and the square is widened by the padding
            // ratio: cell 20 gives a square of 22.5 texels.
            int inner = MotifTile - 2 * MotifPad;
            float size = cell * MotifTile / inner;
            float row = y / size;
            int ry = Mathf.FloorToInt(row);
            // Odd rows shift by half a square, giving a brick-like stagger.
            float off = (ry & 1) == 1 ? 0.5f : 0f;
            float col = x / size + off;

            // A motif is drawn only where it fits whole.
            if (!FitsAt((Mathf.Floor(col) + 0.5f - off) * size, (ry + 0.5f) * size, size * 0.45f)) return 0;

            // u and v run from -1 to 16; -1 and 16 are the padding texels, and 0..15 index the
            // 16x16 art.
            int u = (int)(Frac(col) * MotifTile) - MotifPad;
            int v = (int)(Frac(row) * MotifTile) - MotifPad;
            // Outside the art: the padding, which is bare.
            if (u < 0 || u > inner - 1 || v < 0 || v > inner - 1) return 0;
            // Rows are written top-down; y is 0 at the bottom.
            v = inner - 1 - v;

            // Art rows are strings read as art[row][column]; '#' is the second colour, 'o' Dark
            // and '+' Light, and anything else is the base.
            return art[v][u] switch { '#' => 1, 'o' => 3, '+' => 4, _ => 0 };
        }

        /// <summary>
        /// A pattern's colour at a texel: four subsamples, averaged where they disagree.
        /// </summary>
        static Color PatternColor(ShamePattern p, int x, int y, float cell, Color c0, Color c1, Color c2)
        {
            if (p == ShamePattern.None) return c0;

            // Samples sit at the centres of the texel's four quarters, which antialiases motif
            // edges.
            int sa = PatternAt(p, x + 0.25f, y + 0.25f, cell);
            int sb = PatternAt(p, x + 0.75f, y + 0.25f, cell);
            int sc = PatternAt(p, x + 0.25f, y + 0.75f, cell);
            int sd = PatternAt(p, x + 0.75f, y + 0.75f, cell);
            // When all four samples agree the slot colour is returned as is, skipping the average.
            if (sa == sb && sb == sc && sc == sd) return PickColor(sa, c0, c1, c2);

            var a = PickColor(sa, c0, c1, c2);
            var b = PickColor(sb, c0, c1, c2);
            var c = PickColor(sc, c0, c1, c2);
            var d = PickColor(sd, c0, c1, c2);
            // The averaged colour is built with three components, so its alpha is always 1; only
            // RGB is used by the callers.
            return new Color((a.r + b.r + c.r + d.r) * 0.25f, (a.g + b.g + c.g + d.g) * 0.25f, (a.b + b.b + c.b + d.b) * 0.25f);
        }

        /// <summary>Island (distance to non-cloth, texels) at the current composite, or null where no cut applies.</summary>
        private static float[] _islandDist;
        private static int _islandW, _islandH;
        private static readonly Dictionary<(bool, int, int), float[]> _islandCache = new();

        /// <summary>
        /// The island cut at the render resolution, in texels. The distance field is rescaled with it.
        /// </summary>
        private static float[] GetIsland(bool female, int w, int h)
        {
            var key = (female, w, h);
            if (_islandCache.TryGetValue(key, out var cached)) return cached;

            if (_islandMale == null) _islandMale = LoadMask("Island_male.png");
            if (_islandFemale == null) _islandFemale = LoadMask("Island_female.png");
            var tex = female ? _islandFemale : _islandMale;
            if (tex == null) return null;

            var readable = MakeReadable(tex, w, h);
            var px = readable.GetPixels32();
            UnityEngine.Object.Destroy(readable);

            float scale = w / 1024f;
            var dist = new float[px.Length];
            for (int i = 0; i < px.Length; i++) dist[i] = px[i].r * scale;
            _islandCache[key] = dist;
            return dist;
        }

        private static Texture2D _islandMale, _islandFemale;

        /// <summary>Whether a motif of this radius fits around this point of the island field; always true without one.</summary>
        private static bool FitsAt(float centerX, float centerY, float radius)
        {
            // With no distance field every motif fits; otherwise the centre is clamped onto the
            // field and the motif needs two texels of margin beyond its radius.
            var dist = _islandDist;
            if (dist == null) return true;
            int x = Mathf.Clamp((int)centerX, 0, _islandW - 1);
            int y = Mathf.Clamp((int)centerY, 0, _islandH - 1);
            return dist[y * _islandW + x] >= radius + 2f;
        }

        /// <summary>Which of the pattern colours this slot draws with here, or 0 where it isn't drawn at all.</summary>
        static int PatternAt(ShamePattern p, float x, float y, float cell)
        {
            if (p == ShamePattern.None) return 0;

            // Authored motifs: a square of art, repeated across the mesh.
            if (Motifs.Art.TryGetValue(p, out var art)) return MotifAt(art, x, y, cell);

            // gx and gy are positions in cell units; row is taken before any stagger shift.
            float gx = x / cell, gy = y / cell;
            int row = Mathf.FloorToInt(gy);

            switch (p)
            {
                // Stripes run at 45 degrees with a period of 0.9 cell along x + y, and 42% of each
                // period takes the second colour.
                case ShamePattern.Stripes:
                {
                    // Diagonal stripes.
                    return Frac((x + y) / (cell * 0.9f)) < 0.42f ? 1 : 0;
                }
                // C# binds & tighter than ^, so this is ((column + row) & 1) ^ 1: squares whose
                // cell indices sum to an even number take the second colour, including at negative
                // indices.
                case ShamePattern.Checkers:
                {
                    // Axis-aligned squares.
                    return (Mathf.FloorToInt(x / cell) + row) & 1 ^ 1;
                }
            }

            // Dots, flowers and hearts sit on a staggered grid: odd rows shift half a cell.
            float shift = (row & 1) == 1 ? 0.5f : 0f;
            gx += shift;
            int col = Mathf.FloorToInt(gx);
            // cx and cy are the offset from the cell centre, each in [-0.5, 0.5).
            float cx = Frac(gx) - 0.5f, cy = Frac(gy) - 0.5f;

            // A motif either fits whole or is left out.
            float fit = p switch { ShamePattern.Hearts => 0.38f, ShamePattern.Flowers => 0.40f, _ => 0.29f };
            // Each shape's fit radius matches or bounds its drawn extent, so whole motifs are kept
            // or dropped together rather than clipped.
            if (!FitsAt((col + 0.5f - shift) * cell, (row + 0.5f) * cell, fit * cell)) return 0;

            switch (p)
            {
                case ShamePattern.PolkaDots:
                {
                    // Small dots.
                    float d2 = cx * cx + cy * cy;
                    // A dot of radius 0.29 cell, drawn in the second colour.
                    return d2 < 0.29f * 0.29f ? 1 : 0;
                }
                case ShamePattern.Flowers:
                {
                    // A petaled flower: a core in the third colour, and lobes around it twisted
                    // per cell by the hash.
                    float rr = Mathf.Sqrt(cx * cx + cy * cy);
                    // The flower's core, radius 0.09 cell, is slot 2, the third colour.
                    if (rr < 0.09f) return 2;

                    // The low ten bits of the hash give a per-cell rotation between 0 and pi, so
                    // neighbouring flowers do not line up.
                    float twist = (Hash(col, row) & 1023) / 1023f * Mathf.PI;
                    float ang = Mathf.Atan2(cy, cx) + twist;
                    // |cos(2.5 * angle)| peaks five times around the circle, giving five petals
                    // whose radius varies between 0.12 and 0.40 cell.
                    float lobes = 0.40f * (0.3f + 0.7f * Mathf.Abs(Mathf.Cos(2.5f * ang)));
                    return rr < lobes ? 1 : 0;
                }
                case ShamePattern.Hearts:
                {
                    // Heart curve (implicit): (x^2 + y^2 - 1)^3 - x^2 y^3 <= 0.
                    float hx = cx * 3f, hy = cy * 3f + 0.15f;
                    float a = hx * hx + hy * hy - 1f;
                    // Scaling by 3 fits the unit heart inside about a third of a cell either side
                    // of centre, and the 0.15 offset moves it vertically to sit in the cell.
                    return a * a * a - hx * hx * hy * hy * hy <= 0f ? 1 : 0;
                }
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Attire fitted to its own mesh: the look over the source, shaded by the mask, and where
        /// an underwear style is chosen, cut by the style mask at the renderer's own fit.
        /// </summary>
        private static Texture2D Composite(Texture source, bool chest, ShameRecord look, bool female, bool chestEligible, Vector4 st)
        {
            // All work happens at the upscaled size, so the mask, style mask and output share one
            // pixel grid with the source.
            var readable = GetReadable(source);

            // Tint in the source's own (upscaled) resolution.
            int w = readable.width, h = readable.height;
            var mask = GetMask(chest, w, h);
            var px = readable.GetPixels32();
            var dst = new Color32[px.Length];

            // Defaults of 25 and 80 apply when the settings are absent. With ClothDetail 25 the
            // shade runs from 0.75 on dark cloth to 1 at the reference, and then Brightness 80
            // scales it to 0.6..0.8.
            float detail = Mathf.Clamp01((LoinclothOfShamePlugin.ClothDetail?.Value ?? 25) / 100f);
            float floor  = 1f - detail;
            float invRef = 1f / mask.Reference;
            float bright = Mathf.Clamp01((LoinclothOfShamePlugin.Brightness?.Value ?? 80) / 100f);

            // The pattern is 72 - 6*size cells across the render width.
            int size = LoinclothOfShamePlugin.PatternSize?.Value ?? 5;
            // With the default size 5 there are 42 cells across, about 24.4 texels each at width
            // 1024; larger sizes mean fewer, bigger cells.
            float cell = (float)w / (72 - size * 6);

            // No island cut: every motif fits.
            _islandDist = null;
            _islandW = w;
            _islandH = h;

            // The third pattern colour is a yellow accent, or white where the base is itself yellowish.
            var primary = look.Color;
            var secondary = look.Color2;
            // Bright yellow bases, with red and green over 0.8 and blue under 0.5, get a white
            // accent; every other base gets gold (1, 0.85, 0.2).
            var accent = primary.r > 0.8f && primary.g > 0.8f && primary.b < 0.5f
                ? Color.white
                : new Color(1.0f, 0.85f, 0.2f);

            Func<int, Color32> classic = i =>
            {
                byte lum = mask.Brightness[i];
                byte cov = mask.Coverage[i];

                // Uncovered pixels keep the source exactly, alpha included.
                if (cov == 0) return px[i];

                float cf = cov / 255f;

                // On the naked look the source fades out with coverage, so full coverage gives
                // alpha 0 and half coverage halves it.
                if (look.Naked)
                {
                    // Covered cloth fades out, revealing what's beneath.
                    return new Color32(px[i].r, px[i].g, px[i].b, (byte)(px[i].a * (1f - cf)));
                }

                // A pixel at half the reference brightness with the defaults gets (0.75 + 0.25 *
                // 0.5) * 0.8 = 0.7.
                float f = (floor + detail * Mathf.Min(1f, lum * invRef)) * bright;

                // Hue and pattern from the look, shading from the mask.
                var pat = PatternColor(look.Pattern, i % w, i / w, cell, primary, secondary, accent);
                // Hard sharpens the source's own soft alpha edges, and the result is blended in by
                // coverage like the colour.
                float hardA = Hard(px[i].a / 255f) * 255f;

                return new Color32(
                    (byte)Mathf.Lerp(px[i].r, Mathf.Clamp01(pat.r * f) * 255f, cf),
                    (byte)Mathf.Lerp(px[i].g, Mathf.Clamp01(pat.g * f) * 255f, cf),
                    (byte)Mathf.Lerp(px[i].b, Mathf.Clamp01(pat.b * f) * 255f, cf),
                    (byte)Mathf.Lerp(px[i].a, hardA, cf)
                );
            };

            // Where there's attire there's a style mask, sampled at the renderer's own fit.
            Color32[] style = null;
            // Naked looks and looks with no style skip the style mask and take the plain tint
            // everywhere.
            if (!look.Naked && look.Style != UndieStyle.None) style = GetStyleMask(female, w, h, st);

            if (style != null)
            {
                for (int i = 0; i < px.Length; i++)
                {
                    var s = style[i];
                    // On the legs, mask coverage also counts as attire, so the style's alpha can
                    // only widen the covered area, never shrink it.
                    float cov = chest
                        ? Hard(s.a / 255f)  // chest mesh: the style mask's alpha is the only fit
                        : Mathf.Max(Hard(s.a / 255f), mask.Coverage[i] / 255f);

                    // The chosen variant's channel.
                    float s1 = Hard(StyleChannel(s, look.Style) / 255f);
                    // A pixel is attire if it lies under the style's fit or under the chosen
                    // variant's own channel.
                    if (cov <= 0 && s1 <= 0)
                    {
                        // Outside the attire: the source shows, or the plain tint on an eligible chest.
                        dst[i] = chest && chestEligible ? classic(i) : px[i];
                        continue;
                    }

                    // Shaded like the plain tint, but background pixels count as 0.85 of full cloth.
                    {
                        byte lum = mask.Brightness[i];
                        // Background under the style mask has no cloth shading of its own, so it
                        // is shaded as a fixed 0.85 of full cloth.
                        float attireFrac = lum > Threshold ? Mathf.Min(1f, lum * invRef) : 0.85f;
                        float fa = (floor + detail * attireFrac) * bright;
                        Color attireCol = PatternColor(look.Pattern, i % w, i / w, cell, primary, secondary, accent);
                        byte pr = (byte)(Mathf.Clamp01(attireCol.r * fa) * 255);
                        byte pg = (byte)(Mathf.Clamp01(attireCol.g * fa) * 255);
                        byte pb = (byte)(Mathf.Clamp01(attireCol.b * fa) * 255);
                        // RGB is the tint outright. Alpha blends from the source toward the
                        // variant by the larger of fit and variant, so fit without variant (cov 1,
                        // s1 0) goes transparent and cuts the cloth away, while s1 = 1 is fully
                        // opaque.
                        dst[i] = new Color32(
                            pr,
                            pg,
                            pb,
                            (byte)Mathf.Lerp(px[i].a, s1 * 255f, Mathf.Max(cov, s1)));
                    }
                }
            }
            else
            {
                for (int i = 0; i < px.Length; i++) dst[i] = classic(i);
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false)
            {
                name = source.name + "_shame_" + LookKey(look, female).Replace('/', '_'),
            };
            tex.SetPixels32(dst);
            // makeNoLongerReadable drops the CPU copy once uploaded; nothing reads these pixels
            // back.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return tex;
        }

        /// <summary>
        /// Mesh-slot composite: the look's colour and pattern over the whole source, shaded by the
        /// source's own brightness per ClothDetail. Alpha passes through unchanged.
        /// </summary>
        private static Texture2D CompositeWhole(Texture source, ShameRecord look)
        {
            // Shares GetReadable's cache with Composite, so a source used both ways is upscaled
            // once.
            var readable = GetReadable(source);
            int w = readable.width, h = readable.height;
            var px = readable.GetPixels32();
            var dst = new Color32[px.Length];

            // The source's own brightness, histogrammed over its visible pixels.
            var hist = new int[256];
            int fg = 0;
            var lum = new byte[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                int l = (px[i].r * 299 + px[i].g * 587 + px[i].b * 114) / 1000;
                lum[i] = (byte)l;
                // Visibility here is alpha above 20, since no mask is involved; invisible texels
                // still get a brightness but do not vote on the reference.
                if (px[i].a > 20) { hist[l]++; fg++; }
            }

            // 85th percentile of foreground brightness: what full cloth reads as, as in the
            // underwear layer's mask.
            int want = (int)(fg * 0.85f);
            int seen = 0, reference = 255;
            for (int l = 0; l < 256; l++)
            {
                seen += hist[l];
                // The floor of 8 keeps the divisor positive; a texture with no visible pixels
                // stops at bin 0 and uses 8.
                if (seen >= want) { reference = Mathf.Max(l, 8); break; }
            }

            // Same readings the underwear layer takes.
            float detail = Mathf.Clamp01((LoinclothOfShamePlugin.ClothDetail?.Value ?? 25) / 100f);
            float floor  = 1f - detail;
            float bright = Mathf.Clamp01((LoinclothOfShamePlugin.Brightness?.Value ?? 80) / 100f);
            int size = LoinclothOfShamePlugin.PatternSize?.Value ?? 5;
            float cell = (float)w / (72 - size * 6);
            _islandDist = null;

            // Same slot colours as the underwear composite.
            var primary = look.Color;
            var secondary = look.Color2;
            var accent = primary.r > 0.8f && primary.g > 0.8f && primary.b < 0.5f
                ? Color.white
                : new Color(1.0f, 0.85f, 0.2f);

            for (int i = 0; i < px.Length; i++)
            {
                // Dividing by the reference saturates the top 15% of visible texels at full shade;
                // 16 with reference 64 gives 0.25.
                float f = (floor + detail * Mathf.Min(1f, (float)lum[i] / reference)) * bright;
                var pat = PatternColor(look.Pattern, i % w, i / w, cell, primary, secondary, accent);

                // Alpha is the source's, unchanged.
                dst[i] = new Color32(
                    (byte)Mathf.Clamp(pat.r * f * 255, 0, 255),
                    (byte)Mathf.Clamp(pat.g * f * 255, 0, 255),
                    (byte)Mathf.Clamp(pat.b * f * 255, 0, 255),
                    px[i].a
                );
            }

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: true)
            {
                name = source.name + "_shame_whole",
            };
            tex.SetPixels32(dst);
            // Unlike the underwear composite this one builds mipmaps, then drops the CPU copy.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }

        public static Texture2D GetWholeTinted(Texture source, ShameRecord look)
        {
            // The "whole/" prefix and the fixed chest and sex parts keep these keys apart from
            // GetTinted's, and the sex never differs for mesh composites.
            var key = (source.GetInstanceID(), false, "whole/" + LookKey(look, false));
            // A cached entry whose texture was destroyed is rebuilt, and its stale reverse-index
            // entry is left to Sweep or ClearAll.
            if (_tinted.TryGetValue(key, out var entry) && entry.Tinted != null)
            {
                entry.LastUsed = Time.realtimeSinceStartup;
                return entry.Tinted;
            }

            Texture2D tex;
            // On failure nothing is cached, so the next request tries again and logs again.
            try { tex = CompositeWhole(source, look); }
            catch (Exception e)
            {
                LoinclothOfShamePlugin.Log?.LogWarning($"Mesh tint failed for '{source.name}': {e.Message}");
                return null;
            }

            // Both indexes are filled together, so SourceOf can map the new texture back to its
            // source at once.
            entry = new Entry { Tinted = tex, TintedId = tex.GetInstanceID(), Source = source, LastUsed = Time.realtimeSinceStartup };
            _tinted[key] = entry;
            _byTintedId[entry.TintedId] = entry;
            return tex;
        }

        /// <summary>The un-tinted source behind a tinted texture, or the texture itself otherwise.</summary>
        public static Texture SourceOf(Texture current)
        {
            // Any lookup counts as use and holds the entry off the sweep for another thirty
            // seconds.
            if (_byTintedId.TryGetValue(current.GetInstanceID(), out var entry))
            {
                entry.LastUsed = Time.realtimeSinceStartup;
                return entry.Source;
            }
            return current;
        }

        public static Texture2D GetTinted(Texture source, bool chest, ShameRecord look, bool female, bool chestEligible, Vector4 st)
        {
            // Missing leg or chest masks make every underwear request return null, leaving the
            // caller's texture untouched.
            if (!EnsureMasks()) return null;

            // Fit rounded to three decimals: enough to tell one piece's crop from another's, and
            // not enough to key a new composite every frame on float noise.
            var key = (source.GetInstanceID(), chest,
                LookKey(look, female) + (chestEligible ? "" : "/z") +
                $"/{st.x:0.###},{st.y:0.###},{st.z:0.###},{st.w:0.###}");
            // Offsets print with up to three decimals, so 0.12345 and 0.1234 share a key; "/z"
            // marks a chest outside the eligible set, whose untouched pixels keep the source
            // instead of the plain tint.
            if (_tinted.TryGetValue(key, out var entry) && entry.Tinted != null)
            {
                entry.LastUsed = Time.realtimeSinceStartup;
                return entry.Tinted;
            }

            Texture2D tex;
            // A thrown composite is logged and yields null with nothing cached.
            try { tex = Composite(source, chest, look, female, chestEligible, st); }
            catch (Exception e)
            {
                LoinclothOfShamePlugin.Log?.LogWarning($"Tint failed for '{source.name}': {e.Message}");
                return null;
            }

            entry = new Entry { Tinted = tex, TintedId = tex.GetInstanceID(), Source = source, LastUsed = Time.realtimeSinceStartup };
            _tinted[key] = entry;
            _byTintedId[entry.TintedId] = entry;
            return tex;
        }

        /// <summary>
        /// Destroys every tinted composite and empties the tint and style caches.
        /// </summary>
        public static void ClearAll()
        {
            // Readable copies, analysed masks and loaded mask textures are kept, so a rebuild
            // skips the upscales and mask analysis.
            _styleCache.Clear();
            foreach (var e in _tinted.Values)
                if (e.Tinted != null) UnityEngine.Object.Destroy(e.Tinted);
            _tinted.Clear();
            _byTintedId.Clear();
        }

        private static float _nextSweep;

        /// <summary>
        /// At most every ten seconds, drop tinted composites that are gone or that nothing has
        /// asked for in thirty seconds.
        /// </summary>
        public static void Sweep()
        {
            float now = Time.realtimeSinceStartup;
            // Rate-limited: calls within ten seconds of the last pass return at once.
            if (now < _nextSweep) return;
            _nextSweep = now + 10f;

            // Doomed keys are gathered first because removing from a Dictionary while enumerating
            // it throws.
            List<(int, bool, string)> dead = null;
            foreach (var kv in _tinted)
            {
                if (kv.Value.Tinted == null || now - kv.Value.LastUsed > 30f)
                    (dead ??= new List<(int, bool, string)>()).Add(kv.Key);
            }

            if (dead == null) return;

            foreach (var k in dead)
            {
                var e = _tinted[k];
                _tinted.Remove(k);
                _byTintedId.Remove(e.TintedId);
                // Entries whose texture is already destroyed are removed from both indexes without
                // a second Destroy.
                if (e.Tinted != null) UnityEngine.Object.Destroy(e.Tinted);
            }
        }
    }
}
