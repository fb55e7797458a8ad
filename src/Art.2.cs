/*
 * Builds the textures and sprites the UI draws at runtime, either by loading embedded PNG
 * resources or by drawing shapes pixel by pixel into RGBA32 textures. Loaded category art is kept
 * in per-index caches, so PinSprite and CategoryIcon decode each file once per category. The shape
 * builders Box, Wood, Arrow, ArrowLeft, ArrowDown, Magnifier, Star, SilverStar and Glow return a
 * new texture on every call. Most drawn colours pass through Px so they can be authored as sRGB
 * values. Wood relies on the hashed value noise below for its grain and rim, and Star relies on
 * the polygon inside and distance tests.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Portaler
{
    // Runtime textures and sprites: category pins and icons, framed panels, arrows, stars and glows.
    public static class Art
    {
        // On linear colour-space projects, converts the colour to linear while keeping its alpha.
        static Color Px(Color c)
        {
            // On gamma projects the colour comes back unchanged.
            if (QualitySettings.activeColorSpace != ColorSpace.Linear) return c;
            // Alpha is copied back explicitly, so coverage and fade values computed by the drawers
            // stay exactly as written; an alpha of 0.5 stays 0.5.
            Color o = c.linear;
            o.a = c.a;
            return o;
        }

        // Loads a PNG from the embedded resources; null if it is missing or unreadable.
        static Texture2D LoadPng(string resource)
        {
            try
            {
                // The manifest name is the namespace prefix plus the given file name, so
                // "pin_base.png" is looked up as "Portaler.pin_base.png". The using block disposes
                // the stream on every return path.
                using (System.IO.Stream s = typeof(Art).Assembly.GetManifestResourceStream("Portaler." + resource))
                {
                    if (s == null) return null;
                    // The stream is copied into memory because LoadImage takes a byte array.
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    s.CopyTo(ms);
                    // The 2x2 size is only a placeholder: LoadImage replaces the size and contents
                    // with those of the decoded image. No mip chain is created.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // A failed decode returns null, so callers fall through to their next option.
                    if (!ImageConversion.LoadImage(tex, ms.ToArray())) return null;
                    tex.filterMode = FilterMode.Bilinear;
                    // Clamp wrapping stops bilinear sampling at an edge from blending in pixels
                    // from the opposite edge.
                    tex.wrapMode = TextureWrapMode.Clamp;
                    return tex;
                }
            }
            catch (System.Exception e)
            {
                // Any exception while reading or decoding is logged as a warning and then treated
                // like a missing resource, so this method does not throw to its callers.
                Plugin.Log.LogWarning("Could not load " + resource + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Pin sprites keyed by clamped category index, filled lazily by PinSprite.
        /// </summary>
        static readonly Dictionary<int, Sprite> PinSprites = new Dictionary<int, Sprite>();
        public static Sprite PinSprite(int category = 0)
        {
            // Out-of-range indices fold to 0, so PinSprite(-1) and PinSprite(99) share the "none"
            // pin.
            category = Categories.Clamp(category);
            // The null test also catches a cached sprite whose Unity object has been destroyed,
            // because such an object compares equal to null; that entry is then rebuilt and
            // overwritten.
            if (PinSprites.TryGetValue(category, out Sprite s) && s != null) return s;
            // Fallback order: the category's own file, then the "none" pin, then a ring drawn in
            // code, so tex is not null when the sprite is created.
            Texture2D tex = LoadPng("pin_" + Categories.Keys[category] + ".png") ??
                            LoadPng("pin_none.png") ??
                            FallbackRing(64); // if the embedded library is somehow missing, still show something
            // The sprite covers the whole texture and its pivot is at the centre, so it is
            // positioned by its middle.
            s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            PinSprites[category] = s;
            return s;
        }

        /// <summary>
        /// Per-category icon cache; an entry can hold null when the icon failed to load.
        /// </summary>
        static readonly Dictionary<int, Texture2D> CatIcons = new Dictionary<int, Texture2D>();
        // The plain category icon. Null for "none".
        public static Texture2D CategoryIcon(int category)
        {
            category = Categories.Clamp(category);
            // Index 0 returns before the cache lookup, so "none" is never loaded or stored.
            if (category == 0) return null;
            // A stored null fails this test, so a missing icon is looked up again on every call.
            if (CatIcons.TryGetValue(category, out Texture2D t) && t != null) return t;
            t = LoadPng("cat_" + Categories.Keys[category] + ".png");
            // The loaded image is converted in place through Px right after loading; because the
            // result is cached, each icon is converted only once.
            if (t != null && QualitySettings.activeColorSpace == ColorSpace.Linear)
            { // convert the loaded png's pixels ourselves on linear projects
                Color[] px = t.GetPixels();
                for (int i = 0; i < px.Length; i++) px[i] = Px(px[i]);
                t.SetPixels(px); t.Apply();
            }
            // HideAndDontSave keeps the cached texture out of the editor hierarchy and stops it
            // from being unloaded as an unused asset.
            if (t != null) t.hideFlags = HideFlags.HideAndDontSave;
            CatIcons[category] = t;
            return t;
        }

        static Texture2D FallbackRing(int size)
        {
            // Draws an orange-to-red ring for when no pin PNG can be loaded. For size 64 the
            // centre is 31.5, the outer radius r is 31 and the inner radius ri is 17.05. Pixels
            // outside r or inside ri stay transparent, and between them the colour blends from
            // orange at ri to red at r. No Px conversion or hide flags are applied here.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float cx = (size - 1) / 2f, r = size / 2f - 1, ri = r * 0.55f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cx) * (y - cx));
                    tex.SetPixel(x, y, d > r || d < ri ? Color.clear : Color.Lerp(new Color(1f, 0.7f, 0.15f), new Color(0.8f, 0.1f, 0.05f), (d - ri) / (r - ri)));
                }
            tex.Apply();
            return tex;
        }

        // 16px box: flat fill, border, a highlight ring just inside the border.
        public static Texture2D Box(Color fill, Color border, Color highlight, int borderPx = 2)
        {
            const int s = 16;
            Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // d is the pixel's distance in pixels to the nearest edge. With borderPx 2, d
                    // 0 and 1 draw the border, d 2 draws the highlight ring, and d 3 to 7 draw the
                    // fill.
                    int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(s - 1 - x, s - 1 - y));
                    Color c = d < borderPx ? border : d == borderPx ? highlight : fill;
                    // Only fill pixels are shaded. The factor goes from 0.12 at texture row 0, the
                    // bottom, to 0.0075 at row 15, so the fill darkens slightly toward the bottom.
                    if (d > borderPx)
                        c = Color.Lerp(c, Color.black, (1f - y / (float)s) * 0.12f); // subtle vertical shade
                    tex.SetPixel(x, y, Px(c));
                }
            tex.Apply();
            // Point filtering keeps the one-pixel border and highlight sharp instead of blurring
            // them when the small texture is scaled up.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        static float Hash(int ix, int iy, int seed)
        {
            // Mixes the cell coordinates and seed into an int. In C#'s default unchecked context
            // the multiplications wrap on overflow. The low 16 bits divided by 0xffff give a value
            // from 0 to 1 inclusive.
            int h = ix * 374761393 + iy * 668265263 + seed * 1442695041;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (float)((uint)((h ^ (int)((uint)h >> 16)) & 0xffff)) / 0xffff;
        }
        static float Noise(float x, float y, int seed)
        {
            // Value noise: the four corners of the unit cell around (x, y) are hashed and then
            // blended bilinearly, so the result stays in 0..1 and is continuous.
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep weights, 3f² − 2f³, flatten the blend at cell borders: fx 0.25 gives
            // 0.15625 and fx 0.5 gives 0.5.
            float sx = fx * fx * (3f - 2f * fx), sy = fy * fy * (3f - 2f * fy);
            float a = Hash(x0, y0, seed), b = Hash(x0 + 1, y0, seed), c = Hash(x0, y0 + 1, seed), d = Hash(x0 + 1, y0 + 1, seed);
            float p = a + (b - a) * sx, q = c + (d - c) * sx;
            return p + (q - p) * sy;
        }
        /// <summary>
        /// Scales each RGB channel by its own factor and forces alpha to 1; used below to derive
        /// darker wood tones.
        /// </summary>
        static Color Mul(Color c, float r, float g, float b) { return new Color(c.r * r, c.g * g, c.b * b, 1f); }

        // Framed wooden panel: noisy soft outer rim, a lighter band near the outer edge, a dark inner
        // shadow line and grain in the frame; grain and a darkened border line in the fill. The frame noise
        // runs along each edge so the corners stay seamless.
        public static Texture2D Wood(int w, int h, float frame, Color fill, Color frameCol, int seed, float rough)
        {
            // Both sides are raised to at least 8 pixels.
            w = Mathf.Max(8, w); h = Mathf.Max(8, h);
            Color32[] px = new Color32[w * h];
            // Brightens the frame colour per channel, red most and blue least, and caps each
            // channel at 1.
            Color frameHi = new Color(Mathf.Min(1f, frameCol.r * 1.25f), Mathf.Min(1f, frameCol.g * 1.22f), Mathf.Min(1f, frameCol.b * 1.18f), 1f);
            Color frameMid = Mul(frameCol, 0.72f, 0.70f, 0.68f);
            Color fillHi = Mul(fill, 0.80f, 0.78f, 0.76f);
            Color fillLo = Mul(fill, 0.55f, 0.55f, 0.55f);
            Color deepShadow = new Color(20f / 255f, 12f / 255f, 7f / 255f, 1f);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int dx = x, dxe = (w - 1) - x;
                    int dy = y, dye = (h - 1) - y;
                    // dist is the distance to the nearest edge. A pixel counts as horizontal when
                    // it is as near or nearer to the bottom or top than to a side; ties go to
                    // horizontal, so each corner splits along its diagonal.
                    int dist = Mathf.Min(Mathf.Min(dx, dxe), Mathf.Min(dy, dye));
                    bool horizontal = Mathf.Min(dy, dye) <= Mathf.Min(dx, dxe);
                    int zpos = horizontal ? x : y;
                    // zpos is the coordinate along that edge. zedge picks the edge: 0 bottom, 1
                    // top, 2 left, 3 right, in texture space where row 0 is the bottom. zedge
                    // offsets the noise's second axis so each edge samples its own noise row.
                    int zedge = horizontal ? (dy == dist ? 0 : 1) : (dx == dist ? 2 : 3);
                    // n1, from 0 to rough, is how far the ragged outer rim sits inside the texture
                    // at this point along the edge.
                    float n1 = Noise(zpos * 0.08f, zedge * 7.3f, seed) * rough;
                    // fBorder is the frame's inner boundary: frame plus noise between −0.8·rough
                    // and +0.8·rough, so the frame width wanders along each edge.
                    float fBorder = frame + (Noise(zpos * 0.05f, zedge * 5.1f + 50f, seed) - 0.5f) * rough * 1.6f;
                    // Pixels more than half a pixel outside the rim are transparent, and a
                    // one-pixel ramp around n1 gives partial alpha. With n1 = 2.3, dist 1 is
                    // transparent (1 < 1.8), dist 2 gets alpha 0.2 and dist 3 is fully opaque.
                    if (dist < n1 - 0.5f) { px[y * w + x] = new Color32(0, 0, 0, 0); continue; }
                    float A = dist >= n1 + 0.5f ? 1f : (dist - n1 + 0.5f);
                    Color c;
                    if (dist < fBorder)
                    {
                        // Frame grain adds a coarse noise and a finer one. Both vary slowly along
                        // the edge and quickly with depth, so streaks run parallel to the edge.
                        float grain = Noise(zpos * 0.03f, dist * 0.9f + zedge * 11f, seed + 1) * 0.8f
                                    + Noise(zpos * 0.15f, dist * 0.4f + zedge * 3f, seed + 2) * 0.3f;
                        c = Color.Lerp(frameCol, frameMid, Mathf.Clamp01(grain));
                        // hi is the relative depth from the rim (0) to the frame boundary (1). The
                        // light band fades from 50% frameHi at the rim to nothing a quarter of the
                        // way in; hi 0.125 gives 25%. Max(1, …) keeps the divisor at least 1 when
                        // noise pulls fBorder close to the rim.
                        float hi = (dist - n1) / Mathf.Max(1f, fBorder - n1);
                        if (hi < 0.25f) c = Color.Lerp(c, frameHi, 0.5f * (1f - hi / 0.25f));
                        if (fBorder - dist < 1.6f) c = Color.Lerp(c, deepShadow, 0.65f); // crisp inner wood shadow line
                    }
                    else
                    {
                        // Sampled far more slowly in x than in y, this noise gives long horizontal
                        // streaks. It is blended 70/30 with a finer pattern.
                        float grainH = Noise(x * 0.012f, y * 0.22f, seed + 3);
                        float grainV = Noise(x * 0.06f, y * 0.6f, seed + 4);
                        c = Color.Lerp(fill, fillHi, Mathf.Clamp01(grainH * 0.7f + grainV * 0.3f));
                        float evenW = 5f; // recessed dark line at the frame/fill boundary
                        // tbe is the depth past the frame boundary. Within 5 pixels the fill
                        // darkens toward fillLo by up to 60%: 60% at tbe 0 and 30% at tbe 2.5.
                        float tbe = dist - fBorder;
                        if (tbe < evenW) c = Color.Lerp(c, fillLo, ((evenW - tbe) / evenW) * 0.6f);
                    }
                    c.a = A; // sub-texel alpha softens the rim
                    // Px only changes RGB, so the rim alpha survives; the Color result converts
                    // implicitly to Color32.
                    px[y * w + x] = Px(c);
                }
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(px); tex.Apply();
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp; tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        // Triangle arrow pointing right.
        public static Texture2D Arrow(Color col, int size = 24)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float fx = x + 0.5f, fy = y + 0.5f;
                    // halfW is half the triangle's height at this column and shrinks from left to
                    // right. d is how far the pixel lies outside the triangle and is negative
                    // inside it. For size 24 the column at fx 0.5 spans ±11.75 around the middle,
                    // while the last column, at fx 23.5, spans only ±0.25.
                    float halfW = (size - fx) * 0.5f, d = Mathf.Abs(fy - size / 2f) - halfW;
                    // 1px soft edge on the slanted sides; the leftmost column is cleared.
                    float a = Mathf.Clamp01(0.5f - d);
                    // fx < 2 clears the columns x 0 and x 1.
                    if (fx < 2.0f) a = 0f;
                    tex.SetPixel(x, y, Px(new Color(col.r, col.g, col.b, a)));
                }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        static Sprite _softDot;
        // Shared radial soft dot sprite (32px, alpha = (1 - dist/r)^2).
        public static Sprite SoftDot()
        {
            // Built once and reused. The texture is white, so callers tint it through Image.color.
            if (_softDot != null) return _softDot;
            const int s = 32;
            Texture2D tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            float cx = (s - 1) / 2f, r = s / 2f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // d is normalised by r, so alpha falls quadratically with distance: halfway
                    // out, d 0.5 gives alpha 0.25, and alpha reaches 0 at radius 16.
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cx) * (y - cx)) / r;
                    float a = Mathf.Clamp01(1f - d);
                    // No Px call is needed: white RGB is unchanged by the linear conversion, and
                    // alpha is never converted.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            _softDot = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f));
            return _softDot;
        }

        // Left arrow: the right arrow mirrored horizontally.
        public static Texture2D ArrowLeft(Color col, int size = 24)
        {
            // The source colours are already Px-converted, so the mirrored copy is not converted
            // again.
            Texture2D right = Arrow(col, size);
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Each column x takes column size − 1 − x, mirroring the arrow about the vertical
            // centre.
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    tex.SetPixel(x, y, right.GetPixel(size - 1 - x, y));
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            // The temporary right-facing texture is destroyed once copied; only the mirrored
            // texture is returned.
            Object.Destroy(right);
            return tex;
        }

        // Magnifier: round lens outline plus handle, transparent centre.
        public static Texture2D Magnifier(Color col, int size = 32)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // The lens centre is at (0.42, 0.58) of size, its radius is 0.28 of size and the
            // stroke half-width th is 0.07 of size. At size 32 that gives centre (13.44, 18.56), R
            // 8.96 and th 2.24.
            Vector2 c = new Vector2(size * 0.42f, size * 0.58f);
            float R = size * 0.28f, th = size * 0.07f;
            // The handle runs from the lens edge toward the lower right (a0) to near the
            // bottom-right corner (b0), in texture space where y grows upward.
            Vector2 a0 = c + new Vector2(R * 0.72f, -R * 0.72f),
                    b0 = new Vector2(size * 0.9f, size * 0.1f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    // d is the signed distance to the lens ring, negative within th of the circle.
                    float d = Mathf.Abs(Vector2.Distance(p, c) - R) - th;
                    Vector2 ab = b0 - a0;
                    // hx is the pixel's projection onto the handle, clamped to 0..1 so dh measures
                    // to the nearest point of the segment; the handle is 1.5 times as thick as the
                    // ring.
                    float hx = Mathf.Clamp01(Vector2.Dot(p - a0, ab) / ab.sqrMagnitude);
                    float dh = Vector2.Distance(p, a0 + ab * hx) - th * 1.5f;
                    // The minimum of the two distances merges ring and handle, and the 0.5 −
                    // distance ramp gives a one-pixel soft edge.
                    float a = Mathf.Clamp01(0.5f - Mathf.Min(d, dh));
                    tex.SetPixel(x, y, Px(new Color(col.r, col.g, col.b, a)));
                }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        // Triangle arrow pointing down.
        public static Texture2D ArrowDown(Color col, int size = 24)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float fx = x + 0.5f, fy = y + 0.5f;
                    // halfW grows with fy, so row 0, the bottom in texture space, is narrowest;
                    // the tip points down and the wide base is at the top.
                    float halfW = fy * 0.5f, d = Mathf.Abs(fx - size / 2f) - halfW;
                    float a = Mathf.Clamp01(0.5f - d);
                    // For size 24 the rows with fy above 22, y 22 and 23, are cleared.
                    if (fy > size - 2.0f) a = 0f;
                    tex.SetPixel(x, y, Px(new Color(col.r, col.g, col.b, a)));
                }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        // Star icons: filled = gold star with a dark edge and a vertical tint, outline = star ring only.
        public static Texture2D Star(bool filled, int size = 32)
        { return Star(filled, new Color(1f, 0.78f, 0.2f, 1f), new Color(1f, 0.95f, 0.6f, 1f), new Color(0.25f, 0.13f, 0.04f, 1f), size); }

        // Filled silver star.
        public static Texture2D SilverStar(int size = 32)
        { return Star(true, new Color(0.72f, 0.74f, 0.78f, 1f), new Color(0.97f, 0.98f, 1f, 1f), new Color(0.15f, 0.15f, 0.18f, 1f), size); }

        // Soft radial warm glow.
        public static Texture2D Glow(int size = 64)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float c = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Distance from the centre, normalised by half the size, so d reaches 1 at the
                    // middle of each edge.
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / (size / 2f);
                    float a = Mathf.Clamp01(1f - d);
                    // Alpha falls quadratically and peaks at 0.9; halfway out it is 0.225.
                    a = a * a * 0.9f;
                    tex.SetPixel(x, y, Px(new Color(1f, 0.8f, 0.25f, a)));
                }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear; tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        static Texture2D Star(bool filled, Color main, Color light, Color edgeCol, int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Ten vertices alternate between outer tips and inner notches.
            const int n = 10;
            Vector2[] v = new Vector2[n];
            // os is the outer radius and o the inner radius; at size 32 they are 15.36 and 6.912.
            float c = size / 2f, os = size * 0.48f, o = os * 0.45f;
            for (int i = 0; i < n; i++)
            {
                // Vertices start at π/2, the top in texture space, and step by 36°; even indices
                // are tips.
                float g = Mathf.PI / 2 + i * Mathf.PI / 5f, rr = i % 2 == 0 ? os : o;
                v[i] = new Vector2(c + Mathf.Cos(g) * rr, c + Mathf.Sin(g) * rr);
            }
            Color ring = new Color(0.75f, 0.62f, 0.45f, 0.75f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    bool inside = Inside(p, v);
                    float edge = DistToEdges(p, v);
                    Color col = Color.clear;
                    if (filled)
                    {
                        // Inside pixels within 1.6 pixels of an edge get edgeCol. The rest blend
                        // from main toward light by y/size·0.45, so the top rows move up to 45% of
                        // the way toward light.
                        if (inside) col = edge < 1.6f ? edgeCol : Color.Lerp(main, light, (float)y / size * 0.45f);
                    }
                    else if (edge < 1.4f) col = ring;
                    tex.SetPixel(x, y, Px(col));
                }
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear; tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }
        static bool Inside(Vector2 p, Vector2[] poly)
        {
            bool inside = false;
            // Even-odd test: for each edge that spans p.y, the point where it crosses p's row is
            // found, and a crossing to the right of p toggles the flag. The y test excludes
            // horizontal edges, so the division never has a zero denominator.
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y) && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            return inside;
        }
        static float DistToEdges(Vector2 p, Vector2[] poly)
        {
            float best = float.MaxValue;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // The projection t is clamped to 0..1, so d is measured to the nearest point of
                // the segment and not of its infinite line; best starts at MaxValue so the first
                // edge replaces it.
                Vector2 a = poly[j], ab = poly[i] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                float d = Vector2.Distance(p, a + ab * t);
                if (d < best) best = d;
            }
            return best;
        }
    }
}
