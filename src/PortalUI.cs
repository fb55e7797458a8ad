/*
 * Draws the portal list overlay and its pop-up windows with Unity's immediate-mode GUI. Draw is
 * called once per GUI event; it scales the whole GUI matrix and restores it afterwards. DrawInner
 * handles each event in a fixed order: gamepad steps on Layout, input to whichever window is on
 * top, then the sort, search and filter bars and the scrolling list. The list is built from a
 * cached Model that is rebuilt only on Layout events. Rows return a travel or favourite choice
 * through ref parameters, and these are applied only after the list is done, with windows drawn on
 * top and the edit window last. Two Harmony patches at the end send portal interaction to the edit
 * window and hold the game's text input as visible, so clicks on windows do not reach the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace Portaler
{
    /// <summary>
    /// All state is in static fields, shared by every GUI event and by the Harmony patches nested
    /// at the end. Outside code uses Draw, OnOpened, CheckGrave and the public open and query
    /// members.
    /// </summary>
    public static class PortalUI
    {
        /// <summary>
        /// GUI units per screen pixel for the current frame, set at the start of Draw. MouseGui and
        /// the screen-size properties divide by it, and PanelRight multiplies by it, to convert
        /// between screen pixels and the scaled GUI space.
        /// </summary>
        public static float Scale { get; private set; } = 1f;

        /// <summary>
        /// Reflection handle to the scaler's private static field. If the field is not found it is
        /// null, GameGuiScale then returns 1 and ComputeScale uses only the configured scale.
        /// </summary>
        private static readonly FieldInfo GameGuiScaleField = AccessTools.Field(typeof(GuiScaler), "m_largeGuiScale");
        /// <summary>
        /// Frame number and result of the last ComputeScale call. Draw runs once per GUI event,
        /// several times a frame, and these keep the scale fixed and computed once within a frame.
        /// </summary>
        private static int _scaleFrame = -1;
        private static float _scaleCached = 1f;

        /// <summary>
        /// Pointer position in GUI units. The game pointer is in screen pixels with y counted up
        /// from the bottom, so y is flipped against Screen.height before dividing by Scale.
        /// Example: height 1080, pointer y 1000 and Scale 1.5 give GUI y (1080 - 1000) / 1.5 ≈
        /// 53.3.
        /// </summary>
        public static Vector2 MouseGui()
        {
            Vector3 m = ZInput.pointerPosition;
            return new Vector2(m.x, Screen.height - m.y) / Scale;
        }

        /// <summary>
        /// Reads the static field by passing a null target. The cast assumes the field holds a
        /// float; with no field the neutral factor 1 is returned.
        /// </summary>
        private static float GameGuiScale()
        {
            return GameGuiScaleField != null ? (float)GameGuiScaleField.GetValue(null) : 1f;
        }

        /// <summary>
        /// Returns the same scale for every GUI event of one rendered frame, so layout and repaint
        /// in that frame agree even if the settings change during it.
        /// </summary>
        private static float CurrentScale()
        {
            if (_scaleFrame == Time.frameCount)
            {
                return _scaleCached;
            }
            _scaleFrame = Time.frameCount;
            _scaleCached = ComputeScale();
            return _scaleCached;
        }

        /// <summary>
        /// Follows the game's own GUI scale relative to the platform default, then multiplies by
        /// the configured UiScale and clamps the result to 0.5..2.5. Example: game scale 1.2,
        /// default 1.0 and config 1.5 give 1.8; a config of 3 with the same ratio is clamped to
        /// 2.5. Any exception while reading leaves the automatic factor at 1.
        /// </summary>
        private static float ComputeScale()
        {
            float auto = 1f;
            try
            {
                if (GameGuiScaleField != null)
                {
                    float def = GuiScaler.PlatformDefaultScaling;
                    float cur = GameGuiScale();
                    // Both values must be positive, so the division neither fails nor flips the
                    // sign; otherwise the automatic factor stays 1.
                    if (cur > 0f && def > 0f)
                    {
                        auto = cur / def;
                    }
                }
            }
            catch
            {
            }
            return Mathf.Clamp(auto * Plugin.UiScale.Value, 0.5f, 2.5f);
        }

        /// <summary>
        /// Entry point for each GUI event. The scale is applied as a GUI matrix, so all layout
        /// inside works in unscaled units and one set of sizes serves every resolution. The finally
        /// block puts the previous matrix back, so a throw while drawing cannot leave other GUI
        /// scaled.
        /// </summary>
        public static void Draw()
        {
            Scale = CurrentScale();
            Matrix4x4 old = GUI.matrix;
            // At a scale of about 1 the current matrix is left as it is.
            if (!Mathf.Approximately(Scale, 1f))
            {
                GUI.matrix = Matrix4x4.Scale(new Vector3(Scale, Scale, 1f));
            }
            try
            {
                DrawInner();
            }
            finally
            {
                GUI.matrix = old;
            }
        }

        /// <summary>
        /// Raw text of the search box. GetModel filters on a trimmed copy, so leading or trailing
        /// spaces do not change the result.
        /// </summary>
        private static string _search = "";
        /// <summary>
        /// True when the pointer is inside the panel during this event. Other code reads it through
        /// ListHasMouse.
        /// </summary>
        public static bool MouseOverList { get; private set; }
        /// <summary>
        /// Set by a press inside the panel and cleared on any release, so a drag that began in the
        /// list keeps ListHasMouse true after the pointer leaves the panel.
        /// </summary>
        private static bool _pressedInList;
        public static bool ListHasMouse { get { return MouseOverList || _pressedInList; } }
        public static bool SearchFocused { get; private set; }
        /// <summary>
        /// Right edge of the panel in screen pixels (GUI x times Scale), or 0 when the overlay is
        /// not active.
        /// </summary>
        public static float PanelRight
        {
            get
            {
                if (!PortalClient.Active)
                {
                    return 0f;
                }
                return _rect.xMax * Scale;
            }
        }
        /// <summary>
        /// Screen size in GUI units. Every centred window, menu clamp and dim layer uses these, so
        /// they match the scaled GUI matrix.
        /// </summary>
        private static float ScreenW { get { return Screen.width / Scale; } }
        private static float ScreenH { get { return Screen.height / Scale; } }

        /// <summary>
        /// Name given to the search field with SetNextControlName, so focus can be tested with
        /// GetNameOfFocusedControl.
        /// </summary>
        private const string SearchControl = "PortalerSearch";
        private static GUIStyle _searchStyle;
        private static GUIStyle _placeholder;
        private static GUIStyle _clearStyle;
        private static GUIStyle _headerButtonH;
        private static GUIStyle _smallText;
        private static GUIStyle _smallLabel;
        private static GUIStyle _avatarText;
        private static GUIStyle _playerName;
        private static GUIStyle _glowStyle;
        private static Texture2D _disc;
        private static Texture2D _check;
        private static Texture2D _checkBox;
        private static Texture2D _foldOpenLight;
        private static Texture2D _magnifier;
        private static Texture2D _backIcon;
        /// <summary>
        /// Maximum name length. It limits the rename field and the pad text box, and sets the panel
        /// width from the width of 25 'M' characters.
        /// </summary>
        private const int NameChars = 25;
        private const float StarSize = 22f;
        private const float ArrowSize = 16f;
        /// <summary>
        /// Height of one portal row in GUI units. Rows are laid out with this fixed height, so
        /// scroll targets and drop lines line up with the rows.
        /// </summary>
        private const int RowHeight = 36;
        /// <summary>
        /// Number of texture variants per board kind and size. The row index modulo this picks one,
        /// so rows next to each other show different grain.
        /// </summary>
        private const int Variants = 3;

        private static Vector2 _scroll;
        /// <summary>
        /// Row under the mouse during the current pass. It is cleared at the start of Repaint and
        /// set by Row or PadRow, then published as HoveredPortal after the list.
        /// </summary>
        private static PortalInfo _hovered;
        public static PortalInfo HoveredPortal { get; private set; }
        /// <summary>
        /// Changed only by FilterBar. Clicking the active category or "All" sets it back to 0.
        /// </summary>
        private static int _catFilter; // 0 = all, else Categories index (1..8)
        /// <summary>
        /// Rectangles of the favourite rows, collected during Repaint. FavGroup uses them to find
        /// the drop position while a favourite is dragged.
        /// </summary>
        private static readonly List<KeyValuePair<PortalInfo, Rect>> FavRects = new List<KeyValuePair<PortalInfo, Rect>>();
        /// <summary>
        /// Row text styles cached by their left padding, because the padding depends on the lead
        /// slot and the category icon. HereStyles does the same for the row of the portal the
        /// player stands at.
        /// </summary>
        private static readonly Dictionary<int, GUIStyle> RowStyles = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> HereStyles = new Dictionary<int, GUIStyle>();
        /// <summary>
        /// Nine entries, so a category number indexes directly. Index 0 is "no category" and stays
        /// empty; icons exist for 1..8.
        /// </summary>
        private static Texture2D[] _catIcons;
        /// <summary>
        /// Favourite being dragged by its grip, or null. _dragMouseY follows the pointer, for the
        /// drop line and the floating copy of the row.
        /// </summary>
        private static PortalInfo _drag;
        private static float _dragMouseY;
        private const float HandleW = 20f;
        private const float CatSize = 20f;

        /// <summary>
        /// Resets the view each time the overlay opens: list at the top, empty search, no drags or
        /// windows, and the pad focus set to look again for the first row that is not the current
        /// portal.
        /// </summary>
        public static void OnOpened()
        {
            _scroll = Vector2.zero;
            _search = "";
            // DrawInner uses this flag on the next event to drop keyboard focus from any control,
            // so no field keeps focus from an earlier opening.
            _wantUnfocus = true;
            _drag = null;
            _dragGroup = null;
            _playersOpen = false;
            CloseWindows();
            HoveredPortal = null;
            _padFocus = 0;
            // With _padInit set, the next Repaint moves the pad focus to the first row whose
            // portal is not the one the player stands at.
            _padInit = true;
            _padWin = -1;
        }

        /// <summary>
        /// Copy of the model's Filtering flag for this pass. PortalsBlock and Row read it where the
        /// model is not at hand.
        /// </summary>
        private static bool _filtering;
        /// <summary>
        /// True while typing goes to the search box, a window is open or a link end is picked;
        /// outside code uses it to keep those keys from the game.
        /// </summary>
        public static bool BlocksKeys { get { return SearchFocused || WindowOpen || Picking; } }
        /// <summary>
        /// True while any pop-up window is open. It decides input routing, hides the hover and is
        /// part of the dimming conditions. Link picking is not counted, because the link window is
        /// hidden while a portal is being chosen.
        /// </summary>
        public static bool WindowOpen
        {
            get { return _renameFor != null || _graveOpen || _playersOpen || _menuFor != null || _linkOpen; }
        }
        /// <summary>
        /// Pick mode counts only while the overlay is active, so a pick left over from a closed
        /// overlay does not steer map clicks.
        /// </summary>
        public static bool Picking { get { return _pickEnd >= 0 && PortalClient.Active; } }
        /// <summary>
        /// Includes _modalPress, so a press that began on a window stays away from the map until
        /// its button is released, even after the window has closed.
        /// </summary>
        public static bool MapBlocked { get { return WindowOpen || _modalPress; } }

        /// <summary>
        /// Closes every pop-up window and cancels link picking. Only _renameFor is cleared from the
        /// edit state; OpenRename loads the other fields again each time it opens.
        /// </summary>
        private static void CloseWindows()
        {
            _renameFor = null;
            _graveOpen = false;
            _menuFor = null;
            _linkOpen = false;
            _linkFrom = null;
            _linkTo = null;
            _pickEnd = -1;
            _playersOpen = false;
        }
        /// <summary>
        /// Panel rectangle in GUI units, recomputed every active event. Its x, y, width and height
        /// also give the inner area offsets and PanelRight.
        /// </summary>
        private static Rect _rect;

        /// <summary>
        /// Per-event body of the overlay, with an order that matters. Pad steps run on Layout
        /// before any hit test. The open window gets the event before the list, so its clicks are
        /// used up. The list is created by the same calls on Layout and Repaint. Windows are drawn
        /// after the list so they cover it. The travel or favourite choice gathered by rows is
        /// applied only at the very end, after all drawing.
        /// </summary>
        private static void DrawInner()
        {
            // With the overlay inactive the edit window can still be open, for example when it was
            // opened from a portal in the world, so only that window is handled.
            if (!PortalClient.Active && _renameFor != null)
            {
                MouseOverList = false;
                HoveredPortal = null;
                DrawRenameAlone();
                return;
            }

            // Overlay inactive: hover, press, drag and window state are all cleared, so nothing
            // carries over into the next opening.
            if (!PortalClient.Active)
            {
                MouseOverList = false;
                _pressedInList = false;
                HoveredPortal = null;
                _drag = null;
                _dragGroup = null;
                _playersOpen = false;
                CloseWindows();
                if (SearchFocused)
                {
                    GUIUtility.keyboardControl = 0;
                    SearchFocused = false;
                }
                // Prewarm runs once, the first time a local player exists while the overlay is
                // closed, so styles and the panel texture are ready before the first opening.
                if (!_warm && Player.m_localPlayer != null)
                {
                    Prewarm();
                }
                return;
            }

            EnsureStyles();

            const float top = 80f;
            // The panel starts 80 units down and leaves 70 free at the bottom, with a height of at
            // least 300. On a screen 900 GUI units tall it is 900 - 80 - 70 = 750 high.
            _rect = new Rect(16f, top, _width, Mathf.Max(300f, ScreenH - top - 70f));

            Event e = Event.current;
            // Travel and favourite choices made by rows or the pad during this event. They are
            // acted on after the list is finished; a favourite toggle wins if both are set.
            PortalInfo go = null;
            PortalInfo fav = null;

            // Moving or pressing the mouse leaves keyboard navigation.
            if (e.type == EventType.MouseMove || e.type == EventType.MouseDown)
            {
                PortalPad.KeyNav = false;
            }

            // Pad steps run only on Layout, once per input frame, and not while the game's text
            // box is taking typed text.
            if (e.type == EventType.Layout && !PortalPad.RealTextInput())
            {
                PadStep(ref go, ref fav);
            }

            MouseOverList = _rect.Contains(e.mousePosition);
            if (e.type == EventType.MouseDown && MouseOverList)
            {
                _pressedInList = true;
            }
            // rawType is used so a release is seen even when another control has already used the
            // event.
            if (e.rawType == EventType.MouseUp)
            {
                _pressedInList = false;
            }
            if (WindowOpen && e.type == EventType.MouseDown)
            {
                _modalPress = true; // this press is not for the map behind
            }
            // Only the topmost window gets the event, in the same order as WindowKind: edit,
            // grave, players, menu, link.
            if (_renameFor != null)
            {
                RenameInput(e);
            }
            else if (_graveOpen)
            {
                GraveInput(e);
            }
            else if (_playersOpen)
            {
                PlayersInput(e);
            }
            else if (_menuFor != null)
            {
                MenuInput(e);
            }
            else if (_linkOpen)
            {
                LinkInput(e);
            }
            else if (_pickEnd >= 0 && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && !SearchFocused)
            {
                // Escape while choosing a link end brings the link window back with both ends
                // unchanged.
                _pickEnd = -1;
                _linkOpen = true;
                e.Use();
            }
            // Cleared only after the windows had their turn, so a release that closes a window
            // still counts as that window's press for MapBlocked.
            if (e.rawType == EventType.MouseUp)
            {
                _modalPress = false;
            }

            // A plain mouse move ends any drag. While the button is held Unity sends MouseDrag
            // instead, so a MouseMove means the button was released elsewhere. MouseMove comes
            // only in the editor, so a Repaint with the button up ends it too.
            if (e.type == EventType.MouseMove || (e.type == EventType.Repaint && !Input.GetMouseButton(0)))
            {
                _drag = null;
                _dragGroup = null;
            }

            bool chatOpen = TextInput.IsVisible(); // the chat box is covering this side
            if (chatOpen)
            {
                // Clicks and the wheel must not reach the list behind the chat box.
                if (e.isMouse || e.type == EventType.ScrollWheel)
                {
                    e.Use();
                }
            }

            // One-shot unfocus requested by OnOpened. It runs before focus is read below, so the
            // search box shows unfocused at once.
            if (_wantUnfocus)
            {
                _wantUnfocus = false;
                GUIUtility.keyboardControl = 0;
            }

            // Read after the unfocus above, so SearchFocused matches what the search field sees in
            // this pass.
            SearchFocused = GUI.GetNameOfFocusedControl() == SearchControl;
            if (SearchFocused && e.type == EventType.KeyDown)
            {
                // Escape clears the search and leaves the field; Enter only leaves it, keeping the
                // text as the filter.
                if (e.keyCode == KeyCode.Escape)
                {
                    _search = "";
                    GUIUtility.keyboardControl = 0;
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    GUIUtility.keyboardControl = 0;
                    e.Use();
                }
            }
            if (SearchFocused && e.type == EventType.MouseDown && !MouseOverList)
            {
                GUIUtility.keyboardControl = 0; // click outside: back to normal controls
            }

            // Hotkeys act on the hovered row while the pointer is over the list, otherwise on the
            // map pin under the pointer.
            PortalInfo hov = MouseOverList ? _hovered : PortalClient.HoveredPin;
            // Hotkeys are ignored while chat or the search box takes typing, or a window is open.
            // The rename, category and colour keys all open the same edit window.
            if (!chatOpen && !SearchFocused && !WindowOpen && e.type == EventType.KeyDown && hov != null)
            {
                if (e.keyCode == Plugin.RenameKey.Value)
                {
                    OpenRename(hov);
                    e.Use();
                }
                else if (e.keyCode == Plugin.CategoryKey.Value)
                {
                    OpenRename(hov); // same window, category row is right there
                    e.Use();
                }
                else if (e.keyCode == Plugin.LinkKey.Value)
                {
                    LinkFromHere(hov);
                    e.Use();
                }
                else if (e.keyCode == Plugin.ColorKey.Value)
                {
                    OpenRename(hov); // the colours are in the same window now
                    e.Use();
                }
            }

            if (e.type == EventType.Repaint)
            {
                // Cleared at the start of Repaint, so only a row drawn under the pointer in this
                // same Repaint sets it again.
                _hovered = null;
            }

            if (e.type == EventType.Repaint)
            {
                // The panel background is drawn on Repaint only, before the layout, so the rows
                // paint over it.
                DrawPanel(_rect);
            }

            // The skin's scrollbar thumb is shared GUI state. It is swapped for this panel's
            // texture and put back in finally, even if drawing throws.
            GUIStyle thumbStyle = GUI.skin.verticalScrollbarThumb;
            Texture2D savedThumb = thumbStyle.normal.background;
            RectOffset savedBorder = thumbStyle.border;
            thumbStyle.normal.background = _thumb;
            thumbStyle.border = ThumbBorder;
            try
            {
            // Inner area inset 22 units from the sides and 18 from top and bottom. The same 22 and
            // 18 are added later to turn scrollview positions into GUI positions.
            GUILayout.BeginArea(new Rect(_rect.x + 22f, _rect.y + 18f, _rect.width - 44f, _rect.height - 36f));
            GUILayout.Label("Portaler", _title);
            GUILayout.Label(HintText(), _hint);
            GUILayout.Space(6f);
            SortBar();
            GUILayout.Space(6f);
            SearchBox();
            GUILayout.Space(6f);
            FilterBar();
            GUILayout.Space(6f);

            // Vertical bar always shown and no background. _scroll holds the scroll offset in
            // content units and is also changed by PadRow and the sort and filter buttons.
            _scroll = GUILayout.BeginScrollView(_scroll, false, true, GUIStyle.none, _scrollbar);

            if (_pickEnd >= 0)
            {
                // _pickEnd 1 means the destination is being chosen, so the hint names the From
                // portal; otherwise it names the To portal.
                GUILayout.Label(_pickEnd == 1
                    ? "Choose where \"" + _linkFrom?.DisplayName + "\" leads: click a name or a map pin.  Esc goes back."
                    : "Choose the portal that leads to \"" + _linkTo?.DisplayName + "\": click a name or a map pin.  Esc goes back.", _pickHint);
            }

            // GetModel returns the same model on Repaint as on the Layout before it. IMGUI needs
            // this, because both passes must create the same controls in the same order.
            Model m = GetModel(e);
            bool filtering = m.Filtering;
            _filtering = filtering;
            // Read by Highlight and GroupHeader: while filtering, matches are coloured and every
            // group shows open.
            _highlight = m.Search.Length > 0 ? m.Search : null;
            _forceOpen = filtering;
            // index counts rows for board variants and keeps counting through folded groups; _vis
            // counts drawn rows, which are the pad's slots, and restarts each pass.
            int index = 0;
            _vis = 0;
            if (e.type == EventType.Repaint)
            {
                // Group starts and the focused portal are gathered again during each Repaint.
                GroupStarts.Clear();
                _padPortal = null;
            }

            if (filtering)
            {
                // Search/category mode: a flat list, ignores the groups and the order.
                GUILayout.Label(m.MatchLine, _distTagLeft);
                PortalsBlock(m, ref index, ref go, ref fav);
                // A filter with no hits shows a note under the match line instead of an empty
                // list.
                if (m.All.Count == 0)
                {
                    GUILayout.Label("No portal matches.", _hint);
                }
            }
            else
            {
                MovableGroups(m, ref index, ref go, ref fav);
            }

            GUILayout.EndScrollView();

            // The scrollview's rectangle can be read only after EndScrollView on Repaint. It gives
            // the visible height and the GUI position used to place the pad menu and to scroll the
            // focused row into view.
            if (e.type == EventType.Repaint)
            {
                Rect vr = GUILayoutUtility.GetLastRect();
                _viewH = vr.height;
                _viewTopGui = _rect.y + 18f + vr.y;     // GUI coords: the scrollview's top
                _viewLeftGui = _rect.x + 22f + vr.x;
                // Stored for the pad's next Layout. Focus past the end, for example after a filter
                // shortened the list, is moved back to the last row.
                _visCount = _vis;
                if (_visCount > 0 && _padFocus >= _visCount)
                {
                    _padFocus = _visCount - 1;
                }
            }

            GUILayout.Space(8f);
            // Full-width close board, 36 units tall. Deactivate(true) closes the overlay, and the
            // next DrawInner then clears the state.
            if (Board(GUILayoutUtility.GetRect(GUIContent.none, _closeText, GUILayout.ExpandWidth(true), GUILayout.Height(36f)),
                "Close", _closeText, "close", 0))
            {
                PortalClient.Deactivate(true);
            }
            GUILayout.EndArea();
            }
            finally
            {
                thumbStyle.normal.background = savedThumb;
                thumbStyle.border = savedBorder;
            }

            if (e.type == EventType.Repaint)
            {
                // The exposed hover is null while a window or any drag is active. Otherwise it is
                // the focused row with a pad, or the row under the mouse, but only while the mouse
                // is over the panel.
                HoveredPortal = WindowOpen || _drag != null || _dragGroup != null
                    ? null : PortalPad.Active ? _padPortal : MouseOverList ? _hovered : null;

                // The dim layer comes before the windows so they draw over it; the menu and the
                // edit window handle their own look.
                if (_graveOpen || _playersOpen || _linkOpen)
                {
                    DimScreen();
                }
                if (_playersOpen)
                {
                    DrawPlayers(e);
                }
                if (_menuFor != null)
                {
                    DrawMenu(e);
                }
                if (_linkOpen)
                {
                    DrawLink(e);
                }
                if (_graveOpen)
                {
                    DrawGrave(e);
                }
                // With a pad in use, the target focused in the open window gets a frame.
                if (PortalPad.Active && WindowOpen && _padWin > 0 && _padWinFocus < PadTargets.Count)
                {
                    DrawFocusFrame(PadTargets[_padWinFocus]);
                }
            }

            // Runs on every event type, not only Repaint, because the name box is a live text
            // field that needs Layout and key events to work.
            if (_renameFor != null)
            {
                RenameWindow(e); // last: on top of everything
            }

            // A favourite toggle from this event wins over travel. In pick mode the chosen row
            // becomes a link end instead of a destination.
            if (fav != null)
            {
                PortalClient.ToggleFavorite(fav);
            }
            else if (go != null)
            {
                if (_pickEnd >= 0)
                {
                    PickTarget(go);
                }
                else
                {
                    PortalClient.TeleportTo(go);
                }
            }
        }

        /// <summary>
        /// Draws the search field over a board, with a magnifier at the left, an "x" to clear at
        /// the right when there is text, and a placeholder while the field is empty and unfocused.
        /// </summary>
        private static void SearchBox()
        {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, _searchStyle, GUILayout.ExpandWidth(true), GUILayout.Height(34f));
            r.width -= 4f;
            Event e = Event.current;
            bool focused = GUI.GetNameOfFocusedControl() == SearchControl;
            if (e.type == EventType.Repaint)
            {
                DrawBoard(r, focused ? "search-on" : "search", 0);
                GUI.DrawTexture(new Rect(r.x + 9f, r.y + 8f, 18f, 18f), _magnifier);
            }
            Rect clear = new Rect(r.xMax - 30f, r.y + 4f, 26f, r.height - 8f);
            bool hasText = !string.IsNullOrEmpty(_search);
            // The clear press is tested before the text field exists in this pass, so the field
            // never sees that click and does not take focus from it.
            if (hasText && e.type == EventType.MouseDown && clear.Contains(e.mousePosition))
            {
                _search = "";
                GUIUtility.keyboardControl = 0;
                e.Use();
            }
            GUI.SetNextControlName(SearchControl);
            // The field is 66 units shorter with text, leaving room for the clear button, and 36
            // without. Input is limited to 40 characters.
            _search = GUI.TextField(new Rect(r.x + 32f, r.y + 2f, r.width - (hasText ? 66f : 36f), r.height - 4f), _search ?? "", 40, _searchStyle);
            if (e.type == EventType.Repaint)
            {
                if (!focused && string.IsNullOrEmpty(_search))
                {
                    // Tmp reuses one GUIContent, so its content is valid only until the next Tmp
                    // call.
                    _placeholder.Draw(new Rect(r.x + 32f, r.y, r.width - 36f, r.height), Tmp("Search...  (click to type)"), false, false, false, false);
                }
                if (hasText)
                {
                    _clearStyle.Draw(clear, Tmp("x"), clear.Contains(e.mousePosition), false, false, false);
                }
            }
        }

        /// <summary>
        /// Wraps the first case-insensitive match of the current search in a colour tag for rich
        /// text. With no search or no match the name is returned unchanged. Example: search "ea" on
        /// "Sea gate" gives "S&lt;color=#ffbe3c&gt;ea&lt;/color&gt; gate".
        /// </summary>
        private static string Highlight(string name)
        {
            if (string.IsNullOrEmpty(_highlight))
            {
                return name;
            }
            int at = name.IndexOf(_highlight, StringComparison.OrdinalIgnoreCase);
            if (at < 0)
            {
                return name;
            }
            return name.Substring(0, at) + "<color=#ffbe3c>" + name.Substring(at, _highlight.Length) + "</color>" + name.Substring(at + _highlight.Length);
        }

        /// <summary>
        /// Board and text colours by role. KindColours maps board kind names to these, and the
        /// style setup uses the text ones.
        /// </summary>
        private static readonly Color PanelFill = new Color32(104, 72, 49, 255);
        private static readonly Color PanelFrame = new Color32(140, 112, 80, 255);
        private static readonly Color RowFill = new Color32(80, 57, 41, 255);
        private static readonly Color RowFrame = new Color32(122, 95, 68, 255);
        private static readonly Color HoverFill = new Color32(112, 80, 54, 255);
        private static readonly Color HoverFrame = new Color32(160, 125, 86, 255);
        private static readonly Color HereFrame = new Color32(108, 100, 90, 255);
        private static readonly Color HereFill = new Color32(74, 66, 58, 255);
        private static readonly Color CloseFill = new Color32(150, 96, 44, 255);
        private static readonly Color CloseHoverFill = new Color32(178, 116, 54, 255);
        private static readonly Color Orange = new Color32(250, 170, 70, 255);
        private static readonly Color TextLight = new Color32(250, 242, 225, 255);
        private static readonly Color HereText = new Color32(158, 150, 138, 255);
        private static readonly Color Gold = new Color32(255, 200, 90, 255);

        /// <summary>
        /// Eight avatar colours; PlayerColor picks one from a hash of the lowercased name, so a
        /// player keeps the same colour in trips and in the players window.
        /// </summary>
        private static readonly Color32[] PlayerColors =
        {
            new Color32(150, 70, 150, 255), new Color32(60, 110, 175, 255),
            new Color32(70, 140, 80, 255), new Color32(175, 70, 60, 255),
            new Color32(45, 140, 140, 255), new Color32(190, 120, 40, 255),
            new Color32(180, 85, 130, 255), new Color32(125, 125, 50, 255)
        };

        /// <summary>
        /// Header style for groups that cannot be moved. _headerButtonH is its copy with extra left
        /// padding for the drag handle.
        /// </summary>
        private static GUIStyle _headerButton;
        private static Texture2D _foldOpen;
        private static Texture2D _foldClosed;
        private static GUIStyle _title;
        private static GUIStyle _hint;
        private static GUIStyle _header;
        private static GUIStyle _rowText;
        private static GUIStyle _hereText;
        private static GUIStyle _hereTag;
        private static GUIStyle _closeText;
        private static GUIStyle _scrollbar;
        private static GUIStyle _distTag;
        private static GUIStyle _sortText;
        private static GUIStyle _sortLabel;
        /// <summary>
        /// Height of the sort and filter boards. It also sets the font size of the "x" on the
        /// no-category tile.
        /// </summary>
        private const int SortHeight = 30;

        private static Texture2D _starOn;
        private static Texture2D _starOff;
        private static Texture2D _starSilver;
        private static Texture2D _glow;
        private static Texture2D _arrow;
        private static Texture2D _thumb;
        /// <summary>
        /// Rectangles of the movable groups in drawing order, collected on Repaint and used for
        /// group drag and drop.
        /// </summary>
        private static readonly List<KeyValuePair<string, Rect>> GroupRects = new List<KeyValuePair<string, Rect>>();
        /// <summary>
        /// Last drawn title of each movable group, shown on the floating banner while that group is
        /// dragged.
        /// </summary>
        private static readonly Dictionary<string, string> GroupTitles = new Dictionary<string, string>();
        /// <summary>
        /// Visible height of the scrollview from the last Repaint; PadRow scrolls with it. 400 is
        /// used only before the first Repaint.
        /// </summary>
        private static float _viewH = 400f;
        /// <summary>
        /// Panel width in GUI units, set once in EnsureStyles from the row font.
        /// </summary>
        private static float _width;
        private static bool _stylesReady;
        private static bool _wantUnfocus;
        private static bool _forceOpen;
        private static string _highlight;

        private static GUIStyle _distTagLeft;

        /// <summary>
        /// Snapshot of everything the list shows, built by GetModel: the filtered portals in one of
        /// two sort forms (Sorted, or Biomes for the biome sort), the fixed groups with their
        /// per-row options, and the header texts.
        /// </summary>
        private sealed class Model
        {
            public string Search = "";
            public bool Filtering;
            public List<PortalInfo> All;
            public List<PortalInfo> Favs;
            public List<PortalInfo> Sorted;
            public List<PortalInfo> Backs;
            public List<PortalInfo> Last;
            public List<BiomeGroup> Biomes;
            public List<KeyValuePair<string, bool>> Known;
            /// <summary>
            /// Pairs of trip data and the portal of that trip, in the order given by TrackedTrips;
            /// TripOpts holds the matching row looks at the same indexes.
            /// </summary>
            public List<KeyValuePair<PortalClient.TripInfo, PortalInfo>> Trips;
            public List<RowOpt> BackOpts;
            public List<RowOpt> TripOpts;
            public List<string> Order;
            /// <summary>
            /// Distance texts by portal id, built only in distance sort; in other sorts DistanceOf
            /// computes the text per row.
            /// </summary>
            public Dictionary<ZDOID, string> Dist;
            public string MatchLine;
            public string AllTitle;
            public string FavTitle;
            public string PlayersButton;
            /// <summary>
            /// Width of the players button, measured before the trailing spaces are added to its
            /// text.
            /// </summary>
            public float PlayersButtonW;
            public int Followed;
        }

        /// <summary>
        /// Look of one row in a special group: a lead icon with an optional letter and tint, the
        /// board kind, a right-hand tag that replaces the distance, an inset from both sides and a
        /// pulsing glow.
        /// </summary>
        private class RowOpt
        {
            public Texture2D Lead;
            public string LeadText;
            public Color LeadTint = Color.white;
            public string Kind = "row";
            public string Tag;
            public float Inset;
            public bool Glow;
        }

        /// <summary>
        /// One biome subgroup: its grouping code used as the fold key, the header title with its
        /// count, and its portals sorted by name.
        /// </summary>
        private sealed class BiomeGroup
        {
            public string Key;
            public string Title;
            public List<PortalInfo> Items;
        }

        /// <summary>
        /// Cache key for board textures: kind, pixel size and variant. Equality compares all four
        /// fields, and the hash mixes them with small multipliers, so a kind used at many sizes
        /// still spreads across buckets.
        /// </summary>
        private struct TexKey : IEquatable<TexKey>
        {
            public string Kind;
            public int W;
            public int H;
            public int V;

            public bool Equals(TexKey o)
            {
                return W == o.W && H == o.H && V == o.V && string.Equals(Kind, o.Kind);
            }

            public override bool Equals(object o)
            {
                return o is TexKey && Equals((TexKey)o);
            }

            public override int GetHashCode()
            {
                return (Kind?.GetHashCode() ?? 0) * 397 ^ W * 31 ^ H * 17 ^ V;
            }
        }

        /// <summary>
        /// A cached board. It holds either a finished texture or a background job producing its
        /// pixels. LastUsed is the frame of the last request and is what eviction compares.
        /// </summary>
        private sealed class TexEntry
        {
            public Texture2D Tex;
            public Task<Color32[]> Job;
            public int W;
            public int H;
            public int LastUsed;
        }

        /// <summary>
        /// Key of the group dragged by its handle, and the pointer y used to draw the drop line and
        /// the banner.
        /// </summary>
        private static string _dragGroup;
        private static float _groupDragY;

        /// <summary>
        /// The last model and the inputs it was built from. GetModel compares them to decide
        /// whether the model is stale.
        /// </summary>
        private static Model _model;
        private static string _mSearch; private static int _mCat = -1; private static string _mSort;
        private static bool _mRev; private static int _mData = -1; private static int _mPrefs = -1; private static ZDOID _mSource;
        private static float _mTime;
        /// <summary>
        /// The age limit keeps distances and the last-built list fresh while the player moves,
        /// without a rebuild on every event.
        /// </summary>
        private const float ModelMaxAge = 0.5f; // distance and last-built mark refresh at least this often

        /// <summary>
        /// Mouse hint text and the key bindings it was built with; it is rebuilt when a binding
        /// changes.
        /// </summary>
        private static string _hintText;
        private static KeyCode _hintRename;
        private static KeyCode _hintCategory;
        private static KeyCode _hintLink;
        private static KeyCode _hintColor;

        /// <summary>
        /// Upper bound on cached board textures. When it is reached, a new request first evicts the
        /// least recently used finished texture.
        /// </summary>
        private const int MaxTextures = 300;
        /// <summary>
        /// Example: a 100 by 60 board (6000 pixels) is made at once, while a 200 by 36 row (7200
        /// pixels) goes to a worker.
        /// </summary>
        private const int SyncPixels = 6000;             // smaller than this: generate right away
        private static readonly Dictionary<TexKey, TexEntry> RowTex = new Dictionary<TexKey, TexEntry>();
        private static readonly RectOffset ThumbBorder = new RectOffset(2, 2, 2, 2);
        /// <summary>
        /// Caches kind + "-hover" strings, so Repaint does not build a new string for every board.
        /// </summary>
        private static readonly Dictionary<string, string> HoverKinds = new Dictionary<string, string>();
        /// <summary>
        /// One shared GUIContent reused by Tmp, so drawing does not allocate content objects. Each
        /// caller must use it before the next Tmp call.
        /// </summary>
        private static readonly GUIContent TmpContent = new GUIContent();

        /// <summary>
        /// Panel background entry and the pixel size it was made for; a new size replaces it.
        /// </summary>
        private static TexEntry _panel;
        private static int _panelW;
        private static int _panelH;
        /// <summary>
        /// Set once Prewarm has run, so it runs only once.
        /// </summary>
        private static bool _warm;

        /// <summary>
        /// Returns the cached model unless an input changed or it is older than ModelMaxAge. Even
        /// when stale it rebuilds only on Layout, so the Repaint after it draws the same rows. The
        /// inputs compared are the trimmed search, category filter, sort mode and direction, data
        /// and preference versions, the source portal and the time.
        /// </summary>
        private static Model GetModel(Event ev)
        {
            string search = (_search ?? "").Trim();
            bool stale = _model == null || search != _mSearch || _catFilter != _mCat || Prefs.SortMode != _mSort
                || Prefs.SortReversed != _mRev || PortalClient.DataVersion != _mData || Prefs.Version != _mPrefs
                || PortalClient.SourceId != _mSource || Time.unscaledTime - _mTime > ModelMaxAge;
            if (_model != null && (!stale || ev.type != EventType.Layout))
            {
                return _model; // rebuilt only on Layout, so Layout and Repaint see the same rows
            }
            _mSearch = search;
            _mCat = _catFilter;
            _mSort = Prefs.SortMode;
            _mRev = Prefs.SortReversed;
            _mData = PortalClient.DataVersion;
            _mPrefs = Prefs.Version;
            _mSource = PortalClient.SourceId;
            _mTime = Time.unscaledTime;

            Model m = new Model { Search = search };
            List<PortalInfo> portals = PortalClient.Portals;
            // Filtering means a search text or a category. In that mode All is a new filtered
            // list; otherwise it is the client's list itself, not a copy.
            m.Filtering = search.Length > 0 || _catFilter > 0;
            if (m.Filtering)
            {
                m.All = new List<PortalInfo>();
                foreach (PortalInfo p in portals)
                {
                    // The name match is a case-insensitive substring test; category 0 lets every
                    // category through.
                    if ((search.Length == 0 || p.DisplayName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                        && (_catFilter == 0 || p.Category == _catFilter))
                    {
                        m.All.Add(p);
                    }
                }
                // Describes what matched. Example: 12 portals, search "ea" and category 3 with two
                // hits give "2 of 12 portals match "ea" + " followed by that category's name.
                string what = search.Length > 0 && _catFilter > 0 ? "\"" + search + "\" + " + Categories.Names[_catFilter]
                    : search.Length > 0 ? "\"" + search + "\"" : Categories.Names[_catFilter];
                m.MatchLine = string.Format("{0} of {1} portals match {2}", m.All.Count, portals.Count, what);
            }
            else
            {
                m.All = portals;
            }
            m.AllTitle = string.Format("All portals  ({0})", m.All.Count);

            bool rev = Prefs.SortReversed;
            StringComparer cmp = StringComparer.OrdinalIgnoreCase;
            Vector3 here = PortalClient.SourcePosition;
            // Name and Distance give a flat sorted list. Any other mode, Biome included, groups by
            // biome code.
            switch (Prefs.SortMode)
            {
                case "Name":
                    m.Sorted = rev
                        ? m.All.OrderByDescending(q => q.DisplayName, cmp).ToList()
                        : m.All.OrderBy(q => q.DisplayName, cmp).ToList();
                    break;
                // Distance is measured on the XZ plane from SourcePosition. The texts are cached
                // in Dist for this sort only, since the rows show them anyway.
                case "Distance":
                    m.Sorted = rev
                        ? m.All.OrderByDescending(q => Utils.DistanceXZ(q.Position, here)).ToList()
                        : m.All.OrderBy(q => Utils.DistanceXZ(q.Position, here)).ToList();
                    m.Dist = new Dictionary<ZDOID, string>();
                    foreach (PortalInfo p in m.All)
                    {
                        m.Dist[p.Id] = DistanceText(p);
                    }
                    break;
                // Biome groups: the "XX" code always comes after the others, and the rest follow
                // Biomes.SortIndex, highest first unless reversed. Portals inside each group are
                // sorted by name.
                default:
                    m.Biomes = new List<BiomeGroup>();
                    IEnumerable<IGrouping<string, PortalInfo>> groups = m.All
                        .GroupBy(q => q.BiomeCode)
                        .OrderBy(gr => gr.Key == "XX" ? 1 : 0)
                        .ThenBy(gr => rev ? Biomes.SortIndex(gr.Key) : -Biomes.SortIndex(gr.Key));
                    foreach (IGrouping<string, PortalInfo> g in groups)
                    {
                        // FirstOrDefault returns a default entry for an unknown code, so a missing
                        // display name falls back to the code itself.
                        Biomes.Entry entry = Biomes.Order.FirstOrDefault(b => b.Code == g.Key);
                        string name = string.IsNullOrEmpty(entry.Display) ? g.Key : entry.Display;
                        List<PortalInfo> items = g.OrderBy(q => q.DisplayName, cmp).ToList();
                        m.Biomes.Add(new BiomeGroup { Key = g.Key, Title = string.Format("{0}  ({1})", name, items.Count), Items = items });
                    }
                    break;
            }

            // Favourites keep the user's own order but are limited to the portals in All, so a
            // filter also filters them.
            m.Favs = PortalClient.OrderedFavorites(m.All);
            m.FavTitle = string.Format("Favorites  ({0})", m.Favs.Count);
            m.Order = Prefs.GetGroupOrder();
            m.Last = PortalClient.LastBuilt;
            m.Backs = PortalClient.BackPortals;
            m.BackOpts = new List<RowOpt>();
            // Back rows: the first is the previous portal, with a glow and a full-strength icon;
            // later ones are fainter and tagged by how many trips ago. Example: i = 2 is tagged "3
            // trips ago".
            for (int i = 0; i < m.Backs.Count; i++)
            {
                m.BackOpts.Add(new RowOpt
                {
                    Kind = i == 0 ? "back" : "back2",
                    Lead = _backIcon,
                    LeadTint = i == 0 ? Color.white : new Color(1f, 1f, 1f, 0.7f),
                    Tag = i == 0 ? "previous portal" : string.Format("{0} trips ago", i + 1),
                    Inset = 4f,
                    Glow = i == 0
                });
            }
            m.Known = PortalClient.KnownPlayers();
            // Followed counts only listed players that are tracked; an offline tracked player does
            // not count.
            m.Followed = m.Known.Count(k => PortalClient.IsTracked(k.Key));
            m.PlayersButton = string.Format("Players: {0} of {1}", m.Followed, m.Known.Count);
            // The width is measured before the padding spaces are added, then 34 units are added
            // for margins and the fold arrow.
            m.PlayersButtonW = _smallText.CalcSize(Tmp(m.PlayersButton)).x + 34f;
            m.PlayersButton += "     "; // room for the fold arrow
            m.Trips = PortalClient.TrackedTrips();
            m.TripOpts = new List<RowOpt>();
            foreach (KeyValuePair<PortalClient.TripInfo, PortalInfo> trip in m.Trips)
            {
                // Each trip row gets a disc coloured from the player's name with its first letter,
                // and a tag such as "Name, 5 min ago"; a null name shows "?".
                string who = trip.Key.Name ?? "?";
                m.TripOpts.Add(new RowOpt
                {
                    Lead = _disc,
                    LeadTint = PlayerColor(who),
                    LeadText = who.Length > 0 ? who.Substring(0, 1).ToUpperInvariant() : "?",
                    Tag = who + ", " + Ago(trip.Key.AgeSeconds)
                });
            }
            _model = m;
            return m;
        }

        /// <summary>
        /// Uses the text cached in the current model when it has one for this portal; otherwise it
        /// computes it now.
        /// </summary>
        private static string DistanceOf(PortalInfo p)
        {
            string d;
            if (_model?.Dist == null || !_model.Dist.TryGetValue(p.Id, out d))
            {
                return DistanceText(p);
            }
            return d;
        }

        /// <summary>
        /// Clears the image and tooltip too, since the shared content may carry them from an
        /// earlier use.
        /// </summary>
        private static GUIContent Tmp(string text)
        {
            TmpContent.text = text;
            TmpContent.image = null;
            TmpContent.tooltip = null;
            return TmpContent;
        }

        /// <summary>
        /// Pad and key navigation use fixed hints. The mouse hint includes the configured keys and
        /// is rebuilt only when one of them changes.
        /// </summary>
        private static string HintText()
        {
            if (PortalPad.PadInput)
            {
                return PadHint;
            }
            if (PortalPad.KeyNav)
            {
                return KeyHint;
            }
            if (_hintText == null || _hintRename != Plugin.RenameKey.Value || _hintCategory != Plugin.CategoryKey.Value
                || _hintLink != Plugin.LinkKey.Value || _hintColor != Plugin.ColorKey.Value)
            {
                _hintRename = Plugin.RenameKey.Value;
                _hintCategory = Plugin.CategoryKey.Value;
                _hintLink = Plugin.LinkKey.Value;
                _hintColor = Plugin.ColorKey.Value;
                _hintText = "Click a name or a map pin to travel. Right click = menu.\n"
                    + _hintRename + " = edit (name, type, colour), " + Plugin.LinkKey.Value + " = link. Drag titles by their handle.";
            }
            return _hintText;
        }

        /// <summary>
        /// Returns the hover kind for a board kind, building and caching the string on first use.
        /// </summary>
        private static string HoverKind(string kind)
        {
            string hover;
            if (!HoverKinds.TryGetValue(kind, out hover))
            {
                HoverKinds[kind] = hover = kind + "-hover";
            }
            return hover;
        }

        /// <summary>
        /// Fill and frame colours for a board kind; unknown kinds keep the row colours. Textures
        /// and the plain fallback both use this, so a kind looks the same in both.
        /// </summary>
        private static void KindColours(string kind, out Color fill, out Color frame)
        {
            fill = RowFill;
            frame = RowFrame;
            switch (kind)
            {
                case "row-hover": fill = HoverFill; frame = HoverFrame; break;
                case "here": fill = HereFill; frame = HereFrame; break;
                case "close": fill = CloseFill; frame = RowFrame; break;
                case "close-hover": fill = CloseHoverFill; frame = HoverFrame; break;
                case "sort": fill = RowFill; frame = RowFrame; break;
                case "search": fill = new Color32(66, 48, 35, 255); frame = RowFrame; break;
                case "search-on": fill = new Color32(66, 48, 35, 255); frame = new Color32(215, 160, 80, 255); break;
                case "back": fill = new Color32(118, 90, 46, 255); frame = new Color32(232, 188, 92, 255); break;
                case "back-hover": fill = new Color32(140, 108, 56, 255); frame = new Color32(255, 214, 125, 255); break;
                case "back2": fill = new Color32(92, 72, 46, 255); frame = new Color32(176, 146, 92, 255); break;
                case "back2-hover": fill = new Color32(114, 88, 56, 255); frame = new Color32(205, 172, 110, 255); break;
                case "sort-hover": fill = HoverFill; frame = HoverFrame; break;
                case "picker": fill = new Color32(96, 66, 45, 255); frame = PanelFrame; break;
                case "sort-on": case "sort-on-hover": fill = CloseHoverFill; frame = HoverFrame; break;
            }
        }

        // Finished texture for an entry, making the worker's pixels a texture on
        // the game's thread when they are ready.
        private static Texture2D Finish(TexEntry e)
        {
            // Marks the entry as used this frame, so eviction sees it as recent.
            e.LastUsed = Time.frameCount;
            // A finished job is turned into a texture once. A failed or cancelled job is logged
            // and dropped, which leaves Tex null, so the entry keeps drawing the plain fallback.
            if (e.Tex == null && e.Job != null && e.Job.IsCompleted)
            {
                if (e.Job.Status == TaskStatus.RanToCompletion)
                {
                    e.Tex = Art.ToTexture(e.Job.Result, e.W, e.H);
                }
                else
                {
                    Plugin.Log.LogWarning("Board texture failed: " + e.Job.Exception?.GetBaseException().Message);
                }
                e.Job = null;
            }
            return e.Tex;
        }

        /// <summary>
        /// Makes a board entry at least 8 by 8 pixels. Small boards are made right away; larger
        /// ones in a Task whose pixels Finish turns into a texture later. Example: a 30 by 30 key
        /// box (900 pixels) is immediate.
        /// </summary>
        private static TexEntry Request(int w, int h, float frameW, Color fill, Color frame, int seed, float rough)
        {
            w = Mathf.Max(8, w);
            h = Mathf.Max(8, h);
            TexEntry e = new TexEntry { W = w, H = h, LastUsed = Time.frameCount };
            if (w * h <= SyncPixels)
            {
                e.Tex = Art.ToTexture(Art.WoodPixels(w, h, frameW, fill, frame, seed, rough), w, h);
            }
            else
            {
                // Big textures (the panel) are computed off the game's thread.
                e.Job = Task.Run(() => Art.WoodPixels(w, h, frameW, fill, frame, seed, rough));
            }
            return e;
        }

        // A wooden board texture for one button, cached by kind, size and variant.
        private static Texture2D RowTexture(int w, int h, string kind, int index)
        {
            // Mathf.Abs keeps negative indexes valid. The variant (0..2) also moves the wood seed
            // by 17 per step, so variants differ in grain.
            int variant = Mathf.Abs(index) % Variants;
            TexKey key = new TexKey { Kind = kind, W = w, H = h, V = variant };
            TexEntry e;
            if (!RowTex.TryGetValue(key, out e))
            {
                // Eviction comes before the new entry is added, keeping the count at the limit
                // whenever a finished entry can be removed.
                if (RowTex.Count >= MaxTextures)
                {
                    EvictOldest();
                }
                Color fill, frame;
                KindColours(kind, out fill, out frame);
                RowTex[key] = e = Request(w, h, 5f, fill, frame, 11 + variant * 17, 1.6f);
            }
            return Finish(e);
        }

        /// <summary>
        /// Removes the least recently used entry whose job has finished, destroying its texture.
        /// Entries still computing are skipped, and if every entry is computing nothing is removed.
        /// </summary>
        private static void EvictOldest()
        {
            TexKey oldest = default(TexKey);
            int min = int.MaxValue;
            bool found = false;
            foreach (KeyValuePair<TexKey, TexEntry> kv in RowTex)
            {
                if (kv.Value.Job == null && kv.Value.LastUsed < min)
                {
                    min = kv.Value.LastUsed;
                    oldest = kv.Key;
                    found = true;
                }
            }
            if (!found)
            {
                return;
            }
            if (RowTex[oldest].Tex != null)
            {
                UnityEngine.Object.Destroy(RowTex[oldest].Tex);
            }
            RowTex.Remove(oldest);
        }

        /// <summary>
        /// The size is cut to whole pixels for the key, so boards of the same size share one
        /// texture.
        /// </summary>
        private static void DrawBoard(Rect r, string kind, int index)
        {
            Texture2D tex = RowTexture((int)r.width, (int)r.height, kind, index);
            if (tex != null)
            {
                GUI.DrawTexture(r, tex);
            }
            else
            {
                // Only for a texture that is still working in the background.
                Color fill, frame;
                KindColours(kind, out fill, out frame);
                DrawPlain(r, fill, frame, 2f);
            }
        }

        /// <summary>
        /// Draws the frame as a full rectangle and the fill inset by border on top, keeping the
        /// alpha of GUI.color, so faded boards stay faded.
        /// </summary>
        private static void DrawPlain(Rect r, Color fill, Color frame, float border)
        {
            Color g = GUI.color;
            GUI.color = new Color(frame.r, frame.g, frame.b, g.a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(fill.r, fill.g, fill.b, g.a);
            GUI.DrawTexture(new Rect(r.x + border, r.y + border, r.width - 2f * border, r.height - 2f * border), Texture2D.whiteTexture);
            GUI.color = g;
        }

        /// <summary>
        /// Keeps one panel texture. A different size destroys the old texture and starts a new
        /// background job, so a screen resize costs one rebuild.
        /// </summary>
        private static void RequestPanel(int w, int h)
        {
            if (_panel != null && _panelW == w && _panelH == h)
            {
                return;
            }
            if (_panel?.Tex != null)
            {
                UnityEngine.Object.Destroy(_panel.Tex);
            }
            _panelW = w;
            _panelH = h;
            _panel = Request(w, h, 14f, PanelFill, PanelFrame, 7, 2.5f);
        }

        /// <summary>
        /// Until the background panel is ready, a flat two-colour panel with a 6-unit frame stands
        /// in.
        /// </summary>
        private static void DrawPanel(Rect r)
        {
            RequestPanel((int)r.width, (int)r.height);
            Texture2D tex = Finish(_panel);
            if (tex != null)
            {
                GUI.DrawTexture(r, tex);
            }
            else
            {
                DrawPlain(r, PanelFill, PanelFrame, 6f);
            }
        }

        // Everything the board needs, built right after spawn: styles, icons,
        // the panel texture and the line's parts, before the map is opened.
        private static void Prewarm()
        {
            // Set first, so this runs once even if a step below throws.
            _warm = true;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            EnsureStyles();
            // Same height formula as DrawInner (top 80, bottom 70, at least 300), so the texture
            // asked for here is the one the panel will ask for.
            RequestPanel((int)_width, (int)Mathf.Max(300f, ScreenH - 80f - 70f));
            try
            {
                // The line prewarm may fail; that is only logged, so the rest of the overlay still
                // works.
                FlowLine.Prewarm(Minimap.instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Line prewarm: " + ex.Message);
            }
            if (Perf.On)
            {
                Plugin.Log.LogInfo(string.Format("[Perf] Prewarm after spawn: {0:0} ms (panel texture continues in the background)", sw.Elapsed.TotalMilliseconds));
            }
        }

        /// <summary>
        /// Font found by name among loaded resources, or null. When null, the styles keep the
        /// skin's font.
        /// </summary>
        public static Font ValheimFont { get; private set; }

        /// <summary>
        /// Builds all styles and generated textures once. Many styles are copies of others (for
        /// example _hereText from _rowText), so their order of creation matters. The panel width is
        /// computed last, from the row font.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_stylesReady)
            {
                return;
            }
            _stylesReady = true;

            ValheimFont = FindValheimFont();

            _title = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _title.normal.textColor = Orange;

            _hint = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
            _hint.normal.textColor = new Color32(235, 222, 200, 255);

            _header = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold };
            _header.normal.textColor = Orange;
            _header.margin = new RectOffset(2, 2, 4, 2);

            _rowText = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(38, 10, 0, 0), // room for the star: see TextLeft()
                margin = new RectOffset(0, 0, 2, 2),
                clipping = TextClipping.Clip,
                wordWrap = false
            };
            _rowText.normal.textColor = TextLight;
            _rowText.hover.textColor = Color.white;
            _rowText.active.textColor = Orange;
            // No backgrounds, because the wooden boards under the text are drawn separately.
            _rowText.normal.background = _rowText.hover.background = _rowText.active.background = null;

            _hereText = new GUIStyle(_rowText)
            {
                padding = new RectOffset(38, 10, 0, 0)
            };
            _hereText.normal.textColor = HereText;

            _hereTag = new GUIStyle(_rowText)
            {
                fontSize = 13,
                fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleRight,
                padding = new RectOffset(0, 12, 0, 0)
            };
            _hereTag.normal.textColor = new Color32(150, 142, 130, 255);

            _closeText = new GUIStyle(_rowText) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(8, 8, 0, 0) };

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
            _distTag.normal.textColor = new Color32(225, 208, 175, 255);

            _scrollbar = new GUIStyle(GUI.skin.verticalScrollbar)
            {
                fixedWidth = 12f
            };
            _scrollbar.normal.background = Art.Box(new Color32(70, 50, 35, 255), new Color32(50, 35, 24, 255), new Color32(70, 50, 35, 255), 1);
            _scrollbar.border = new RectOffset(2, 2, 2, 2);
            _thumb = Art.Box(new Color32(160, 125, 86, 255), new Color32(60, 42, 28, 255), new Color32(200, 160, 110, 255), 1);

            // The font is set on the base styles before the later ones are copied from them, so
            // those copies get it too.
            if (ValheimFont != null)
            {
                _title.font = _hint.font = _header.font = _rowText.font = _hereText.font = _hereTag.font = _closeText.font = _sortText.font = _sortLabel.font = _distTag.font = ValheimFont;
            }

            _starOn = Art.Star(true, 32);
            _starOff = Art.Star(false, 32);
            _starSilver = Art.SilverStar(32);
            _glow = Art.Glow(64);
            _arrow = Art.Arrow(new Color32(235, 60, 40, 255), 24);
            _foldClosed = Art.Arrow(new Color32(250, 170, 70, 255), 24);
            _foldOpen = Art.ArrowDown(new Color32(250, 170, 70, 255), 24);
            _headerButton = new GUIStyle(_header) { padding = new RectOffset(18, 4, 2, 2) };

            // Search matches are marked with colour tags in the names.
            _rowText.richText = true;
            _hereText.richText = true;

            _searchStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 18,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(4, 4, 0, 0)
            };
            _searchStyle.normal.background = _searchStyle.hover.background = _searchStyle.focused.background = _searchStyle.active.background = null;
            _searchStyle.normal.textColor = _searchStyle.hover.textColor = _searchStyle.focused.textColor = _searchStyle.active.textColor = new Color32(255, 240, 210, 255);
            _searchStyle.font = _rowText.font;
            _placeholder = new GUIStyle(_hint)
            {
                fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false
            };
            _placeholder.normal.textColor = new Color32(190, 170, 140, 255);
            _clearStyle = new GUIStyle(_header)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 18
            };
            _clearStyle.normal.textColor = new Color32(220, 170, 120, 255);
            _clearStyle.hover.textColor = Color.white;
            _distTagLeft = new GUIStyle(_distTag)
            {
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(2, 2, 2, 4)
            };

            _magnifier = Art.Magnifier(new Color32(215, 195, 150, 255), 32);

            _pickerTitle = new GUIStyle(_header) { wordWrap = false, clipping = TextClipping.Clip };
            _pickerX = new GUIStyle(_header) { alignment = TextAnchor.MiddleCenter, fontSize = SortHeight };
            _pickerX.normal.textColor = new Color32(225, 205, 160, 255);

            // Nine slots so the category number indexes directly; slot 0 has no icon.
            _catIcons = new Texture2D[9];
            for (int c = 1; c < 9; c++)
            {
                _catIcons[c] = Art.CategoryIcon(c);
            }
            _backIcon = Art.ArrowLeft(new Color32(255, 215, 120, 255), 24);

            _headerButton.hover.textColor = new Color32(255, 214, 140, 255);
            _headerButton.active.textColor = Color.white;
            _headerButton.normal.background = _headerButton.hover.background = _headerButton.active.background = null;

            _headerButtonH = new GUIStyle(_headerButton) { padding = new RectOffset(36, 4, 2, 2) };

            _linkTag = new GUIStyle(_distTag)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Italic,
                padding = new RectOffset(0, 0, 0, 0),
                clipping = TextClipping.Clip
            };
            _linkTag.normal.textColor = new Color32(235, 222, 200, 255);

            _pickHint = new GUIStyle(_hint)
            {
                fontStyle = FontStyle.BoldAndItalic
            };
            _pickHint.normal.textColor = new Color32(255, 200, 90, 255);

            _menuText = new GUIStyle(_rowText) { richText = false, padding = new RectOffset(14, 10, 0, 0) };
            _keyText = new GUIStyle(_sortText) { fontSize = 13 };
            _arrowLink = Art.Arrow(Color.white, 24);
            _arrowLinkBack = Art.ArrowLeft(Color.white, 24);
            _arrowSwap = Art.SwapArrows(Color.white, 32);

            _smallText = new GUIStyle(_sortText) { fontSize = 14, padding = new RectOffset(4, 4, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
            _smallLabel = new GUIStyle(_placeholder) { fontSize = 14, alignment = TextAnchor.MiddleRight };
            _avatarText = new GUIStyle(_rowText) { fontSize = 13, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), richText = false };
            _avatarText.normal.textColor = Color.white;
            _playerName = new GUIStyle(_rowText) { padding = new RectOffset(0, 0, 0, 0), richText = false };
            _disc = Art.Disc(48);
            _check = Art.Check(Gold, 32);
            _checkBox = Art.Box(new Color32(50, 36, 26, 255), new Color32(30, 21, 15, 255), new Color32(170, 140, 100, 255), 2);

            _foldOpenLight = Art.ArrowDown(new Color32(240, 220, 180, 255), 24);

            _glowStyle = new GUIStyle
            {
                border = new RectOffset(8, 8, 8, 8)
            };
            _glowStyle.normal.background = Art.RectGlow(new Color(1f, 0.78f, 0.3f, 0.9f), 8);

            // Width fits 25 'M' characters of the row font plus 200 for icons and tags, kept
            // between 520 and 45% of the screen width, or exactly 520 on narrow screens. Example:
            // a 1920-unit screen allows at most 864.
            _width = Mathf.Clamp(_rowText.CalcSize(Tmp(new string('M', NameChars))).x + 200f, 520f, Mathf.Max(520f, ScreenW * 0.45f));
        }

        /// <summary>
        /// Looks through every loaded Font for names from the most to the least specific and takes
        /// the first found. Any exception gives null.
        /// </summary>
        private static Font FindValheimFont()
        {
            try
            {
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                return fonts.FirstOrDefault(f => f.name.Contains("AveriaSerifLibre-Bold"))
                    ?? fonts.FirstOrDefault(f => f.name.Contains("AveriaSerif"))
                    ?? fonts.FirstOrDefault(f => f.name.Contains("Averia"))
                    ?? fonts.FirstOrDefault(f => f.name.Contains("Norse"));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One offer in the grave window: its heading, the target portal and a line with distances.
        /// </summary>
        private sealed class GraveChoice
        {
            public string Label;
            public PortalInfo Portal;
            public string Tag;
        }

        /// <summary>
        /// Decides whether to show the grave window after a death. It needs the option on and a
        /// newest grave, and it shows once per grave, keyed by rounded x, z and the day. It offers
        /// the portal nearest the grave and the portal of the last trip, drops either when it is
        /// the portal the player stands at, and merges them when they are the same.
        /// </summary>
        public static void CheckGrave()
        {
            _graveOpen = false;
            Vector3 pos;
            int day;
            if (!Plugin.GraveDialog.Value || !PortalClient.NewestGrave(out pos, out day))
            {
                return;
            }
            // Example: a grave at (103.6, 20, -48.2) on day 7 gives the key "104;-48;7".
            string key = Mathf.RoundToInt(pos.x) + ";" + Mathf.RoundToInt(pos.z) + ";" + day;
            if (Prefs.GetMisc("Grave") == key)
            {
                return;
            }

            ZDOID source = PortalClient.SourceId;

            PortalInfo byGrave = null;
            float best = float.MaxValue;
            // Nearest portal on the XZ plane; with no portals byGrave stays null.
            foreach (PortalInfo p in PortalClient.Portals)
            {
                float d = Utils.DistanceXZ(p.Position, pos);
                if (d < best)
                {
                    best = d;
                    byGrave = p;
                }
            }
            PortalInfo last = PortalClient.PortalAt(Prefs.GetMisc("Dest"));
            if (byGrave != null && byGrave.Id == source)
            {
                byGrave = null;
            }
            if (last != null && last.Id == source)
            {
                last = null;
            }
            // Nothing to offer: the window stays closed and the key is not stored, so the same
            // grave is checked again next time.
            if (byGrave == null && last == null)
            {
                return;
            }

            GraveChoices.Clear();
            if (byGrave != null && last != null && byGrave.Id == last.Id)
            {
                GraveChoices.Add(new GraveChoice { Label = "Nearest to your grave and last trip", Portal = byGrave,
                    Tag = Meters(best) + " from your grave  ·  " + Meters(FromHere(byGrave)) + " from here" });
            }
            else
            {
                if (byGrave != null)
                {
                    GraveChoices.Add(new GraveChoice { Label = "Nearest to your grave", Portal = byGrave,
                        Tag = Meters(best) + " from your grave  ·  " + Meters(FromHere(byGrave)) + " from here" });
                }
                if (last != null)
                {
                    GraveChoices.Add(new GraveChoice { Label = "Last trip", Portal = last, Tag = "where you went before you died  ·  " + Meters(Utils.DistanceXZ(last.Position, pos)) + " from your grave" });
                }
            }
            // The key is stored only when the window opens, so the same grave never opens it
            // twice.
            Prefs.SetMisc("Grave", key);
            _graveDay = day;
            _graveOpen = true;
        }

        private static readonly List<GraveChoice> GraveChoices = new List<GraveChoice>();
        private static float FromHere(PortalInfo p) { return Utils.DistanceXZ(p.Position, PortalClient.SourcePosition); }
        /// <summary>
        /// Below 1000 it rounds to tens of metres, otherwise kilometres with one decimal. Example:
        /// 347 gives "350 m" and 1234 gives "1.2 km".
        /// </summary>
        private static string Meters(float d)
        {
            return d < 1000f ? Mathf.RoundToInt(d / 10f) * 10 + " m" : (d / 1000f).ToString("0.0") + " km";
        }

        private static bool _graveOpen;
        private static int _graveDay;
        private static GUIStyle _graveName;
        private static GUIStyle _graveTag;
        private static Sprite _deathSprite;
        private static bool _deathSpriteTried;
        private const float GraveW = 600f;
        private const float GraveTop = 84f;
        private const float GraveBtnH = 76f;
        private const float GraveGap = 10f;
        private const float GraveCloseH = 40f;

        /// <summary>
        /// Height: 84 for title and hint, one 76 + 10 slot per choice, 40 for Close and StarSize
        /// (22) as space at the bottom. With two choices: 84 + 172 + 40 + 22 = 318.
        /// </summary>
        private static Rect GraveRect() { return Centered(GraveW, GraveTop + GraveChoices.Count * (GraveBtnH + GraveGap) + GraveCloseH + StarSize); }
        private static Rect GraveButton(Rect gr, int i) { return new Rect(gr.x + 22f, gr.y + GraveTop + i * (GraveBtnH + GraveGap), gr.width - 44f, GraveBtnH); }
        private static Rect GraveClose(Rect gr) { return new Rect(gr.x + 22f, gr.y + GraveTop + GraveChoices.Count * (GraveBtnH + GraveGap), gr.width - 44f, GraveCloseH); }

        /// <summary>
        /// An index out of range is ignored, so key 2 does nothing when there is one choice.
        /// </summary>
        private static void GraveGo(int i)
        {
            if (i < 0 || i >= GraveChoices.Count)
            {
                return;
            }
            PortalInfo p = GraveChoices[i].Portal;
            _graveOpen = false;
            PortalClient.TeleportTo(p);
        }

        /// <summary>
        /// Keys 1 and 2 pick a choice, and Enter picks the first unless key navigation is on. Every
        /// press is used up: on a choice it travels, on Close or outside the window it closes,
        /// elsewhere inside it does nothing. Other mouse and wheel events are swallowed, so the
        /// list behind does not react.
        /// </summary>
        private static void GraveInput(Event ev)
        {
            Rect gr = GraveRect();
            if (ev.type == EventType.KeyDown)
            {
                switch (ev.keyCode)
                {
                    case KeyCode.Escape:
                        _graveOpen = false;
                        ev.Use();
                        return;
                    case KeyCode.Alpha1:
                    case KeyCode.Keypad1:
                        ev.Use();
                        GraveGo(0);
                        return;
                    case KeyCode.Alpha2:
                    case KeyCode.Keypad2:
                        ev.Use();
                        GraveGo(1);
                        return;
                    case KeyCode.Return:
                    case KeyCode.KeypadEnter:
                        ev.Use();
                        // With KeyNav on, Enter is used up here without choosing anything.
                        if (!PortalPad.KeyNav)
                        {
                            GraveGo(0);
                        }
                        return;
                }
            }
            if (ev.type == EventType.MouseDown)
            {
                _modalPress = true;
                Vector2 m = ev.mousePosition;
                ev.Use();
                for (int i = 0; i < GraveChoices.Count; i++)
                {
                    if (GraveButton(gr, i).Contains(m))
                    {
                        GraveGo(i);
                        return;
                    }
                }
                if (GraveClose(gr).Contains(m) || !gr.Contains(m))
                {
                    _graveOpen = false;
                }
                return;
            }
            if (ev.isMouse || ev.type == EventType.ScrollWheel)
            {
                ev.Use();
            }
        }

        private static void DrawGrave(Event ev)
        {
            if (_graveName == null)
            {
                _graveName = new GUIStyle(_rowText) { fontSize = 16, richText = false, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleLeft };
                _graveTag = new GUIStyle(_placeholder) { fontSize = 14 };
            }
            Rect gr = GraveRect();
            // With a pad, the hover follows the pad point instead of the mouse.
            Vector2 m = Pointer(ev);
            DrawBoard(gr, "picker", 3);

            float left = gr.x + 22f;
            Sprite icon = DeathSprite();
            if (icon != null)
            {
                // The sprite is a region of a larger texture, so it is drawn with texture
                // coordinates normalised to that texture's size.
                Rect tr = icon.textureRect;
                Texture2D t = icon.texture;
                GUI.DrawTextureWithTexCoords(new Rect(gr.x + 18f, gr.y + 12f, 28f, 28f), t,
                    new Rect(tr.x / t.width, tr.y / t.height, tr.width / t.width, tr.height / t.height));
                // Title text moves right by 30 only when the icon was found.
                left += 30f;
            }
            _pickerTitle.Draw(new Rect(left, gr.y + 12f, gr.width - 44f, 28f), Tmp("You died"), false, false, false, false);
            // The hint mentions key 2 only when there are two choices.
            string hint = GraveChoices.Count > 1
                ? "Your grave (day " + _graveDay + ") is waiting. Press 1 or 2 (Enter = first)."
                : "Your grave (day " + _graveDay + ") is waiting. Press 1 or Enter to go there.";
            _placeholder.Draw(new Rect(gr.x + 22f, gr.y + 44f, gr.width - 44f, 24f), Tmp(hint), false, false, false, false);

            for (int i = 0; i < GraveChoices.Count; i++)
            {
                Rect row = GraveButton(gr, i);
                GraveChoice ch = GraveChoices[i];
                DrawBoard(row, row.Contains(m) ? "row-hover" : "row", i);
                _pickerTitle.Draw(new Rect(row.x + 16f, row.y + 4f, row.width - 70f, 26f), Tmp(ch.Label), false, false, false, false);
                _graveName.Draw(new Rect(row.x + 16f, row.y + 28f, row.width - 70f, 22f), Tmp(ch.Portal.DisplayName), false, false, false, false);
                _graveTag.Draw(new Rect(row.x + 16f, row.y + 50f, row.width - 70f, 20f), Tmp(ch.Tag), false, false, false, false);
                // Key box 30 units square, centred vertically at the row's right end, showing the
                // number key for this choice.
                Rect key = new Rect(row.xMax - 44f, row.y + (row.height - 30f) / 2f, 30f, 30f);
                DrawBoard(key, "search", 0);
                _keyText.Draw(key, Tmp((i + 1).ToString()), false, false, false, false);
            }

            Rect cl = GraveClose(gr);
            DrawBoard(cl, cl.Contains(m) ? "sort-hover" : "sort", 4);
            _sortText.Draw(cl, Tmp("Close  (Esc)"), false, false, false, false);
        }

        /// <summary>
        /// Looked up once through reflection on the minimap's private GetSprite. A failure is
        /// logged once and the window is drawn without the icon.
        /// </summary>
        private static Sprite DeathSprite()
        {
            if (_deathSpriteTried)
            {
                return _deathSprite;
            }
            _deathSpriteTried = true;
            try
            {
                MethodInfo gs = AccessTools.Method(typeof(Minimap), "GetSprite");
                if (gs != null && Minimap.instance != null)
                {
                    _deathSprite = gs.Invoke(Minimap.instance, new object[] { Minimap.PinType.Death }) as Sprite;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Grave icon not found: " + ex.Message);
            }
            return _deathSprite;
        }

        // ---------------- Gamepad and keyboard navigation ----------------
        private static int _vis;
        /// <summary>
        /// Rows counted in the last Repaint. _padFocus indexes those rows in drawing order, across
        /// all groups.
        /// </summary>
        private static int _visCount;
        private static int _padFocus;
        /// <summary>
        /// Index into PadTargets for the open window.
        /// </summary>
        private static int _padWinFocus;
        /// <summary>
        /// When set, the next Repaint moves the focus to the first row that is not the current
        /// portal.
        /// </summary>
        private static bool _padInit;
        /// <summary>
        /// Set when the focus moved, so PadRow scrolls that row into view once.
        /// </summary>
        private static bool _padScroll;
        /// <summary>
        /// Set around the Board call of the focused row, so Board draws it as hovered while the pad
        /// is in use.
        /// </summary>
        private static bool _boardFocus;
        private static PortalInfo _padPortal;
        /// <summary>
        /// GUI position under the focused row, used as the place where the pad opens the menu.
        /// </summary>
        private static Vector2 _padRowGui;
        /// <summary>
        /// Top left of the scrollview in GUI units, from the last Repaint; PadRow adds row
        /// positions to it.
        /// </summary>
        private static float _viewTopGui;
        private static float _viewLeftGui;
        /// <summary>
        /// Window kind the pad was last in: -1 pad inactive, 0 the list, otherwise a WindowKind
        /// value. A change resets the window focus.
        /// </summary>
        private static int _padWin = -1;
        /// <summary>
        /// Drawn-row numbers where group headers start, gathered on Repaint; Left and Right jump
        /// between them.
        /// </summary>
        private static readonly List<int> GroupStarts = new List<int>();
        /// <summary>
        /// Rectangles the pad can visit in the open window, filled by Targets each Layout.
        /// </summary>
        private static readonly List<Rect> PadTargets = new List<Rect>();
        private const string KeyHint = "Arrow keys: up/down = move, left/right = groups.  Enter = travel.\nMove the mouse to use it again.";
        private const string PadHint = "D-pad: move, left/right = groups.  A = travel, X = favorite, Y = menu, B = close.\nLB / RB = sort.  In windows: D-pad + A, B = back.";

        /// <summary>
        /// With a pad, window hover follows the pad pointer; otherwise the mouse.
        /// </summary>
        private static Vector2 Pointer(Event ev)
        {
            return PortalPad.Active ? _padPoint : ev.mousePosition;
        }

        /// <summary>
        /// Numbers match the cases in Targets and WindowPad. 7 and 8 are the edit window and its
        /// own-colour picker on top.
        /// </summary>
        private static int WindowKind
        {
            get
            {
                if (_renameFor != null) { return _ownOpen ? 8 : 7; }
                if (_graveOpen) { return 6; }
                if (_playersOpen) { return 2; }
                if (_menuFor != null) { return 3; }
                if (_linkOpen) { return 4; }
                return 0;
            }
        }

        /// <summary>
        /// Applies one frame of pad or key input, on Layout. In a window it moves a pad pointer. In
        /// the list it moves the focus row, jumps between group starts, changes the sort with the
        /// shoulder buttons and acts on the focused row. PortalPad.Clear at every exit uses up the
        /// presses, so each acts once.
        /// </summary>
        private static void PadStep(ref PortalInfo travel, ref PortalInfo toggle)
        {
            if (!PortalPad.Active)
            {
                _padWin = -1;
                _padPoint = Nowhere;
                PortalPad.Clear();
                return;
            }
            int win = WindowKind;
            if (win != 0)
            {
                WindowPad(win);
                PortalPad.Clear();
                return;
            }
            _padWin = 0;
            _padPoint = Nowhere;
            // B while choosing a link end returns to the link window, as Escape does.
            if (PortalPad.B && Picking)
            {
                _pickEnd = -1;
                _linkOpen = true;
                PortalPad.Clear();
                return;
            }

            // With no rows max is 0, so focus stays at 0.
            int max = Mathf.Max(0, _visCount - 1);
            int oldFocus = _padFocus;
            if (PortalPad.Up)
            {
                _padFocus--;
            }
            if (PortalPad.Down)
            {
                _padFocus++;
            }
            // Left goes to the last group start before the focus, Right to the first one after it;
            // with no earlier group Left goes to the top. Example: starts 0, 4 and 9 with focus 6:
            // Left gives 4, Right gives 9.
            if (PortalPad.Left || PortalPad.Right)
            {
                int go = -1;
                foreach (int s in GroupStarts)
                {
                    // Starts at or past the row count, such as a header with no rows at the end,
                    // are skipped.
                    if (s >= _visCount)
                    {
                        continue;
                    }
                    if (PortalPad.Left && s < _padFocus) { go = s; }
                    if (PortalPad.Right && s > _padFocus && go < 0) { go = s; }
                }
                if (go >= 0)
                {
                    _padFocus = go;
                }
                else if (PortalPad.Left)
                {
                    _padFocus = 0;
                }
            }
            _padFocus = Mathf.Clamp(_padFocus, 0, max);
            if (_padFocus != oldFocus)
            {
                _padScroll = true;
                _padInit = false;
            }

            // Shoulder buttons change the sort: LB -1 step, RB +1, looping
            if (PortalPad.LB || PortalPad.RB)
            {
                // Looping order. From Distance RB gives Biome, and from Biome LB gives Distance,
                // because adding length - 1 is one step back modulo 3. An unknown mode counts as
                // Biome.
                string[] modes = { "Biome", "Name", "Distance" };
                int i = Array.IndexOf(modes, Prefs.SortMode);
                if (i < 0) { i = 0; }
                i = (i + (PortalPad.RB ? 1 : modes.Length - 1)) % modes.Length;
                Prefs.SortMode = modes[i];
                Prefs.SortReversed = false;
                _scroll = Vector2.zero;
                _padFocus = 0;
                _padInit = true; // the new order: the focus goes to its first row again
            }

            // Portal focused in the last Repaint; null before the first one.
            PortalInfo p = _padPortal;
            if (p != null)
            {
                bool here = p.Id == PortalClient.SourceId;
                // A travels except to the portal the player stands at, unless a link end is being
                // picked, where that portal can be chosen.
                if (PortalPad.A && (!here || Picking))
                {
                    travel = p;
                }
                else if (PortalPad.X)
                {
                    toggle = p;
                }
                else if (PortalPad.Y)
                {
                    OpenMenu(p, _padRowGui);
                }
            }
            PortalPad.Clear();
        }

        /// <summary>
        /// Fills t with the rectangles the pad can visit in a window of the given kind, and returns
        /// the index to start on. The rectangles come from the same helpers the drawing and input
        /// code use, so a pad press at a target's centre hits the same control.
        /// </summary>
        private static int Targets(int kind, List<Rect> t)
        {
            t.Clear();
            switch (kind)
            {
                case 2: // players
                {
                    List<KeyValuePair<string, bool>> kp = _model != null ? _model.Known : PortalClient.KnownPlayers();
                    Rect pr = PlayersRect(kp.Count);
                    Rect done = PlayersDone(pr);
                    for (int i = 0; i < kp.Count; i++)
                    {
                        Rect rr = PlayerRow(pr, i);
                        // Rows that would overlap the Done button are neither drawn nor clickable,
                        // so they are not targets either.
                        if (rr.yMax > done.y - 4f)
                        {
                            break;
                        }
                        t.Add(rr);
                    }
                    t.Add(done);
                    return 0;
                }
                case 3: // menu
                {
                    Rect mr = MenuRect();
                    for (int i = 0; i < MenuItems.Count; i++)
                    {
                        t.Add(MenuItemRect(mr, i));
                    }
                    return 0;
                }
                case 4: // link window
                {
                    Rect lr = LinkRect();
                    t.Add(ChangeButton(lr, 0));
                    t.Add(ChangeButton(lr, 1));
                    t.Add(SwapButton(lr));
                    t.Add(DirRect(lr, 0));
                    t.Add(DirRect(lr, 1));
                    for (int c = 0; c < 9; c++)
                    {
                        t.Add(SwatchRect(lr, c));
                    }
                    t.Add(LinkButton(lr, 0));
                    t.Add(LinkButton(lr, 1));
                    // Start on Link when both ends are set, else on the To end's Change button
                    // when To is empty, else on the From one.
                    return LinkReady ? t.Count - 2 : (_linkTo == null ? 1 : 0);
                }
                case 6: // grave
                {
                    Rect gr = GraveRect();
                    for (int i = 0; i < GraveChoices.Count; i++)
                    {
                        t.Add(GraveButton(gr, i));
                    }
                    t.Add(GraveClose(gr));
                    return 0;
                }
                case 7: // edit portal
                {
                    Rect rr = RenameRect();
                    t.Add(RenameFieldRect(rr));
                    for (int k = 0; k < 9; k++)
                    {
                        t.Add(RenameTile(rr, k));
                    }
                    for (int i = 0; i < ColorSlots; i++)
                    {
                        t.Add(RenameSwatchCell(rr, i));
                    }
                    t.Add(RenameButton(rr, 0));
                    t.Add(RenameButton(rr, 1));
                    // Start on Save, the second target from the end.
                    return t.Count - 2;
                }
                case 8: // your own colour
                {
                    Rect or = OwnRect();
                    t.Add(OwnButton(or, 0));
                    t.Add(OwnButton(or, 1));
                    return 0;
                }
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Moves a pad pointer among the window's targets, and turns A into a left press at the
        /// target's centre and B into Escape. These go straight to that window's input method. The
        /// focus returns to the start target whenever a different window kind opens.
        /// </summary>
        private static void WindowPad(int kind)
        {
            int first = Targets(kind, PadTargets);
            if (PadTargets.Count == 0)
            {
                _padPoint = Nowhere;
                return;
            }
            if (kind != _padWin)
            {
                _padWin = kind;
                _padWinFocus = first; // opened with the pointer there
            }
            // Clamped every step, because the target count can change, for example when a player
            // list grows.
            _padWinFocus = Mathf.Clamp(_padWinFocus, 0, PadTargets.Count - 1);

            bool slide = false;
            // The own-colour picker: the stick moves in the square, the tabs move the hue.
            if (kind == 8)
            {
                Vector2 s = PortalPad.Stick;
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                if (s != Vector2.zero || PortalPad.Tab != 0)
                {
                    slide = true;
                    // At full stick the square moves 0.8 per second and the hue 0.2 per second. dt
                    // is capped at 0.1 s, so a frame stall does not make a large jump. Stick up
                    // raises value, since y grows downward in the square.
                    _pickS = Mathf.Clamp01(_pickS + s.x * dt * 0.8f);
                    _pickV = Mathf.Clamp01(_pickV - s.y * dt * 0.8f);
                    _pickH = Mathf.Repeat(_pickH + PortalPad.Tab * dt * 0.2f, 0.999f);
                    // While sliding, the focus stays on target 0, the Use button.
                    _padWinFocus = 0;
                }
            }
            if (!slide)
            {
                if (PortalPad.Up) { PadMove(0f, -1f); }
                if (PortalPad.Down) { PadMove(0f, 1f); }
                if (PortalPad.Left) { PadMove(-1f, 0f); }
                if (PortalPad.Right) { PadMove(1f, 0f); }
            }
            _padPoint = PadTargets[_padWinFocus].center;

            Event ev = null;
            if (PortalPad.B)
            {
                // The built events carry only what the window input methods read: type, key or
                // button, and position.
                ev = new Event { type = EventType.KeyDown, keyCode = KeyCode.Escape };
            }
            else if (PortalPad.A)
            {
                ev = new Event { type = EventType.MouseDown, button = 0, mousePosition = _padPoint };
            }

            if (ev != null)
            {
                switch (kind)
                {
                    case 2: PlayersInput(ev); break;
                    case 3: MenuInput(ev); break;
                    case 4: LinkInput(ev); break;
                    case 7:
                    case 8: RenameInput(ev); break;
                    case 6: GraveInput(ev); break;
                }
                // Reset after the made-up press, because no real mouse release will come to clear
                // them.
                _modalPress = false;
                _pickDrag = 0;
            }
        }

        /// <summary>
        /// Picks the nearest target in the pressed direction. A candidate must lie at least 1 unit
        /// along it, and its score adds twice the sideways offset to the distance along. Example
        /// moving right from (100, 100): a target at (200, 110) scores 100 + 20 = 120 and beats one
        /// at (150, 140) scoring 50 + 80 = 130.
        /// </summary>
        private static void PadMove(float dx, float dy)
        {
            Vector2 from = PadTargets[_padWinFocus].center;
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < PadTargets.Count; i++)
            {
                if (i == _padWinFocus)
                {
                    continue;
                }
                Vector2 d = PadTargets[i].center - from;
                float along = d.x * dx + d.y * dy;
                if (along < 1f)
                {
                    continue;
                }
                float score = along + Mathf.Abs(d.x * dy - d.y * dx) * 2f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            if (best >= 0)
            {
                _padWinFocus = best;
            }
        }

        // Remembers the focused row and, once, brings it on screen.
        private static void PadRow(PortalInfo p, Rect r, int vis)
        {
            _padPortal = p;
            // The map follows HoveredPortal, so the focused row is treated as hovered, as the
            // mouse would make it.
            _hovered = p; // the map centers on it, as for the mouse
            // GUI point under the row's text start: scrollview origin plus row position, minus
            // scroll. The pad menu opens there.
            _padRowGui = new Vector2(_viewLeftGui + r.x + 40f, _viewTopGui + r.yMax - _scroll.y);
            if (!_padScroll)
            {
                return;
            }
            _padScroll = false;
            // A row that starts a group keeps 44 units above it, so its header shows too.
            float headroom = GroupStarts.Contains(vis) ? 44f : 6f;
            // Scrolls only as far as needed: up so the row top, less the headroom, is at the top,
            // or down so its bottom plus 6 is at the bottom.
            if (r.y - headroom < _scroll.y)
            {
                _scroll.y = Mathf.Max(0f, r.y - headroom);
            }
            else if (r.yMax + 6f > _scroll.y + _viewH)
            {
                _scroll.y = r.yMax + 6f - _viewH;
            }
        }

        /// <summary>
        /// Four bars 2 units thick, centred on the rectangle's edges.
        /// </summary>
        private static void DrawFocusFrame(Rect r)
        {
            Color g = GUI.color;
            GUI.color = new Color32(255, 200, 90, 230);
            GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x - 1f, r.yMax - 1f, r.width + 2f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, 2f, r.height + 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - 1f, r.y - 1f, 2f, r.height + 2f), Texture2D.whiteTexture);
            GUI.color = g;
        }

        /// <summary>
        /// Asks RenameWindow to focus the name field on its next Repaint. It is set on opening and
        /// on leaving the own-colour picker.
        /// </summary>
        private static bool _renameFocus;
        public static bool RenameOpen { get { return _renameFor != null; } }

        /// <summary>
        /// Colour to show for a portal elsewhere, such as its map pin. While the portal is being
        /// edited this is the unsaved choice, or the live picker colour while the own-colour picker
        /// is open; otherwise its stored colour, and 0 for null.
        /// </summary>
        public static int ShownColor(PortalInfo p)
        {
            if (p == null)
            {
                return 0;
            }
            if (_renameFor == null || _renameFor.Id != p.Id)
            {
                return p.Color;
            }
            return _ownOpen ? PortalColors.FromColor(PickColor) : _renameColor;
        }

        /// <summary>
        /// Copies the portal's name, category and colour into the edit fields, clamped to valid
        /// ranges. Nothing is written back before SaveRename.
        /// </summary>
        public static void OpenRename(PortalInfo p)
        {
            if (p == null)
            {
                return;
            }
            CloseWindows();
            // Resets the pad window, so the pad focus starts on the window's default target.
            _padWin = -1;
            _renameFor = p;
            _renameText = p.Name ?? "";
            _renameCat = Categories.Clamp(p.Category);
            _renameColor = PortalColors.Clamp(p.Color);
            _ownOpen = false;
            _renameFocus = true; // the field grabs it when painting starts
        }

        /// <summary>
        /// Hands the name to the game's on-screen text box, which calls NameReceiver back. It is
        /// skipped when there is no text box or one is already taking input.
        /// </summary>
        private static void TypeNameWithPad()
        {
            if (TextInput.instance == null || PortalPad.RealTextInput())
            {
                return;
            }
            // With a pad the name is typed in the game's own text box.
            GUIUtility.keyboardControl = 0;
            TextInput.instance.RequestText(new NameReceiver(), "Portal name", NameChars);
        }

        /// <summary>
        /// Reads and writes _renameText. Text from the game box is trimmed and cut to NameChars;
        /// for example 30 characters keep the first 25.
        /// </summary>
        private sealed class NameReceiver : TextReceiver
        {
            public string GetText() { return _renameText ?? ""; }
            public void SetText(string text)
            {
                text = (text ?? "").Trim();
                if (text.Length > NameChars)
                {
                    text = text.Substring(0, NameChars);
                }
                _renameText = text;
            }
        }

        /// <summary>
        /// When an open edit window closes, the game's attack and use buttons are reset and game
        /// input is held off for 0.3 s through the TextInput patch below. Exceptions from the reset
        /// are ignored.
        /// </summary>
        private static void CloseRename()
        {
            if (_renameFor != null)
            {
                _blockGameUntil = Time.unscaledTime + 0.3f; // the press that closed it is not for the world
                try
                {
                    ZInput.ResetButtonStatus("Attack");
                    ZInput.ResetButtonStatus("SecondaryAttack");
                    ZInput.ResetButtonStatus("Use");
                }
                catch
                {
                }
            }
            _renameFor = null;
            _ownOpen = false;
            // Keyboard focus is dropped only when it was on the name field, so another field keeps
            // its focus.
            if (GUI.GetNameOfFocusedControl() == RenameControl)
            {
                GUIUtility.keyboardControl = 0;
            }
        }

        /// <summary>
        /// The portal is kept in p because closing clears _renameFor. The name is always written;
        /// category and colour are written only when they changed.
        /// </summary>
        private static void SaveRename()
        {
            PortalInfo p = _renameFor;
            CloseRename();
            if (p == null)
            {
                return;
            }
            PortalClient.Rename(p, _renameText);
            if (_renameCat != p.Category)
            {
                PortalClient.SetCategory(p, _renameCat);
            }
            if (_renameColor != p.Color)
            {
                PortalClient.SetColor(p, _renameColor);
            }
        }

        private static int _pickDrag; // 0 none, 1 square, 2 hue
        /// <summary>
        /// Own-colour picker state as hue, saturation and value in 0..1, with hue kept at most
        /// 0.999. The values also survive between openings when the current colour has none.
        /// </summary>
        private static float _pickH = 0.08f, _pickS = 0.8f, _pickV = 1f;
        private static Texture2D _hueTex;
        private static Texture2D _svTex;
        /// <summary>
        /// Hue the square was last filled for; -1 forces the first fill.
        /// </summary>
        private static float _svTexHue = -1f;
        private static GUIStyle _pickerTitle;
        private static GUIStyle _pickerX;

        private static Color PickColor { get { return Color.HSVToRGB(_pickH, _pickS, _pickV); } }

        /// <summary>
        /// The hue bar is a 1 by 128 texture made once, with hue 0 at the top, since row 127 - i
        /// gets hue i. The 32 by 32 square is refilled only when the hue changed, with saturation
        /// along x and value rising upward.
        /// </summary>
        private static void EnsurePickerTextures()
        {
            if (_hueTex == null)
            {
                _hueTex = new Texture2D(1, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int i = 0; i < 128; i++)
                {
                    _hueTex.SetPixel(0, 127 - i, Color.HSVToRGB(i / 127f * 0.999f, 1f, 1f));
                }
                _hueTex.Apply();
            }
            if (_svTex == null)
            {
                _svTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            }
            if (!Mathf.Approximately(_svTexHue, _pickH))
            {
                _svTexHue = _pickH;
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        _svTex.SetPixel(x, y, Color.HSVToRGB(_pickH, x / 31f, y / 31f));
                    }
                }
                _svTex.Apply();
            }
        }

        private static Rect RenameRect() { return Centered(RenameW, RenameH); }
        private static Rect RenameFieldRect(Rect rr) { return new Rect(rr.x + 22f, rr.y + 20f, rr.width - 44f, 40f); }
        /// <summary>
        /// Nine category tiles across the inner width with 4 between them: (600 - 44 - 32) / 9 ≈
        /// 58.2 wide each.
        /// </summary>
        private static Rect RenameTile(Rect rr, int c)
        {
            float tw = (rr.width - 44f - 32f) / 9f;
            return new Rect(rr.x + 22f + c * (tw + 4f), rr.y + 72f, tw, 60f);
        }
        /// <summary>
        /// Ten cells split the inner width: (600 - 44) / 10 = 55.6 each.
        /// </summary>
        private static Rect RenameSwatchCell(Rect rr, int slot)
        {
            float cw = (rr.width - 44f) / ColorSlots;
            return new Rect(rr.x + 22f + slot * cw, rr.y + 146f, cw, 56f);
        }
        private static Rect SwatchIn(Rect cell) { return new Rect(cell.center.x - 13f, cell.y + 6f, 26f, 26f); }
        // Slot 0 is "no colour", slot 1 the own colour, the rest the fixed colours.
        private static int SlotColor(int slot)
        {
            // Returns -1 for the own-colour slot, so callers open the picker. Slot 0 maps to
            // colour 0 and slots 2..9 to colours 1..8.
            switch (slot)
            {
                case 1: return -1;
                case 0: return 0;
                default: return slot - 1;
            }
        }
        /// <summary>
        /// Save (0) and Cancel (1), each half of the inner width less an 8-unit gap, 212 down.
        /// </summary>
        private static Rect RenameButton(Rect rr, int i)
        {
            float bw = (rr.width - 44f - 8f) / 2f;
            return new Rect(rr.x + 22f + i * (bw + 8f), rr.y + 212f, bw, 40f);
        }

        private static Rect OwnRect() { return Centered(360f, RenameH); }
        private static Rect OwnSv(Rect or) { return new Rect(or.x + 20f, or.y + 46f, 140f, 140f); }
        private static Rect OwnHue(Rect or) { return new Rect(or.x + 20f + 140f + 12f, or.y + 46f, 22f, 140f); }
        /// <summary>
        /// Preview disc to the right of the hue bar: 20 + 140 + 12 + 40 from the left edge.
        /// </summary>
        private static Rect OwnPreview(Rect or) { return new Rect(or.x + 20f + 140f + 12f + 40f, or.y + 46f, 90f, 90f); }
        private static Rect OwnButton(Rect or, int i)
        {
            float bw = (or.width - 40f - 8f) / 2f;
            return new Rect(or.x + 20f + i * (bw + 8f), or.y + 200f + 8f, bw, 40f);
        }

        /// <summary>
        /// Starts from the pending colour when it has one, otherwise from fixed defaults. Keyboard
        /// focus is dropped so the name field behind does not take keys.
        /// </summary>
        private static void OpenOwn()
        {
            _pickDrag = 0;
            if (PortalColors.Has(_renameColor))
            {
                Color.RGBToHSV(PortalColors.Get(_renameColor), out _pickH, out _pickS, out _pickV);
            }
            else
            {
                _pickH = 0.08f;
                _pickS = 0.8f;
                _pickV = 1f;
            }
            _ownOpen = true;
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// With use, the picker colour is turned into the pending colour index. Focus goes back to
        /// the name field either way.
        /// </summary>
        private static void CloseOwn(bool use)
        {
            if (use)
            {
                _renameColor = PortalColors.FromColor(PickColor);
            }
            _ownOpen = false;
            _pickDrag = 0;
            _renameFocus = true;
        }

        /// <summary>
        /// Maps the pointer into the square or the hue bar according to the drag mode. Values are
        /// clamped, so dragging outside pins to the edge. Example: 70 units into the 140-wide
        /// square gives saturation 0.5.
        /// </summary>
        private static void OwnPickAt(Rect or, Vector2 mp)
        {
            if (_pickDrag == 1)
            {
                Rect sv = OwnSv(or);
                _pickS = Mathf.Clamp01((mp.x - sv.x) / sv.width);
                _pickV = Mathf.Clamp01(1f - (mp.y - sv.y) / sv.height);
            }
            else if (_pickDrag == 2)
            {
                Rect hue = OwnHue(or);
                _pickH = Mathf.Clamp01((mp.y - hue.y) / hue.height) * 0.999f;
            }
        }

        /// <summary>
        /// Input for the picker on top of the edit window: Escape backs out, Enter uses the colour
        /// and other keys are swallowed. A press starts dragging in the square or the bar, or hits
        /// Use or Back; presses elsewhere are used up but do nothing.
        /// </summary>
        private static void OwnInput(Event ev)
        {
            Rect or = OwnRect();
            if (ev.type == EventType.KeyDown)
            {
                if (ev.keyCode == KeyCode.Escape)
                {
                    CloseOwn(false);
                    ev.Use();
                    return;
                }
                if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    CloseOwn(true);
                    ev.Use();
                    return;
                }
                if (ev.character != 0 || ev.keyCode != KeyCode.None)
                {
                    ev.Use(); // no typing into the name field behind
                    return;
                }
            }
            Vector2 m = ev.mousePosition;
            if (ev.type == EventType.MouseDown)
            {
                _modalPress = true;
                ev.Use();
                if (OwnSv(or).Contains(m))
                {
                    _pickDrag = 1;
                    OwnPickAt(or, m);
                    return;
                }
                if (OwnHue(or).Contains(m))
                {
                    _pickDrag = 2;
                    OwnPickAt(or, m);
                    return;
                }
                if (OwnButton(or, 0).Contains(m))
                {
                    CloseOwn(true);
                    return;
                }
                if (OwnButton(or, 1).Contains(m))
                {
                    CloseOwn(false);
                }
                return;
            }
            if (ev.type == EventType.MouseDrag && _pickDrag != 0)
            {
                OwnPickAt(or, m);
                ev.Use();
                return;
            }
            // Any release ends the drag, even when another control used the event.
            if (ev.rawType == EventType.MouseUp)
            {
                _pickDrag = 0;
            }
            if (ev.isMouse || ev.type == EventType.ScrollWheel)
            {
                ev.Use();
            }
        }

        /// <summary>
        /// Does nothing while the game's text box takes input. A click on the name field focuses it
        /// with a mouse, or opens the text box with a pad; that mouse press is not used up, so the
        /// text field can place the caret. Tiles and swatches set the pending values; Save writes,
        /// Cancel or a click outside closes.
        /// </summary>
        private static void RenameInput(Event ev)
        {
            if (PortalPad.RealTextInput())
            {
                return;
            }
            if (_ownOpen)
            {
                OwnInput(ev);
                return;
            }
            Rect rr = RenameRect();
            if (ev.type == EventType.KeyDown)
            {
                if (ev.keyCode == KeyCode.Escape)
                {
                    CloseRename();
                    ev.Use();
                    return;
                }
                if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    // With KeyNav on, this is the Enter that opened the window from the menu.
                    if (!PortalPad.KeyNav)
                    {
                        SaveRename();
                    }
                    ev.Use();
                    return;
                }
            }
            if (ev.type == EventType.MouseDown)
            {
                _modalPress = true;
                Vector2 m = ev.mousePosition;
                // Field click first, before the press is used below, so the text field still
                // receives it.
                if (RenameFieldRect(rr).Contains(m))
                {
                    if (PortalPad.PadInput)
                    {
                        ev.Use();
                        TypeNameWithPad();
                        return;
                    }
                    _renameFocus = true;
                    return;
                }
                ev.Use();
                for (int c = 0; c < 9; c++)
                {
                    if (RenameTile(rr, c).Contains(m))
                    {
                        _renameCat = c;
                        return;
                    }
                }
                for (int i = 0; i < ColorSlots; i++)
                {
                    if (RenameSwatchCell(rr, i).Contains(m))
                    {
                        int color = SlotColor(i);
                        if (color < 0)
                        {
                            OpenOwn();
                            return;
                        }
                        _renameColor = color;
                        return;
                    }
                }
                if (RenameButton(rr, 0).Contains(m))
                {
                    SaveRename();
                    return;
                }
                if (RenameButton(rr, 1).Contains(m) || !rr.Contains(m))
                {
                    CloseRename();
                }
                return;
            }
            if (ev.isMouse || ev.type == EventType.ScrollWheel)
            {
                ev.Use();
            }
        }

        /// <summary>
        /// Nine equal boards: "All" and the eight category icons. Clicking the active category or
        /// "All" goes back to all portals, and any change scrolls to the top.
        /// </summary>
        private static void FilterBar()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Show:", _sortLabel, GUILayout.Height(SortHeight));
            for (int c = 0; c < 9; c++)
            {
                bool on = _catFilter == c;
                Rect r = GUILayoutUtility.GetRect(GUIContent.none, _sortText, GUILayout.Height(SortHeight), GUILayout.ExpandWidth(true));
                if (Board(r, c == 0 ? "All" : "", _sortText, on ? "sort-on" : "sort", c))
                {
                    _catFilter = on || c == 0 ? 0 : c;
                    _scroll = Vector2.zero;
                }
                if (c > 0 && Event.current.type == EventType.Repaint)
                {
                    // Icon at most 20 units, smaller on a shorter board, centred in it.
                    float s = Mathf.Min(CatSize, r.height - 8f);
                    GUI.DrawTexture(new Rect(r.center.x - s / 2f, r.center.y - s / 2f, s, s), _catIcons[c], ScaleMode.ScaleToFit, true);
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Personal favourites get a silver star. Shared ones get a gold star 1.2 times the size
        /// over a glow that pulses with a period of about 2.1 s. Others get an empty star.
        /// </summary>
        private static void DrawStar(Rect star, PortalClient.FavState state)
        {
            switch (state)
            {
                case PortalClient.FavState.Personal:
                    GUI.DrawTexture(star, _starSilver, ScaleMode.ScaleToFit, true);
                    return;
                case PortalClient.FavState.Shared:
                {
                    Vector2 c = star.center;
                    float pulse = 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * 3f);
                    float glow = StarSize * (1.9f + 0.35f * pulse);
                    Color saved = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.55f + 0.45f * pulse);
                    GUI.DrawTexture(new Rect(c.x - glow / 2f, c.y - glow / 2f, glow, glow), _glow, ScaleMode.StretchToFill, true);
                    GUI.color = saved;
                    float s = StarSize * 1.2f;
                    GUI.DrawTexture(new Rect(c.x - s / 2f, c.y - s / 2f, s, s), _starOn, ScaleMode.ScaleToFit, true);
                    return;
                }
                default:
                    GUI.DrawTexture(star, _starOff, ScaleMode.ScaleToFit, true);
                    return;
            }
        }

        // A button drawn as a wooden board; with the pad the focus stands in for the hover.
        private static bool Board(Rect r, string text, GUIStyle textStyle, string kind, int index)
        {
            // Drawing happens only on Repaint. GUI.Button is called on every event, so IMGUI sees
            // the same control in each pass and reports the click.
            Event e = Event.current;
            if (e.type == EventType.Repaint)
            {
                bool hot = PortalPad.Active ? _boardFocus : r.Contains(e.mousePosition);
                DrawBoard(r, hot ? HoverKind(kind) : kind, index);
            }
            return GUI.Button(r, text, textStyle);
        }

        /// <summary>
        /// Three sort boards; the active one shows its direction in its caption.
        /// </summary>
        private static void SortBar()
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

        /// <summary>
        /// Biome counts as active for any mode other than Name and Distance, matching GetModel's
        /// default case. Clicking the active mode reverses it; another mode is chosen unreversed;
        /// either one scrolls to the top. key.Length serves as the board variant.
        /// </summary>
        private static void SortButton(string key, string mode, string activeText)
        {
            bool active = mode == key || (key == "Biome" && mode != "Name" && mode != "Distance");
            string caption = active ? activeText : key;
            if (Board(GUILayoutUtility.GetRect(Tmp(caption), _sortText, GUILayout.Height(SortHeight), GUILayout.ExpandWidth(true)),
                caption, _sortText, active ? "sort-on" : "sort", key.Length))
            {
                if (active)
                {
                    Prefs.SortReversed = !Prefs.SortReversed;
                }
                else
                {
                    Prefs.SortMode = key;
                    Prefs.SortReversed = false;
                }
                _scroll = Vector2.zero;
            }
        }

        /// <summary>
        /// Example: 1049.9 shows "1.0 km" and 994 shows "990 m".
        /// </summary>
        private static string DistanceText(PortalInfo p)
        {
            float d = Utils.DistanceXZ(p.Position, PortalClient.SourcePosition);
            if (d >= 1000f)
            {
                return (d / 1000f).ToString("0.0") + " km";
            }
            return (Mathf.RoundToInt(d / 10f) * 10) + " m";
        }

        /// <summary>
        /// Draws a foldable header and returns whether its rows are hidden. While filtering every
        /// group shows open and folding is off. The dragged group shows collapsed and faded.
        /// Movable groups get a handle at the left, and a press there starts a group drag when no
        /// favourite drag is on. The header button leaves rightW free at the right, returned in
        /// right.
        /// </summary>
        private static bool GroupHeader(string key, string title, bool movable, float rightW, out Rect h, out Rect right)
        {
            if (Event.current.type == EventType.Repaint)
            {
                GroupStarts.Add(_vis); // where this group's rows start
            }
            bool drag = _dragGroup == key;
            // A dragged group is always drawn collapsed, so the rectangles stay short during the
            // drag.
            bool collapsed = drag || (!_forceOpen && Prefs.IsCollapsed(key));
            GUIStyle style = movable ? _headerButtonH : _headerButton;
            h = GUILayoutUtility.GetRect(Tmp(title), style, GUILayout.ExpandWidth(true));
            right = new Rect(h.xMax - rightW - 6f, h.y, rightW, h.height);

            Event e = Event.current;
            Color saved = GUI.color;
            if (drag)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.35f);
            }
            float textLeft = h.x;
            if (movable)
            {
                Rect handle = new Rect(h.x, h.y, HandleW - 2f, h.height);
                if (e.type == EventType.MouseDown && e.button == 0 && _drag == null && handle.Contains(e.mousePosition))
                {
                    _dragGroup = key;
                    _groupDragY = e.mousePosition.y;
                    e.Use();
                }
                if (e.type == EventType.Repaint)
                {
                    DrawGrip(new Rect(h.x, h.y, ArrowSize, h.height));
                }
                textLeft += HandleW - 2f;
            }
            if (e.type == EventType.Repaint)
            {
                GUI.DrawTexture(new Rect(textLeft + 2f, h.y + (h.height - 12f) / 2f, 12f, 12f), collapsed ? _foldClosed : _foldOpen);
            }
            // The button keeps at least 40 units even when the right part is wide.
            float bw = Mathf.Max(40f, h.width - rightW - 8f);
            if (GUI.Button(new Rect(h.x, h.y, bw, h.height), title, style))
            {
                // The fold is left alone while filtering or dragging, so those passes do not
                // change the saved fold state.
                if (!_forceOpen && !drag)
                {
                    Prefs.SetCollapsed(key, !collapsed);
                }
            }
            GUI.color = saved;

            if (movable)
            {
                GroupTitles[key] = title;
            }
            return collapsed;
        }

        /// <summary>
        /// Three bars of 12 by 2, 5 apart, centred vertically.
        /// </summary>
        private static void DrawGrip(Rect r)
        {
            Color saved = GUI.color;
            GUI.color = new Color(0.85f, 0.75f, 0.55f, saved.a);
            for (int i = 0; i < 3; i++)
            {
                GUI.DrawTexture(new Rect(r.x + 2f, r.y + r.height / 2f - 6f + i * 5f, 12f, 2f), Texture2D.whiteTexture);
            }
            GUI.color = saved;
        }

        /// <summary>
        /// Records a movable group's full rectangle, from its header to the last drawn control, on
        /// Repaint for the drop computation.
        /// </summary>
        private static void EndMovable(string key, Rect h)
        {
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            float bottom = Mathf.Max(h.yMax, GUILayoutUtility.GetLastRect().yMax);
            GroupRects.Add(new KeyValuePair<string, Rect>(key, new Rect(h.x, h.y, h.width, bottom - h.y)));
        }

        /// <summary>
        /// Boxes 1..max, 25 apart and right aligned, with a "show" label before them. Returns the
        /// clicked number, or the old value when none was clicked.
        /// </summary>
        private static int CountSelector(Rect right, int value, int max)
        {
            float tx = right.xMax - max * 25f;
            if (Event.current.type == EventType.Repaint)
            {
                _smallLabel.Draw(new Rect(tx - 44f, right.y, 40f, right.height), Tmp("show"), false, false, false, false);
            }
            for (int i = 1; i <= max; i++)
            {
                Rect box = new Rect(tx + (i - 1) * 25f, right.y + (right.height - 22f) / 2f, 22f, 22f);
                if (Board(box, i.ToString(), _smallText, i == value ? "sort-on" : "sort", i))
                {
                    value = i;
                }
            }
            return value;
        }

        /// <summary>
        /// Matches the selector layout: max boxes of 25 plus 48 for the label.
        /// </summary>
        private static float CountSelectorWidth(int max)
        {
            return 48f + max * 25f;
        }

        /// <summary>
        /// Header with a 1..3 count selector; a new count goes to Prefs.BackCount.
        /// </summary>
        private static void BackGroup(Model m, ref int index, ref PortalInfo travel, ref PortalInfo toggle)
        {
            Rect h, right;
            bool collapsed = GroupHeader("BACK", "Back to", true, CountSelectorWidth(3), out h, out right);
            int n = CountSelector(right, Prefs.BackCount, 3);
            if (n != Prefs.BackCount)
            {
                Prefs.BackCount = n;
            }
            if (!collapsed)
            {
                for (int i = 0; i < m.Backs.Count; i++)
                {
                    // BackOpts was built with one entry per back portal, so the indexes line up.
                    Row(m.Backs[i], index++, ref travel, ref toggle, false, m.BackOpts[i]);
                }
            }
            EndMovable("BACK", h);
            GUILayout.Space(collapsed ? 2f : 6f);
        }

        /// <summary>
        /// The portal block is movable only while not filtering. It shows biome subgroups when the
        /// model has them, otherwise the sorted flat list.
        /// </summary>
        private static void PortalsBlock(Model m, ref int index, ref PortalInfo travel, ref PortalInfo toggle)
        {
            Rect h, right;
            bool collapsed = GroupHeader("PORTALS", m.AllTitle, !_filtering, 0f, out h, out right);
            if (!collapsed)
            {
                if (m.Biomes != null)
                {
                    foreach (BiomeGroup g in m.Biomes)
                    {
                        Group(g.Key, g.Title, g.Items, ref index, ref travel, ref toggle, 14f);
                    }
                }
                else
                {
                    foreach (PortalInfo p in m.Sorted)
                    {
                        Row(p, index++, ref travel, ref toggle);
                    }
                }
                // One portal or none (at most the one the player stands at) leaves nothing else to
                // show.
                if (!_filtering && m.All.Count <= 1)
                {
                    GUILayout.Label("No other portals yet.", _hint);
                }
            }
            else
            {
                // Folded rows still advance index, so the board variants of later rows do not
                // change when a group folds.
                index += m.All.Count;
            }
            EndMovable("PORTALS", h);
            GUILayout.Space(collapsed ? 2f : 6f);
        }

        /// <summary>
        /// Draws the groups in the saved order, skipping empty ones except the portal block, then
        /// handles a group drag. The drop position counts how many other groups the pointer has
        /// passed; on Repaint a line and a floating banner show it, and the release saves the new
        /// order.
        /// </summary>
        private static void MovableGroups(Model m, ref int index, ref PortalInfo travel, ref PortalInfo toggle)
        {
            Event e = Event.current;
            List<string> order = m.Order;
            if (e.type == EventType.Repaint)
            {
                GroupRects.Clear();
            }

            foreach (string key in order)
            {
                switch (key)
                {
                    case "BACK":
                        if (m.Backs.Count > 0)
                        {
                            BackGroup(m, ref index, ref travel, ref toggle);
                        }
                        break;
                    case "PORTALS":
                        PortalsBlock(m, ref index, ref travel, ref toggle);
                        break;
                    case "FAV":
                        if (m.Favs.Count > 0)
                        {
                            FavGroup(m.Favs, m.FavTitle, ref index, ref travel, ref toggle);
                        }
                        break;
                    case "TRIPS":
                        if (m.Known.Count > 0)
                        {
                            TripsGroup(m, ref index, ref travel, ref toggle);
                        }
                        break;
                    case "LAST":
                        if (m.Last.Count > 0)
                        {
                            LastGroup(m.Last, ref index, ref travel, ref toggle);
                        }
                        break;
                }
            }

            if (_dragGroup == null)
            {
                return;
            }
            if (e.type == EventType.MouseDrag || e.type == EventType.Repaint)
            {
                // The pointer is followed on drag and repaint events; other events keep the last
                // value.
                _groupDragY = e.mousePosition.y;
            }
            if (e.type == EventType.MouseDrag)
            {
                e.Use();
            }

            // Drop point: a group counts as passed once the cursor is below its middle (at most 60 down).
            List<KeyValuePair<string, Rect>> others = GroupRects.Where(kv => kv.Key != _dragGroup).ToList();
            // Example: other groups at y 0 (height 200) and y 210 (height 40) are passed at 60 and
            // 230, so a pointer at 100 gives position 1, between them.
            int position = others.Count(kv => kv.Value.y + Mathf.Min(kv.Value.height / 2f, 60f) < _groupDragY);
            if (e.type == EventType.Repaint && GroupRects.Count > 0)
            {
                Rect zone = GroupRects[0].Value;
                float y = others.Count == 0 ? zone.y
                    : position < others.Count ? others[position].Value.y - 2f
                    : others[others.Count - 1].Value.yMax + 1f;
                Color c = GUI.color;
                GUI.color = new Color(1f, 0.75f, 0.24f, 1f);
                GUI.DrawTexture(new Rect(zone.x, y - 1.5f, zone.width - 4f, 3f), Texture2D.whiteTexture);
                GUI.color = c;

                Rect banner = new Rect(zone.x + 12f, _groupDragY - 15f, zone.width - 20f, 30f);
                DrawBoard(banner, "row-hover", 1);
                DrawGrip(new Rect(banner.x + 4f, banner.y, ArrowSize, banner.height));
                GUI.DrawTexture(new Rect(banner.x + 24f, banner.y + (banner.height - 12f) / 2f, 12f, 12f), _foldOpen);
                string t; GroupTitles.TryGetValue(_dragGroup, out t);
                _headerButtonH.Draw(new Rect(banner.x + 6f, banner.y, banner.width - 6f, banner.height), Tmp(t ?? ""), false, false, false, false);
                string at = position < others.Count ? "before " + ShortTitle(others[position].Key) : "at the end";
                _distTag.Draw(banner, Tmp("drop: " + at), false, false, false, false);
            }

            if (e.rawType == EventType.MouseUp)
            {
                // The dragged key is removed and then inserted before the group at position, or
                // after the last group drawn. Keys in the saved order that were not drawn this
                // pass keep their places relative to the others.
                List<string> keys = order.Where(k => k != _dragGroup).ToList();
                int pos = position < others.Count ? keys.IndexOf(others[position].Key)
                    : others.Count > 0 ? keys.IndexOf(others[others.Count - 1].Key) + 1 : 0;
                keys.Insert(Mathf.Clamp(pos, 0, keys.Count), _dragGroup);
                Prefs.SetGroupOrder(keys);
                _dragGroup = null;
                e.Use();
            }
        }

        /// <summary>
        /// Header with the players button at its right; the button opens the players window. Under
        /// the header: a note when nobody is followed or no trips exist, then one row per trip.
        /// </summary>
        private static void TripsGroup(Model m, ref int index, ref PortalInfo travel, ref PortalInfo toggle)
        {
            Rect h, right;
            bool collapsed = GroupHeader("TRIPS", "Players' last trips", true, m.PlayersButtonW, out h, out right);
            Rect button = new Rect(right.x, right.y + (right.height - 24f) / 2f, right.width, 24f);
            if (Board(button, m.PlayersButton, _smallText, "sort", 7))
            {
                _playersOpen = true;
            }
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(new Rect(button.xMax - 18f, button.y + 7f, 10f, 10f), _foldOpenLight);
            }
            if (!collapsed)
            {
                if (m.Followed == 0)
                {
                    GUILayout.Label("You follow nobody. Click \"Players\" to choose.", _placeholder);
                }
                else if (m.Trips.Count == 0)
                {
                    GUILayout.Label("No trips yet.", _placeholder);
                }
                for (int i = 0; i < m.Trips.Count; i++)
                {
                    Row(m.Trips[i].Value, index++, ref travel, ref toggle, false, m.TripOpts[i]);
                }
            }
            EndMovable("TRIPS", h);
            GUILayout.Space(collapsed ? 2f : 6f);
        }

        /// <summary>
        /// Header with a 1..5 count selector saved to Prefs.LastBuiltCount, then the last built
        /// portals.
        /// </summary>
        private static void LastGroup(List<PortalInfo> last, ref int index, ref PortalInfo travel, ref PortalInfo toggle)
        {
            Rect h, right;
            bool collapsed = GroupHeader("LAST", "Last built", true, CountSelectorWidth(5), out h, out right);
            int n = CountSelector(right, Prefs.LastBuiltCount, 5);
            if (n != Prefs.LastBuiltCount)
            {
                Prefs.LastBuiltCount = n;
            }
            if (!collapsed)
            {
                foreach (PortalInfo p in last)
                {
                    Row(p, index++, ref travel, ref toggle);
                }
            }
            else
            {
                index += last.Count;
            }
            EndMovable("LAST", h);
            GUILayout.Space(collapsed ? 2f : 6f);
        }

        /// <summary>
        /// Short group names for the drop banner; any other key counts as the portal block.
        /// </summary>
        private static string ShortTitle(string key)
        {
            switch (key)
            {
                case "BACK": return "Back to";
                case "FAV": return "Favorites";
                case "TRIPS": return "Players' last trips";
                case "LAST": return "Last built";
                default: return "All portals";
            }
        }

        /// <summary>
        /// Whole units, rounded down. Example: 90 s gives "1 min ago" and 7200 gives "2 h ago".
        /// </summary>
        private static string Ago(float seconds)
        {
            if (seconds < 60f)
            {
                return "just now";
            }
            if (seconds < 3600f)
            {
                return string.Format("{0} min ago", Mathf.FloorToInt(seconds / 60f));
            }
            if (seconds < 86400f)
            {
                return string.Format("{0} h ago", Mathf.FloorToInt(seconds / 3600f));
            }
            return string.Format("{0} d ago", Mathf.FloorToInt(seconds / 86400f));
        }

        /// <summary>
        /// A stable colour per name, ignoring case: a base-31 string hash with the sign bit
        /// cleared, modulo eight. Example: "ab" hashes to 97 × 31 + 98 = 3105, and 3105 % 8 = 1.
        /// </summary>
        private static Color PlayerColor(string name)
        {
            int hash = 0;
            string lower = (name ?? "").ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                hash = hash * 31 + lower[i];
            }
            return PlayerColors[(hash & int.MaxValue) % PlayerColors.Length];
        }

        /// <summary>
        /// A foldable subgroup. Only its header sits in the indented horizontal layout, so the
        /// header shifts right while the rows stay full width.
        /// </summary>
        private static void Group(string key, string title, List<PortalInfo> items, ref int index, ref PortalInfo travel, ref PortalInfo toggle, float indent = 0f)
        {
            if (indent > 0f)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Space(indent);
            }
            Rect h, right;
            bool collapsed = GroupHeader(key, title, false, 0f, out h, out right);
            if (indent > 0f)
            {
                GUILayout.EndHorizontal();
            }
            if (!collapsed)
            {
                foreach (PortalInfo p in items)
                {
                    Row(p, index++, ref travel, ref toggle);
                }
            }
            else
            {
                index += items.Count;
            }
            GUILayout.Space(collapsed ? 2f : 6f);
        }

        /// <summary>
        /// Favourite rows with grips. A drag started in Row moves a favourite: the drop position
        /// counts the other favourites whose centre is above the pointer, a line and a floating row
        /// show it, and the release saves the new order.
        /// </summary>
        private static void FavGroup(List<PortalInfo> items, string title, ref int index, ref PortalInfo travel, ref PortalInfo toggle)
        {
            Rect h, right;
            bool collapsed = GroupHeader("FAV", title, true, 0f, out h, out right);
            Event e = Event.current;
            if (collapsed)
            {
                index += items.Count;
                EndMovable("FAV", h);
                GUILayout.Space(2f);
                return;
            }
            if (e.type == EventType.Repaint)
            {
                FavRects.Clear();
            }
            foreach (PortalInfo p in items)
            {
                Row(p, index++, ref travel, ref toggle, true);
            }
            if (_drag != null)
            {
                if (e.type == EventType.MouseDrag || e.type == EventType.Repaint)
                {
                    _dragMouseY = e.mousePosition.y;
                }
                if (e.type == EventType.MouseDrag)
                {
                    e.Use();
                }
                List<KeyValuePair<PortalInfo, Rect>> others = FavRects.Where(kv => kv.Key.Id != _drag.Id).ToList();
                // Example: other rows centred at 18, 56 and 94 with the pointer at 70: two are
                // above, so position 2.
                int position = others.Count(kv => kv.Value.center.y < _dragMouseY);
                if (e.type == EventType.Repaint && FavRects.Count > 0)
                {
                    float y = others.Count == 0 ? FavRects[0].Value.y
                        : position < others.Count ? others[position].Value.y - 2f
                        : others[others.Count - 1].Value.yMax + 1f;
                    Rect zone = FavRects[0].Value;
                    Color c = GUI.color;
                    GUI.color = new Color(1f, 0.75f, 0.24f, 1f);
                    GUI.DrawTexture(new Rect(zone.x, y - 1.5f, zone.width, 3f), Texture2D.whiteTexture);
                    GUI.color = c;
                    DrawRowVisual(new Rect(zone.x + 12f, _dragMouseY - RowHeight / 2f, zone.width - 12f, RowHeight), _drag, "row-hover", 1, true, null);
                }
                if (e.rawType == EventType.MouseUp)
                {
                    List<PortalInfo> order = items.Where(q => q.Id != _drag.Id).ToList();
                    order.Insert(Mathf.Clamp(position, 0, order.Count), _drag);
                    PortalClient.SetFavoriteOrder(order);
                    _drag = null;
                    e.Use();
                }
            }
            EndMovable("FAV", h);
            GUILayout.Space(6f);
        }

        /// <summary>
        /// Lays out one portal row and returns choices through travel and toggle. It takes the
        /// row's pad slot and may take the first pad focus, records favourite rectangles and hover,
        /// then handles in order: the dragged copy, a grip press, the right-click menu, the star,
        /// the current portal, and finally the button itself. Decor and tags are drawn over the
        /// board on Repaint.
        /// </summary>
        private static void Row(PortalInfo p, int index, ref PortalInfo travel, ref PortalInfo toggle, bool favRow = false, RowOpt opt = null)
        {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, _rowText, GUILayout.ExpandWidth(true), GUILayout.Height(RowHeight));
            r.width -= 4f;
            if (opt != null && opt.Inset > 0f)
            {
                r.x += opt.Inset;
                r.width -= opt.Inset * 2f;
            }
            Event e = Event.current;
            bool here = p.Id == PortalClient.SourceId;
            int vis = _vis++;
            if (_padInit && !here && e.type == EventType.Repaint)
            {
                _padFocus = vis; // the pad starts on the first row that is not this portal
                _padInit = false;
                _padScroll = true;
            }
            bool focused = PortalPad.Active && vis == _padFocus;
            if (focused && e.type == EventType.Repaint)
            {
                PadRow(p, r, vis);
            }
            // Grips only in the favourites group and only without a filter. slot reserves 20 units
            // for a grip or a lead icon.
            bool handle = favRow && !_filtering;
            bool slot = handle || (opt != null && opt.Lead != null);
            if (favRow && e.type == EventType.Repaint)
            {
                FavRects.Add(new KeyValuePair<PortalInfo, Rect>(p, r));
            }
            // Mouse hover is not recorded while the pad is in use; PadRow sets the hover then.
            if (e.type == EventType.Repaint && !PortalPad.Active && r.Contains(e.mousePosition))
            {
                _hovered = p;
            }
            float starX = r.x + 8f + (slot ? 20f : 0f);
            Rect star = new Rect(starX, r.y + (r.height - StarSize) / 2f, StarSize, StarSize);

            // The dragged favourite's own row shows faded and takes no input.
            if (favRow && _drag != null && _drag.Id == p.Id)
            {
                if (e.type == EventType.Repaint)
                {
                    Color saved = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.3f);
                    DrawRowVisual(r, p, here ? "here" : "row", index, handle, opt);
                    GUI.color = saved;
                }
                return;
            }
            if (handle && _dragGroup == null && e.type == EventType.MouseDown && e.button == 0
                && new Rect(r.x, r.y, 28f, r.height).Contains(e.mousePosition))
            {
                _drag = p;
                _dragMouseY = e.mousePosition.y;
                e.Use();
                return;
            }
            // The menu and the star are handled before the button and use the event, so the button
            // below does not travel as well.
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition))
            {
                if (e.button == 1)
                {
                    OpenMenu(p, MouseGui());
                    e.Use();
                }
                else if (e.button == 0 && star.Contains(e.mousePosition))
                {
                    toggle = p;
                    e.Use();
                }
            }

            // The portal the player stands at is drawn as a plain board, not a button. A left
            // press on it is used up, and it is chosen only as a link end.
            if (here)
            {
                if (e.type == EventType.Repaint)
                {
                    DrawRowVisual(r, p, "here", index, handle, opt);
                    if (focused)
                    {
                        DrawFocusFrame(r);
                    }
                }
                if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
                {
                    if (_pickEnd >= 0)
                    {
                        travel = p;
                    }
                    e.Use();
                }
                return;
            }

            if (opt != null && opt.Glow && e.type == EventType.Repaint)
            {
                DrawGlow(r);
            }
            // Only the focused row is drawn hot while the pad is active; the flag is cleared right
            // after.
            _boardFocus = focused;
            if (Board(r, Highlight(p.DisplayName), RowStyle(p, slot), opt?.Kind ?? "row", index))
            {
                travel = p;
            }
            _boardFocus = false;
            if (e.type == EventType.Repaint)
            {
                DrawRowDecor(r, p, handle, false, opt);
                if (focused)
                {
                    DrawFocusFrame(r);
                }
                // A special row's tag replaces the distance.
                if (opt != null && opt.Tag != null)
                {
                    _distTag.Draw(r, Tmp(opt.Tag), false, false, false, false);
                    return;
                }
                if (Prefs.SortMode == "Distance" || Plugin.RowDistance.Value)
                {
                    _distTag.Draw(r, Tmp(DistanceOf(p)), false, false, false, false);
                }
            }
        }

        /// <summary>
        /// Nine-sliced glow 8 units around the row. Its alpha pulses between 0.65 and 1 times the
        /// current alpha, with a period of about 3.1 s.
        /// </summary>
        private static void DrawGlow(Rect r)
        {
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * 2f);
            Color saved = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, (0.65f + 0.35f * pulse) * saved.a);
            _glowStyle.Draw(new Rect(r.x - 8f, r.y - 8f, r.width + 16f, r.height + 16f), GUIContent.none, false, false, false, false);
            GUI.color = saved;
        }

        /// <summary>
        /// Left padding of the name: 8 + 20 for a slot + 22 star + 8, plus 24 with a category icon.
        /// Example: a favourite with a category gives 8 + 20 + 22 + 8 + 24 = 82.
        /// </summary>
        private static int TextLeft(PortalInfo p, bool slot)
        {
            float left = 8f + (slot ? 20f : 0f) + StarSize + 8f;
            if (p.Category > 0)
            {
                left += 24f;
            }
            return (int)left;
        }

        /// <summary>
        /// One style per padding value, made on first use and reused.
        /// </summary>
        private static GUIStyle RowStyle(PortalInfo p, bool slot)
        {
            int left = TextLeft(p, slot);
            GUIStyle style;
            if (!RowStyles.TryGetValue(left, out style))
            {
                RowStyles[left] = style = new GUIStyle(_rowText) { padding = new RectOffset(left, 10, 0, 0) };
            }
            return style;
        }

        private static GUIStyle HereStyle(PortalInfo p, bool slot)
        {
            int left = TextLeft(p, slot);
            GUIStyle style;
            if (!HereStyles.TryGetValue(left, out style))
            {
                HereStyles[left] = style = new GUIStyle(_hereText) { padding = new RectOffset(left, 10, 0, 0) };
            }
            return style;
        }

        /// <summary>
        /// Draws everything on a row besides the board and the name: a colour bar at the left edge,
        /// the linked destination after the name when it fits, a grip or lead icon, the star and
        /// the category icon. For the current portal all of this is drawn at 40% alpha.
        /// </summary>
        private static void DrawRowDecor(Rect r, PortalInfo p, bool handle, bool here, RowOpt opt)
        {
            float x = r.x + 8f;
            Color saved = GUI.color;
            if (here)
            {
                GUI.color = new Color(saved.r, saved.g, saved.b, saved.a * 0.4f);
            }
            if (PortalColors.Has(p.Color))
            {
                Color g = GUI.color;
                Color c = PortalColors.Get(p.Color);
                GUI.color = new Color(c.r, c.g, c.b, g.a);
                GUI.DrawTexture(new Rect(r.x + 3f, r.y + 6f, 4f, r.height - 12f), Texture2D.whiteTexture);
                GUI.color = g;
            }
            PortalInfo to = PortalClient.LinkOf(p);
            if (to != null)
            {
                bool slot = handle || (opt != null && opt.Lead != null);
                // The arrow goes after the measured name. The free space ends 110 units from the
                // right when a tag or distance is shown, and the link is skipped when less than 40
                // units remain.
                float textW = (here ? HereStyle(p, slot) : RowStyle(p, slot)).CalcSize(Tmp(Highlight(p.DisplayName))).x;
                float ax = r.x + textW + 6f;
                float limit = r.xMax - ((opt != null && opt.Tag != null) || Prefs.SortMode == "Distance" || Plugin.RowDistance.Value ? 110f : 12f);
                if (ax + 40f < limit)
                {
                    Color g = GUI.color;
                    Color tint = PortalColors.Has(p.Color) ? PortalColors.Get(p.Color) : (Color)new Color32(255, 214, 140, 255);
                    GUI.color = new Color(tint.r, tint.g, tint.b, g.a);
                    GUI.DrawTexture(new Rect(ax, r.y + (r.height - 14f) / 2f, 14f, 14f), _arrowLink);
                    GUI.color = g;
                    _linkTag.Draw(new Rect(ax + 18f, r.y, limit - ax - 18f, r.height), Tmp(to.DisplayName), false, false, false, false);
                }
            }
            if (handle)
            {
                DrawGrip(new Rect(x, r.y, ArrowSize, r.height));
                x += 20f;
            }
            else if (opt != null && opt.Lead != null)
            {
                Rect lead = new Rect(x - 2f, r.y + (r.height - 20f) / 2f, 20f, 20f);
                Color g = GUI.color;
                GUI.color = new Color(opt.LeadTint.r, opt.LeadTint.g, opt.LeadTint.b, opt.LeadTint.a * g.a);
                GUI.DrawTexture(lead, opt.Lead, ScaleMode.ScaleToFit, true);
                GUI.color = g;
                if (!string.IsNullOrEmpty(opt.LeadText))
                {
                    _avatarText.Draw(lead, Tmp(opt.LeadText), false, false, false, false);
                }
                x += 20f;
            }
            DrawStar(new Rect(x, r.y + (r.height - StarSize) / 2f, StarSize, StarSize), PortalClient.GetFav(p));
            x += 28f;
            Texture2D icon = p.Category > 0 ? _catIcons[p.Category] : null;
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(x, r.y + (r.height - CatSize) / 2f, CatSize, CatSize), icon, ScaleMode.ScaleToFit, true);
            }
            GUI.color = saved;
        }

        /// <summary>
        /// Draws a row without a button, for the current portal and for the faded and floating
        /// copies of a dragged favourite.
        /// </summary>
        private static void DrawRowVisual(Rect r, PortalInfo p, string kind, int index, bool handle, RowOpt opt)
        {
            bool here = kind == "here";
            bool slot = handle || (opt != null && opt.Lead != null);
            DrawBoard(r, kind, index);
            DrawRowDecor(r, p, handle, here, opt);
            (here ? HereStyle(p, slot) : RowStyle(p, slot)).Draw(r, Tmp(Highlight(p.DisplayName)), false, false, false, false);
            if (here)
            {
                _hereTag.Draw(r, Tmp("you are here"), false, false, false, false);
                return;
            }
            if (opt != null && opt.Tag != null)
            {
                _distTag.Draw(r, Tmp(opt.Tag), false, false, false, false);
            }
        }

        private static bool _playersOpen;
        private const float PlayerRowH = 40f;

        /// <summary>
        /// Height is 70 at the top, then 46 per row (at least one), then 56, capped at the screen
        /// height less 80. Rows that do not fit are cut at the Done button. Example: 3 players give
        /// 70 + 138 + 56 = 264.
        /// </summary>
        private static Rect PlayersRect(int n)
        {
            float h = 70f + Mathf.Max(1, n) * (PlayerRowH + 6f) + 56f;
            h = Mathf.Min(h, ScreenH - 80f);
            return Centered(460f, h);
        }
        private static Rect PlayerRow(Rect pr, int i) { return new Rect(pr.x + 12f, pr.y + 66f + i * (PlayerRowH + 6f), pr.width - 24f, PlayerRowH); }
        private static Rect PlayersDone(Rect pr) { return new Rect(pr.x + 12f, pr.yMax - 50f, pr.width - 24f, 38f); }

        /// <summary>
        /// A click on a player writes the whole tracked set: the ticked players listed now with
        /// this one flipped, plus players tracked before who are not listed now, so they stay
        /// followed.
        /// </summary>
        private static void PlayersInput(Event ev)
        {
            List<KeyValuePair<string, bool>> known = _model != null ? _model.Known : PortalClient.KnownPlayers();
            Rect pr = PlayersRect(known.Count);
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                _playersOpen = false;
                ev.Use();
                return;
            }
            if (ev.type == EventType.MouseDown)
            {
                if (PlayersDone(pr).Contains(ev.mousePosition) || !pr.Contains(ev.mousePosition))
                {
                    _playersOpen = false;
                    ev.Use();
                    return;
                }
                for (int i = 0; i < known.Count; i++)
                {
                    Rect rr = PlayerRow(pr, i);
                    if (rr.yMax > PlayersDone(pr).y - 4f)
                    {
                        break;
                    }
                    if (rr.Contains(ev.mousePosition))
                    {
                        // Names compare without case, matching the lookup of earlier tracked names
                        // below.
                        HashSet<string> set = new HashSet<string>(known.Where(k => PortalClient.IsTracked(k.Key)).Select(k => k.Key), StringComparer.OrdinalIgnoreCase);
                        if (!set.Remove(known[i].Key))
                        {
                            set.Add(known[i].Key);
                        }
                        HashSet<string> tracked = Prefs.GetTracked();
                        if (tracked != null)
                        {
                            foreach (string n in tracked)
                            {
                                if (!known.Any(k => string.Equals(k.Key, n, StringComparison.OrdinalIgnoreCase)))
                                {
                                    set.Add(n); // an offline one from before stays ticked
                                }
                            }
                        }
                        Prefs.SetTracked(set);
                        break;
                    }
                }
                ev.Use();
                return;
            }
            if (ev.isMouse || ev.type == EventType.ScrollWheel)
            {
                ev.Use();
            }
        }

        /// <summary>
        /// Each row has a check box, a coloured disc with the initial, the name and an online dot.
        /// Rows are cut before the Done button, as in the input method.
        /// </summary>
        private static void DrawPlayers(Event ev)
        {
            List<KeyValuePair<string, bool>> known = _model != null ? _model.Known : PortalClient.KnownPlayers();
            Rect pr = PlayersRect(known.Count);
            DrawBoard(pr, "picker", 0);
            _pickerTitle.Draw(new Rect(pr.x + 16f, pr.y + 10f, pr.width - 32f, 26f), Tmp("Show trips of"), false, false, false, false);
            _placeholder.Draw(new Rect(pr.x + 16f, pr.y + 34f, pr.width - 32f, 22f), Tmp("Pick the players you want to follow. Only for you."), false, false, false, false);

            Rect done = PlayersDone(pr);
            for (int i = 0; i < known.Count; i++)
            {
                Rect rr = PlayerRow(pr, i);
                if (rr.yMax > done.y - 4f)
                {
                    break;
                }
                bool tracked = PortalClient.IsTracked(known[i].Key);
                bool hover = rr.Contains(Pointer(ev));
                DrawBoard(rr, hover ? "sort-hover" : "sort", i);
                Rect box = new Rect(rr.x + 10f, rr.y + (rr.height - 22f) / 2f, 22f, 22f);
                GUI.DrawTexture(box, _checkBox);
                if (tracked)
                {
                    GUI.DrawTexture(new Rect(box.x - 1f, box.y - 3f, 26f, 26f), _check);
                }
                Rect av = new Rect(box.xMax + 10f, rr.y + (rr.height - 24f) / 2f, 24f, 24f);
                Color saved = GUI.color;
                GUI.color = PlayerColor(known[i].Key);
                GUI.DrawTexture(av, _disc);
                GUI.color = saved;
                _avatarText.Draw(av, Tmp(known[i].Key.Substring(0, 1).ToUpperInvariant()), false, false, false, false);
                _playerName.Draw(new Rect(av.xMax + 10f, rr.y, rr.width - 160f, rr.height), Tmp(known[i].Key), false, false, false, false);
                bool online = known[i].Value;
                _distTag.Draw(rr, Tmp(online ? "online" : "offline"), false, false, false, false);
                // The status dot sits just left of the right-aligned status text, using its
                // measured width.
                float tw = _distTag.CalcSize(Tmp(online ? "online" : "offline")).x;
                GUI.color = online ? new Color32(110, 210, 90, 255) : new Color32(130, 120, 110, 255);
                GUI.DrawTexture(new Rect(rr.xMax - tw - 14f, rr.center.y - 4f, 9f, 9f), _disc);
                GUI.color = saved;
            }
            if (known.Count == 0)
            {
                _placeholder.Draw(new Rect(pr.x + 16f, pr.y + 70f, pr.width - 32f, 30f), Tmp("Nobody else is online right now."), false, false, false, false);
            }
            DrawBoard(done, done.Contains(Pointer(ev)) ? "close-hover" : "close", 0);
            _closeText.Draw(done, Tmp("Done"), false, false, false, false);
        }

        // --- The portal menu, opened with a right click. ---
        private static GUIStyle _linkTag;
        /// <summary>
        /// Bold italic hint shown above the list while a link end is being picked.
        /// </summary>
        private static GUIStyle _pickHint;
        private static GUIStyle _menuText;
        private static GUIStyle _keyText;
        private static Texture2D _arrowLink;
        private static Texture2D _arrowLinkBack;
        private static Texture2D _arrowSwap;
        /// <summary>
        /// Portal the menu is for; non-null means the menu is open.
        /// </summary>
        private static PortalInfo _menuFor;
        /// <summary>
        /// Where the menu was opened, in GUI units; MenuRect keeps it on screen.
        /// </summary>
        private static Vector2 _menuPos;
        private static readonly List<MenuItem> MenuItems = new List<MenuItem>();
        private const float MenuW = 320f;
        private const float MenuItemH = 34f;
        private const float MenuGap = 4f;
        private const float MenuTop = 64f;

        /// <summary>
        /// KeyCode lets an item fire from the keyboard while the menu is open; Key is the label
        /// drawn in its key box.
        /// </summary>
        private sealed class MenuItem
        {
            public string Text;
            public string Key;
            public string Dest; // shown after an arrow
            public KeyCode KeyCode;
            public Action Act;
        }

        /// <summary>
        /// Portal the player stands at, or null when none is known.
        /// </summary>
        private static PortalInfo SourcePortal { get { return PortalClient.Get(PortalClient.SourceId); } }

        /// <summary>
        /// Opens the link window from the portal the player stands at to the clicked one. If there
        /// is no such portal, or it is the clicked one, the clicked portal becomes From and To
        /// stays empty.
        /// </summary>
        private static void LinkFromHere(PortalInfo clicked)
        {
            if (clicked == null)
            {
                return;
            }
            PortalInfo from = SourcePortal;
            if (from == null || from.Id == clicked.Id)
            {
                OpenLinkDialog(clicked, null);
                return;
            }
            OpenLinkDialog(from, clicked);
        }

        // Pick one end's portal from the list or the map. 0 = the "from" end (the
        // one you walk into), 1 = the "to" end (the one you arrive at).
        private static int _pickEnd = -1;

        // Starts choosing where a portal leads, with the link window closed.
        public static void BeginPick(PortalInfo from)
        {
            // Opens the link window with from, then hides it and starts picking the To end. Escape
            // or B brings the window back.
            OpenLinkDialog(from, null);
            _linkOpen = false;
            _pickEnd = 1;
        }

        /// <summary>
        /// Sets the end being picked. Choosing the portal already at the other end is ignored, and
        /// picking goes on. A From pick gives the link that portal's colour when none was chosen.
        /// </summary>
        public static void PickTarget(PortalInfo p)
        {
            if (_pickEnd < 0 || p == null)
            {
                return;
            }
            PortalInfo other = _pickEnd == 0 ? _linkTo : _linkFrom;
            if (other != null && other.Id == p.Id)
            {
                return;
            }
            if (_pickEnd == 0)
            {
                _linkFrom = p;
                if (_linkColor == 0)
                {
                    _linkColor = p.Color; // the link takes the chosen portal's colour
                }
            }
            else
            {
                _linkTo = p;
            }
            _pickEnd = -1;
            _linkOpen = true;
        }

        /// <summary>
        /// Defaults: both directions, and the colour of From.
        /// </summary>
        private static void OpenLinkDialog(PortalInfo from, PortalInfo to)
        {
            CloseWindows();
            _linkFrom = from;
            _linkTo = to;
            _linkBoth = true;
            _linkColor = from != null ? from.Color : 0;
            _linkOpen = true;
        }

        public static void OpenColorWindow(PortalInfo p)
        {
            OpenRename(p); // the same window: colour and type are picked together
        }

        /// <summary>
        /// Builds the menu items for this portal: Travel unless it is where the player stands, Edit
        /// and Link with their keys, Remove link when a link exists, and a favourite step. Each
        /// action captures p.
        /// </summary>
        public static void OpenMenu(PortalInfo p, Vector2 pos)
        {
            if (p == null)
            {
                return;
            }
            CloseWindows();
            _menuFor = p;
            _menuPos = pos;
            MenuItems.Clear();
            PortalInfo here = SourcePortal;
            if (here == null || p.Id != here.Id)
            {
                MenuItems.Add(new MenuItem { Text = "Travel here", Act = () => PortalClient.TeleportTo(p) });
            }
            MenuItems.Add(new MenuItem { Text = "Edit portal...", Key = Plugin.RenameKey.Value.ToString(), KeyCode = Plugin.RenameKey.Value, Act = () => OpenRename(p) });
            MenuItems.Add(new MenuItem { Text = "Link...", Key = Plugin.LinkKey.Value.ToString(), KeyCode = Plugin.LinkKey.Value, Act = () => LinkFromHere(p) });
            PortalInfo to = PortalClient.LinkOf(p);
            if (to != null)
            {
                MenuItems.Add(new MenuItem { Text = "Remove link", Dest = to.DisplayName, Act = () => PortalClient.SetLink(p, null) });
            }
            PortalClient.FavState kind = PortalClient.GetFav(p);
            // The text says what a click does next: none becomes mine, mine becomes shared, shared
            // is removed.
            MenuItems.Add(new MenuItem
            {
                Text = kind == PortalClient.FavState.Personal ? "Favorite: shared"
                    : kind == PortalClient.FavState.None ? "Favorite: mine" : "Remove favorite",
                Act = () => PortalClient.ToggleFavorite(p)
            });
        }

        /// <summary>
        /// Example: 5 items give 64 + 5 × 38 + 8 = 262 units of height.
        /// </summary>
        private static Rect MenuRect()
        {
            float h = MenuTop + MenuItems.Count * (MenuItemH + MenuGap) + 8f;
            // Stay inside the screen (GUI units), wherever it was opened.
            float x = Mathf.Min(_menuPos.x + 4f, ScreenW - MenuW - 4f);
            float y = Mathf.Min(_menuPos.y, ScreenH - h - 4f);
            return new Rect(Mathf.Max(4f, x), Mathf.Max(4f, y), MenuW, h);
        }

        private static Rect MenuItemRect(Rect mr, int i)
        {
            return new Rect(mr.x + 12f, mr.y + MenuTop + i * (MenuItemH + MenuGap), mr.width - 24f, MenuItemH);
        }

        /// <summary>
        /// Escape closes. An item key fires its item, and a left press on an item runs it. In both
        /// cases the menu closes before the action runs. Any other press only closes the menu, and
        /// every press is used up.
        /// </summary>
        private static void MenuInput(Event ev)
        {
            Rect mr = MenuRect();
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                _menuFor = null;
                ev.Use();
                return;
            }
            if (ev.type == EventType.KeyDown && ev.keyCode != KeyCode.None)
            {
                foreach (MenuItem it in MenuItems)
                {
                    if (it.KeyCode == KeyCode.None || it.KeyCode != ev.keyCode)
                    {
                        continue;
                    }
                    _menuFor = null;
                    ev.Use();
                    it.Act();
                    return;
                }
            }
            if (ev.type == EventType.MouseDown)
            {
                _modalPress = true; // on any click: this window owns it
                for (int i = 0; i < MenuItems.Count; i++)
                {
                    if (ev.button != 0 || !MenuItemRect(mr, i).Contains(ev.mousePosition))
                    {
                        continue;
                    }
                    Action cmd = MenuItems[i].Act;
                    _menuFor = null;
                    ev.Use();
                    cmd();
                    return;
                }
                _menuFor = null; // a click anywhere else just shuts the menu
                ev.Use();
                return;
            }
            if (ev.isMouse || ev.type == EventType.ScrollWheel)
            {
                ev.Use();
            }
        }

        /// <summary>
        /// Draws the name and, when dest is set, an arrow and the destination after the measured
        /// name, clipped to the space left.
        /// </summary>
        private static void DrawLinkLabel(Rect r, GUIStyle style, string name, string dest)
        {
            style.Draw(r, Tmp(name), false, false, false, false);
            if (dest == null)
            {
                return;
            }
            float tx = r.x + style.CalcSize(Tmp(name)).x + 4f;
            Color g = GUI.color;
            GUI.color = new Color32(255, 214, 140, 255);
            GUI.DrawTexture(new Rect(tx, r.y + (r.height - 14f) / 2f, 14f, 14f), _arrowLink);
            GUI.color = g;
            _linkTag.Draw(new Rect(tx + 18f, r.y, Mathf.Max(10f, r.xMax - tx - 18f), r.height), Tmp(dest), false, false, false, false);
        }

        /// <summary>
        /// Title with the link arrow, a line about where the player is, then the items with their
        /// key boxes.
        /// </summary>
        private static void DrawMenu(Event ev)
        {
            Rect mr = MenuRect();
            DrawBoard(mr, "picker", 1);
            PortalInfo to = PortalClient.LinkOf(_menuFor);
            DrawLinkLabel(new Rect(mr.x + 14f, mr.y + 8f, mr.width - 28f, 26f), _pickerTitle, _menuFor.DisplayName, to?.DisplayName);
            PortalInfo here = SourcePortal;
            string at = here == null ? "" : here.Id == _menuFor.Id ? "You are here" : "You are at: " + here.DisplayName;
            _placeholder.Draw(new Rect(mr.x + 14f, mr.y + 34f, mr.width - 28f, 22f), Tmp(at), false, false, false, false);
            for (int i = 0; i < MenuItems.Count; i++)
            {
                Rect ir = MenuItemRect(mr, i);
                DrawBoard(ir, ir.Contains(Pointer(ev)) ? "row-hover" : "row", i);
                MenuItem it = MenuItems[i];
                if (it.Dest != null)
                {
                    DrawLinkLabel(new Rect(ir.x, ir.y, ir.width - 10f, ir.height), _menuText, it.Text, it.Dest);
                }
                else
                {
                    _menuText.Draw(ir, Tmp(it.Text), false, false, false, false);
                }
                if (!string.IsNullOrEmpty(it.Key))
                {
                    Rect key = new Rect(ir.xMax - 34f, ir.y + 6f, 24f, ir.height - 12f);
                    DrawBoard(key, "search", 0);
                    _keyText.Draw(key, Tmp(it.Key), false, false, false, false);
                }
            }
        }

        // --- Link two portals: both ends, direction, colour, Link / Cancel ---
        private static PortalInfo _linkFrom;
        /// <summary>
        /// With _linkFrom, the two ends of the link being made; either may be null until chosen.
        /// </summary>
        private static PortalInfo _linkTo;
        private static bool _linkOpen;
        /// <summary>
        /// True links both ways, false only From to To.
        /// </summary>
        private static bool _linkBoth = true;
        /// <summary>
        /// Colour index 0..8 applied on Link.
        /// </summary>
        private static int _linkColor;
        private static bool _modalPress; // this press belongs to a window, not to the map
        private const float LinkW = 560f;
        private const float LinkH = 440f;

        /// <summary>
        /// Centres a w by h rectangle on the GUI screen, rounded to whole units and never above y
        /// 10.
        /// </summary>
        private static Rect Centered(float w, float h) { return new Rect(Mathf.Round((ScreenW - w) / 2f), Mathf.Round(Mathf.Max(10f, (ScreenH - h) / 2f)), w, h); }
        private static Rect LinkRect() { return Centered(LinkW, LinkH); }
        /// <summary>
        /// From at y 76, To at y 160. The width leaves 154 on the right for Change: 560 - 82 - 22 -
        /// 154 = 302.
        /// </summary>
        private static Rect EndBox(Rect lr, int end)
        {
            return new Rect(lr.x + 82f, lr.y + (end == 0 ? 76f : 160f), lr.width - 82f - 22f - 154f, 36f);
        }
        private static Rect ChangeButton(Rect lr, int end)
        {
            Rect e = EndBox(lr, end);
            return new Rect(e.xMax + 8f, e.y, 146f, 36f);
        }
        private static Rect SwapButton(Rect lr)
        {
            Rect e = EndBox(lr, 0);
            return new Rect(e.x, e.yMax + 6f, e.width, 30f);
        }
        private static Rect DirRect(Rect lr, int i)
        {
            float bw = (lr.width - 44f - 8f) / 2f;
            return new Rect(lr.x + 22f + i * (bw + 8f), lr.y + 236f, bw, 36f);
        }
        /// <summary>
        /// Nine 28-unit discs, each centred in an equal cell across the inner width.
        /// </summary>
        private static Rect SwatchRect(Rect lr, int i)
        {
            float w = (lr.width - 44f) / 9f;
            return new Rect(lr.x + 22f + i * w + (w - 28f) / 2f, lr.y + 312f, 28f, 28f);
        }
        // Link / Cancel pair, wide and low
        private static Rect LinkButton(Rect lr, int i)
        {
            float bw = (lr.width - 44f - 8f) / 2f;
            return new Rect(lr.x + 22f + i * (bw + 8f), lr.yMax - 54f, bw, 38f);
        }

        /// <summary>
        /// Both ends set and different portals.
        /// </summary>
        private static bool LinkReady { get { return _linkFrom != null && _linkTo != null && _linkFrom.Id != _linkTo.Id; } }

        /// <summary>
        /// Writes the From link and colour; with both ways, also To back to From with the same
        /// colour. Then it shows a centre message and closes all windows.
        /// </summary>
        private static void DoLink()
        {
            if (!LinkReady)
            {
                return;
            }
            PortalClient.SetLink(_linkFrom, _linkTo);
            if (_linkFrom.Color != _linkColor)
            {
                PortalClient.SetColor(_linkFrom, _linkColor);
            }
            if (_linkBoth)
            {
                PortalClient.SetLink(_linkTo, _linkFrom);
                if (_linkTo.Color != _linkColor)
                {
                    PortalClient.SetColor(_linkTo, _linkColor);
                }
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, _linkBoth
                ? _linkFrom.DisplayName + " and " + _linkTo.DisplayName + " now lead to each other"
                : _linkFrom.DisplayName + " now leads to " + _linkTo.DisplayName);
            CloseWindows();
        }

        /// <summary>
        /// Change starts picking that end and hides the window. Swap needs a To end. The direction
        /// and colour boards set choices. Enter links unless key navigation is on. Every press is
        /// used up, and one outside the window closes it.
        /// </summary>
        private static void LinkInput(Event ev)
        {
            Rect lr = LinkRect();
            if (ev.type == EventType.KeyDown)
            {
                if (ev.keyCode == KeyCode.Escape)
                {
                    CloseWindows();
                    ev.Use();
                    return;
                }
                if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    if (!PortalPad.KeyNav)
                    {
                        DoLink();
                        ev.Use();
                        return;
                    }
                }
            }
            if (ev.type == EventType.MouseDown)
            {
                _modalPress = true;
                Vector2 m = ev.mousePosition;
                ev.Use();
                if (!lr.Contains(m))
                {
                    CloseWindows();
                    return;
                }
                for (int i = 0; i < 2; i++)
                {
                    if (ChangeButton(lr, i).Contains(m))
                    {
                        _pickEnd = i;
                        _linkOpen = false;
                        return;
                    }
                }
                if (SwapButton(lr).Contains(m) && _linkTo != null)
                {
                    PortalInfo keep = _linkFrom;
                    _linkFrom = _linkTo;
                    _linkTo = keep;
                    return;
                }
                for (int i = 0; i < 2; i++)
                {
                    if (DirRect(lr, i).Contains(m))
                    {
                        _linkBoth = i == 1;
                    }
                }
                for (int i = 0; i < 9; i++)
                {
                    if (SwatchRect(lr, i).Contains(m))
                    {
                        _linkColor = i;
                    }
                }
                if (LinkButton(lr, 0).Contains(m))
                {
                    DoLink();
                    return;
                }
                if (LinkButton(lr, 1).Contains(m))
                {
                    CloseWindows();
                }
                return;
            }
            if (ev.isMouse || ev.type == EventType.ScrollWheel)
            {
                ev.Use();
            }
        }

        /// <summary>
        /// Draws both ends with Change boards, Swap, direction, nine colours with names, and Link
        /// and Cancel. Link is faded until LinkReady.
        /// </summary>
        private static void DrawLink(Event ev)
        {
            Rect lr = LinkRect();
            Vector2 m = Pointer(ev);
            DrawBoard(lr, "picker", 0);
            _pickerTitle.Draw(new Rect(lr.x + 22f, lr.y + 12f, lr.width - 44f, 26f), Tmp("Link portal"), false, false, false, false);
            _placeholder.Draw(new Rect(lr.x + 22f, lr.y + 40f, lr.width - 44f, 22f), Tmp("Walking into \"From\" takes you straight to \"To\"."), false, false, false, false);
            for (int end = 0; end < 2; end++)
            {
                Rect e = EndBox(lr, end);
                _sortLabel.Draw(new Rect(lr.x + 22f, e.y, 60f, e.height), Tmp(end == 0 ? "From" : "To"), false, false, false, false);
                DrawBoard(e, "search", end);
                PortalInfo p = end == 0 ? _linkFrom : _linkTo;
                if (p != null)
                {
                    _menuText.Draw(e, Tmp(p.DisplayName), false, false, false, false);
                }
                else
                {
                    _placeholder.Draw(new Rect(e.x + 14f, e.y, e.width - 14f, e.height), Tmp("press Change... to choose"), false, false, false, false);
                }
                Rect ch = ChangeButton(lr, end);
                DrawBoard(ch, ch.Contains(m) ? "sort-hover" : "sort", end + 3);
                _sortText.Draw(ch, Tmp("Change..."), false, false, false, false);
            }
            Rect swap = SwapButton(lr);
            DrawBoard(swap, _linkTo != null && swap.Contains(m) ? "sort-hover" : "sort", 5);
            Color swapSaved = GUI.color;
            GUI.color = new Color32(255, 214, 140, 255);
            float sx = swap.center.x - 40f;
            GUI.DrawTexture(new Rect(sx, swap.y + 7f, 16f, 16f), _arrowSwap);
            GUI.color = swapSaved;
            _sortText.Draw(new Rect(sx + 18f, swap.y, 80f, swap.height), Tmp("Swap"), false, false, false, false);
            _sortLabel.Draw(new Rect(lr.x + 22f, lr.y + 210f, 200f, 22f), Tmp("Direction"), false, false, false, false);
            for (int i = 0; i < 2; i++)
            {
                Rect dr = DirRect(lr, i);
                bool dsel = _linkBoth == (i == 1);
                DrawBoard(dr, dsel ? "sort-on" : dr.Contains(m) ? "sort-hover" : "sort", i);
                _sortText.Draw(dr, Tmp(i == 0 ? "one way" : "both ways"), false, false, false, false);
            }
            _sortLabel.Draw(new Rect(lr.x + 22f, lr.y + 284f, lr.width - 44f, 22f), Tmp(_linkBoth ? "Colour of both portals" : "Colour of \"From\""), false, false, false, false);
            for (int i = 0; i < 9; i++)
            {
                Rect sr = SwatchRect(lr, i);
                DrawSwatch(sr, i, _linkColor == i, sr.Contains(m));
                _keyText.Draw(new Rect(sr.center.x - 30f, sr.yMax + 2f, 60f, 18f), Tmp(PortalColors.Names[i]), false, false, false, false);
            }
            for (int i = 0; i < 2; i++)
            {
                Rect lb = LinkButton(lr, i);
                bool ok = i == 1 || LinkReady;
                Color lsaved = GUI.color;
                if (!ok)
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.45f);
                }
                DrawBoard(lb, i == 0 ? ok && lb.Contains(m) ? "close-hover" : "close" : lb.Contains(m) ? "sort-hover" : "sort", i);
                _closeText.Draw(lb, Tmp(i == 0 ? "Link" : "Cancel"), false, false, false, false);
                GUI.color = lsaved;
            }
        }

        // The own-colour picker, drawn on top: a saturation/value square, a hue
        // bar and a preview.
        private static void DrawOwn(Event ev)
        {
            Rect or = OwnRect();
            Vector2 m = Pointer(ev);
            // A second dim layer darkens the edit window beneath.
            DimScreen();
            DrawBoard(or, "picker", 6);
            _pickerTitle.Draw(new Rect(or.x + 20f, or.y + 10f, or.width - 40f, 28f), Tmp("Your own colour"), false, false, false, false);

            EnsurePickerTextures();
            Rect sv = OwnSv(or);
            Rect hue = OwnHue(or);
            Color saved = GUI.color;
            GUI.color = new Color32(30, 20, 14, 255);
            GUI.DrawTexture(new Rect(sv.x - 2f, sv.y - 2f, sv.width + 4f, sv.height + 4f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(hue.x - 2f, hue.y - 2f, hue.width + 4f, hue.height + 4f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.DrawTexture(sv, _svTex);
            GUI.DrawTexture(hue, _hueTex);

            // Ring marker at the chosen saturation and value, black on light colours and white on
            // dark ones.
            Vector2 pos = new Vector2(sv.x + _pickS * sv.width, sv.y + (1f - _pickV) * sv.height);
            GUI.color = _pickV > 0.5f ? Color.black : Color.white;
            GUI.DrawTexture(new Rect(pos.x - 7f, pos.y - 7f, 14f, 14f), Art.RingSprite().texture);
            GUI.color = Color.white;
            // Hue marker: a white line with black edges across the bar.
            float ty = hue.y + _pickH / 0.999f * hue.height;
            GUI.DrawTexture(new Rect(hue.x - 4f, ty - 1.5f, hue.width + 8f, 3f), Texture2D.whiteTexture);
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(hue.x - 4f, ty - 2.5f, hue.width + 8f, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(hue.x - 4f, ty + 1.5f, hue.width + 8f, 1f), Texture2D.whiteTexture);

            Rect pv = OwnPreview(or);
            GUI.color = new Color32(30, 20, 14, 255);
            GUI.DrawTexture(new Rect(pv.x - 2f, pv.y - 2f, pv.width + 4f, pv.height + 4f), _disc);
            GUI.color = PickColor;
            GUI.DrawTexture(pv, _disc);
            GUI.color = saved;
            _placeholder.Draw(new Rect(pv.x + 8f, pv.yMax + 6f, 100f, 22f), Tmp("Preview"), false, false, false, false);

            for (int i = 0; i < 2; i++)
            {
                Rect ob = OwnButton(or, i);
                DrawBoard(ob, i == 0 ? ob.Contains(m) ? "close-hover" : "close" : ob.Contains(m) ? "sort-hover" : "sort", i + 2);
                _closeText.Draw(ob, Tmp(i == 0 ? "Use  (Enter)" : "Back  (Esc)"), false, false, false, false);
            }
        }

        /// <summary>
        /// A ring marks hover or selection, larger and brighter when selected. A colour with no
        /// value draws a dark disc with a slash; the slash rotates the GUI matrix, which is
        /// restored right after.
        /// </summary>
        private static void DrawSwatch(Rect r, int color, bool selected, bool hover)
        {
            Color saved = GUI.color;
            if (selected || hover)
            {
                float grow = selected ? 12f : 8f;
                GUI.color = selected ? new Color32(255, 235, 170, 255) : new Color32(220, 200, 160, 160);
                GUI.DrawTexture(new Rect(r.x - grow / 2f, r.y - grow / 2f, r.width + grow, r.height + grow), Art.RingSprite().texture);
            }
            if (PortalColors.Has(color))
            {
                GUI.color = PortalColors.Get(color);
                GUI.DrawTexture(r, _disc);
            }
            else
            {
                // No colour: a slashed disc.
                GUI.color = new Color32(70, 52, 38, 255);
                GUI.DrawTexture(r, _disc);
                GUI.color = new Color32(220, 200, 160, 255);
                Matrix4x4 keep = GUI.matrix;
                GUIUtility.RotateAroundPivot(-45f, r.center);
                GUI.DrawTexture(new Rect(r.x + 4f, r.center.y - 1f, r.width - 8f, 2f), Texture2D.whiteTexture);
                GUI.matrix = keep;
            }
            GUI.color = saved;
        }

        /// <summary>
        /// Runs on every event: boards and labels only on Repaint, but the name field on all events
        /// so typing works. While the own-colour picker is open the pointer is moved off screen so
        /// nothing below shows hover, and the field's result is thrown away so keys cannot change
        /// the name.
        /// </summary>
        private static void RenameWindow(Event ev)
        {
            if (_renameField == null)
            {
                _renameField = new GUIStyle(_searchStyle)
                {
                    fontSize = 18,
                    padding = new RectOffset(14, 70, 0, 0)
                };
                _renameCount = new GUIStyle(_placeholder) { alignment = TextAnchor.MiddleRight, padding = new RectOffset(0, 14, 0, 0) };
                _tileName = new GUIStyle(_sortText) { fontSize = 12, padding = new RectOffset(0, 0, 0, 0), wordWrap = false, clipping = TextClipping.Overflow };
            }
            Rect rr = RenameRect();
            Rect nr = RenameFieldRect(rr);
            Vector2 m = _ownOpen ? Nowhere : Pointer(ev);
            if (ev.type == EventType.Repaint)
            {
                DimScreen();
                DrawBoard(rr, "picker", 5);
                DrawBoard(nr, "search-on", 1);
                for (int c = 0; c < 9; c++)
                {
                    Rect tr = RenameTile(rr, c);
                    bool on = _renameCat == c;
                    DrawBoard(tr, on ? "sort-on" : tr.Contains(m) ? "sort-hover" : "sort", c);
                    if (c > 0)
                    {
                        GUI.DrawTexture(new Rect(tr.center.x - 12f, tr.y + 7f, 24f, 24f), _catIcons[c], ScaleMode.ScaleToFit, true);
                    }
                    else
                    {
                        _pickerX.Draw(new Rect(tr.x, tr.y + 1f, tr.width, 32f), Tmp("x"), false, false, false, false);
                    }
                    _tileName.Draw(new Rect(tr.x, tr.y + 36f, tr.width, 20f), Tmp(Categories.Names[c]), false, false, false, false);
                }
                // The own slot is ringed when the pending colour is a custom one, and its centre
                // then shows that colour inside the rainbow ring.
                bool custom = PortalColors.IsCustom(_renameColor);
                for (int i = 0; i < ColorSlots; i++)
                {
                    Rect cell = RenameSwatchCell(rr, i);
                    Rect box = SwatchIn(cell);
                    int sc = SlotColor(i);
                    bool hover = cell.Contains(m);
                    if (sc < 0)
                    {
                        if (custom || hover)
                        {
                            Color g = GUI.color;
                            GUI.color = custom ? new Color32(255, 235, 170, 255) : new Color32(220, 200, 160, 160);
                            float grow = custom ? 12f : 8f;
                            GUI.DrawTexture(new Rect(box.x - grow / 2f, box.y - grow / 2f, box.width + grow, box.height + grow), Art.RingSprite().texture);
                            GUI.color = custom ? PortalColors.Get(_renameColor) : (Color)new Color32(70, 52, 38, 255);
                            GUI.DrawTexture(new Rect(box.x + 7f, box.y + 7f, box.width - 14f, box.height - 14f), _disc);
                            GUI.color = g;
                        }
                        GUI.DrawTexture(box, Rainbow());
                    }
                    else
                    {
                        DrawSwatch(box, sc, _renameColor == sc, hover);
                    }
                    string special = sc < 0 ? "Own..." : PortalColors.Names[sc];
                    _tileName.Draw(new Rect(cell.x, box.yMax + 4f, cell.width, 18f), Tmp(special), false, false, false, false);
                }
                for (int i = 0; i < 2; i++)
                {
                    Rect bt = RenameButton(rr, i);
                    DrawBoard(bt, i == 0 ? bt.Contains(m) ? "close-hover" : "close" : bt.Contains(m) ? "sort-hover" : "sort", i);
                    _closeText.Draw(bt, Tmp(i == 0 ? "Save  (Enter)" : "Cancel  (Esc)"), false, false, false, false);
                }
            }
            GUI.SetNextControlName(RenameControl);
            string typed = GUI.TextField(nr, _renameText ?? "", NameChars, _renameField);
            if (!_ownOpen)
            {
                _renameText = typed;
            }
            // Focus is set only on Repaint, and not with a pad, where the name is typed through
            // the game's text box.
            if (_renameFocus && !_ownOpen && !PortalPad.PadInput && ev.type == EventType.Repaint)
            {
                GUI.FocusControl(RenameControl);
                _renameFocus = false;
            }
            if (ev.type == EventType.Repaint)
            {
                _renameCount.Draw(nr, Tmp((_renameText ?? "").Length + " / " + NameChars), false, false, false, false);
            }
            if (_ownOpen && ev.type == EventType.Repaint)
            {
                DrawOwn(ev);
            }
            // The edit window draws its own pad frame, because it is painted after the frame
            // DrawInner draws.
            if (ev.type == EventType.Repaint && PortalPad.PadInput && (_padWin == 7 || _padWin == 8)
                && _padWinFocus < PadTargets.Count && !PortalPad.RealTextInput())
            {
                DrawFocusFrame(PadTargets[_padWinFocus]);
            }
        }

        // The edit window alone, when it was opened at a portal with the map closed.
        private static void DrawRenameAlone()
        {
            // Used while the overlay is closed; the pad and input steps run as in DrawInner,
            // without the list.
            EnsureStyles();
            Event e = Event.current;
            if (e.type == EventType.Layout && !PortalPad.RealTextInput())
            {
                PortalInfo travel = null;
                PortalInfo toggle = null;
                PadStep(ref travel, ref toggle);
            }
            if (_renameFor == null)
            {
                return;
            }
            RenameInput(e);
            if (e.rawType == EventType.MouseUp)
            {
                _modalPress = false;
            }
            if (_renameFor != null)
            {
                RenameWindow(e);
            }
        }

        /// <summary>
        /// A 64 by 64 hue ring made once. Alpha fades over about one pixel at the outer edge and at
        /// 52% of the radius on the inside, and the hue follows the angle.
        /// </summary>
        private static Texture2D Rainbow()
        {
            if (_rainbow != null)
            {
                return _rainbow;
            }
            _rainbow = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color[] px = new Color[64 * 64];
            const float r = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = x - r, dy = y - r;
                    float rr = Mathf.Sqrt(dx * dx + dy * dy) / r;
                    float a = Mathf.Clamp01((1f - rr) * r) * Mathf.Clamp01((rr - 0.52f) * r);
                    Color c = Color.HSVToRGB((Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) + 1f) % 1f, 0.85f, 1f);
                    c.a = a;
                    px[y * 64 + x] = c;
                }
            }
            _rainbow.SetPixels(px);
            _rainbow.Apply();
            return _rainbow;
        }
        /// <summary>
        /// Covers the whole GUI screen with 35% black.
        /// </summary>
        private static void DimScreen()
        {
            Color saved = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(new Rect(0f, 0f, ScreenW, ScreenH), Texture2D.whiteTexture);
            GUI.color = saved;
        }

        // ---------------- "Edit portal": name, category and colour, one window ----

        private static PortalInfo _renameFor;
        /// <summary>
        /// Pending category 0..8 of the edit window; with _renameColor and _renameText it is
        /// written only by SaveRename.
        /// </summary>
        private static int _renameCat;
        private static int _renameColor;
        private static string _renameText = "";
        private static bool _ownOpen;
        private static GUIStyle _renameField;
        private static GUIStyle _renameCount;
        private static GUIStyle _tileName;
        private static Texture2D _rainbow;
        /// <summary>
        /// Unscaled time until which the TextInput patch keeps input from the game; 0 when idle.
        /// </summary>
        private static float _blockGameUntil;
        private const string RenameControl = "PortalerRename";
        private const float RenameW = 600f;
        private const float RenameH = 270f;
        private const int ColorSlots = 10; // no colour, own colour and the eight fixed colours
        /// <summary>
        /// Off-screen point used as the pad pointer when there is no target, so every hover test
        /// fails.
        /// </summary>
        private static readonly Vector2 Nowhere = new Vector2(-9999f, -9999f);
        private static Vector2 _padPoint = Nowhere;

        // Keeps the game's text input counted as visible while the edit window is
        // open, and shortly after it closed, so presses do not reach the player.
        [HarmonyPatch(typeof(TextInput), "Update")]
        private static class TextInput_Update
        {
            /// <summary>
            /// Reference to the text input's private m_visibleFrame field, read and set as a bool.
            /// </summary>
            private static readonly AccessTools.FieldRef<TextInput, bool> Visible = AccessTools.FieldRefAccess<TextInput, bool>("m_visibleFrame");

            /// <summary>
            /// Runs after the text input's own update. The block lasts until the deadline, and
            /// after it for as long as the left or right button stays down. Once neither holds, the
            /// deadline goes back to 0, so a later press is not blocked.
            /// </summary>
            private static void Postfix(TextInput __instance)
            {
                bool block = Time.unscaledTime < _blockGameUntil || (_blockGameUntil > 0f && (Input.GetMouseButton(0) || Input.GetMouseButton(1)));
                if (!block)
                {
                    _blockGameUntil = 0f;
                }
                if (_renameFor != null || block)
                {
                    // While a mouse button that closed the window is still down,
                    // the press must not come back as an attack or a use.
                    Visible(__instance) = true;
                }
            }
        }

        // Using a portal opens the edit window instead of the game's own tag
        // dialog; anything not known here goes to the game.
        [HarmonyPatch(typeof(TeleportWorld), "Interact")]
        private static class TeleportWorld_Interact
        {
            /// <summary>
            /// Returns true to let the game run its own interaction, or false with __result set to
            /// true once the edit window has opened. Only a plain press by the local player, at a
            /// place the player has access to, on a portal known to the client is taken over. Any
            /// exception falls back to the game.
            /// </summary>
            private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
            {
                try
                {
                    if (hold || alt || human != Player.m_localPlayer)
                    {
                        return true;
                    }
                    if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
                    {
                        return true;
                    }
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                    {
                        return true;
                    }
                    PortalInfo p = PortalClient.Get(view.GetZDO().m_uid);
                    if (p == null)
                    {
                        return true;
                    }
                    OpenRename(p);
                    __result = true;
                    return false;
                }
                catch
                {
                    return true;
                }
            }
        }
    }
}
