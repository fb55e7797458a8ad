/*
 * Binds two private Minimap methods through Harmony's AccessTools and converts both world points
 * to local positions on the large map image. It places pooled dot Images along a quadratic Bezier
 * curve under a root parented to the large map's pin root. Core and Glow are parallel pools that
 * only grow; they are rebuilt when the pin root changes, and Show disables any dots it does not
 * need. The pulse reads the unscaled time on each call, so the line animates only while Show keeps
 * being called; Hide only deactivates the root.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Portaler
{
    // Draws a gently curved, pulsing line of fire-coloured dots between two world points on the large map.
    public static class FlowLine
    {
        /// <summary>
        /// Resolved once, when the class is first used; the Minimap instance is passed as the
        /// delegate's first argument.
        /// </summary>
        static readonly WorldToMapPointFn WorldToMapPoint = AccessTools.MethodDelegate<WorldToMapPointFn>(
            AccessTools.Method(typeof(Minimap), "WorldToMapPoint"));
        static readonly Func<Minimap, float, float, RawImage, Vector2> MapPointToLocalGuiPos = AccessTools.MethodDelegate<Func<Minimap, float, float, RawImage, Vector2>>(
            AccessTools.Method(typeof(Minimap), "MapPointToLocalGuiPos", new[] { typeof(float), typeof(float), typeof(RawImage) }));
        /// <summary>
        /// A custom delegate is needed because the method returns its coordinates through ref
        /// parameters, which Func cannot express.
        /// </summary>
        delegate void WorldToMapPointFn(Minimap m, Vector3 p, ref float mx, ref float my);

        const float Spacing = 4f;
        /// <summary>
        /// MaxDots caps both the pool size and the dot count of a single line.
        /// </summary>
        const int MaxDots = 400;
        static readonly List<Image> Glow = new List<Image>(), Core = new List<Image>();
        static RectTransform _root;
        static Sprite _dot;
        static Vector2 _dotAnchor;

        static Color Fire(float t) // red -> orange -> amber
        {
            Color a = new Color(0.92f, 0.29f, 0.08f), b = new Color(1f, 0.47f, 0.08f), c = new Color(1f, 0.84f, 0.35f);
            return t < 0.5f ? Color.Lerp(a, b, t * 2f) : Color.Lerp(b, c, (t - 0.5f) * 2f);
        }

        public static void Show(Minimap map, Vector3 fromWorld, Vector3 toWorld)
        {
            if (map == null || map.m_pinRootLarge == null || map.m_mapImageLarge == null) { Hide(); return; }
            EnsureRoot(map);
            float ax = 0f, ay = 0f, bx = 0f, by = 0f;
            WorldToMapPoint(map, fromWorld, ref ax, ref ay);
            WorldToMapPoint(map, toWorld, ref bx, ref by);
            Vector2 a = MapPointToLocalGuiPos(map, ax, ay, map.m_mapImageLarge), b = MapPointToLocalGuiPos(map, bx, by, map.m_mapImageLarge);
            Vector2 d = b - a;
            float dist = d.magnitude;
            if (dist < 8f) { Hide(); return; } // already beside it
            // For a = (0,0) and b = (100,0), perp is (0,1) and ctrl is (50,18), so the curve's
            // midpoint lands at (50,9).
            Vector2 perp = new Vector2(-d.y, d.x) / dist, ctrl = (a + b) * 0.5f + perp * (dist * 0.18f); // gentle bow

            // dist 100 gives ceil(28.75) = 29 dots. The minimum of 6 keeps n − 1 from being 0 in
            // the t division below.
            int n = Mathf.Clamp(Mathf.CeilToInt(dist * 1.15f / Spacing), 6, MaxDots);
            EnsureDots(n);
            // Dot size is 0.22 of the pin size, or of 32 when unset (7.04), kept within 5..12.
            float sz = Mathf.Clamp((map.m_pinSizeLarge > 0f ? map.m_pinSizeLarge : 32f) * 0.22f, 5f, 12f);
            float now = Time.unscaledTime;
            // Looping over every pooled dot, not just the first n, turns off dots left over from a
            // longer line.
            for (int i = 0; i < Core.Count; i++)
            {
                bool on = i < n;
                Core[i].enabled = on;
                Glow[i].enabled = on && i % 2 == 0; // glow on every other core
                if (!on) continue;
                float t = (float)i / (n - 1), u = 1f - t;
                Vector2 p = u * u * a + 2f * u * t * ctrl + t * t * b;
                // Seven waves fit along the line, and their phase moves toward the destination by
                // 1.6/7 of the line per second.
                float pulse = 0.5f + 0.5f * Mathf.Sin((t * 7f - now * 1.6f) * Mathf.PI * 2f); // flame travel
                // Fades the first and last 6% of the line; t 0.03 gives 0.5.
                float edge = Mathf.Clamp01(t / 0.06f) * Mathf.Clamp01((1f - t) / 0.06f);
                Color fire = Fire(t);
                var cr = Core[i].rectTransform;
                cr.anchoredPosition = p;
                float cs = sz * (0.85f + 0.45f * pulse);
                cr.sizeDelta = new Vector2(cs, cs);
                Core[i].color = new Color(fire.r, fire.g, fire.b, (0.35f + 0.5f * pulse) * edge);
                if (Glow[i].enabled)
                {
                    var gl = Glow[i].rectTransform;
                    gl.anchoredPosition = p;
                    float gs = sz * 3.2f;
                    gl.sizeDelta = new Vector2(gs, gs);
                    Glow[i].color = new Color(fire.r, fire.g, fire.b, 0.1f * edge);
                }
            }
            _root.gameObject.SetActive(true);
            _root.SetAsFirstSibling(); // below the portal pins
            PortalClient.SetOnTop(_root.gameObject, 5);
        }

        public static void Hide()
        {
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
        }

        static void EnsureRoot(Minimap map)
        {
            if (_root != null && _root.parent == map.m_pinRootLarge) return; // pin roots are per-map (scene)
            // The old root's dots are destroyed with it, so both pools are emptied before new dots
            // are made.
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            Glow.Clear(); Core.Clear();
            _root = new GameObject("PortalerFlowLine", typeof(RectTransform)).transform as RectTransform;
            _root.SetParent(map.m_pinRootLarge, false);
            _root.anchorMin = Vector2.zero; _root.anchorMax = Vector2.one;
            _root.offsetMin = _root.offsetMax = Vector2.zero;
            _dotAnchor = Vector2.zero;
            if (map.m_pinPrefab != null)
            {
                var rt = map.m_pinPrefab.GetComponent<RectTransform>();
                if (rt != null) _dotAnchor = rt.anchorMin; // dots share the pins' anchor
            }
            if (_dot == null) _dot = Art.SoftDot();
        }

        static void EnsureDots(int n)
        {
            // Glow and Core grow together, so index i always pairs a glow with its core.
            while (Core.Count < n)
            {
                Glow.Add(NewDot("g")); Core.Add(NewDot("c"));
            }
        }

        static Image NewDot(string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = go.transform as RectTransform;
            rt.SetParent(_root, false);
            rt.anchorMin = rt.anchorMax = _dotAnchor;
            var img = go.GetComponent<Image>();
            img.sprite = _dot; // soft radial dot, tinted per bead
            img.raycastTarget = false;
            return img;
        }
    }
}
