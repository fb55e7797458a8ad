// Stand-in for the game engine's automatic GUI layout. On the Layout event the calls are recorded
// as a tree of groups and entries and their rectangles computed when the area ends; the other
// events of the frame get the same rectangles back in the same order.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    internal class LayoutEntry
    {
        public Rect rect;
        public GUIStyle style = GUIStyle.none;
        public GUIContent content;
        public float? width, height;
        public bool expandW, expandH, space;
        public RectOffset Margin => space ? new RectOffset() : style.margin;

        public virtual float NaturalWidth() => width ?? style.CalcSize(content).x;
        public virtual float Height(float w) =>
            height ?? (style.wordWrap ? style.CalcHeight(content, w) : style.CalcSize(content).y);
        public virtual void Place(Rect r) => rect = r;
    }

    internal class LayoutGroup : LayoutEntry
    {
        public bool horizontal, scroll;
        public readonly List<LayoutEntry> items = new List<LayoutEntry>();
        public int cursor;
        public LayoutGroup inner;          // a scroll view's content
        public float barWidth;

        public override float NaturalWidth()
        {
            if (width.HasValue) return width.Value;
            if (scroll) return inner.NaturalWidth() + barWidth;
            return horizontal
                ? items.Sum(i => i.NaturalWidth() + i.Margin.horizontal)
                : items.Select(i => i.NaturalWidth() + i.Margin.horizontal).DefaultIfEmpty(0f).Max();
        }

        public override float Height(float w)
        {
            if (height.HasValue) return height.Value;
            if (scroll) return 0f;
            if (horizontal) return Widths(w).Select((cw, k) => items[k].Height(cw) + items[k].Margin.vertical).DefaultIfEmpty(0f).Max();
            float y = 0f;
            for (int k = 0; k < items.Count; k++)
                y += Gap(k) + (items[k].expandH ? 0f : items[k].Height(w - items[k].Margin.horizontal));
            return y + (items.Count > 0 ? items[items.Count - 1].Margin.bottom : 0f);
        }

        private float Gap(int k) => horizontal
            ? (k == 0 ? items[k].Margin.left : Mathf.Max(items[k - 1].Margin.right, items[k].Margin.left))
            : (k == 0 ? items[k].Margin.top : Mathf.Max(items[k - 1].Margin.bottom, items[k].Margin.top));

        private List<float> Widths(float w)
        {
            var widths = items.Select(i => i.expandW && !i.width.HasValue ? 0f : i.NaturalWidth()).ToList();
            float gaps = Enumerable.Range(0, items.Count).Sum(Gap) + (items.Count > 0 ? items[items.Count - 1].Margin.right : 0f);
            int shares = items.Count(i => i.expandW && !i.width.HasValue);
            float left = Mathf.Max(0f, w - widths.Sum() - gaps);
            for (int k = 0; k < items.Count; k++) if (items[k].expandW && !items[k].width.HasValue) widths[k] = left / shares;
            return widths;
        }

        public override void Place(Rect r)
        {
            rect = r;
            if (scroll)
            {
                float cw = Mathf.Max(0f, r.width - barWidth);
                inner.Place(new Rect(0f, 0f, cw, Mathf.Max(inner.Height(cw), r.height)));
                inner.rect.height = inner.Height(cw);
                return;
            }
            if (horizontal)
            {
                List<float> widths = Widths(r.width);
                float x = r.x;
                for (int k = 0; k < items.Count; k++)
                {
                    x += Gap(k);
                    LayoutEntry i = items[k];
                    i.Place(new Rect(x, r.y + i.Margin.top, widths[k], i.Height(widths[k])));
                    x += widths[k];
                }
                return;
            }
            var heights = items.Select(i => i.expandH ? 0f : i.Height(i.width ?? r.width - i.Margin.horizontal)).ToList();
            float extra = r.height - Height(r.width);
            int n = items.Count(i => i.expandH);
            float y = r.y;
            for (int k = 0; k < items.Count; k++)
            {
                LayoutEntry i = items[k];
                if (i.expandH) heights[k] = Mathf.Max(0f, extra / n);
                y += Gap(k);
                i.Place(new Rect(r.x + i.Margin.left, y, i.width ?? r.width - i.Margin.horizontal, heights[k]));
                y += heights[k];
            }
        }
    }

    public static class GUILayoutUtility
    {
        private static readonly Dictionary<object, List<LayoutGroup>> Roots = new Dictionary<object, List<LayoutGroup>>();
        private static readonly Stack<LayoutGroup> Open = new Stack<LayoutGroup>();
        private static List<LayoutGroup> s_roots;
        private static int s_rootIndex;
        private static bool s_layout;
        private static Rect s_last = new Rect(0, 0, 1, 1);

        internal static void BeginPass(bool layout, object owner)
        {
            s_layout = layout;
            Open.Clear();
            s_rootIndex = 0;
            if (layout) Roots[owner] = new List<LayoutGroup>();
            s_roots = Roots.TryGetValue(owner, out var r) ? r : new List<LayoutGroup>();
        }

        internal static bool Layout => s_layout;

        internal static LayoutGroup BeginRoot(Rect area)
        {
            LayoutGroup g;
            if (s_layout) s_roots.Add(g = new LayoutGroup { rect = area });
            else g = s_rootIndex < s_roots.Count ? s_roots[s_rootIndex] : new LayoutGroup { rect = area };
            s_rootIndex++;
            g.cursor = 0;
            Open.Push(g);
            return g;
        }

        internal static void EndRoot()
        {
            if (Open.Count == 0) return;
            LayoutGroup g = Open.Pop();
            if (s_layout) g.Place(new Rect(0f, 0f, g.rect.width, g.rect.height));
        }

        private static LayoutGroup Current
        {
            get
            {
                if (Open.Count == 0) BeginRoot(new Rect(0, 0, Screen.width, Screen.height));
                return Open.Peek();
            }
        }

        /// <summary>On Layout adds the entry; later it hands back the next recorded one (a blank one once the event is used).</summary>
        internal static LayoutEntry Next(LayoutEntry fresh)
        {
            LayoutGroup g = Current;
            if (s_layout) { g.items.Add(fresh); return fresh; }
            if (Event.current?.type == EventType.Used) return fresh;
            LayoutEntry e = g.cursor < g.items.Count ? g.items[g.cursor] : fresh;
            g.cursor++;
            return e;
        }

        internal static Rect LastItemRect()
        {
            LayoutGroup g = Current;
            int i = g.cursor - 1;
            return s_layout || i < 0 || i >= g.items.Count ? new Rect(0, 0, 1, 1) : g.items[i].rect;
        }

        internal static void Push(LayoutGroup g) { g.cursor = 0; Open.Push(g); }
        internal static LayoutGroup Pop() => Open.Count > 0 ? Open.Pop() : null;

        internal static LayoutEntry Entry(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var e = new LayoutEntry { content = content, style = style ?? GUIStyle.none };
            Apply(e, options);
            return e;
        }

        internal static void Apply(LayoutEntry e, GUILayoutOption[] options)
        {
            foreach (GUILayoutOption o in options ?? new GUILayoutOption[0])
            {
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: e.width = o.value; break;
                    case GUILayoutOption.Kind.Height: e.height = o.value; break;
                    case GUILayoutOption.Kind.ExpandWidth: e.expandW = o.value > 0f; break;
                }
            }
        }

        internal static Rect Hand(LayoutEntry e) => s_last = s_layout ? new Rect(0, 0, 1, 1) : e.rect;
        internal static void SetLast(Rect r) => s_last = r;

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            Hand(Next(Entry(content, style, options)));

        public static Rect GetLastRect() => s_last;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption(GUILayoutOption.Kind.Width, w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption(GUILayoutOption.Kind.Height, h);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static void BeginArea(Rect screenRect)
        {
            GUILayoutUtility.BeginRoot(screenRect);
            GUI.BeginGroup(screenRect, Vector2.zero);
        }

        public static void EndArea()
        {
            GUILayoutUtility.EndRoot();
            GUI.EndGroup();
        }

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            Rect r = GUILayoutUtility.GetRect(content, style, options);
            GUI.Label(r, content, style);
        }

        public static void Space(float pixels)
        {
            var e = new LayoutEntry { space = true, width = pixels, height = pixels };
            GUILayoutUtility.Next(e);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            var g = new LayoutGroup { horizontal = true, expandW = true };
            GUILayoutUtility.Apply(g, options);
            GUILayoutUtility.Push((LayoutGroup)GUILayoutUtility.Next(g));
        }

        public static void EndHorizontal()
        {
            LayoutGroup g = GUILayoutUtility.Pop();
            if (g != null) GUILayoutUtility.Hand(g);
        }

        /// <summary>
        /// A scroll view filling the height its group leaves over. Its content is shifted by the
        /// scroll position and clipped to the view; the wheel over the view scrolls 20 units a line.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            // The bar takes width only when alwaysShowVertical is set; Unity also shows a vertical
            // bar whenever the content is taller than the view.
            var fresh = new LayoutGroup { scroll = true, expandW = true, expandH = true, inner = new LayoutGroup(),
                barWidth = alwaysShowVertical ? (verticalScrollbar?.fixedWidth > 0f ? verticalScrollbar.fixedWidth : 15f) : 0f };
            GUILayoutUtility.Apply(fresh, options);
            var g = (LayoutGroup)GUILayoutUtility.Next(fresh);
            if (!GUILayoutUtility.Layout && Event.current.type != EventType.Used)
            {
                float max = Mathf.Max(0f, g.inner.rect.height - g.rect.height);
                Event e = Event.current;
                if (e.type == EventType.ScrollWheel && g.rect.Contains(e.mousePosition))
                {
                    scrollPosition.y += e.delta.y * 20f;
                    e.Use();
                }
                scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, max);
            }
            // Only the vertical offset is ever changed or clamped, and no scrollbar is drawn or
            // can be dragged; the horizontal flag and style go unused, whereas Unity scrolls both
            // ways and draws its bars.
            GUI.BeginGroup(g.rect, -scrollPosition);
            GUILayoutUtility.Push(g.inner);
            GUILayoutUtility.SetLast(g.rect);
            return scrollPosition;
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            BeginScrollView(scrollPosition, false, false, GUI.skin.verticalScrollbar, GUI.skin.verticalScrollbar, options);

        public static void EndScrollView()
        {
            GUILayoutUtility.Pop();
            GUI.EndGroup();
            // The scroll view itself is the entry just handed out in the enclosing group.
            GUILayoutUtility.SetLast(GUILayoutUtility.LastItemRect());
        }
    }
}
