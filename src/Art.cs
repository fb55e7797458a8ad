/*
 * Generates the mod's UI textures and sprites pixel by pixel, and loads category pin and icon PNGs
 * embedded in the assembly. Most public methods build a new Texture2D on every call and mark it
 * HideAndDontSave, so scene loads never free it and whoever keeps it owns its lifetime. PinSprite,
 * CategoryIcon, SoftDot and RingSprite instead keep one result per key in static fields. Shapes
 * are drawn as distance fields: each pixel's distance to a circle, segment or polygon becomes
 * alpha through a one-pixel ramp, which anti-aliases the edge. Wood frames use a seeded,
 * hash-based value noise, so equal arguments always give identical pixels.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Portaler
{
    /// <summary>
    /// Textures and sprites drawn in code, plus loading of the embedded PNG icons.
    /// </summary>
    public static class Art
    {
        /// <summary>
        /// Cached sprite for SoftDot, built on the first call; the null check there also rebuilds
        /// it if the Unity object has been destroyed.
        /// </summary>
        private static Sprite _softDot;
        /// <summary>
        /// Cached sprite for RingSprite, using the same lazy pattern as _softDot.
        /// </summary>
        private static Sprite _ring;
        /// <summary>
        /// Pin sprites keyed by clamped category index; stored entries are never null because
        /// PinSprite always falls back to a ring drawn in code.
        /// </summary>
        private static readonly Dictionary<int, Sprite> PinSprites = new Dictionary<int, Sprite>();
        /// <summary>
        /// Icon textures keyed by category; a failed load stores null, which CategoryIcon treats as
        /// a miss and retries on the next call.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> CatIcons = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Returns its colour unchanged; every drawn pixel, and each pixel of a category icon in
        /// linear colour space, passes through here before it is written.
        /// </summary>
        private static Color Px(Color c)
        {
            return c;
        }

        // ────────────────────────── custom art loading ──────────────────────────
        internal static Texture2D LoadPng(string resource, bool mipmaps = false)
        {
            // Any exception while reading or decoding is logged as a warning and becomes null, so
            // callers only need a null check.
            try
            {
                // Resource names get the Portaler. prefix, so pin_base.png is looked up as
                // Portaler.pin_base.png; a missing resource gives a null stream and a null result.
                using (var stream = typeof(Art).Assembly.GetManifestResourceStream("Portaler." + resource))
                {
                    if (stream == null) return null;
                    var data = new System.IO.MemoryStream();
                    stream.CopyTo(data);
                    // LoadImage resizes the texture to the PNG's own dimensions, so the 2x2 size
                    // given here does not last.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
                    if (!tex.LoadImage(data.ToArray())) return null;
                    // When mipmaps are requested, Apply(true) rebuilds the mip chain from the
                    // decoded pixels so trilinear filtering has levels to blend.
                    if (mipmaps) tex.Apply(true);
                    tex.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    return tex;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Could not load " + resource + ": " + e.Message);
                return null;
            }
        }

        public static Sprite PinSprite(int category = 0)
        {
            // Out-of-range categories become 0, so they share the none pin and its cache slot.
            category = Categories.Clamp(category);
            // The s != null test also catches a cached sprite whose Unity object has been
            // destroyed, which forces a rebuild.
            if (PinSprites.TryGetValue(category, out var s) && s != null) return s;
            // Fallback chain: the category's own pin, then the generic none pin, then a 64px ring
            // drawn in code, so a sprite is always returned.
            var tex = LoadPng("pin_" + Categories.Keys[category] + ".png")
                   ?? LoadPng("pin_none.png") ?? FallbackRing(64);
            // The pivot is the centre of the texture.
            s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            PinSprites[category] = s;
            return s;
        }

        public static Texture2D CategoryIcon(int category)
        {
            category = Categories.Clamp(category);
            // Category 0 has no icon, and null is returned without touching the cache.
            if (category == 0) return null;
            if (CatIcons.TryGetValue(category, out var t) && t != null) return t;
            t = LoadPng("cat_" + Categories.Keys[category] + ".png");
            // In linear colour space every pixel is passed through Px and uploaded again; in gamma
            // space the PNG is used as decoded.
            if (t != null && QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                var px = t.GetPixels();
                for (var i = 0; i < px.Length; i++) px[i] = Px(px[i]);
                t.SetPixels(px);
                t.Apply();
            }
            // HideAndDontSave keeps the icon alive across scene loads, so it lives as long as the
            // static cache that holds it.
            if (t != null) t.hideFlags = HideFlags.HideAndDontSave;
            CatIcons[category] = t;
            return t;
        }

        /// <summary>
        /// Draws an orange-to-red ring used when no pin PNG loads. For size 64 the centre is 31.5,
        /// the outer radius 31 and the inner radius 17.05; pixels outside that band are
        /// transparent, and the band has a hard, unsmoothed edge.
        /// </summary>
        private static Texture2D FallbackRing(int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var c = (size - 1) / 2f;
            var r = size / 2f - 1f;
            var inner = r * 0.55f;
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                // The colour runs from orange at the inner radius to deep red at the rim, with t =
                // (d - inner) / (r - inner).
                Color col = d > r || d < inner ? Color.clear : Color.Lerp(new Color(1f, 0.7f, 0.15f), new Color(0.8f, 0.1f, 0.05f), (d - inner) / (r - inner));
                t.SetPixel(x, y, col);
            }
            t.Apply();
            return t;
        }

        /// <summary>Pixel-art frame: dark border, 1px highlight, solid fill.</summary>
        public static Texture2D Box(Color fill, Color border, Color highlight, int borderPx = 2)
        {
            // The texture is always 16x16 and the border is counted in pixels, so borderPx must be
            // at most 6 for any fill pixels to remain.
            var t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            for (var y = 0; y < 16; y++)
            for (var x = 0; x < 16; x++)
            {
                // edge is the pixel's distance to the nearest side: 0 on the outermost ring,
                // rising to 7 at the centre.
                var edge = Mathf.Min(Mathf.Min(x, y), Mathf.Min(15 - x, 15 - y));
                // With the default borderPx of 2, rings 0 and 1 take the border colour, ring 2 the
                // highlight, and rings 3 to 7 the fill.
                Color c = edge < borderPx ? border : edge == borderPx ? highlight : fill;
                // Fill darkens towards the bottom, where texture row y = 0 is, by 12% x (1 -
                // y/16): about 9.75% at y = 3 and 3% at y = 12.
                if (edge > borderPx) c = Color.Lerp(c, Color.black, (1f - y / 16f) * 0.12f);
                t.SetPixel(x, y, Px(c));
            }
            t.Apply();
            // Point filtering keeps the one-pixel border and highlight crisp when the texture is
            // stretched.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        // ────────────────────────── wooden planks ──────────────────────────

        #region Wood texture

        public static Texture2D Wood(int w, int h, float frame, Color fill, Color frameCol,
                                     int seed, float rough)
        {
            // The clamp appears here as well as in WoodPixels so that the array length and the
            // size passed to ToTexture agree; if only WoodPixels clamped, a 5x5 request would
            // produce a 64-pixel array for a 25-pixel texture.
            w = Mathf.Max(8, w); h = Mathf.Max(8, h);
            var px = WoodPixels(w, h, frame, fill, frameCol, seed, rough);
            return ToTexture(px, w, h);
        }

        /// <summary>
        /// px must hold exactly w * h colours in rows from the bottom up, as SetPixels32 expects.
        /// </summary>
        public static Texture2D ToTexture(Color32[] px, int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(px); tex.Apply();
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        /// <summary>
        /// Builds a wooden frame about frame pixels wide around a fill panel. Each pixel's distance
        /// to the nearest edge decides whether it is cut away, frame or fill. rough scales how far
        /// the outer edge and the frame width wander, and seed picks the noise.
        /// </summary>
        public static Color32[] WoodPixels(int w, int h, float frame, Color fill, Color frameCol,
                                           int seed, float rough)
        {
            w = Mathf.Max(8, w); h = Mathf.Max(8, h);
            var px = new Color32[w * h];

            // Highlight for the outer part of the frame: the frame colour brightened by about 20%,
            // capped at 1 per channel.
            var hilite = new Color(Mathf.Min(1f, frameCol.r * 1.25f),
                                   Mathf.Min(1f, frameCol.g * 1.22f),
                                   Mathf.Min(1f, frameCol.b * 1.18f), 1f);
            var dark  = Mul(frameCol, 0.72f, 0.70f, 0.68f);
            var light = Mul(fill,     0.80f, 0.78f, 0.76f);
            var edgeD = Mul(fill,     0.55f, 0.55f, 0.55f);
            // Near-black seam colour, drawn along the inner edge of the frame.
            var crack = new Color(20 / 255f, 12 / 255f, 7 / 255f, 1);

            for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var d_left = x; var d_right = w - 1 - x;
                var d_bot  = y; var d_top   = h - 1 - y;
                // dist is the distance in pixels to the nearest edge of the texture, 0 on the
                // outermost row or column.
                var dist = Mathf.Min(Mathf.Min(d_left, d_right), Mathf.Min(d_bot, d_top));
                var distY = Mathf.Min(d_bot, d_top);

                // Pixels nearer the top or bottom than the sides belong to a horizontal board, and
                // ties count as horizontal, so corners split along the diagonal.
                var horiz = distY <= Mathf.Min(d_left, d_right);
                var pos = horiz ? x : y;
                // rel numbers the side (0 bottom, 1 top, 2 left, 3 right) and offsets the noise so
                // each side gets its own grain; pos runs along that side.
                var rel = horiz ? (d_bot == dist ? 0 : 1) : (d_left == dist ? 2 : 3);

                // wob, between 0 and rough, is how far the ragged outer edge cuts in at this point
                // along the side.
                var wob = Noise(pos * 0.08f, rel * 7.3f, seed) * rough;
                // The frame width varies by up to 0.8 x rough either way around frame; for
                // example, frame 6 with rough 2 gives widths from 4.4 to 7.6.
                var fw  = (frame + (Noise(pos * 0.05f, rel * 5.1f + 50, seed) - 0.5f) * rough * 1.6f);

                // Pixels more than half a pixel outside the ragged edge are fully transparent.
                if (dist < wob - 0.5f) { px[y * w + x] = new Color32(0, 0, 0, 0); continue; }
                // One-pixel alpha ramp across the ragged edge: with wob = 1.2, dist 1 gets 0.3,
                // and dist 1.7 and beyond are opaque.
                var coverage = dist >= wob + 0.5f ? 1f : dist - wob + 0.5f;

                Color c;
                if (dist < fw)
                {
                    // Coarse and fine noise along the board pull the frame colour towards its
                    // darker shade, forming grain.
                    var plank = Noise(pos * 0.03f, dist * 0.9f + rel * 11, seed + 1);
                    var fine  = Noise(pos * 0.15f, dist * 0.4f + rel * 3, seed + 2);
                    c = Color.Lerp(frameCol, dark, Mathf.Clamp01(plank * 0.8f + fine * 0.3f));
                    // t is the position across the frame band, 0 at the ragged edge and 1 at the
                    // inner edge; its outer quarter blends up to 50% towards the highlight.
                    var t = (dist - wob) / Mathf.Max(1f, fw - wob);
                    if (t < 0.25f) c = Color.Lerp(c, hilite, 0.5f * (1f - t / 0.25f));
                    // The last 1.6 pixels before the fill take 65% of the seam colour.
                    if (fw - dist < 1.6f) c = Color.Lerp(c, crack, 0.65f);
                }
                else
                {
                    // x is sampled far more slowly than y, which stretches the fibres into
                    // horizontal grain across the fill.
                    var fiber = Noise(x * 0.012f, y * 0.22f, seed + 3);
                    var fine  = Noise(x * 0.06f, y * 0.6f, seed + 4);
                    c = Color.Lerp(fill, light, Mathf.Clamp01(fiber * 0.7f + fine * 0.3f));
                    var depth = dist - fw;
                    // Fill within 5 pixels of the frame darkens towards edgeD: 60% at the seam,
                    // 30% at depth 2.5, and none from depth 5 onwards.
                    if (depth < 5) c = Color.Lerp(c, edgeD, (5f - depth) / 5f * 0.6f);
                }
                // Alpha comes only from coverage, because the colours built above are opaque.
                c.a = coverage;
                px[y * w + x] = (Color32)Px(c);
            }
            return px;
        }

        /// <summary>
        /// Hashes a lattice point and a seed to a value in 0..1. unchecked lets the multiplications
        /// wrap instead of throwing, and the xor-shift steps mix high bits into the low 16 bits,
        /// which are kept and divided by 65535.
        /// </summary>
        static float Hash(int ix, int iy, int seed)
        {
            unchecked
            {
                int h = ix * 374761393 + iy * 668265263 + seed * 1442695041;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return (uint)((h ^ (int)((uint)h >> 16)) & 0xffff) / 65535f;
            }
        }
        /// <summary>
        /// Smooth value noise in 0..1: hashes at the four surrounding lattice points are blended
        /// with the smoothstep weight 3t^2 - 2t^3. For x = 2.25, ix = 2, tx = 0.25 and sx =
        /// 0.15625, so the result stays close to the left-hand corners.
        /// </summary>
        static float Noise(float x, float y, int seed)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float tx = x - ix, ty = y - iy;
            float sx = tx * tx * (3 - 2 * tx), sy = ty * ty * (3 - 2 * ty);
            var a = Hash(ix, iy, seed); var b = Hash(ix + 1, iy, seed);
            var c = Hash(ix, iy + 1, seed); var d = Hash(ix + 1, iy + 1, seed);
            float ab = a + (b - a) * sx, cd = c + (d - c) * sx;
            return ab + (cd - ab) * sy;
        }
        /// <summary>
        /// Scales each channel separately and forces alpha to 1.
        /// </summary>
        static Color Mul(Color c, float r, float g, float b) { return new Color(c.r * r, c.g * g, c.b * b, 1); }

        #endregion

        #region Arrow icons

        /// <summary>Right-pointing pixel arrow, anti-aliased, in the given color.</summary>
        public static Texture2D Arrow(Color col, int size = 24)
        {
            // Fills a triangle with its base on the left and its tip at the right edge; for size
            // 24, column 12 is opaque wherever |dy - 12| is at most 5.25.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var dx = x + 0.5f; var dy = y + 0.5f;
                // Head narrows towards x=size
                var half = (size - dx) * 0.5f;
                var head = Mathf.Abs(dy - size / 2f) - half;
                // 0.5 - head gives a one-pixel alpha ramp centred on the triangle's edge.
                var inHead = Mathf.Clamp01(0.5f - head);
                // The two leftmost columns are cleared, leaving a small margin before the base.
                if (dx < 2f) inHead = 0f;
                t.SetPixel(x, y, Px(new Color(col.r, col.g, col.b, inHead)));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>Soft white dot, quadratic falloff.</summary>
        public static Sprite SoftDot()
        {
            // Built once and cached; later calls return the same sprite.
            if (_softDot != null) return _softDot;
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var c = 15.5f;
            for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++)
            {
                // Distance from the centre as a fraction of a 16-pixel radius; alpha is (1 - d)
                // squared, so 0.25 halfway out and 0 at the rim and in the corners.
                var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / 16f;
                var a = Mathf.Clamp01(1f - d);
                t.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            _softDot = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
            return _softDot;
        }

        /// <summary>Same arrow, pointing the other way.</summary>
        public static Texture2D ArrowLeft(Color col, int size = 24)
        {
            // Draws the right arrow, mirrors it column by column into a new texture, then destroys
            // the temporary one.
            var right = Arrow(col, size);
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++) t.SetPixel(x, y, right.GetPixel(size - 1 - x, y));
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.Destroy(right);
            return t;
        }

        /// <summary>Magnifying glass, anti-aliased.</summary>
        public static Texture2D Magnifier(Color col, int size = 32)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var c = new Vector2(size * 0.42f, size * 0.58f);   // lens centre
            var r = size * 0.28f;
            var stroke = size * 0.07f;
            // p0 sits just outside the lens, 45 degrees down and to the right (0.72 x r on each
            // axis), and the handle runs from there to p1 near the bottom-right corner.
            var p0 = c + new Vector2(r * 0.72f, -r * 0.72f);
            var p1 = new Vector2(size * 0.9f, size * 0.1f);
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                // ring is the distance to the lens circle minus the stroke half-width; for size 32
                // (r = 8.96, stroke 2.24) the rim covers radii from about 6.7 to 11.2.
                var ring = Mathf.Abs(Vector2.Distance(p, c) - r) - stroke;
                var d = p1 - p0;
                var u = Mathf.Clamp01(Vector2.Dot(p - p0, d) / d.sqrMagnitude);
                // The handle is a segment with half-width 1.5 x stroke, so it is thicker than the
                // rim.
                var handle = Vector2.Distance(p, p0 + d * u) - stroke * 1.5f;
                // Taking the smaller of the two distances draws their union with a one-pixel
                // anti-aliased edge.
                var a = Mathf.Clamp01(0.5f - Mathf.Min(ring, handle));
                t.SetPixel(x, y, Px(new Color(col.r, col.g, col.b, a)));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>Down-pointing pixel arrow.</summary>
        public static Texture2D ArrowDown(Color col, int size = 24)
        {
            // The half-width grows with dy, so the base lies along the top; rows with dy above
            // size - 2, the top two, are cleared as a margin.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var dx = x + 0.5f; var dy = y + 0.5f;
                // Head narrows towards y=0, the bottom of the texture
                var half = dy * 0.5f;
                var head = Mathf.Abs(dx - size / 2f) - half;
                var inHead = Mathf.Clamp01(0.5f - head);
                if (dy > size - 2f) inHead = 0f;
                t.SetPixel(x, y, Px(new Color(col.r, col.g, col.b, inHead)));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }
        #endregion

        /// <summary>Anti-aliased white disc with a lighter ring near its edge.</summary>
        public static Texture2D Disc(int size = 48)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // For size 48 the centre is 23.5 and the radius 23.
            var c = (size - 1) / 2f;
            var r = size / 2f - 1f;
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                // Alpha ramps over one pixel around the radius, which gives an anti-aliased rim.
                var alpha = Mathf.Clamp01(r - d + 0.5f);
                // brightest about 2.5px inside the edge
                var shade = Mathf.Clamp01(1f - Mathf.Abs(d - (r - 2.5f)) / 2f);
                // Grey is 0.78 in the interior and rises to white in a band reaching 2 pixels
                // either side of the brightest ring.
                var v = Mathf.Lerp(0.78f, 1f, shade);
                t.SetPixel(x, y, Px(new Color(v, v, v, alpha)));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>Soft white annulus.</summary>
        public static Sprite RingSprite()
        {
            // Built once and cached; later calls return the same sprite.
            if (_ring != null) return _ring;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var c = 31.5f;
            for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / 32f;
                // ring at 0.86 of radius, ~0.06 thick, with a fainter halo on both sides
                var edge = Mathf.Clamp01(1f - Mathf.Abs(d - 0.86f) / 0.06f);
                // The halo reaches 0.16 either side at up to 45% alpha; taking the maximum with
                // the sharp band, d = 0.96 gives alpha of about 0.17.
                var halo = Mathf.Clamp01(1f - Mathf.Abs(d - 0.86f) / 0.16f) * 0.45f;
                var a = Mathf.Max(edge, halo);
                t.SetPixel(x, y, Px(new Color(1f, 1f, 1f, a)));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            _ring = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            return _ring;
        }

        /// <summary>Two opposing arrows.</summary>
        public static Texture2D SwapArrows(Color col, int size = 32)
        {
            // Each arrow is a stem plus two barbs, all drawn as segments; a pixel's alpha comes
            // from the nearest of the six.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // stroke is a half-width, so lines are about 0.14 x size thick, roughly 4.5 pixels at
            // size 32.
            var stroke = size * 0.07f;
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                // left stem down with head at the bottom, right stem up with head on top
                float d;
                {
                    var l = new Vector2(size * 0.32f, size * 0.88f);
                    var h = new Vector2(size * 0.32f, size * 0.12f);
                    var w = size * 0.18f;
                    // The barbs start at the head point h and go back up by w on either side,
                    // forming a V that points down.
                    d = Mathf.Min(SegDist(p, l, h),
                        Mathf.Min(SegDist(p, h, new Vector2(l.x - w, h.y + w)),
                                  SegDist(p, h, new Vector2(l.x + w, h.y + w))));
                }
                {
                    var l = new Vector2(size * 0.68f, size * 0.12f);
                    var h = new Vector2(size * 0.68f, size * 0.88f);
                    var w = size * 0.18f;
                    // The barbs here go down by w from the top head point, so this arrow points
                    // up.
                    d = Mathf.Min(d, Mathf.Min(SegDist(p, l, h),
                        Mathf.Min(SegDist(p, h, new Vector2(l.x - w, h.y - w)),
                                  SegDist(p, h, new Vector2(l.x + w, h.y - w)))));
                }
                // One-pixel alpha ramp around the stroke edge.
                var a = Mathf.Clamp01(0.5f - (d - stroke));
                t.SetPixel(x, y, Px(new Color(col.r, col.g, col.b, a)));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>Plain check mark.</summary>
        public static Texture2D Check(Color col, int size = 32)
        {
            // Draws the mark as two thick segments: a to b goes down and to the right, then b to c
            // goes up to the top right, with y counted from the bottom of the texture.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var stroke = size * 0.09f;
            var a = new Vector2(size * 0.18f, size * 0.52f);
            var b = new Vector2(size * 0.42f, size * 0.24f);
            var c = new Vector2(size * 0.84f, size * 0.80f);
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                // Distance to the nearer segment minus the half-width 0.09 x size, followed by a
                // one-pixel alpha ramp.
                var d = Mathf.Min(SegDist(p, a, b), SegDist(p, b, c)) - stroke;
                t.SetPixel(x, y, Px(new Color(col.r, col.g, col.b, Mathf.Clamp01(0.5f - d))));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Projects p onto the line through a and b, clamps the projection to the segment's ends
        /// and returns the distance. a and b must differ, or the division by ab.sqrMagnitude has no
        /// finite result.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            var u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * u);
        }

        /// <summary>Glow around a rectangle in the given colour, with a hollow centre. The padding
        /// sets the width of the falloff.</summary>
        public static Texture2D RectGlow(Color col, int pad = 12)
        {
            // The texture is the padding on each side of a 4x4 core; for example, pad 12 gives
            // 28x28 with the core between 12 and 16.
            var size = pad * 2 + 4;
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // Rounded-rect falloff: distance to the inner rect, normalised by the padding width
                var dx = Mathf.Max(0, pad - (x + 0.5f), x + 0.5f - (size - pad));
                var dy = Mathf.Max(0, pad - (y + 0.5f), y + 0.5f - (size - pad));
                // For pad 12, pixel x = 5 beside the core has dx = 6.5, d about 0.54 and alpha
                // about 0.21 of col.a; at the corners dx and dy combine, so the falloff rounds
                // off.
                var d = Mathf.Sqrt(dx * dx + dy * dy) / pad;
                // Hollow out the centre
                var glow = (x + 0.5f > pad && x + 0.5f < size - pad &&
                                  y + 0.5f > pad && y + 0.5f < size - pad)
                    ? 0f
                    : Mathf.Clamp01(1f - d);
                // Squaring steepens the falloff, and col.a scales the whole glow.
                var a = glow * glow * col.a;
                t.SetPixel(x, y, Px(new Color(col.r, col.g, col.b, a)));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// 5-pointed star as a polygon fill.
        /// </summary>
        public static Texture2D Star(bool filled, int size = 32)
        {
            // filled = golden, unfilled = pale outline
            return Star(filled, new Color(1f, 0.78f, 0.20f, 1), new Color(1f, 0.95f, 0.6f, 1),
                        new Color(0.25f, 0.13f, 0.04f, 1), size);
        }

        /// <summary>
        /// Filled silver star.
        /// </summary>
        public static Texture2D SilverStar(int size = 32)
        {
            // Silver fill, near-white highlight and dark grey outline, passed to the same polygon
            // drawing as the golden star.
            return Star(true, new Color(0.72f, 0.74f, 0.78f, 1), new Color(0.97f, 0.98f, 1), new Color(0.15f, 0.15f, 0.18f, 1), size);
        }

        /// <summary>Soft golden halo.</summary>
        public static Texture2D Glow(int size = 64)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var c = (size - 1) / 2f;
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // d is the distance from the centre over half the size; alpha is 0.9 x (1 - d)
                // squared, so the corners are clear.
                var d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / (size / 2f);
                var a = Mathf.Clamp01(1f - d);
                a = a * a * 0.9f;
                t.SetPixel(x, y, Px(new Color(1f, 0.8f, 0.25f, a)));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static Texture2D Star(bool filled, Color main, Color light, Color edgeCol, int size)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Ten vertices alternate between the outer and inner radius, starting straight up at
            // 90 degrees and stepping 36 degrees, so vertex 0 is the top tip; for size 32 the
            // radii are 15.36 and about 6.91.
            var pts = new Vector2[10];
            var c = size / 2f;
            var outer = size * 0.48f;
            var inner = outer * 0.45f;
            for (var i = 0; i < 10; i++)
            {
                var a = Mathf.PI / 2 + i * Mathf.PI / 5;
                var r = i % 2 == 0 ? outer : inner;
                pts[i] = new Vector2(c + Mathf.Cos(a) * r, c + Mathf.Sin(a) * r);
            }
            // Unfilled stars ignore the colour arguments and draw this fixed translucent colour.
            var soft = new Color(0.75f, 0.62f, 0.45f, 0.75f); // unfilled stars stay light
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                var inside = Inside(p, pts);
                var dist = DistToEdges(p, pts);
                Color col = Color.clear;
                if (filled)
                {
                    // Inside pixels within 1.6 pixels of the outline take the edge colour, and the
                    // rest shade from main towards light with height, up to 45% at the top; there
                    // is no alpha ramp, so the edge is hard.
                    if (inside) col = dist < 1.6f ? edgeCol : Color.Lerp(main, light, y / (float)size * 0.45f);
                }
                else
                {
                    // The outline covers pixels within 1.4 pixels of an edge on either side,
                    // making it about 2.8 pixels wide.
                    if (dist < 1.4f) col = soft;
                }
                t.SetPixel(x, y, Px(col));
            }
            t.Apply();
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Even-odd ray test that counts edge crossings of a horizontal ray to the right of p. The
        /// y comparison must pass before the division runs, so an edge with equal end heights never
        /// divides by zero.
        /// </summary>
        private static bool Inside(Vector2 p, Vector2[] poly)
        {
            var inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].y > p.y) != (poly[j].y > p.y) &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Smallest distance to any edge of the closed polygon, using the same projection as
        /// SegDist; j trails i, so the first pass joins the last vertex back to the first.
        /// </summary>
        private static float DistToEdges(Vector2 p, Vector2[] poly)
        {
            var best = float.MaxValue;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                var a = poly[j]; var b = poly[i]; var ab = b - a;
                var u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                best = Mathf.Min(best, Vector2.Distance(p, a + ab * u));
            }
            return best;
        }
    }
}
