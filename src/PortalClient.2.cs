using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Portaler;

/// <summary>
/// The client side of the portal network. Activating a portal opens the large map with
/// every known portal pinned on it, and picking one teleports the player there.
/// While it's open:
///   - every portal is a pin with our own category icon, scaled up when it is being
///     previewed or sits under the cursor
///   - hovering a portal in the list pans and zooms the map to it and draws a line from
///     the portal we are standing in, returning to the old view afterwards
///   - walking away from the source portal or leaving the large map closes it
/// </summary>
public static class PortalClient
{
    public static List<PortalInfo> Portals = new List<PortalInfo>();
    public static HashSet<ZDOID> Favorites = new HashSet<ZDOID>();
    public static List<ZDOID> FavOrder = new List<ZDOID>();
    public static ZDOID SourceId { get; private set; } = ZDOID.None;
    public static bool Active { get; private set; }

    public static Vector3 SourcePosition =>
        _sourceTransform != null ? _sourceTransform.position : _sourcePos;

    // the server's word on whether vanilla's teleport rules apply; until it has
    // spoken, the local setting stands in
    public static bool Restricted
    {
        get => serverRestrictions ?? Plugin.VanillaRestrictions.Value;
    }

    public const string RpcList = "Portaler_List";
    public const string RpcFavs = "Portaler_Favs";
    public const string RpcShared = "Portaler_Shared";
    public const string RpcSettings = "Portaler_Settings";

    public const int MaxNameLength = 25;

    private const float LeaveDistance = 4f;
    private const float ForeignPinRadius = 4f;

    // null means no settings have arrived from the server yet
    private static bool? serverRestrictions;

    private static Transform _sourceTransform;
    private static Vector3 _sourcePos;
    private static float _activatedAt;
    private static float _exitDistance = 1f;

    private static bool _pinsDirty;
    private static Sprite _pinSprite;
    private static float _nextForeignScan;

    private static PortalInfo _renamePending;
    private static int _focusFrames;

    private static PortalInfo _hoverPortal;
    private static float _hoverSince;
    private static float _leftListAt;
    private static Canvas _mapCanvas;
    private static bool _saved;
    private static bool _returning;
    private static Vector3 _savedOffset;
    private static Vector3 _targetOffset;
    private static float _savedZoom;
    private static float _targetZoom;
    private static bool _moving;
    private static Vector3 _lastOffset;
    private static float _lastZoom;
    private static ZDOID _glowId = ZDOID.None;

    private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
    private static readonly Dictionary<Minimap.PinData, float> PinScale = new Dictionary<Minimap.PinData, float>();

    private static readonly FieldInfo InputFieldInfo = AccessTools.Field(typeof(TextInput), "m_inputField");
    private static readonly AccessTools.FieldRef<Minimap, Vector3> MapOffset =
        AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");

