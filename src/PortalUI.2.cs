/*
 * Draws the portal list window with Unity's immediate-mode GUI while PortalClient is active, and
 * turns clicks and keys in it into client calls. Draw runs once per GUI event and walks the same
 * layout every time: header, sort bar, search box, category filter, then a scroll view with the
 * back row, favorites, last built and all portals. The rows only record what was clicked in travel
 * and toggle, and Draw acts on these after the layout has ended. State carries over between events
 * in static fields: the hovered row collected during Repaint, the open category dialog (_picker),
 * the favorite being dragged (_drag) and row rects from the last Repaint. EnsureStyles has to run
 * before anything is drawn, because every style, icon and width it builds is created lazily on the
 * first active Draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Portaler
{
  public static class PortalUI
  {
    /// <summary>
    /// Set when a mouse button goes down inside the panel and cleared by any MouseUp, so
    /// ListHasMouse stays true during a press that began in the list and was dragged outside it.
    /// </summary>
    static bool _pressedInList;
    public static bool MouseOverList { get; private set; }
    public static bool ListHasMouse => MouseOverList || _pressedInList;
    /// <summary>
    /// Current search text. It is trimmed before matching and reset both on opening and by Escape.
    /// </summary>
    static string _search = "";

    /// <summary>
    /// Given to the text field through SetNextControlName and compared with GetNameOfFocusedControl
    /// to tell whether the search box has focus.
    /// </summary>
    const string SearchControl = "PortalerSearch";
    public static bool SearchFocused { get; private set; }
    static GUIStyle _searchStyle;
    static GUIStyle _placeholder;
    static GUIStyle _clearStyle;

    /// <summary>
    /// Scroll position of the list. It goes back to the top on opening and whenever the sort or the
    /// filter changes.
    /// </summary>
    static Vector2 _scroll;
    /// <summary>
    /// HoveredPortal is the public copy, published at the end of a Repaint. _hovered is rebuilt
    /// during each Repaint by the rows under the mouse, and events between repaints see the
    /// previous frame's value.
    /// </summary>
    public static PortalInfo HoveredPortal { get; private set; }
    static PortalInfo _hovered;

    /// <summary>
    /// Favorite rows and their rects from the latest Repaint, in display order. Later MouseDrag and
    /// MouseUp events use them to work out the drop slot.
    /// </summary>
    static readonly List<KeyValuePair<PortalInfo, Rect>> FavRects = new List<KeyValuePair<PortalInfo, Rect>>();

    /// <summary>
    /// True while typing in the search box or while the category dialog is open.
    /// </summary>
    public static bool BlocksKeys => SearchFocused || _picker != null;

    /// <summary>
    /// Resets per-opening state. The search box loses keyboard focus at the start of the next Draw,
    /// through _wantUnfocus.
    /// </summary>
    public static void OnOpened()
    {
      _scroll = Vector2.zero;
      _search = "";
      _wantUnfocus = true;
      _picker = null;
      _drag = null;
      HoveredPortal = null;
    }

    public static void Draw()
    {
      // When inactive, every piece of interaction state is cleared and search focus is released,
      // so nothing stale survives to the next opening. This return also comes before the styles
      // are built.
      if (!PortalClient.Active)
      {
        MouseOverList = false;
        _pressedInList = false;
        HoveredPortal = null;
        _picker = null;
        _drag = null;
        if (SearchFocused)
        {
          GUIUtility.keyboardControl = 0;
          SearchFocused = false;
        }
        return;
      }

      EnsureStyles();
      // Panel sits 16 px from the left and 80 from the top, and leaves 70 below it, with a minimum
      // height of 300. On a 1080 px screen that gives 1080 - 80 - 70 = 930.
      float top = 80f;
      _rect = new Rect(16f, top, _width, Mathf.Max(300f, Screen.height - top - 70f));
      Event ev = Event.current;

      // Measured against the whole panel before any event is used, so it stays valid for every
      // branch below.
      MouseOverList = _rect.Contains(ev.mousePosition);
      if (ev.type == EventType.MouseDown && MouseOverList) _pressedInList = true;
      // rawType is checked so that a MouseUp already used by a control still ends the press.
      if (ev.rawType == EventType.MouseUp) _pressedInList = false;

      // Dialog input is handled before anything in the list, so its ev.Use() keeps those clicks
      // and keys from reaching the rows drawn later.
      if (_picker != null) PickerInput(ev);

      // A button released outside the window never reaches the list; the next Repaint ends the drag.
      if (_drag != null && (ev.type == EventType.MouseMove || ev.type == EventType.Repaint && !Input.GetMouseButton(0))) _drag = null;

      // While the rename dialog is up, the list takes no clicks.
      bool dialog = TextInput.IsVisible();
      // Once used, the event becomes EventType.Used, and none of the buttons laid out below react
      // to it.
      if (dialog && (ev.isMouse || ev.type == EventType.ScrollWheel)) ev.Use();

      if (_wantUnfocus)
      {
        _wantUnfocus = false;
        GUIUtility.keyboardControl = 0;
      }

      // Refreshed on each event from IMGUI's focus, after the possible unfocus above.
      SearchFocused = GUI.GetNameOfFocusedControl() == SearchControl;
      if (SearchFocused && ev.type == EventType.KeyDown)
      {
        // Escape clears the text and drops focus. Enter only drops focus, so the filter stays.
        // Both keys are consumed.
        if (ev.keyCode == KeyCode.Escape)
        {
          _search = "";
          GUIUtility.keyboardControl = 0;
          ev.Use();
        }
        else if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
        {
          GUIUtility.keyboardControl = 0;
          ev.Use();
        }
      }
      // A click outside the panel drops search focus, which also makes BlocksKeys false again.
      if (SearchFocused && ev.type == EventType.MouseDown && !MouseOverList) GUIUtility.keyboardControl = 0;

      // The rename and category keys act only on the row under the mouse, and only when no rename
      // dialog, search typing or category dialog is in the way.
      if (!dialog && !SearchFocused && _picker == null && ev.type == EventType.KeyDown
          && _hovered != null && MouseOverList)
      {
        if (ev.keyCode == Plugin.RenameKey.Value)
          PortalClient.BeginRename(_hovered);
        else if (ev.keyCode == Plugin.CategoryKey.Value)
        {
          _picker = _hovered;
          ev.Use();
        }
      }

      // Cleared at the start of each Repaint. Row and BackRow set it again for whichever rect
      // holds the mouse.
      if (ev.type == EventType.Repaint) _hovered = null;
      if (ev.type == EventType.Repaint)
        GUI.DrawTexture(_rect, PanelTexture((int)_rect.width, (int)_rect.height));

      // The shared skin's scrollbar thumb is swapped for the wooden one. The finally block puts it
      // back even if drawing throws, so other IMGUI code sharing GUI.skin sees the original.
      GUIStyle thumb = GUI.skin.verticalScrollbarThumb;
      Texture2D oldThumb = thumb.normal.background;
      RectOffset oldBorder = thumb.border;
      thumb.normal.background = _thumb;
      thumb.border = new RectOffset(2, 2, 2, 2);

      // Rows fill these in through ref. Draw applies them only after EndArea, once the whole
      // layout has run.
      PortalInfo travel = null;
      PortalInfo toggle = null;
      try
      {
        GUILayout.BeginArea(new Rect(_rect.x + 22f, _rect.y + 18f, _rect.width - 44f, _rect.height - 36f));
        GUILayout.Label("Portaler", _title);
        GUILayout.Label(string.Format(
          "Click a name or a map pin to travel. {0} = rename, {1} = category.\nRight click = favorite. Drag a favorite by its handle to reorder.",
          Plugin.RenameKey.Value, Plugin.CategoryKey.Value), _hint);
        GUILayout.Space(6);
        SortBar();
        GUILayout.Space(6);
        SearchBox();
        GUILayout.Space(6);
        FilterBar();
        GUILayout.Space(6);

        // No horizontal scrollbar, a vertical one always shown, and no background style for the
        // view itself.
        _scroll = GUILayout.BeginScrollView(_scroll, false, true, GUIStyle.none, _scrollbar);

        // The search is a case-insensitive substring test on DisplayName. The category filter is
        // an exact match, and 0 means no category filter. For example, "gate" keeps "Ashgate
        // North".
        string q = (_search ?? "").Trim();
        bool searching = q.Length > 0;
        List<PortalInfo> all = PortalClient.Portals;
        IEnumerable<PortalInfo> shown = all;
        if (searching)
          shown = shown.Where(p => p.DisplayName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        if (_catFilter > 0)
          shown = shown.Where(p => p.Category == _catFilter);

        bool filtering = searching || _catFilter > 0;
        _filtering = filtering;
        // Unfiltered, the client's own Portals list is used as is. Filtered, the matches are
        // materialised once, so the lambdas above run once per event.
        List<PortalInfo> list = filtering ? shown.ToList() : all;
        // Row, Group and Highlight read these fields later in this same event.
        _highlight = searching ? q : null;
        _forceOpen = filtering;

        // Favorites come from the same list, but the favorites group is only drawn when nothing is
        // filtered.
        List<PortalInfo> favs = PortalClient.OrderedFavorites(list);
        List<PortalInfo> last = PortalClient.LastBuilt;
        // A running row number across all groups. It picks the plank variant (index % 3), so
        // neighbouring rows differ.
        int index = 0;

        // While filtering, the back, favorites and last-built sections are hidden and a
        // match-count line replaces them. With both a search and category 3 the line reads "\"q\"
        // + " followed by Names[3].
        if (filtering)
        {
          string what = searching && _catFilter > 0 ? "\"" + q + "\" + " + Categories.Names[_catFilter]
            : searching ? "\"" + q + "\""
            : Categories.Names[_catFilter];
          GUILayout.Label(string.Format("{0} of {1} portals match {2}", list.Count, all.Count, what), _distTagLeft);
        }
        else
        {
          // The back row appears only when the client reports a previous portal.
          PortalInfo back = PortalClient.BackPortal;
          if (back != null)
          {
            BackRow(back, ref travel, ref toggle);
            GUILayout.Space(6);
          }
          if (favs.Count > 0) FavGroup(favs, ref index, ref travel, ref toggle);
          if (last.Count > 0) Group("LAST", "Last built", last, ref index, ref travel, ref toggle);
        }

        // Name and Distance produce one "ALL" group. Any other SortMode value falls to the biome
        // grouping, which SortButton also treats as the lit Biome button.
        bool rev = Prefs.SortReversed;
        StringComparer by = StringComparer.OrdinalIgnoreCase;
        switch (Prefs.SortMode)
        {
          case "Name":
          {
            List<PortalInfo> sorted = rev
              ? list.OrderByDescending(p => p.DisplayName, by).ToList()
              : list.OrderBy(p => p.DisplayName, by).ToList();
            Group("ALL", string.Format("All portals  ({0})", sorted.Count), sorted, ref index, ref travel, ref toggle);
            break;
          }
          case "Distance":
          {
            // Distance is measured on the ground plane from the source position, and the same
            // point is used for the distance tags.
            Vector3 here = PortalClient.SourcePosition;
            List<PortalInfo> sorted = rev
              ? list.OrderByDescending(p => Utils.DistanceXZ(p.Position, here)).ToList()
              : list.OrderBy(p => Utils.DistanceXZ(p.Position, here)).ToList();
            Group("ALL", string.Format("All portals  ({0})", sorted.Count), sorted, ref index, ref travel, ref toggle);
            break;
          }
          default:
          {
            // Unknown biome ("XX") always goes last.
            IEnumerable<IGrouping<string, PortalInfo>> groups = list
              .GroupBy(p => p.BiomeCode)
              .OrderBy(grp => grp.Key == "XX" ? 1 : 0)
              .ThenBy(grp => rev ? Biomes.SortIndex(grp.Key) : -Biomes.SortIndex(grp.Key));
            foreach (IGrouping<string, PortalInfo> group in groups)
            {
              // Falls back to the raw biome code as the title when the entry found has no display
              // name.
              Biomes.Entry entry = Biomes.Order.FirstOrDefault(b => b.Code == group.Key);
              string name = string.IsNullOrEmpty(entry.Display) ? group.Key : entry.Display;
              Group(group.Key, string.Format("{0}  ({1})", name, group.Count()),
                group.OrderBy(p => p.DisplayName, by).ToList(), ref index, ref travel, ref toggle);
            }
            break;
          }
        }

        // The unfiltered message appears when there are zero or one portals in total.
        if (filtering && list.Count == 0)
          GUILayout.Label("No portal matches.", _hint);
        else if (!filtering && list.Count <= 1)
          GUILayout.Label("No other portals yet.", _hint);

        GUILayout.EndScrollView();
        GUILayout.Space(8);

        // The Close board sits below the scroll view, so it is always visible. It calls
        // Deactivate(true).
        Rect close = GUILayoutUtility.GetRect(GUIContent.none, _closeText,
          GUILayout.ExpandWidth(true), GUILayout.Height(RowHeight));
        if (Board(close, "Close", _closeText, "close")) PortalClient.Deactivate(true);

        GUILayout.EndArea();
      }
      finally
      {
        thumb.normal.background = oldThumb;
        thumb.border = oldBorder;
      }

      // After layout: hover is published only when nothing else owns the mouse, and the dialog is
      // drawn last so it covers the list.
      if (ev.type == EventType.Repaint)
      {
        HoveredPortal = MouseOverList && _drag == null && _picker == null ? _hovered : null;
        if (_picker != null) DrawPicker(ev);
      }

      // A favorite toggle takes precedence. The return means one event never both toggles and
      // travels.
      if (toggle != null)
      {
        PortalClient.ToggleFavorite(toggle);
        return;
      }
      if (travel != null) PortalClient.TeleportTo(travel);
    }

    static GUIStyle _backText;
    static GUIStyle _backLabel;
    static Texture2D _magnifier;
    static Texture2D _backIcon;
    /// <summary>
    /// Clones of _rowText keyed by left padding, one per distinct icon layout.
    /// </summary>
    static readonly Dictionary<int, GUIStyle> RowStyles = new Dictionary<int, GUIStyle>();

    // Names run long, so the text starts right after the last icon that is
    // showing and never has to skip more space than it needs to.
    static GUIStyle RowStyle(PortalInfo p, bool handle)
    {
      // The cache key is the computed padding alone, so all rows with the same icons share one
      // style.
      int left = TextLeft(p, handle, false);
      GUIStyle s;
      if (!RowStyles.TryGetValue(left, out s))
      {
        s = new GUIStyle(_rowText) { padding = new RectOffset(left, 10, 0, 0) };
        RowStyles[left] = s;
      }
      return s;
    }

    /// <summary>
    /// Left padding is the start margin, then the handle, the star, the category icon and the here
    /// arrow. For a favorite with a handle and a category: 8 + 20 + 22 + 8 + 24 = 82.
    /// </summary>
    static int TextLeft(PortalInfo p, bool handle, bool here)
    {
      float left = 8 + (handle ? HandleW : 0)
                 + StarSize + 8                 // the star
                 + (p.Category > 0 ? CatSize + 4 : 0)
                 + (here ? ArrowSize + 4 : 0);
      return (int)left;
    }

    /// <summary>
    /// Same as RowStyle, but cloned from _hereText, reserving room for the arrow and kept in its
    /// own cache.
    /// </summary>
    static GUIStyle HereStyle(PortalInfo p, bool handle)
    {
      int left = TextLeft(p, handle, true);
      GUIStyle s;
      if (!HereStyles.TryGetValue(left, out s))
      {
        s = new GUIStyle(_hereText) { padding = new RectOffset(left, 10, 0, 0) };
        HereStyles[left] = s;
      }
      return s;
    }

    static readonly Dictionary<int, GUIStyle> HereStyles = new Dictionary<int, GUIStyle>();
    /// <summary>
    /// NameChars sets the window width in EnsureStyles. Variants is the number of plank variations
    /// per board kind.
    /// </summary>
    const int NameChars = 25;
    const float StarSize = 22f;
    const int RowHeight = 36;
    const int Variants = 3;

    /// <summary>
    /// Plank textures keyed by kind, width, height and variant. RowTexture flushes the cache once
    /// it passes 64 entries.
    /// </summary>
    static readonly Dictionary<string, Texture2D> RowTex = new Dictionary<string, Texture2D>();

    static readonly Color PanelFill = new Color32(70, 48, 33, 255);
    static readonly Color PanelFrame = new Color32(150, 107, 68, 255);
    static readonly Color RowFill = new Color32(44, 30, 21, 255);
    static readonly Color RowFrame = new Color32(126, 90, 58, 255);
    static readonly Color HoverFill = new Color32(80, 55, 35, 255);
    static readonly Color HoverFrame = new Color32(160, 115, 70, 255);
    static readonly Color HereFrame = new Color32(196, 42, 26, 255);
    static readonly Color HereFill = new Color32(58, 26, 18, 255);
    static readonly Color CloseFill = new Color32(96, 60, 26, 255);
    static readonly Color CloseHoverFill = new Color32(130, 82, 34, 255);
    static readonly Color Orange = new Color32(255, 178, 64, 255);
    static readonly Color TextLight = new Color32(242, 230, 205, 255);
    static readonly Color HereText = new Color32(255, 150, 130, 255);

    /// <summary>
    /// Last mouse y seen while dragging, kept so Repaint and MouseUp use the position from the
    /// latest MouseDrag.
    /// </summary>
    static float _dragMouseY;
    const float HandleW = 20f;
    const float CatSize = 20f;

    /// <summary>
    /// _catFilter: 0 shows all, 1 to 8 show one category. _picker: the portal whose category dialog
    /// is open, or null. _catIcons[0] stays null.
    /// </summary>
    static int _catFilter;
    static PortalInfo _picker;
    static Texture2D[] _catIcons;

    /// <summary>
    /// While the dialog is open, KeyDown events end here, and only Escape or the category key is
    /// consumed. Clicks either pick a tile or close the dialog, and any other mouse or scroll event
    /// is swallowed.
    /// </summary>
    static void PickerInput(Event ev)
    {
      Rect pr = PickerRect();

      if (ev.type == EventType.KeyDown)
      {
        // The key that opened it closes it too.
        if (ev.keyCode == KeyCode.Escape || ev.keyCode == Plugin.CategoryKey.Value)
        {
          _picker = null;
          ev.Use();
        }
        return;
      }

      if (ev.type == EventType.MouseDown)
      {
        // Hit tests use the same PickerTile layout DrawPicker draws, so the click areas match the
        // picture. Tile 0 sets category 0, which clears it.
        for (int i = 0; i < 9; i++)
          if (PickerTile(pr, i).Contains(ev.mousePosition))
          {
            PortalClient.SetCategory(_picker, i);
            _picker = null;
            ev.Use();
            return;
          }
        // A click outside the dialog closes it; either way the click goes no further.
        if (!pr.Contains(ev.mousePosition)) _picker = null;
        ev.Use();
        return;
      }

      if (ev.isMouse || ev.type == EventType.ScrollWheel) ev.Use();
    }

    // Drawn last, so it sits over everything and shares no layout with the list.
    static void DrawPicker(Event ev)
    {
      // Called only on Repaint from Draw, after the list, so _picker is non-null here.
      Rect pr = PickerRect();
      GUI.DrawTexture(pr, RowTexture((int)pr.width, (int)pr.height, "picker"));

      _pickerTitle.Draw(new Rect(pr.x + ArrowSize, pr.y + 10, pr.width - 32, 26),
        new GUIContent("Category for \"" + _picker.DisplayName + "\""), false, false, false, false);
      _placeholder.Draw(new Rect(pr.x + ArrowSize, pr.y + 34, pr.width - 32, StarSize),
        new GUIContent("Same for everyone on the server. Esc closes."), false, false, false, false);

      for (int i = 0; i < 9; i++)
      {
        Rect t = PickerTile(pr, i);
        // The current category shows as the lit tile and the hovered one as hover. Passing i as
        // the index varies the plank between tiles.
        bool current = _picker.Category == i;
        bool over = t.Contains(ev.mousePosition);
        GUI.DrawTexture(t, RowTexture((int)t.width, (int)t.height,
          current ? "sort-on" : over ? "sort-hover" : "sort", i));

        // Tile 0 has no icon and shows an "x" instead. Every tile gets its name from
        // Categories.Names.
        if (i > 0)
          GUI.DrawTexture(new Rect(t.center.x - 17, t.y + 10, 34, 34),
            _catIcons[i], ScaleMode.ScaleToFit, true);
        else
          _pickerX.Draw(new Rect(t.x, t.y + 6, t.width, 40),
            new GUIContent("x"), false, false, false, false);

        _sortText.Draw(new Rect(t.x, t.y + 48, t.width, 28),
          new GUIContent(Categories.Names[i]), false, false, false, false);
      }
    }

    static GUIStyle _pickerTitle;
    static GUIStyle _pickerX;

    /// <summary>
    /// The dialog is the panel width minus 40 and 70 + 3 × (84 + 8) + 10 = 356 high, placed 150 px
    /// below the panel top. A 520 px panel gives a 480 px dialog.
    /// </summary>
    static Rect PickerRect()
    {
      // Three rows of three, with a little breathing room.
      float w = _rect.width - 40;
      float h = 84;
      float rows = 3, gap = 8, pad = 10;
      float height = 70 + rows * (h + gap) + pad;
      return new Rect(_rect.x + 20, _rect.y + 150, w, height);
    }

    /// <summary>
    /// Slot idx fills left to right, then top to bottom. i = 0 maps to idx 8 (column 2, row 2) and
    /// i = 4 to idx 3 (column 0, row 1). In a 480 px dialog each tile is (480 - 16 - 24) / 3 ≈
    /// 146.7 px wide.
    /// </summary>
    static Rect PickerTile(Rect pr, int i)
    {
      // Categories 1-8 first, "none" in the last slot.
      int idx = i == 0 ? 8 : i - 1;
      float cols = 3, gap = 8;
      float w = (pr.width - gap * (cols - 1) - 24) / cols;
      float h = 84;
      int col = idx % 3, row = idx / 3;
      return new Rect(pr.x + 12 + col * (w + gap), pr.y + 62 + row * (h + gap), w, h);
    }

    /// <summary>
    /// _drag: the favorite being reordered, or null. _rect: the panel rect, recomputed at the start
    /// of every active Draw.
    /// </summary>
    static PortalInfo _drag;
    static Rect _rect;

    static bool _stylesReady;
    static GUIStyle _headerButton;
    static Texture2D _foldOpen;
    static Texture2D _foldClosed;
    static GUIStyle _title;
    static GUIStyle _hint;
    static GUIStyle _header;
    static GUIStyle _rowText;
    static GUIStyle _hereText;
    static GUIStyle _hereTag;
    static GUIStyle _closeText;
    static GUIStyle _scrollbar;
    static GUIStyle _distTag;
    static GUIStyle _sortText;
    static GUIStyle _sortLabel;
    const float ArrowSize = 16f;
    /// <summary>
    /// True while a search or category filter is active. Row reads it to hide the drag handles.
    /// </summary>
    static bool _filtering;

    const int SortHeight = 30;
    static Texture2D _starOn;
    static Texture2D _starOff;
    static Texture2D _starSilver;
    static Texture2D _glow;
    static Texture2D _arrow;

    static Texture2D _thumb;
    /// <summary>
    /// Panel width, computed once in EnsureStyles from the row font.
    /// </summary>
    static float _width;

    /// <summary>
    /// The panel texture and the size it was made for. PanelTexture compares against that size.
    /// </summary>
    static Texture2D _panelTex;
    static Vector2Int _panelSize;
    /// <summary>
    /// Set by OnOpened and consumed at the next Draw, which then clears keyboard focus.
    /// </summary>
    static bool _wantUnfocus;

    // Groups ignore their collapsed state while filtering.
    static bool _forceOpen;

    // The search text to mark in names, or null when there is no search.
    static string _highlight;

    /// <summary>
    /// Wraps only the first case-insensitive match in a colour tag. With "GATE", "Ashgate" becomes
    /// "Ash&lt;color=#ffbe3c&gt;gate&lt;/color&gt;". The tag shows as colour only in styles with
    /// richText on.
    /// </summary>
    static string Highlight(string name)
    {
      if (string.IsNullOrEmpty(_highlight)) return name;
      int i = name.IndexOf(_highlight, StringComparison.OrdinalIgnoreCase);
      if (i < 0) return name;

      // The portal's own letters are kept, only wrapped in a colour.
      return name.Substring(0, i)
           + "<color=#ffbe3c>" + name.Substring(i, _highlight.Length) + "</color>"
           + name.Substring(i + _highlight.Length);
    }
    static GUIStyle _distTagLeft;

    // The previous portal, above everything. Click travels back, right-click
    // toggles it as a favorite.
    static void BackRow(PortalInfo p, ref PortalInfo travel, ref PortalInfo toggle)
    {
      // The row rect is narrowed by 4 like the list rows. The padding of _backText leaves room for
      // the icon and the "Back to:" label on the left and 120 px for the tag on the right.
      Rect r = GUILayoutUtility.GetRect(GUIContent.none, _backText,
        GUILayout.ExpandWidth(true), GUILayout.Height(RowHeight));
      r.width -= 4;
      Event ev = Event.current;

      if (ev.type == EventType.Repaint && r.Contains(ev.mousePosition)) _hovered = p;
      // The right-click is used before Board runs, so the same press is not seen as a button click
      // by Board.
      if (ev.type == EventType.MouseDown && ev.button == 1 && r.Contains(ev.mousePosition))
      {
        toggle = p;
        ev.Use();
      }

      // Board draws the plank and the name; the icon and the labels go on top.
      if (Board(r, p.DisplayName, _backText, "back")) travel = p;

      // The icon, label and tag are drawn after Board, on Repaint only, so they sit above the
      // plank.
      if (ev.type == EventType.Repaint)
      {
        GUI.DrawTexture(new Rect(r.x + 10, r.y + (r.height - 18) / 2, 18, 18), _backIcon);
        _backLabel.Draw(new Rect(r.x + 10 + 18 + 8, r.y, 90, r.height),
          new GUIContent("Back to:"), false, false, false, false);
        _hereTag.Draw(r, new GUIContent("previous portal"), false, false, false, false);
      }
    }

    /// <summary>
    /// Reads Prefs on every call, so the labels always show the current mode and direction.
    /// </summary>
    static void SortBar()
    {
      string mode = Prefs.SortMode;
      bool rev = Prefs.SortReversed;

      GUILayout.BeginHorizontal();
      GUILayout.Label("Sort:", _sortLabel, GUILayout.Height(SortHeight));

      SortButton("Biome", mode, rev ? "Biome  ME-DN" : "Biome  DN-ME");
      SortButton("Name", mode, rev ? "Name  Z-A" : "Name  A-Z");
      SortButton("Distance", mode, rev ? "Far first" : "Near first");
      GUILayout.EndHorizontal();
    }

    // Label says what clicking will actually do. Clicking the lit one turns it
    // around, so there is no separate switch to find and no unlabeled arrow to
    // decode. Picking another one starts it in its normal direction.
    static void SortButton(string key, string mode, string activeText)
    {
      // Biome also counts as lit for any mode other than Name or Distance, matching the default
      // branch of the sort switch in Draw.
      bool active = mode == key || (key == "Biome" && mode != "Name" && mode != "Distance");
      string label = active ? activeText : key;
      Rect r = GUILayoutUtility.GetRect(new GUIContent(label), _sortText,
        GUILayout.Height(SortHeight), GUILayout.ExpandWidth(true));

      // key.Length only chooses a plank variant. Lengths 5, 4 and 8 give variants 2, 1 and 2.
      if (Board(r, label, _sortText, active ? "sort-on" : "sort", key.Length))
      {
        if (active) Prefs.SortReversed = !Prefs.SortReversed;
        else
        {
          Prefs.SortMode = key;
          Prefs.SortReversed = false;
        }
        _scroll = Vector2.zero;
      }
    }

    /// <summary>
    /// Below 1 km the distance rounds to the nearest 10 m, so 347 shows as "350 m". Above that it
    /// shows one decimal in km, so 2345 shows as "2.3 km".
    /// </summary>
    static string DistanceText(PortalInfo p)
    {
      float d = Utils.DistanceXZ(p.Position, PortalClient.SourcePosition);
      if (d < 1000f) return Mathf.RoundToInt(d / 10f) * 10 + " m";
      return (d / 1000f).ToString("0.0") + " km";
    }

    static void Group(string key, string title, List<PortalInfo> items,
      ref int index, ref PortalInfo travel, ref PortalInfo toggle)
    {
      // Collapsed is not a saved state while filtering: a search or a category
      // has to show where its hits are, not make the player hunt for them.
      bool closed = !_forceOpen && Prefs.IsCollapsed(key);
      // The fold arrow is drawn in the 18 px left padding of _headerButton.
      Rect hr = GUILayoutUtility.GetRect(new GUIContent(title), _headerButton,
        GUILayout.ExpandWidth(true));

      if (Event.current.type == EventType.Repaint)
        GUI.DrawTexture(new Rect(hr.x + 2, hr.y + (hr.height - 12) / 2, 12, 12), closed ? _foldClosed : _foldOpen);
      // While filtering, a header click is still taken by the button but changes nothing.
      if (GUI.Button(hr, title, _headerButton) && !_forceOpen) Prefs.SetCollapsed(key, !closed);
      if (!closed)
        foreach (PortalInfo p in items)
          Row(p, index++, ref travel, ref toggle);
      // Still counted, so the plank variants of the rows below do not jump about.
      else
        index += items.Count;
      GUILayout.Space(closed ? 2 : 6);
    }

    // The row keeps its board on drag; the visual is its own size and left
    // edge, so drawing it never disturbs the real list.
    static void FavGroup(List<PortalInfo> items, ref int index, ref PortalInfo travel, ref PortalInfo toggle)
    {
      // The header works like Group's, under the key "FAV". Each favorite row gets a drag handle
      // unless the list is filtered. While a favorite is being dragged, the group also draws the
      // insertion line and the dragged copy, and on release saves the new order.
      string key = "FAV";
      string title = "Favorites  (" + items.Count + ")";
      bool closed = !_forceOpen && Prefs.IsCollapsed(key);
      Rect hr = GUILayoutUtility.GetRect(new GUIContent(title), _headerButton, GUILayout.ExpandWidth(true));
      Event ev = Event.current;
      if (ev.type == EventType.Repaint)
        GUI.DrawTexture(new Rect(hr.x + 2, hr.y + (hr.height - 12) / 2, 12, 12), closed ? _foldClosed : _foldOpen);
      if (GUI.Button(hr, title, _headerButton) && !_forceOpen) Prefs.SetCollapsed(key, !closed);
      if (closed) { index += items.Count; GUILayout.Space(2); return; }
      // Cleared only on Repaint and refilled by Row in display order. Other events reuse the rects
      // from the last repaint.
      if (ev.type == EventType.Repaint) FavRects.Clear();

      foreach (PortalInfo p in items)
        Row(p, index++, ref travel, ref toggle, favRow: true);

      if (_drag == null) { GUILayout.Space(6); return; }

      if (ev.type == EventType.MouseDrag || ev.type == EventType.Repaint) _dragMouseY = ev.mousePosition.y;
      if (ev.type == EventType.MouseDrag) ev.Use();
      // Slot is how many other favorites have their centre above the mouse. With centres at 100,
      // 140 and 180 and the mouse at 150, slot is 2.
      List<KeyValuePair<PortalInfo, Rect>> others = FavRects.Where(kv => kv.Key.Id != _drag.Id).ToList();
      int slot = others.Count(kv => kv.Value.center.y < _dragMouseY);

      if (ev.type == EventType.Repaint && FavRects.Count > 0)
      {
        // The line goes just above the row at slot, just below the last row when slot is past the
        // end, or at the first rect when the dragged favorite is the only one.
        float lineY = others.Count == 0 ? FavRects[0].Value.y
          : slot < others.Count ? others[slot].Value.y - 2
          : others[others.Count - 1].Value.yMax + 1;
        Rect first = FavRects[0].Value;
        Color save = GUI.color;
        GUI.color = new Color(1f, 0.75f, 0.24f, 1f);
        GUI.DrawTexture(new Rect(first.x, lineY - 1.5f, first.width, 3f), Texture2D.whiteTexture);
        GUI.color = save;
        // The copy follows the mouse, indented 12 px and centred on the cursor's y.
        DrawRowVisual(new Rect(first.x + 12, _dragMouseY - RowHeight / 2, first.width - 12, RowHeight), _drag, "row-hover", 1, handle: true);
      }

      // rawType catches the release even if another control used it. The dragged favorite is
      // removed and reinserted at slot. With four favorites and slot 2, it becomes the third.
      if (ev.rawType == EventType.MouseUp)
      {
        List<PortalInfo> neworder = items.Where(p => p.Id != _drag.Id).ToList();
        neworder.Insert(Mathf.Clamp(slot, 0, neworder.Count), _drag);
        PortalClient.SetFavoriteOrder(neworder);
        _drag = null;
        ev.Use();
      }
      GUILayout.Space(6);
    }

    static void Row(PortalInfo p, int index, ref PortalInfo travel, ref PortalInfo toggle, bool favRow = false)
    {
      // Every event runs through the same checks in order: the faded drag slot returns early, then
      // the handle grab, the favorite toggle, and finally the here or normal row.
      Rect r = GUILayoutUtility.GetRect(GUIContent.none, _rowText, GUILayout.ExpandWidth(true), GUILayout.Height(RowHeight));
      r.width -= 4;
      Event ev = Event.current;
      // The row for the current portal has no travel action. A left click on it is used and
      // ignored.
      bool here = p.Id == PortalClient.SourceId;
      // Favorites can only be reordered while the list is not filtered.
      bool handle = favRow && !_filtering;

      // Collected on Repaint in draw order for FavGroup's drop-slot calculation.
      if (favRow && ev.type == EventType.Repaint) FavRects.Add(new KeyValuePair<PortalInfo, Rect>(p, r));
      if (ev.type == EventType.Repaint && r.Contains(ev.mousePosition)) _hovered = p;

      // The star rect is computed here only for hit tests. DrawRowDecor draws the star at the same
      // x.
      float starX = r.x + 8 + (handle ? HandleW : 0);
      Rect star = new Rect(starX, r.y + (r.height - StarSize) / 2, StarSize, StarSize);

      if (_drag != null && _drag.Id == p.Id)
      {
        // The copy under the cursor stands in for it, so this slot only shows
        // it faded.
        if (ev.type == EventType.Repaint)
        {
          Color save = GUI.color;
          GUI.color = new Color(1f, 1f, 1f, 0.3f);
          DrawRowVisual(r, p, here ? "here" : "row", index, handle);
          GUI.color = save;
        }
        return;
      }

      // Grab from the handle only, so a click on the name or a drag that starts
      // beside the row still behaves as before.
      if (handle && ev.type == EventType.MouseDown && ev.button == 0
          && new Rect(r.x, r.y, 28, r.height).Contains(ev.mousePosition))
      {
        _drag = p;
        _dragMouseY = ev.mousePosition.y;
        ev.Use();
        return;
      }

      // A right-click anywhere, or a left click on the star, toggles the favorite. Using the event
      // keeps Board below from also travelling.
      if (ev.type == EventType.MouseDown && r.Contains(ev.mousePosition)
          && (ev.button == 1 || (ev.button == 0 && star.Contains(ev.mousePosition))))
      { toggle = p; ev.Use(); }

      if (here)
      {
        if (ev.type == EventType.Repaint)
          DrawRowVisual(r, p, "here", index, handle);

        if (ev.type == EventType.MouseDown && ev.button == 0 && r.Contains(ev.mousePosition))
        { ev.Use(); return; }
      }
      else
      {
        // Board returns true on click. The highlighted name needs the richText set on _rowText in
        // EnsureStyles.
        if (Board(r, Highlight(p.DisplayName), RowStyle(p, handle), "row", index)) travel = p;

        if (ev.type == EventType.Repaint)
        {
          DrawRowDecor(r, p, handle, false);
          // Distance tags appear only in Distance sort, right-aligned by the style they inherit
          // from _hereTag.
          if (Prefs.SortMode == "Distance")
            _distTag.Draw(r, new GUIContent(DistanceText(p)), false, false, false, false);
        }
      }
    }

    /// <summary>
    /// Draws left to right and advances x past each item: the optional handle lines, the star, the
    /// category icon when set, and the here arrow.
    /// </summary>
    static void DrawRowDecor(Rect r, PortalInfo p, bool handle, bool here)
    {
      float x = r.x + 8;
      if (handle)
      {
        // Reads as a handle without a button of its own: three faint lines.
        Color save = GUI.color;
        GUI.color = new Color(0.85f, 0.75f, 0.55f, GUI.color.a);
        for (int i = 0; i < 3; i++)
          GUI.DrawTexture(new Rect(x + 2, r.y + r.height / 2 - 6 + i * 5, 12, 2), Texture2D.whiteTexture);
        GUI.color = save;
        x += HandleW;
      }
      DrawStar(new Rect(x, r.y + (r.height - StarSize) / 2, StarSize, StarSize), PortalClient.GetFav(p));
      x += 28;

      // Category 0 stays empty for ones nobody has sorted yet.
      Texture2D icon = p.Category > 0 ? _catIcons[p.Category] : null;
      if (icon != null) { GUI.DrawTexture(new Rect(x, r.y + (r.height - 20) / 2, 20, 20), icon, ScaleMode.ScaleToFit, true); x += 24; }
      if (here) GUI.DrawTexture(new Rect(x, r.y + (r.height - ArrowSize) / 2, ArrowSize, ArrowSize), _arrow);
    }

    /// <summary>
    /// Draws a full row picture with no input handling. It is used for the current portal, the
    /// faded drag slot and the copy that follows the cursor.
    /// </summary>
    static void DrawRowVisual(Rect r, PortalInfo p, string kind, int index, bool handle)
    {
      bool here = kind == "here";
      GUI.DrawTexture(r, RowTexture((int)r.width, (int)r.height, kind, index));
      DrawRowDecor(r, p, handle, here);
      (here ? HereStyle(p, handle) : RowStyle(p, handle)).Draw(r, new GUIContent(Highlight(p.DisplayName)), false, false, false, false);
      if (here) _hereTag.Draw(r, new GUIContent("you are here"), false, false, false, false);
    }

    static void SearchBox()
    {
      Rect r = GUILayoutUtility.GetRect(GUIContent.none, _searchStyle,
        GUILayout.ExpandWidth(true), GUILayout.Height(34));
      r.width -= 4;
      Event ev = Event.current;
      // Read before the TextField is drawn, so the background and placeholder reflect focus as it
      // stood at the start of this event.
      bool focused = GUI.GetNameOfFocusedControl() == SearchControl;

      if (ev.type == EventType.Repaint)
      {
        GUI.DrawTexture(r, RowTexture((int)r.width, (int)r.height,
          focused ? "search-on" : "search"));
        GUI.DrawTexture(new Rect(r.x + 9, r.y + 8, 18, 18), _magnifier);
      }

      // Clear before drawing the box, so a click on it lands here and is not
      // taken by the text field under it.
      Rect clear = new Rect(r.xMax - 30, r.y + 4, 26, r.height - 8);
      // The clear button appears only when there is text.
      bool any = !string.IsNullOrEmpty(_search);
      if (any && ev.type == EventType.MouseDown && clear.Contains(ev.mousePosition))
      {
        _search = "";
        GUIUtility.keyboardControl = 0;
        ev.Use();
      }

      GUI.SetNextControlName(SearchControl);
      // The field is 66 px narrower when the clear button shows, instead of 36, so the two do not
      // overlap. Input is capped at 40 characters.
      _search = GUI.TextField(
        new Rect(r.x + 32, r.y + 2, r.width - (any ? 66 : 36), r.height - 4),
        _search ?? "", 40, _searchStyle);

      if (ev.type == EventType.Repaint)
      {
        // The hint shows only while the box is empty and not being typed in.
        if (!focused && string.IsNullOrEmpty(_search))
          _placeholder.Draw(new Rect(r.x + 32, r.y, r.width - 36, r.height),
            new GUIContent("Search...  (click to type)"), false, false, false, false);
        if (any) _clearStyle.Draw(clear, new GUIContent("x"), clear.Contains(ev.mousePosition), false, false, false);
      }
    }

    /// <summary>
    /// Draws nine boards: tile 0 is "All", and tiles 1 to 8 show the category icons drawn on top.
    /// </summary>
    static void FilterBar()
    {
      GUILayout.BeginHorizontal();
      GUILayout.Label("Show:", _sortLabel, GUILayout.Height(SortHeight));

      for (int i = 0; i < 9; i++)
      {
        bool on = _catFilter == i;
        Rect r = GUILayoutUtility.GetRect(GUIContent.none, _sortText,
          GUILayout.Height(SortHeight), GUILayout.ExpandWidth(true));

        // Pressing the lit one, or All, puts it back. Which makes re-picking a
        // category the obvious way out of it.
        if (Board(r, i == 0 ? "All" : "", _sortText, on ? "sort-on" : "sort", i))
        {
          // If filter 3 is active, clicking 3 or All gives 0, and clicking 5 gives 5.
          _catFilter = on || i == 0 ? 0 : i;
          _scroll = Vector2.zero;
        }

        if (i > 0 && Event.current.type == EventType.Repaint)
        {
          float s = Mathf.Min(20, r.height - 8);
          GUI.DrawTexture(new Rect(r.center.x - s / 2, r.center.y - s / 2, s, s),
            _catIcons[i], ScaleMode.ScaleToFit, true);
        }
      }
      GUILayout.EndHorizontal();
    }

    // Empty is no favorite, silver is personal, gold with a pulsing glow is
    // shared.
    static void DrawStar(Rect star, PortalClient.FavState state)
    {
      switch (state)
      {
        case PortalClient.FavState.Personal:
          GUI.DrawTexture(star, _starSilver, ScaleMode.ScaleToFit, true);
          break;
        case PortalClient.FavState.Shared:
          // p swings between 0 and 1 about every 2.1 s. The halo grows from 41.8 to 49.5 px and
          // its alpha from 0.55 to 1. The core star is 26.4 px.
          Vector2 c = star.center;
          float p = 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * 3.0f);
          float haloSize = StarSize * (1.9f + 0.35f * p);
          Color save = GUI.color;
          GUI.color = new Color(1f, 1f, 1f, 0.55f + 0.45f * p);
          GUI.DrawTexture(new Rect(c.x - haloSize / 2, c.y - haloSize / 2, haloSize, haloSize), _glow, ScaleMode.StretchToFill, true);
          GUI.color = save;
          float coreSize = StarSize * 1.2f;
          GUI.DrawTexture(new Rect(c.x - coreSize / 2, c.y - coreSize / 2, coreSize, coreSize), _starOn, ScaleMode.ScaleToFit, true);
          break;
        default:
          GUI.DrawTexture(star, _starOff, ScaleMode.ScaleToFit, true);
          break;
      }
    }

    // Two textures per board: idle and hover.
    static bool Board(Rect r, string text, GUIStyle textStyle, string kind, int index = 0)
    {
      Event ev = Event.current;
      if (ev.type == EventType.Repaint)
      {
        bool hover = r.Contains(ev.mousePosition);
        GUI.DrawTexture(r, RowTexture((int)r.width, (int)r.height, hover ? kind + "-hover" : kind, index));
      }
      return GUI.Button(r, text, textStyle);
    }

    // The window itself is a wooden panel too, regenerated only when its size changes.
    static Texture2D PanelTexture(int w, int h)
    {
      // The old texture is destroyed before a new one is made, so resizing does not pile up
      // textures.
      if (_panelTex == null || _panelSize.x != w || _panelSize.y != h)
      {
        if (_panelTex != null) UnityEngine.Object.Destroy(_panelTex);
        _panelTex = Art.Wood(w, h, 14, PanelFill, PanelFrame, 7, 2.5f);
        _panelSize = new Vector2Int(w, h);
      }
      return _panelTex;
    }

    // The plank a row is made of depends on how wide it is, so each width is
    // generated once.
    static Texture2D RowTexture(int w, int h, string kind, int index = 0)
    {
      // Alternating vein angles only, same family of plank every time.
      int v = Mathf.Abs(index) % Variants;
      string key = kind + "|" + w + "|" + h + "|" + v;
      Texture2D tex;
      if (RowTex.TryGetValue(key, out tex) && tex != null) return tex;

      // Over 64 entries the whole cache is destroyed and cleared, and boards rebuild lazily on
      // later calls.
      if (RowTex.Count > 64)
      {
        foreach (Texture2D old in RowTex.Values) if (old != null) UnityEngine.Object.Destroy(old);
        RowTex.Clear();
      }

      // Kinds without a case, such as "row", keep the default row colours.
      Color fill = RowFill, frame = RowFrame;
      switch (kind)
      {
        case "row-hover": fill = HoverFill; frame = HoverFrame; break;
        case "here": fill = HereFill; frame = HereFrame; break;
        case "close": fill = CloseFill; frame = RowFrame; break;
        case "close-hover": fill = CloseHoverFill; frame = HoverFrame; break;
        case "sort": fill = RowFill; frame = RowFrame; break;
        case "search": fill = new Color32(30, 21, 15, 255); frame = RowFrame; break;
        case "search-on": fill = new Color32(30, 21, 15, 255); frame = new Color32(205, 145, 60, 255); break;
        case "back": fill = new Color32(42, 42, 30, 255); frame = new Color32(150, 135, 80, 255); break;
        case "back-hover": fill = new Color32(66, 64, 40, 255); frame = new Color32(185, 168, 98, 255); break;
        case "sort-hover": fill = HoverFill; frame = HoverFrame; break;

        // A selected sort reads as a pressed button: a brighter face. Idle is
        // deliberately dark so the lit one is unmistakable.
        case "sort-on":
          fill = CloseHoverFill; frame = HoverFrame; break;
        case "sort-on-hover":
          fill = CloseHoverFill; frame = HoverFrame; break;
        case "picker":
          fill = new Color32(36, 24, 16, 255); frame = PanelFrame; break;
      }

      // The vein parameter is 11, 28 or 45 for variants 0, 1 and 2.
      tex = Art.Wood(w, h, 5, fill, frame, 11 + v * 17, 1.6f);
      RowTex[key] = tex;
      return tex;
    }

    /// <summary>
    /// Runs once. The styles clone one another, so the order matters. The font loop runs before
    /// _headerButton, _clearStyle, _pickerTitle, _pickerX and _backText are cloned, and
    /// _searchStyle copies the row font after it, so all of these inherit the font. richText is
    /// turned on only after _closeText, _sortText and _hereTag were cloned, so those three stay
    /// without it.
    /// </summary>
    static void EnsureStyles()
    {
      if (_stylesReady) return;
      _stylesReady = true;

      Font font = FindValheimFont();

      // Orange goes on the titles and section headers. The name inside a
      // board is pale, so the gold does not swim against the wood.
      _title = new GUIStyle(GUI.skin.label)
      {
        fontSize = 26,
        fontStyle = FontStyle.Bold,
        alignment = TextAnchor.MiddleLeft
      };
      _title.normal.textColor = Orange;

      _hint = new GUIStyle(GUI.skin.label)
      {
        fontSize = 15,
        wordWrap = true
      };
      _hint.normal.textColor = new Color32(210, 195, 170, 255);

      _header = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold };
      _header.normal.textColor = Orange;
      _header.margin = new RectOffset(2, 2, 4, 2);

      _rowText = new GUIStyle(GUI.skin.label)
      {
        fontSize = 18,
        fontStyle = FontStyle.Bold,
        alignment = TextAnchor.MiddleLeft,
        padding = new RectOffset(38, 10, 0, 0),
        margin = new RectOffset(0, 0, 2, 2),
        clipping = TextClipping.Clip,
        wordWrap = false
      };
      _rowText.normal.textColor = TextLight;
      _rowText.hover.textColor = Color.white;
      _rowText.active.textColor = Orange;
      _rowText.normal.background = _rowText.hover.background = _rowText.active.background = null;

      _hereText = new GUIStyle(_rowText) { padding = new RectOffset(58, 10, 0, 0) };
      _hereText.normal.textColor = HereText;

      _hereTag = new GUIStyle(_rowText)
      {
        fontSize = 13,
        fontStyle = FontStyle.Italic,
        alignment = TextAnchor.LowerRight,
        padding = new RectOffset(0, 12, 0, 0)
      };
      _hereTag.normal.textColor = new Color32(230, 120, 100, 255);

      _closeText = new GUIStyle(_rowText)
      {
        alignment = TextAnchor.MiddleCenter,
        // No indent here: the text is centred.
        padding = new RectOffset(8, 8, 0, 0)
      };

      _sortText = new GUIStyle(_closeText)
      {
        fontSize = 15,
        padding = new RectOffset(6, 6, 0, 0),
        margin = new RectOffset(2, 2, 0, 0)
      };

      _sortLabel = new GUIStyle(_hint)
      {
        fontSize = 15,
        alignment = TextAnchor.MiddleLeft,
        wordWrap = false
      };

      _distTag = new GUIStyle(_hereTag)
      {
        fontStyle = FontStyle.Normal,
        fontSize = 14
      };
      _distTag.normal.textColor = new Color32(205, 185, 150, 255);

      _scrollbar = new GUIStyle(GUI.skin.verticalScrollbar)
      {
        fixedWidth = 12
      };
      _scrollbar.normal.background = Art.Box(
        new Color32(36, 24, 16, 255), new Color32(24, 15, 9, 255), new Color32(36, 24, 16, 255), 1);
      _scrollbar.border = new RectOffset(2, 2, 2, 2);

      _thumb = Art.Box(
        new Color32(150, 107, 68, 255),
        new Color32(40, 26, 16, 255),
        new Color32(190, 140, 90, 255),
        1);

      // When no matching font is found, the skin's default font stays.
      if (font != null)
        foreach (GUIStyle s in new[] { _title, _hint, _header, _rowText, _hereText, _hereTag, _closeText, _sortText, _sortLabel, _distTag })
          s.font = font;

      _starOn = Art.Star(true, 32);
      _starOff = Art.Star(false, 32);
      _starSilver = Art.SilverStar(32);
      _glow = Art.Glow(64);

      _arrow = Art.Arrow(new Color32(235, 60, 40, 255), 24);

      _foldClosed = Art.Arrow(new Color32(255, 178, 64, 255), 24);
      _foldOpen = Art.ArrowDown(new Color32(255, 178, 64, 255), 24);
      _headerButton = new GUIStyle(_header) { padding = new RectOffset(18, 4, 2, 2) };

      _rowText.richText = true;
      _hereText.richText = true;
      // Its own text is long and its row leaves room for what is in front of it,
      // so none of the star and icon spacing applies here.
      _backLabel = new GUIStyle(_hint)
      {
        fontSize = 14,
        fontStyle = FontStyle.Bold,
        alignment = TextAnchor.MiddleLeft,
        wordWrap = false,
        padding = new RectOffset(0, 0, 0, 0)
      };
      _backLabel.normal.textColor = new Color32(220, 200, 150, 255);
      // Measured with the font already applied, so the padding of _backText fits the label
      // actually drawn.
      float blw = _backLabel.CalcSize(new GUIContent("Back to:")).x;
      _backText = new GUIStyle(_rowText)
      {
        richText = false,
        padding = new RectOffset(RowHeight + (int)blw + 8, 120, 0, 0)
      };
      _searchStyle = new GUIStyle(GUI.skin.textField)
      {
        fontSize = 18,
        alignment = TextAnchor.MiddleLeft,
        padding = new RectOffset(4, 4, 0, 0)
      };
      _searchStyle.normal.background = _searchStyle.hover.background =
        _searchStyle.focused.background = _searchStyle.active.background = null;
      _searchStyle.normal.textColor = _searchStyle.hover.textColor =
        _searchStyle.focused.textColor = _searchStyle.active.textColor =
        new Color32(255, 240, 210, 255);
      _searchStyle.font = _rowText.font;

      _placeholder = new GUIStyle(_hint)
      {
        fontStyle = FontStyle.Italic,
        alignment = TextAnchor.MiddleLeft,
        wordWrap = false
      };
      _placeholder.normal.textColor = new Color32(150, 130, 105, 255);

      _clearStyle = new GUIStyle(_header)
      {
        alignment = TextAnchor.MiddleCenter,
        fontSize = 18
      };
      _clearStyle.normal.textColor = new Color32(220, 170, 120, 255);
      _clearStyle.hover.textColor = Color.white;

      _distTagLeft = new GUIStyle(_distTag) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(2, 2, 2, 4) };
      _magnifier = Art.Magnifier(new Color32(215, 195, 150, 255), 32);
      _pickerTitle = new GUIStyle(_header) { wordWrap = false, clipping = TextClipping.Clip };
      _pickerX = new GUIStyle(_header) { alignment = TextAnchor.MiddleCenter, fontSize = 30 };
      _pickerX.normal.textColor = new Color32(225, 205, 160, 255);

      _catIcons = new Texture2D[9];
      for (int i = 1; i < 9; i++) _catIcons[i] = Art.CategoryIcon(i);
      _backIcon = Art.ArrowLeft(new Color32(240, 215, 140, 255), 24);

      _headerButton.hover.textColor = new Color32(255, 214, 140, 255);
      _headerButton.active.textColor = Color.white;
      _headerButton.normal.background = _headerButton.hover.background = _headerButton.active.background = null;
      // Wide enough for a couple dozen characters, but not so wide that it
      // sits wasted in the middle of the view once that is reached.
      _width = Mathf.Clamp(_rowText.CalcSize(new GUIContent(new string('M', NameChars))).x + 200f, 520f, Screen.width * 0.45f);
    }

    /// <summary>
    /// Searches the loaded fonts by name fragments, from the most specific to the loosest, and
    /// returns the first match. It returns null when nothing matches or the search throws.
    /// </summary>
    static Font FindValheimFont()
    {
      try
      {
        Font[] all = Resources.FindObjectsOfTypeAll<Font>();
        return all.FirstOrDefault(f => f.name.Contains("AveriaSerifLibre-Bold"))
            ?? all.FirstOrDefault(f => f.name.Contains("AveriaSerif"))
            ?? all.FirstOrDefault(f => f.name.Contains("Averia"))
            ?? all.FirstOrDefault(f => f.name.Contains("Norse"));
      }
      catch { return null; }
    }
  }
}
