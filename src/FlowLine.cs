/*
 * Draws a curved line of glowing dots between two world positions on the large map, placed in the
 * same map-local space the game uses for its pins. Show converts both ends through two private
 * Minimap methods and bends a quadratic curve to one side. It then reuses a growing pool of paired
 * core and glow images, switching off any left over. The dots live under one root that is rebuilt
 * whenever the map's pin root changes. Prewarm fills the pool in advance, and Hide only
 * deactivates the root, so the pool survives for the next Show.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Portaler
{
    /// <summary>
    /// The fiery line between the portal the local player stands in and the portal shown on the map: small glowing dots in the game's
    /// own map coordinates, so they stay put when the map is panned or zoomed. A glow pulse keeps running along the line.
    /// </summary>
    public static class FlowLine
    {
        /// <summary>
        /// Matches the private method's parameters with the Minimap instance first, so it can be
        /// bound as an open delegate that takes any map.
        /// </summary>
        private delegate void WorldToMapPointFn(Minimap map, Vector3 point, ref float mx, ref float my);

        /// <summary>
        /// Bound once when the class first loads; each call then costs a delegate invoke instead of
        /// a reflection call.
        /// </summary>
        private static readonly WorldToMapPointFn WorldToMapPoint =
            AccessTools.MethodDelegate<WorldToMapPointFn>(AccessTools.Method(typeof(Minimap), "WorldToMapPoint"));
        /// <summary>
        /// The overload is picked by its three parameter types, turning a map point into a position
        /// local to the given map image.
        /// </summary>
        private static readonly System.Func<Minimap, float, float, RawImage, Vector2> MapPointToLocalGuiPos =
            AccessTools.MethodDelegate<System.Func<Minimap, float, float, RawImage, Vector2>>(
                AccessTools.Method(typeof(Minimap), "MapPointToLocalGuiPos", new[] { typeof(float), typeof(float), typeof(RawImage) }));

        /// <summary>
        /// Container stretched over the map's pin root; every dot is its child, so destroying or
        /// deactivating it affects the whole line.
        /// </summary>
        private static RectTransform _root;
        private static Sprite _dot;
        /// <summary>
        /// Copied from the pin prefab so dots share the pins' anchor and the same anchoredPosition
        /// lands exactly where a pin would.
        /// </summary>
        private static Vector2 _dotAnchor;
        /// <summary>
        /// Glow and Core are kept the same length: EnsureDots always adds one of each, and index i
        /// of both belongs to the same point.
        /// </summary>
        private static readonly List<Image> Glow = new List<Image>();
        private static readonly List<Image> Core = new List<Image>();
        private const float Spacing = 4f;
        private const int MaxDots = 400;

        /// <summary>
        /// Maps 0..1 along the line from red through orange to gold; for example t = 0.25 gives
        /// halfway from red to orange, about (0.96, 0.38, 0.08).
        /// </summary>
        private static Color Fire(float t)
        {
            var red = new Color(0.92f, 0.29f, 0.08f);
            var orange = new Color(1f, 0.47f, 0.08f);
            var gold = new Color(1f, 0.84f, 0.35f);
            return t < 0.5f ? Color.Lerp(red, orange, t * 2f) : Color.Lerp(orange, gold, (t - 0.5f) * 2f);
        }

        public static void Show(Minimap map, Vector3 fromWorld, Vector3 toWorld)
        {
            if (map == null || map.m_pinRootLarge == null || map.m_mapImageLarge == null) { Hide(); return; }
            EnsureRoot(map);
            float ax = 0f, ay = 0f, bx = 0f, by = 0f;
            WorldToMapPoint(map, fromWorld, ref ax, ref ay);
            WorldToMapPoint(map, toWorld, ref bx, ref by);
            var from = MapPointToLocalGuiPos(map, ax, ay, map.m_mapImageLarge);
            var to = MapPointToLocalGuiPos(map, bx, by, map.m_mapImageLarge);
            var delta = to - from;
            float dist = delta.magnitude;
            // Ends closer than 8 units are treated as the same spot, and no line is drawn.
            if (dist < 8f) { Hide(); return; }

            // Unit vector at 90 degrees to the line; the control point sits 18% of the length off
            // the midpoint. From (0,0) to (100,0), the control point is (50,18) and the curve
            // peaks at (50,9).
            Vector2 perp = new Vector2(-delta.y, delta.x) / dist;
            Vector2 control = (from + to) * 0.5f + perp * (dist * 0.18f);
            // The factor 1.15 covers the arc being longer than the straight distance. A distance
            // of 100 gives ceil(28.75) = 29 dots, while 2000 would give 575 and is capped at 400.
            int count = Mathf.Clamp(Mathf.CeilToInt(dist * 1.15f / Spacing), 6, MaxDots);
            EnsureDots(count);
            // With the fallback pin size of 32, the dot is 7.04 units across; the clamp keeps it
            // between 5 and 12.
            float size = Mathf.Clamp((map.m_pinSizeLarge > 0f ? map.m_pinSizeLarge : 32f) * 0.22f, 5f, 12f);
            // Unscaled time keeps the pulse moving while the game's time scale is 0.
            float time = Time.unscaledTime;

            // Runs over the whole pool, not just count, so dots left from an earlier longer line
            // get switched off.
            for (int i = 0; i < Core.Count; i++)
            {
                bool on = i < count;
                Core[i].enabled = on;
                // Only every second point gets a glow, which halves the number of large
                // transparent sprites drawn.
                Glow[i].enabled = on && i % 2 == 0;
                if (!on) continue;
                // count is at least 6, so the divisor is never zero.
                float t = (float)i / (count - 1);
                float inv = 1f - t;
                Vector2 point = inv * inv * from + 2f * inv * t * control + t * t * to;
                // Phase t*7 − time*1.6 places seven bright waves along the line. They travel from
                // start to end, moving about 0.23 of the line per second.
                float pulse = 0.5f + 0.5f * Mathf.Sin((t * 7f - time * 1.6f) * Mathf.PI * 2f);
                // Fades the first and last 6% of the line; at t = 0.03 the factor is 0.5.
                float fade = Mathf.Clamp01(t / 0.06f) * Mathf.Clamp01((1f - t) / 0.06f);
                Color color = Fire(t);

                var core = Core[i].rectTransform;
                core.anchoredPosition = point;
                float s = size * (0.85f + 0.45f * pulse);
                core.sizeDelta = new Vector2(s, s);
                Core[i].color = new Color(color.r, color.g, color.b, (0.35f + 0.5f * pulse) * fade);
                if (Glow[i].enabled)
                {
                    var glow = Glow[i].rectTransform;
                    glow.anchoredPosition = point;
                    float g = size * 3.2f;
                    glow.sizeDelta = new Vector2(g, g);
                    Glow[i].color = new Color(color.r, color.g, color.b, 0.10f * fade);
                }
            }

            _root.gameObject.SetActive(true);
            // As the first child of the pin root, the line is drawn beneath the pins.
            _root.SetAsFirstSibling();
            PortalClient.SetOnTop(_root.gameObject, 5);
        }

        /// <summary>
        /// Creates the dots once, already in place, so the first line of a hover does not pay for it — creating them is what
        /// makes hovering a distant portal stall for a moment the first time.
        /// </summary>
        public static void Prewarm(Minimap map)
        {
            if (map == null || map.m_pinRootLarge == null) return;
            EnsureRoot(map);
            // Builds the full MaxDots pairs, so no later Show has to create any.
            EnsureDots(MaxDots);
            foreach (var dot in Core) dot.enabled = false;
            foreach (var dot in Glow) dot.enabled = false;
            // Stays inactive until Show activates it.
            _root.gameObject.SetActive(false);
        }

        public static void Hide()
        {
            // Does nothing before a root exists.
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
        }

        private static void EnsureRoot(Minimap map)
        {
            // The root is reused while it still hangs under this map's pin root. A destroyed root
            // compares equal to null in Unity, so it is rebuilt.
            if (_root != null && _root.parent == map.m_pinRootLarge) return;
            // The old dots are children of the old root and go with it, which is why both lists
            // are emptied.
            if (_root != null) Object.Destroy(_root.gameObject);
            Glow.Clear();
            Core.Clear();
            var go = new GameObject("PortalerFlowLine", typeof(RectTransform));
            _root = (RectTransform)go.transform;
            _root.SetParent(map.m_pinRootLarge, false);
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = _root.offsetMax = Vector2.zero;
            _dotAnchor = Vector2.zero;
            if (map.m_pinPrefab != null)
            {
                var pinRect = map.m_pinPrefab.GetComponent<RectTransform>();
                if (pinRect != null) _dotAnchor = pinRect.anchorMin;
            }
            // The sprite is kept across root rebuilds and made only once.
            if (_dot == null) _dot = Art.SoftDot();
        }

        private static void EnsureDots(int n)
        {
            // The pool only grows, so a later shorter line leaves extra dots that Show disables.
            while (Core.Count < n)
            {
                Glow.Add(NewDot("g"));
                Core.Add(NewDot("c"));
            }
        }

        private static Image NewDot(string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(_root, false);
            rect.anchorMin = rect.anchorMax = _dotAnchor;
            var image = go.GetComponent<Image>();
            image.sprite = _dot;
            // Keeps the dots from catching pointer events meant for the pins under them.
            image.raycastTarget = false;
            return image;
        }
    }
}