    public static void Register()
    {
        ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
        ZRoutedRpc.instance.Register<ZPackage>(RpcFavs, OnFavs);
        ZRoutedRpc.instance.Register<ZPackage>(RpcShared, OnShared);
        ZRoutedRpc.instance.Register<bool>(RpcSettings, (_, restricted) => serverRestrictions = restricted);

        serverRestrictions = null;
        Portals = new List<PortalInfo>();
        Favorites = new HashSet<ZDOID>();
        SharedFavorites = new HashSet<ZDOID>();
        Pins.Clear();
        Active = false;
    }
    private class RenameReceiver : TextReceiver
    {
        private readonly PortalInfo _portal;
        public RenameReceiver(PortalInfo p) => _portal = p;
        public string GetText() => _portal.Name ?? "";
        public void SetText(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length > MaxNameLength) text = text.Substring(0, MaxNameLength);
            if (text == (_portal.Name ?? "") || ZRoutedRpc.instance == null) return;
            string user = "";
            try { user = Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString(); } catch { }
            ZRoutedRpc.instance.InvokeRoutedRPC("Portaler_Rename", _portal.Id, text, user);
            foreach (var p in Portals)
            {
                if (p.Id == _portal.Id) p.Name = text;
            }
            _pinsDirty = true;
        }
    }

    public static void RequestList()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC("Portaler_RequestList");
        if (LocalPlayerId != 0) ZRoutedRpc.instance.InvokeRoutedRPC("Portaler_RequestFavs", LocalPlayerId);
    }

    private static void OnList(long sender, ZPackage pkg)
    {
        Portals = PortalInfo.ReadList(pkg);
        _pinsDirty = true;
    }

    private static void OnFavs(long sender, ZPackage pkg)
    {
        Favorites = ReadIds(pkg);
        SharedFavorites = ReadIds(pkg);
        FavOrder = new List<ZDOID>(ReadIdList(pkg));
    }

    private static List<ZDOID> ReadIdList(ZPackage pkg)
    {
        var list = new List<ZDOID>();
        if (pkg.GetPos() >= pkg.Size()) return list;
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) list.Add(pkg.ReadZDOID());
        return list;
    }

    /// Favorites in the saved order. New favorites not yet in the order sort
    /// alphabetically after the ordered ones
    public static List<PortalInfo> OrderedFavorites(IEnumerable<PortalInfo> from)
    {
        var fav = from.Where(IsFavorite).ToList();
        var rank = new Dictionary<ZDOID, int>();
        for (int i = 0; i < FavOrder.Count; i++)
        {
            if (!rank.ContainsKey(FavOrder[i])) rank[FavOrder[i]] = i;
        }
        return fav
            .OrderBy(p => rank.TryGetValue(p.Id, out var x) ? x : int.MaxValue)
            .ThenBy(p => p.DisplayName, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static void SetFavoriteOrder(List<PortalInfo> ordered)
    {
        FavOrder = ordered.Select(p => p.Id).ToList();
        if (ZRoutedRpc.instance == null || LocalPlayerId == 0) return;
        var pkg = new ZPackage();
        pkg.Write(FavOrder.Count);
        foreach (var id in FavOrder) pkg.Write(id);
        ZRoutedRpc.instance.InvokeRoutedRPC("Portaler_SetFavOrder", LocalPlayerId, pkg);
    }

    public static void SetCategory(PortalInfo p, int category)
    {
        if (p == null || ZRoutedRpc.instance == null) return;
        category = Categories.Clamp(category);
        // patch the local copy right away, so the icon changes without waiting for
        // the next list push
        foreach (var x in Portals) if (x.Id == p.Id) x.Category = category;
        p.Category = category;
        _pinsDirty = true;   // the category rides on the icon
        ZRoutedRpc.instance.InvokeRoutedRPC("Portaler_SetCategory", p.Id, category);
    }

    // ---------------------------------------------------------------------
    // Favorites
    // ---------------------------------------------------------------------

    /// One star, three states: unfavorited, your favorite, the shared favorite.
    /// Shared wins
    public enum FavState { None, Personal, Shared }

    public static HashSet<ZDOID> SharedFavorites = new HashSet<ZDOID>();

    private static void OnShared(long sender, ZPackage pkg) => SharedFavorites = ReadIds(pkg);

    private static HashSet<ZDOID> ReadIds(ZPackage pkg)
    {
        var set = new HashSet<ZDOID>();
        if (pkg.GetPos() >= pkg.Size()) return set;
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) set.Add(pkg.ReadZDOID());
        return set;
    }

    public static FavState GetFav(PortalInfo p)
    {
        if (SharedFavorites.Contains(p.Id)) return FavState.Shared;
        return Favorites.Contains(p.Id) ? FavState.Personal : FavState.None;
    }
    public static bool IsFavorite(PortalInfo p)
    {
        return GetFav(p) != FavState.None;
    }

    /// Queues a rename; the text box is opened on the next tick
    public static void BeginRename(PortalInfo p)
    {
        if (p != null) _renamePending = p;   // picked up on the next tick, after the list has closed
    }

    /// Opens vanilla's text box for the pending rename, then keeps nudging its input
    /// field for a few frames until it holds focus
    private static void UpdateRename()
    {
        if (_renamePending != null)
        {
            var p = _renamePending;
            _renamePending = null;
            if (TextInput.instance != null && !TextInput.IsVisible())
            {
                TextInput.instance.RequestText(new RenameReceiver(p), "Rename portal", MaxNameLength);
                _focusFrames = 15;
            }
        }
        if (_focusFrames <= 0) return;
        _focusFrames--;
        if (!TextInput.IsVisible())
        {
            _focusFrames = 0;
            return;
        }
        try
        {
            var field = InputFieldInfo?.GetValue(TextInput.instance) as Selectable;
            if (field == null) return;
            var isFocused = field.GetType().GetProperty("isFocused");
            if (isFocused != null && (bool)isFocused.GetValue(field, null)) { _focusFrames = 0; return; }
            var eventSystem = EventSystem.current;
            if (eventSystem != null) eventSystem.SetSelectedGameObject(field.gameObject);
            field.Select();
            field.GetType().GetMethod("ActivateInputField", System.Type.EmptyTypes)?.Invoke(field, null);
        }
        catch (System.Exception e)
        {
            _focusFrames = 0;
            Plugin.Log.LogWarning($"Could not focus rename box: {e.Message}");
        }
    }

    public static void ToggleFavorite(PortalInfo p)
    {
        if (ZRoutedRpc.instance == null || LocalPlayerId == 0) return;
        switch (GetFav(p))
        {
            case FavState.None:
                Favorites.Add(p.Id);
                if (!FavOrder.Contains(p.Id)) FavOrder.Add(p.Id);
                break;
            case FavState.Personal:
                Favorites.Remove(p.Id);
                SharedFavorites.Add(p.Id);
                break;
            default:
                SharedFavorites.Remove(p.Id);
                Favorites.Remove(p.Id);
                break;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC("Portaler_ToggleFav", LocalPlayerId, p.Id);
    }

    private static long LocalPlayerId =>
        Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

    // ---------------------------------------------------------------------
    // Open / close
    // ---------------------------------------------------------------------

    private static bool _sourceAllowAllItems = true;

    /// Opens the portal list from a portal the local player has just activated
    public static void Activate(TeleportWorld portal)
    {
        var nview = portal.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;
        if (Minimap.instance == null) return;

        SourceId = nview.GetZDO().m_uid;
        _sourceTransform = portal.transform;
        _sourcePos = portal.transform.position;
        _exitDistance = portal.m_exitDistance > 0 ? portal.m_exitDistance : 1f;
        _sourceAllowAllItems = portal.m_allowAllItems;
        _activatedAt = Time.time;
        Active = true;
        _pinsDirty = true;

        RequestList();
        Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        PortalUI.OnOpened();
    }

    public static void Deactivate(bool closeMap)
    {
        if (!Active) return;
        Active = false;

        // undo the preview zoom before the big map closes, so the next open starts from
        // where the player was, not wherever they hovered last
        if (_saved && Minimap.instance != null)
        {
            MapOffset(Minimap.instance) = _savedOffset;
            Minimap.instance.LargeZoom = _savedZoom;
        }
        _saved = false;
        _moving = false;
        _returning = false;
        StopGlow();
        SourceId = ZDOID.None;
        _sourceTransform = null;
        if (closeMap && Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
        {
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        }
    }

    public static void Tick()
    {
        if (_pinsDirty) RefreshPins();
        UpdateRename();
        if (Time.time >= _nextForeignScan)
        {
            _nextForeignScan = Time.time + 0.5f;
            CollectForeignPins();
        }

        if (!Active)
        {
            _hoverPortal = null;
            _hoverSince = 0f;
            StopGlow();
            _saved = false;
            FlowLine.Hide();
            return;
        }

        var player = Player.m_localPlayer;
        if (player == null || Minimap.instance == null) { Deactivate(false); return; }

        UpdateMapFocus();

        // the large map was closed some other way: give the mode switch a moment
        // after opening, then let go
        if (Time.time - _activatedAt > 0.3f && Minimap.instance.m_mode != Minimap.MapMode.Large)
        {
            Deactivate(false);
            return;
        }

        // the list is open for the portal, and the portal must be within reach
        if (_sourceTransform == null || Vector3.Distance(player.transform.position, _sourceTransform.position) > LeaveDistance)
            Deactivate(true);
    }

    /// Lifts a map object above the map by giving it its own Canvas that sorts
    /// `order` steps above the map's root canvas. 0 or less puts it back to the map
    public static void SetOnTop(GameObject go, int order)
    {
        if (go == null) return;
        var canvas = go.GetComponent<Canvas>();
        if (order <= 0)
        {
            if (canvas != null && canvas.overrideSorting) canvas.overrideSorting = false;
            return;
        }
        if (canvas == null) canvas = go.AddComponent<Canvas>();
        if (!canvas.overrideSorting) canvas.overrideSorting = true;
        int over = MapSortingOrder();
        if (canvas.sortingOrder != over + order) canvas.sortingOrder = over + order;
        var mapCanvas = _mapCanvas != null ? _mapCanvas.rootCanvas : null;
        if (mapCanvas != null && canvas.sortingLayerID != mapCanvas.sortingLayerID)
            canvas.sortingLayerID = mapCanvas.sortingLayerID;
    }

    private static int MapSortingOrder()
    {
        var mini = Minimap.instance;
        if (_mapCanvas == null && mini != null && mini.m_pinRootLarge != null)
            _mapCanvas = mini.m_pinRootLarge.GetComponentInParent<Canvas>();
        var canvas = _mapCanvas != null ? _mapCanvas.rootCanvas : null;
        return canvas != null ? canvas.sortingOrder : 0;
    }

    /// Scales our portal pins toward their target size: the previewed portal at the
    /// preview size, a pin under the cursor at the hover size, everything else at 1.
    /// The size eases with an exponential lerp, and while the list is open the pins
    /// and their names are lifted above the map
    public static void ScalePins()
    {
        var mini = Minimap.instance;
        if (mini == null) return;

        bool largeMap = mini.m_mode == Minimap.MapMode.Large;
        bool over = largeMap && Active;
        Vector2 cursor = ZInput.pointerPosition;
        if (_mapCanvas == null && mini.m_pinRootLarge != null)
            _mapCanvas = mini.m_pinRootLarge.GetComponentInParent<Canvas>();
        Camera cam = _mapCanvas != null && _mapCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? _mapCanvas.worldCamera : null;

        float a = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f);
        foreach (var kv in Pins)
        {
            var pin = kv.Value;
            if (pin == null || pin.m_uiElement == null) continue;

            float target = 1f;
            if (largeMap && Active)
            {
                // the previewed portal takes precedence over the hover size
                if (kv.Key == _glowId) target = Plugin.PinSizePreview.Value;
                else if (RectTransformUtility.RectangleContainsScreenPoint(pin.m_uiElement, cursor, cam))
                    target = Plugin.PinSizeHover.Value;
            }
            else if (largeMap && RectTransformUtility.RectangleContainsScreenPoint(pin.m_uiElement, cursor, cam))
                target = Plugin.PinSizeHover.Value;

            if (!PinScale.TryGetValue(pin, out float cur) || cur <= 0f) cur = 1f;
            cur = Mathf.Lerp(cur, target, a);
            if (Mathf.Abs(cur - target) < 0.005f) cur = target;
            PinScale[pin] = cur;

            pin.m_uiElement.localScale = new Vector3(cur, cur, 1f);
            var name = pin.m_NamePinData?.PinNameGameObject;
            if (name != null) name.transform.localScale = new Vector3(cur, cur, 1f);

            // pin first, name right above it; the previewed one above all others
            bool glowing = kv.Key == _glowId;
            SetOnTop(pin.m_uiElement.gameObject, over ? (glowing ? 12 : 10) : 0);
            if (name != null) SetOnTop(name, over ? (glowing ? 13 : 11) : 0);

            // keep the icon at full white while the list is open instead of vanilla's tint
            if (over && pin.m_iconElement != null && pin.m_iconElement.color != Color.white)
                pin.m_iconElement.color = Color.white;
        }
    }

    /// What the map does while the list is up. Hovering a portal in the list pans and
    /// zooms to it and draws a line from the source portal. Moving off the list waits
    /// a moment and then goes back to the view from before
    private static void UpdateMapFocus()
    {
        var mini = Minimap.instance;
        if (!Plugin.HoverShowsMap.Value || mini.m_mode != Minimap.MapMode.Large)
        {
            FlowLine.Hide();
            return;
        }

        var player = Player.m_localPlayer;
        var over = PortalUI.HoveredPortal;

        // the player moved the map by hand since our last frame: the view is theirs
        // now, so don't snap it back
        if (_saved && over == null)
        {
            if ((MapOffset(mini) - _lastOffset).sqrMagnitude > 1f || Mathf.Abs(mini.LargeZoom - _lastZoom) > 0.0001f)
            { _saved = false; _moving = false; _returning = false; }
        }

        if (over != null)
        {
            _leftListAt = 0f;
            if (_hoverPortal == null || over.Id != _hoverPortal.Id)
            {
                _hoverPortal = over;
                _hoverSince = Time.unscaledTime;
            }

            if (Time.unscaledTime - _hoverSince >= Plugin.HoverDelay.Value && _glowId != over.Id)
            {
                if (!_saved)
                {
                    _saved = true;
                    _savedOffset = MapOffset(mini);
                    _savedZoom = mini.LargeZoom;
                }
                // the map offset is relative to the player
                _targetOffset = over.Position - player.transform.position;

                // zoom in to the configured view width, but never out from where it is
                var df = Mathf.Max(1f, mini.m_textureSize * mini.m_pixelSize);
                float zoom = Mathf.Clamp(Plugin.HoverZoomMeters.Value / df, mini.m_minZoom, mini.m_maxZoom);
                _targetZoom = Mathf.Min(mini.LargeZoom, zoom);
                _moving = true;
                _returning = false;

                SetGlow(over.Id);
            }
        }
        else
        {
            _hoverPortal = null;
            if (_saved && !_returning)
            {
                if (_leftListAt == 0f) _leftListAt = Time.unscaledTime;
                if (Time.unscaledTime - _leftListAt > Plugin.HoverReturnDelay.Value)
                {
                    StopGlow();
                    if (Plugin.HoverReturn.Value)
                    {
                        _targetOffset = _savedOffset;
                        _targetZoom = _savedZoom;
                        _moving = true;
                        _returning = true;
                    }
                    else
                    {
                        _saved = false;
                        _moving = false;
                    }
                }
            }
        }

        if (_moving)
        {
            float a = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 10f);
            var off = Vector3.Lerp(MapOffset(mini), _targetOffset, a);
            float zm = Mathf.Lerp(mini.LargeZoom, _targetZoom, a);
            if ((off - _targetOffset).sqrMagnitude < 0.25f && Mathf.Abs(zm - _targetZoom) < 0.0005f)
            {
                off = _targetOffset;
                zm = _targetZoom;
                _moving = false;
                if (_returning) { _returning = false; _saved = false; }
            }
            MapOffset(mini) = off;
            mini.LargeZoom = zm;
        }

        _lastOffset = MapOffset(mini);
        _lastZoom = mini.LargeZoom;

        var target = _glowId != ZDOID.None ? Portals.FirstOrDefault(p => p.Id == _glowId) : null;
        if (target != null && target.Id != SourceId && Plugin.HoverLine.Value)
            FlowLine.Show(mini, SourcePosition, target.Position);
        else
            FlowLine.Hide();
    }

    private static void SetGlow(ZDOID id)
    {
        StopGlow();
        _glowId = id;
    }

    private static void StopGlow()
    {
        _glowId = ZDOID.None;
    }

    // ---------------------------------------------------------------------
    // Pins placed by others
    // ---------------------------------------------------------------------

    private static readonly MinimapPins PinsField =
        new MinimapPins();

    // sprites WE put on pins, so our pins can be told from someone else's
    private static readonly HashSet<Sprite> OurSprites = new HashSet<Sprite>();

    // other pins standing right on a portal, hidden so they don't clash with ours
    private static readonly List<Minimap.PinData> HiddenForeign = new List<Minimap.PinData>();

    /// Collects the pins that are not ours but sit within a portal's footprint.
    /// Player, death, ping and shout pins are left alone
    private static void CollectForeignPins()
    {
        // rebuilt fully each scan
        HiddenForeign.Clear();
        if (Minimap.instance == null || Portals.Count == 0) return;
        var pins = PinsField.Get(Minimap.instance);
        if (pins == null) return;
        var ours = new HashSet<Minimap.PinData>(Pins.Values);
        foreach (var pin in pins)
        {
            if (pin == null || ours.Contains(pin) || OurSprites.Contains(pin.m_icon)) continue;
            if (pin.m_type == Minimap.PinType.Player || pin.m_type == Minimap.PinType.Death ||
                pin.m_type == Minimap.PinType.Ping || pin.m_type == Minimap.PinType.Shout) continue;
            foreach (var p in Portals)
            {
                if (Utils.DistanceXZ(p.Position, pin.m_pos) > ForeignPinRadius) continue;
                HiddenForeign.Add(pin);
                break;
            }
        }
    }

    public static void HideForeignPins()
    {
        foreach (var pin in HiddenForeign)
        {
            if (pin == null) continue;
            if (pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf)
                pin.m_uiElement.gameObject.SetActive(false);
            var name = pin.m_NamePinData?.PinNameGameObject;
            if (name != null && name.activeSelf) name.SetActive(false);
        }
    }

    public static bool IsPortalPin(Minimap.PinData pin) => pin != null && Pins.ContainsValue(pin);

    // ---------------------------------------------------------------------
    // Lookups for the other systems
    // ---------------------------------------------------------------------

    /// The portal at the saved return point, if any, unless it is the one we stand at
    public static PortalInfo BackPortal
    {
        get
        {
            var back = Prefs.GetBack();
            if (back == null) return null;
            PortalInfo best = null;
            float bestDist = 1.5f;
            foreach (var p in Portals)
            {
                float d = Utils.DistanceXZ(p.Position, back.Value);
                if (d < bestDist && Mathf.Abs(p.Position.y - back.Value.y) < 3f)
                {
                    bestDist = d;
                    best = p;
                }
            }
            return best != null && best.Id != SourceId ? best : null;
        }
    }

    public static IEnumerable<PortalInfo> Destinations =>
        Portals.Where(p => p.Id != SourceId);

    /// The most recently built portals
    public static List<PortalInfo> LastBuilt => Portals
        .Where(p => p.BuiltAt > 0).OrderByDescending(p => p.BuiltAt).Take(LastBuiltCount).ToList();
    public const int LastBuiltCount = 3;

    /// Map click → the destination nearest the click point in XZ, within the radius
    public static bool TryTeleportAtMapPoint(Vector3 worldPoint, float radius)
    {
        PortalInfo best = null;
        float bestDist = radius;
        foreach (var p in Destinations)
        {
            float d = Utils.DistanceXZ(p.Position, worldPoint);
            if (d <= bestDist)
            {
                bestDist = d;
                best = p;
            }
        }
        if (best == null) return false;
        TeleportTo(best);
        return true;
    }

    // ---------------------------------------------------------------------
    // Teleporting
    // ---------------------------------------------------------------------

    public static void TeleportTo(PortalInfo target)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;

        if (target.Id == SourceId)
        {
            player.Message(MessageHud.MessageType.Center, "You are already at this portal");
            return;
        }
        if (!Portals.Any(p => p.Id == target.Id))
        {
            player.Message(MessageHud.MessageType.Center, "This portal no longer exists");
            return;
        }

        if (Restricted && !PassesVanillaRules(player)) return;

        // step out in front of the target portal, the way vanilla does
        Vector3 dest = target.Position + target.Rotation * Vector3.forward * _exitDistance + Vector3.up;

        // remember where the player came from
        Prefs.SetBack(SourcePosition);

        Deactivate(true);
        player.TeleportTo(dest, target.Rotation, true);
        Plugin.Log.LogInfo($"Teleporting to {target.DisplayName}");
    }

    /// The conditions vanilla puts on going through a portal
    private static bool PassesVanillaRules(Player player)
    {
        var zone = ZoneSystem.instance;
        if (zone != null && zone.GetGlobalKey(GlobalKeys.NoPortals))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            return false;
        }
        if (zone != null && zone.GetGlobalKey(GlobalKeys.NoBossPortals))
        {
            // blocked while a boss is active
            bool active = (RandEventSystem.instance != null && !string.IsNullOrEmpty(RandEventSystem.instance.GetBossEvent()))
                          || zone.GetGlobalKey(GlobalKeys.activeBosses, out _);
            if (active) { player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss"); return false; }
        }
        if (!player.IsTeleportable(_sourceAllowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return false;
        }
        return true;
    }

    private static void RefreshPins()
    {
        if (Minimap.instance == null) return;
        _pinsDirty = false;

        foreach (var pin in Pins.Values) Minimap.instance.RemovePin(pin);
        Pins.Clear();
        PinScale.Clear();

        if (_pinSprite == null) _pinSprite = Art.PinSprite(0);

        foreach (var p in Portals)
        {
            var pin = Minimap.instance.AddPin(p.Position, Minimap.PinType.Icon4, p.DisplayName,
                false, false, 0L, default(Splatform.PlatformUserID));
            // OUR icon, by the portal's category, instead of vanilla's
            pin.m_icon = Art.PinSprite(p.Category);
            Pins[p.Id] = pin;
            OurSprites.Add(pin.m_icon);
        }
    }
}
