/*
 * Keeps the client-side view of the portal network and drives map-based travel from it. Server RPC
 * handlers fill the portal list, favourites, shared favourites, the restriction setting and recent
 * trips. Local edits change that state at once and also send a routed RPC. Entering or keying a
 * portal activates a session that opens the large map, and Tick runs every frame to rebuild pins,
 * animate hover previews and end the session. TeleportTo ends that session before moving the
 * player and any companions. DataVersion is bumped on every data change, so consumers can detect
 * stale views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Portaler
{
  public static class PortalClient
  {
    public const string RpcList = "Portaler_List";
    public const string RpcFavs = "Portaler_Favs";
    public const string RpcShared = "Portaler_Shared";
    public const string RpcSettings = "Portaler_Settings";
    public const string RpcTrips = "Portaler_Trips";

    /// <summary>
    /// Null until the server sends its setting, so the local config value applies until then.
    /// </summary>
    private static bool?   _serverRestrictions;

    public static bool Restricted => _serverRestrictions ?? Plugin.VanillaRestrictions.Value;

    /// <summary>
    /// Replaced wholesale by OnList, never edited in place by the server path, so references held
    /// elsewhere go stale after a refresh.
    /// </summary>
    public static List<PortalInfo>        Portals     = new List<PortalInfo>();
    /// <summary>
    /// Personal favourites. A portal also in SharedFavorites is reported as shared by GetFav.
    /// </summary>
    public static HashSet<ZDOID>          Favorites = new HashSet<ZDOID>();

    public static HashSet<ZDOID> SharedFavorites = new HashSet<ZDOID>();

    /// <summary>
    /// Id of the portal the current session started from. It is ZDOID.None outside a session, so
    /// Destinations then excludes nothing.
    /// </summary>
    public static ZDOID SourceId { get; private set; } = ZDOID.None;

    public static bool Active { get; private set; }

    /// <summary>
    /// The transform gives a live position. _sourcePos is the copy taken at activation and is used
    /// once the transform is gone.
    /// </summary>
    private static Transform _sourceTransform;
    private static Vector3   _sourcePos;
    /// <summary>
    /// Forward offset from the target portal used to place the arrival point. A portal value of
    /// zero or less falls back to 1.
    /// </summary>
    private static float     _exitDistance = 1f;
    /// <summary>
    /// Distance the player may walk from the source before the session closes. Activate sets it to
    /// 4 for walk-in sessions and 9 for key-opened ones.
    /// </summary>
    private static float _leaveDistance = LeaveDistance;
    private const float LeaveDistance = 4f;
    private const float LeaveDistanceWorld = 9f;

    public static Vector3 SourcePosition
      => _sourceTransform != null ? _sourceTransform.position : _sourcePos;

    /// <summary>
    /// Time.time at activation. Tick uses it for a 0.3 second grace before it checks the map mode.
    /// </summary>
    private static float _activatedAt;

    /// <summary>
    /// Portal id to the map pin this class created for it. RefreshPins rebuilds it from scratch.
    /// </summary>
    private static readonly Dictionary<ZDOID, Minimap.PinData>
      Pins = new Dictionary<ZDOID, Minimap.PinData>();
    private static bool         _pinsDirty;
    private static Sprite _pinSprite;
    /// <summary>
    /// Copied from the source portal. It feeds both the vanilla item check and the companion
    /// collection.
    /// </summary>
    private static bool _sourceAllowAllItems = true;
    /// <summary>
    /// Next Time.time at which CollectForeignPins may run. This throttles the full pin scan to twice
    /// a second.
    /// </summary>
    private static float _nextForeignScan;

    /// <summary>
    /// Any other mod's or player's pin within this many metres (XZ) of a portal is collected for
    /// hiding.
    /// </summary>
    private const float ForeignPinRadius = 4f;
    /// <summary>
    /// Every sprite ever assigned to our pins. A pin carrying one of them is skipped by the foreign
    /// scan even if it is not in Pins.
    /// </summary>
    private static readonly HashSet<Sprite> OurSprites = new HashSet<Sprite>();

    private static readonly MinimapPins PinsField =
      new MinimapPins();

    private static Canvas _mapCanvas;

    /// <summary>
    /// Shared by the text input request and Rename, so a longer pasted name is truncated to the
    /// same limit.
    /// </summary>
    public const int MaxNameLength = 25;
    /// <summary>
    /// Set by BeginRename and consumed on the next Tick, so the input box opens from the frame loop
    /// rather than from inside a UI callback.
    /// </summary>
    private static PortalInfo _renamePending;
    /// <summary>
    /// Remaining frames in which UpdateRename keeps trying to focus the rename field.
    /// </summary>
    private static int _focusFrames;

    private static readonly Dictionary<ZDOID, PortalInfo> ById =
      new Dictionary<ZDOID, PortalInfo>();

    /// <summary>
    /// Incremented on every list, favourite, trip, link, colour, category or name change.
    /// </summary>
    public static int DataVersion { get; private set; }

    /// <summary>
    /// Personal ordering of favourites. Ids may repeat or name missing portals, and
    /// OrderedFavorites tolerates both.
    /// </summary>
    public static List<ZDOID>        FavOrder   = new List<ZDOID>();
    public static List<TripInfo>     Trips      = new List<TripInfo>();

    /// <summary>
    /// One friend's last trip as reported by the server. Its age keeps growing locally after
    /// receipt.
    /// </summary>
    public class TripInfo
    {
      public long PlayerId;
      public string Name;
      public ZDOID PortalId;
      public long AgeAtReceive;
      public float ReceivedAt;

      /// <summary>
      /// Server age plus local seconds since receipt. For example, AgeAtReceive 30 received at 100
      /// s, read at 112 s, gives 42.
      /// </summary>
      public float AgeSeconds
        => AgeAtReceive + (Time.realtimeSinceStartup - ReceivedAt);
    }

    /// <summary>
    /// Zero when no local player exists. Several senders use this as a guard so they never send a
    /// zero player id.
    /// </summary>
    private static long LocalPlayerId
      => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

    /// <summary>
    /// Registers the handlers and resets all received state, so a new connection never shows the
    /// previous server's portals, favourites or restriction setting.
    /// </summary>
    public static void Register()
    {
      ZRoutedRpc.instance.Register<ZPackage>(RpcList, OnList);
      ZRoutedRpc.instance.Register<ZPackage>(RpcFavs, OnFavs);
      ZRoutedRpc.instance.Register<ZPackage>(RpcShared, OnShared);
      ZRoutedRpc.instance.Register<bool>(
          RpcSettings, (_, restricted) => _serverRestrictions = restricted);
      ZRoutedRpc.instance.Register<ZPackage>(RpcTrips, OnTrips);
      Trips            = new List<TripInfo>();
      _serverRestrictions  = null;
      Portals        = new List<PortalInfo>();
      Favorites = new HashSet<ZDOID>();
      SharedFavorites  = new HashSet<ZDOID>();
      Pins.Clear();
      Active = false;
    }

    /// <summary>
    /// The favourites request carries the player id, so it is sent only once a local player exists.
    /// The list request goes out regardless.
    /// </summary>
    public static void RequestList()
    {
      if(ZRoutedRpc.instance == null)  return;
      ZRoutedRpc.instance.InvokeRoutedRPC(PortalServer.RpcRequestList);
      if(LocalPlayerId != 0)
        ZRoutedRpc.instance.InvokeRoutedRPC(PortalServer.RpcRequestFavs,
            LocalPlayerId);
    }

    /// <summary>
    /// Rebuilds the id index from the fresh list, and marks pins dirty so the next Tick recreates
    /// map pins with the new names and positions.
    /// </summary>
    private static void OnList(long sender, ZPackage pkg)
    {
      Portals = PortalInfo.ReadList(pkg);
      ById.Clear();
      foreach(PortalInfo p in Portals)
        ById[p.Id] = p;
      _pinsDirty = true;
      DataVersion++;
    }

    /// <summary>
    /// Returns null for ZDOID.None or any id not in the last received list.
    /// </summary>
    public static PortalInfo Get(ZDOID id)
      => id != ZDOID.None && ById.TryGetValue(id, out PortalInfo p)
         ? p : null;

    /// <summary>
    /// Returns null when the portal is unlinked or its target no longer appears in the list.
    /// </summary>
    public static PortalInfo LinkOf(PortalInfo p)
      => p != null && p.IsLinked ? Get(p.LinkTarget) : null;

    /// <summary>
    /// Updates the local link first so the UI reflects it at once, then sends it. A null target
    /// sends ZDOID.None, which unlinks. Linking a portal to itself is ignored.
    /// </summary>
    public static void SetLink(PortalInfo from, PortalInfo to)
    {
      if(from == null || ZRoutedRpc.instance == null)  return;
      if(to != null && to.Id == from.Id)  return;
      from.LinkTarget = to != null ? to.Id : ZDOID.None;
      DataVersion++;
      ZRoutedRpc.instance.InvokeRoutedRPC(PortalServer.RpcSetLink,
          from.Id, to != null ? to.Id : ZDOID.None);
    }

    /// <summary>
    /// The colour is clamped before it is stored and sent, so the server receives the same value
    /// the client shows.
    /// </summary>
    public static void SetColor(PortalInfo p, int color)
    {
      if(p == null || ZRoutedRpc.instance == null)  return;
      p.Color = PortalColors.Clamp(color);
      DataVersion++;
      _pinsDirty = true;
      ZRoutedRpc.instance.InvokeRoutedRPC(
          PortalServer.RpcSetColor, p.Id, p.Color);
    }

    /// <summary>
    /// The package holds personal ids, then shared ids, then the order list, read in that sequence.
    /// Each part is read only if bytes remain, so a shorter package leaves later parts empty.
    /// </summary>
    private static void OnFavs(long sender, ZPackage pkg)
    {
      Favorites    = ReadIds(pkg);
      SharedFavorites  = ReadIds(pkg);
      FavOrder         = new List<ZDOID>(ReadIdList(pkg));
      DataVersion++;
    }

    private static List<ZDOID> ReadIdList(ZPackage pkg)
    {
      var list = new List<ZDOID>();
      // Returns an empty list when the package is already exhausted, rather than reading past its
      // end.
      if(pkg.GetPos() >= pkg.Size())  return list;
      int n = pkg.ReadInt();
      for(int i = 0; i < n; i++)  list.Add(pkg.ReadZDOID());
      return list;
    }

    /// <summary>
    /// Filters to favourites and sorts them by their first position in FavOrder. Favourites absent
    /// from FavOrder share rank int.MaxValue and fall to the end, sorted by name ignoring case. For
    /// example, with FavOrder [B, A, B] and favourites A, B, C, Zed: A gets rank 1 and B rank 0, so
    /// the result is B, A, then C and Zed by name.
    /// </summary>
    public static List<PortalInfo> OrderedFavorites(IEnumerable<PortalInfo> from)
    {
      List<PortalInfo> favs = from.Where(IsFavorite).ToList();
      var rank = new Dictionary<ZDOID, int>();
      for(int i = 0; i < FavOrder.Count; i++)
        if(!rank.ContainsKey(FavOrder[i]))  rank[FavOrder[i]] = i;
      return favs
          .OrderBy(p => rank.TryGetValue(p.Id, out int r) ? r : int.MaxValue)
          .ThenBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
          .ToList();
    }

    /// <summary>
    /// Replaces the order locally even when no connection or player exists, but only sends it when
    /// both are present. The package holds a count followed by that many ids.
    /// </summary>
    public static void SetFavoriteOrder(List<PortalInfo> ordered)
    {
      FavOrder = ordered.Select(p => p.Id).ToList();
      DataVersion++;
      if(ZRoutedRpc.instance == null || LocalPlayerId == 0)  return;
      var pkg = new ZPackage();
      pkg.Write(FavOrder.Count);
      foreach(ZDOID id in FavOrder)  pkg.Write(id);
      ZRoutedRpc.instance.InvokeRoutedRPC(PortalServer.RpcSetFavOrder,
          LocalPlayerId, pkg);
    }

    /// <summary>
    /// The same portal may exist as separate objects, so every list entry with the id is updated as
    /// well as the passed object.
    /// </summary>
    public static void SetCategory(PortalInfo p, int category)
    {
      if(p == null || ZRoutedRpc.instance == null)  return;
      category = Categories.Clamp(category);
      foreach(PortalInfo q in Portals)
        if(q.Id == p.Id)  q.Category = category;
      p.Category = category;
      _pinsDirty = true;
      DataVersion++;
      ZRoutedRpc.instance.InvokeRoutedRPC(PortalServer.RpcSetCategory,
          p.Id, category);
    }

    /// <summary>
    /// A standalone update of shared favourites only. Personal favourites and the order are left as
    /// they were.
    /// </summary>
    private static void OnShared(long sender, ZPackage pkg)
    {
      SharedFavorites = ReadIds(pkg);
      DataVersion++;
    }

    /// <summary>
    /// The package holds a count, then per trip: player id, name, portal id and age in seconds. All
    /// entries share one receive timestamp.
    /// </summary>
    private static void OnTrips(long sender, ZPackage pkg)
    {
      var list        = new List<TripInfo>();
      int n           = pkg.ReadInt();
      float now       = Time.realtimeSinceStartup;
      for(int i = 0; i < n; i++)
      {
        var t = new TripInfo();
        t.PlayerId      = pkg.ReadLong();
        t.Name          = pkg.ReadString();
        t.PortalId      = pkg.ReadZDOID();
        t.AgeAtReceive  = pkg.ReadLong();
        t.ReceivedAt    = now;
        list.Add(t);
      }
      Trips = list;
      DataVersion++;
    }

    private static string LocalPlayerName
      => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName()
                                      : "";

    /// <summary>
    /// Collects online player names case-insensitively, minus the local player. Any failure while
    /// reading the player list is swallowed and yields whatever was gathered so far.
    /// </summary>
    private static HashSet<string> OnlineNames()
    {
      var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      try
      {
        if(ZNet.instance != null)
          foreach(ZNet.PlayerInfo pl in ZNet.instance.GetPlayerList())
            if(!string.IsNullOrEmpty(pl.m_name))  names.Add(pl.m_name);
      }
      catch {}
      names.Remove(LocalPlayerName);
      return names;
    }

    /// <summary>
    /// Every entry is paired with true, since only online names are included.
    /// </summary>
    public static List<KeyValuePair<string, bool>> KnownPlayers()
    {
      return OnlineNames()
          .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
          .Select(x => new KeyValuePair<string, bool>(x, true))
          .ToList();
    }

    /// <summary>
    /// A null filter from Prefs means no filter is set, so every name counts as tracked.
    /// </summary>
    public static bool IsTracked(string name)
    {
      HashSet<string> filter = Prefs.GetTracked();
      return filter == null || filter.Contains(name);
    }

    /// <summary>
    /// Trips are ordered freshest first. A trip is dropped if it is the local player's, by id or by
    /// name; if its player is offline; if the name is filtered out; or if its portal is absent from
    /// the current list.
    /// </summary>
    public static List<KeyValuePair<TripInfo, PortalInfo>> TrackedTrips()
    {
      var result     = new List<KeyValuePair<TripInfo, PortalInfo>>();
      HashSet<string> online  = OnlineNames();
      foreach(TripInfo t in Trips.OrderBy(x => x.AgeSeconds))
      {
        if(t.PlayerId == LocalPlayerId)  continue;
        if(string.Equals(t.Name, LocalPlayerName,
                         StringComparison.OrdinalIgnoreCase))  continue;
        if(!online.Contains(t.Name ?? ""))  continue;
        if(!IsTracked(t.Name))  continue;
        PortalInfo p = Portals.FirstOrDefault(x => x.Id == t.PortalId);
        if(p == null)  continue;
        result.Add(new KeyValuePair<TripInfo, PortalInfo>(t, p));
      }
      return result;
    }

    private static HashSet<ZDOID> ReadIds(ZPackage pkg)
    {
      var set = new HashSet<ZDOID>();
      // Same end-of-package guard as ReadIdList, so missing sections decode as empty sets.
      if(pkg.GetPos() >= pkg.Size())  return set;
      int n = pkg.ReadInt();
      for(int i = 0; i < n; i++)  set.Add(pkg.ReadZDOID());
      return set;
    }

    public enum FavState { None, Personal, Shared }

    /// <summary>
    /// Shared takes precedence, so an id present in both sets reports Shared.
    /// </summary>
    public static FavState GetFav(PortalInfo p)
    {
      if(SharedFavorites.Contains(p.Id))  return FavState.Shared;
      if(Favorites.Contains(p.Id))  return FavState.Personal;
      return FavState.None;
    }

    public static bool IsFavorite(PortalInfo p) => GetFav(p) != FavState.None;

    /// <summary>
    /// A null portal leaves any pending rename untouched.
    /// </summary>
    public static void BeginRename(PortalInfo p)
    {
      if(p != null)  _renamePending = p;
    }

    /// <summary>
    /// Bridges the game's text input box to Rename. The box reads the current name as its starting
    /// text.
    /// </summary>
    private class RenameReceiver : TextReceiver
    {
      private readonly PortalInfo _portal;
      public RenameReceiver(PortalInfo p) { _portal = p; }

      public string GetText() => _portal.Name ?? "";
      public void SetText(string text) => Rename(_portal, text);
    }

    /// <summary>
    /// Opens at most one pending rename per call, and only when no input box is already showing. It
    /// then spends up to 15 frames giving the input field keyboard focus, through reflection on its
    /// private field. The loop stops early once the field reports isFocused, when the box closes,
    /// or on any exception, which is logged.
    /// </summary>
    private static void UpdateRename()
    {
      if(_renamePending != null)
      {
        PortalInfo p = _renamePending;
        _renamePending = null;
        if(TextInput.instance != null && !TextInput.IsVisible())
        {
          TextInput.instance.RequestText(new RenameReceiver(p),
              "Rename portal", MaxNameLength);
          _focusFrames = 15;
        }
      }

      if(_focusFrames > 0)
      {
        _focusFrames--;
        // Stops retrying as soon as the box is gone, so a cancelled rename does not keep grabbing
        // selection.
        if(!TextInput.IsVisible())  { _focusFrames = 0; return; }
        try
        {
          var selectable = InputFieldInfo?.GetValue(TextInput.instance)
                           as Selectable;
          if(selectable == null)  return;
          PropertyInfo prop = selectable.GetType().GetProperty("isFocused");
          if(prop != null && (bool)prop.GetValue(selectable, null))
          {
            _focusFrames = 0;
            return;
          }
          var es = EventSystem.current;
          if(es != null)
            es.SetSelectedGameObject(selectable.gameObject);
          selectable.Select();
          // ActivateInputField is looked up by name and skipped if the field type lacks it.
          selectable.GetType().GetMethod("ActivateInputField",
              Type.EmptyTypes)?.Invoke(selectable, null);
        }
        catch(Exception e)
        {
          _focusFrames = 0;
          Plugin.Log.LogWarning("Could not focus rename box: " + e.Message);
        }
      }
    }

    /// <summary>
    /// Trims the text and cuts it to 25 characters. It sends nothing when the result equals the
    /// current name or when there is no connection. The platform user id is sent with the rename.
    /// It is empty if it cannot be read.
    /// </summary>
    public static void Rename(PortalInfo portal, string text)
    {
      if(portal == null)  return;
      text = (text ?? "").Trim();
      if(text.Length > MaxNameLength)
        text = text.Substring(0, MaxNameLength);
      if(text == (portal.Name ?? "") || ZRoutedRpc.instance == null)  return;
      string user = "";
      try
      {
        user = PlatformManager.DistributionPlatform.LocalUser
            .PlatformUserID.ToString();
      }
      catch {}
      ZRoutedRpc.instance.InvokeRoutedRPC(PortalServer.RpcRename,
          portal.Id, text, user);
      // Local copies are updated after the send, so the pins and list show the new name before the
      // server's list arrives.
      foreach(PortalInfo x in Portals)
        if(x.Id == portal.Id)  x.Name = text;
      portal.Name = text;
      _pinsDirty = true;
      DataVersion++;
    }

    /// <summary>
    /// Cycles None → Personal → Shared → None locally. The server receives only a toggle for the
    /// id, so both sides must apply the same cycle. A new favourite is appended to FavOrder unless
    /// already there.
    /// </summary>
    public static void ToggleFavorite(PortalInfo p)
    {
      if(ZRoutedRpc.instance == null || LocalPlayerId == 0)  return;
      switch(GetFav(p))
      {
        case FavState.None:
          Favorites.Add(p.Id);
          if(!FavOrder.Contains(p.Id))  FavOrder.Add(p.Id);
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
      DataVersion++;
      ZRoutedRpc.instance.InvokeRoutedRPC(PortalServer.RpcToggleFav,
          LocalPlayerId, p.Id);
    }

    /// <summary>
    /// A linked portal teleports straight to its target. The source is set only for the duration of
    /// TeleportTo, so the exit distance and item rule come from this portal, then it is cleared. An
    /// unlinked portal, an unknown link, or a player already teleporting opens the map picker
    /// instead.
    /// </summary>
    public static void OnPortalEntered(TeleportWorld portal)
    {
      var nview = portal.GetComponent<ZNetView>();
      if(nview == null || !nview.IsValid())  return;

      PortalInfo target = LinkOf(Get(nview.GetZDO().m_uid));
      Player player = Player.m_localPlayer;
      if(target != null && player != null && !player.IsTeleporting())
      {
        SetSource(portal, nview);
        player.Message(MessageHud.MessageType.Center,
            "Travelling to " + target.DisplayName);
        TeleportTo(target);
        SourceId = ZDOID.None;
        _sourceTransform = null;
        return;
      }
      Activate(portal);
    }

    private static void SetSource(TeleportWorld portal, ZNetView nview)
    {
      SourceId          = nview.GetZDO().m_uid;
      _sourceTransform     = portal.transform;
      _sourcePos           = portal.transform.position;
      _exitDistance     = portal.m_exitDistance > 0f
                        ? portal.m_exitDistance : 1f;
      _sourceAllowAllItems = portal.m_allowAllItems;
    }

    /// <summary>
    /// Starts a selection session at this portal. It records the source, requests a fresh list,
    /// switches to the large map and notifies the UI. Nothing happens without a valid network view
    /// or a minimap. Sessions opened by key use the larger leave distance and skip the grave check.
    /// </summary>
    public static void Activate(TeleportWorld portal, bool fromWorldKey = false)
    {
      var nview = portal.GetComponent<ZNetView>();
      if(nview == null || !nview.IsValid())  return;
      if(Minimap.instance == null)  return;

      _leaveDistance = fromWorldKey ? LeaveDistanceWorld : LeaveDistance;
      SourceId          = nview.GetZDO().m_uid;
      _sourceTransform     = portal.transform;
      _sourcePos           = portal.transform.position;
      _exitDistance     = portal.m_exitDistance > 0f
                        ? portal.m_exitDistance : 1f;
      _sourceAllowAllItems = portal.m_allowAllItems;

      _activatedAt = Time.time;
      Active = true;
      _pinsDirty = true;
      RequestList();

      Minimap.instance.SetMapMode(Minimap.MapMode.Large);
      PortalUI.OnOpened();
      if(!fromWorldKey)  PortalUI.CheckGrave();
    }

    /// <summary>
    /// One decimal in invariant culture, separated by semicolons. For example, (12.34, 5, -7.06)
    /// becomes "12.3;5;-7.1".
    /// </summary>
    public static string PosText(Vector3 p)
      => p.x.ToString("0.#", Inv) + ";"
       + p.y.ToString("0.#", Inv) + ";"
       + p.z.ToString("0.#", Inv);

    /// <summary>
    /// Parses text from PosText and returns the nearest portal strictly within 2 metres. That
    /// tolerance absorbs the one-decimal rounding. Malformed text or no portal that close returns
    /// null.
    /// </summary>
    public static PortalInfo PortalAt(string posText)
    {
      if(string.IsNullOrEmpty(posText))  return null;
      string[] s = posText.Split(';');
      if(s.Length != 3
         || !float.TryParse(s[0], NumberStyles.Float, Inv, out float x)
         || !float.TryParse(s[1], NumberStyles.Float, Inv, out float y)
         || !float.TryParse(s[2], NumberStyles.Float, Inv, out float z))
        return null;
      var pos = new Vector3(x, y, z);
      PortalInfo best = null;
      float bestD = 2f;
      foreach(PortalInfo p in Portals)
      {
        float d = Vector3.Distance(p.Position, pos);
        if(d < bestD)  { bestD = d; best = p; }
      }
      return best;
    }

    /// <summary>
    /// Scans the minimap's pins for death pins and takes the first run of digits in each pin's name
    /// as its day. A name without digits counts as day 0. Ties go to the later pin in the list. It
    /// returns false only when no death pin exists, since day starts at -1.
    /// </summary>
    public static bool NewestGrave(out Vector3 pos, out int day)
    {
      pos = Vector3.zero;
      day = -1;
      List<Minimap.PinData> pins = Minimap.instance != null
                                   ? PinsField.Get(Minimap.instance) : null;
      if(pins == null)  return false;
      foreach(Minimap.PinData pin in pins)
      {
        if(pin == null || pin.m_type != Minimap.PinType.Death)  continue;
        int d = 0;
        Match m = Regex.Match(pin.m_name ?? "", @"\d+");
        if(m.Success)  int.TryParse(m.Value, out d);
        if(d < day)  continue;
        day = d;
        pos = pin.m_pos;
      }
      return day >= 0;
    }

    /// <summary>
    /// Restores the map view saved before a hover preview, clears all preview and source state, and
    /// shrinks the map only when asked and it is still large. Calling it again while inactive does
    /// nothing.
    /// </summary>
    public static void Deactivate(bool closeMap)
    {
      if(!Active)  return;
      Active = false;
      if(_saved && Minimap.instance != null)
      {
        MapOffset(Minimap.instance) = _savedOffset;
        Minimap.instance.LargeZoom  = _savedZoom;
      }
      _saved     = false;
      _moving    = false;
      _returning = false;
      StopGlow();
      SourceId           = ZDOID.None;
      _sourceTransform      = null;
      if(closeMap && Minimap.instance != null
         && Minimap.instance.m_mode == Minimap.MapMode.Large)
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
    }

    /// <summary>
    /// The per-frame driver. Pin rebuilds, rename handling and the throttled foreign-pin scan run
    /// even without a session. Outside a session it clears hover state and listens for world keys.
    /// During a session it ends the session if the player or map is gone, if the map leaves large
    /// mode after the 0.3 second grace, or if the player walks beyond the leave distance from the
    /// source.
    /// </summary>
    public static void Tick()
    {
      if(_pinsDirty)
      {
        Perf.Token pt = Perf.Begin();
        RefreshPins();
        Perf.End(Perf.Part.PinRefresh, pt);
      }
      UpdateRename();
      if(Time.time >= _nextForeignScan)
      {
        _nextForeignScan = Time.time + 0.5f;
        Perf.Token ft = Perf.Begin();
        CollectForeignPins();
        Perf.End(Perf.Part.PinScan, ft);
      }
      if(!Active)
      {
        _hoverPortal = null;
        _hoverSince      = 0f;
        StopGlow();
        _saved = false;
        FlowLine.Hide();
        WorldKeys();
        return;
      }

      Player player = Player.m_localPlayer;
      if(player == null || Minimap.instance == null)
      {
        Deactivate(false);
        return;
      }

      UpdateMapFocus();

      if(Time.time - _activatedAt > 0.3f
         && Minimap.instance.m_mode != Minimap.MapMode.Large)
      {
        Deactivate(false);
        return;
      }

      // A destroyed source transform also ends the session, and closes the map.
      if(_sourceTransform == null
         || Vector3.Distance(player.transform.position,
                             _sourceTransform.position) > _leaveDistance)
        Deactivate(true);
    }

    public static TeleportWorld LookedAtPortal()
    {
      Player p        = Player.m_localPlayer;
      GameObject hit = p != null ? p.GetHoverObject() : null;
      return hit != null ? hit.GetComponentInParent<TeleportWorld>() : null;
    }

    /// <summary>
    /// Returns false whenever a console, text box, menu, inventory or map is open, chat has focus,
    /// or the player is placing, teleporting or absent. Portal keys therefore never fire while
    /// typing or in menus.
    /// </summary>
    private static bool GameTakesKeys()
    {
      if(Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
         || InventoryGui.IsVisible() || Minimap.IsOpen())  return false;
      if(Chat.instance != null && Chat.instance.HasFocus())  return false;
      Player p = Player.m_localPlayer;
      return p != null && !p.InPlaceMode() && !p.IsTeleporting();
    }

    /// <summary>
    /// The portal awaiting a second link-key press to unlink, paired with _confirmUntil as its
    /// deadline.
    /// </summary>
    private static ZDOID _confirmUnlink = ZDOID.None;
    private static readonly FieldInfo InputFieldInfo =
      AccessTools.Field(typeof(TextInput), "m_inputField");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static float   _confirmUntil;

    /// <summary>
    /// Acts on the portal under the crosshair. The colour key opens the rename/edit UI. The link
    /// key on an unlinked portal starts a key-opened session in pick mode. On a linked portal, a
    /// first press arms removal for 3 seconds and a second press within that window unlinks. For
    /// example, presses at 10.0 s and 12.5 s unlink, while a second press at 13.5 s just re-arms.
    /// </summary>
    private static void WorldKeys()
    {
      bool link  = Input.GetKeyDown(Plugin.LinkKey.Value);
      bool color = Input.GetKeyDown(Plugin.ColorKey.Value);
      if(!link && !color)  return;
      if(!GameTakesKeys())  return;

      TeleportWorld tw = LookedAtPortal();
      var nview = tw != null ? tw.GetComponent<ZNetView>() : null;
      if(nview == null || !nview.IsValid())  return;
      PortalInfo p = Get(nview.GetZDO().m_uid);
      if(p == null)  return;
      Player player = Player.m_localPlayer;

      if(color)
      {
        PortalUI.OpenRename(p);
        return;
      }

      PortalInfo linked = LinkOf(p);
      if(linked == null)
      {
        Activate(tw, true);
        PortalUI.BeginPick(p);
        return;
      }
      if(_confirmUnlink == p.Id && Time.time < _confirmUntil)
      {
        SetLink(p, null);
        _confirmUnlink = ZDOID.None;
        player.Message(MessageHud.MessageType.Center,
            p.DisplayName + " is an open portal again");
      }
      else
      {
        _confirmUnlink = p.Id;
        _confirmUntil  = Time.time + 3f;
        player.Message(MessageHud.MessageType.Center,
            "Press " + Plugin.LinkKey.Value
            + " again to remove the link to " + linked.DisplayName);
      }
    }

    /// <summary>
    /// Returns the vanilla text unchanged for unknown portals. Otherwise it swaps the localized
    /// set-tag prompt for "Edit portal", then appends the link target if any and the link key hint.
    /// </summary>
    public static string HoverText(TeleportWorld tw, string vanilla)
    {
      var nview = tw != null ? tw.GetComponent<ZNetView>() : null;
      if(nview == null || !nview.IsValid())  return vanilla;
      PortalInfo p = Get(nview.GetZDO().m_uid);
      if(p == null)  return vanilla;

      string text = vanilla ?? "";
      if(Localization.instance != null)
      {
        string setTag = Localization.instance.Localize("$piece_portal_settag");
        if(!string.IsNullOrEmpty(setTag))
          text = text.Replace(setTag, "Edit portal");
      }
      PortalInfo linked = LinkOf(p);
      var sb = new System.Text.StringBuilder(text);
      if(linked != null)
        sb.Append("\n<color=#ffbe3c>Leads to: ")
          .Append(linked.DisplayName).Append("</color>");
      sb.Append("\n[<color=yellow><b>").Append(Plugin.LinkKey.Value)
        .Append("</b></color>] ")
        .Append(linked != null ? "Remove link" : "Link");
      return sb.ToString();
    }

    /// <summary>
    /// Finds the map's canvas once through the large pin root, then reads its root canvas's sorting
    /// order each call. It returns 0 when no canvas is found.
    /// </summary>
    private static int MapSortingOrder()
    {
      Minimap map = Minimap.instance;
      if(_mapCanvas == null && map != null && map.m_pinRootLarge != null)
        _mapCanvas = map.m_pinRootLarge.GetComponentInParent<Canvas>();
      Canvas root = _mapCanvas != null ? _mapCanvas.rootCanvas : null;
      return root != null ? root.sortingOrder : 0;
    }

    /// <summary>
    /// An order of zero or less drops any sorting override. A positive order draws the object that
    /// many steps above the map's root canvas, on the same sorting layer. Each property is written
    /// only when it differs, so repeated per-frame calls leave an unchanged canvas alone.
    /// </summary>
    public static void SetOnTop(GameObject go, int order)
    {
      if(go == null)  return;
      Canvas canvas = go.GetComponent<Canvas>();
      if(order <= 0)
      {
        if(canvas != null && canvas.overrideSorting)
          canvas.overrideSorting = false;
        return;
      }
      if(canvas == null)  canvas = go.AddComponent<Canvas>();
      if(!canvas.overrideSorting)
        canvas.overrideSorting  = true;
      int sorting = MapSortingOrder() + order;
      if(canvas.sortingOrder != sorting)
        canvas.sortingOrder = sorting;
      Canvas root = _mapCanvas != null ? _mapCanvas.rootCanvas : null;
      if(root != null && canvas.sortingLayerID != root.sortingLayerID)
        canvas.sortingLayerID = root.sortingLayerID;
    }

    public static PortalInfo HoveredPin { get; private set; }

    /// <summary>
    /// Current animated scale per pin. RefreshPins clears it because it is keyed by pin objects
    /// that get replaced.
    /// </summary>
    private static readonly Dictionary<Minimap.PinData, float> PinScale =
      new Dictionary<Minimap.PinData, float>();

    /// <summary>
    /// Runs over our pins each frame. It records the first pin under the pointer on the large map,
    /// applies the ring colour, and eases each pin and its label toward a target scale. During a
    /// session it also lifts pins above the map UI and forces icons to white. The previewed pin
    /// uses the preview size, a hovered pin the hover size, and everything else 1.
    /// </summary>
    public static void ScalePins()
    {
      Minimap map = Minimap.instance;
      if(map == null)  return;
      bool large     = map.m_mode == Minimap.MapMode.Large;
      bool choosing  = large && Active;
      Vector2 pos    = ZInput.pointerPosition;
      if(_mapCanvas == null && map.m_pinRootLarge != null)
        _mapCanvas = map.m_pinRootLarge.GetComponentInParent<Canvas>();
      // Screen-space overlay canvases hit-test without a camera, so the camera is passed only for
      // other render modes.
      Camera cam = _mapCanvas != null
                   && _mapCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                   ? _mapCanvas.worldCamera : null;
      // Frame-rate independent smoothing. At 60 fps, dt ≈ 0.0167 gives 1 − e^(−0.233) ≈ 0.21 of
      // the remaining gap per frame.
      float contentEase = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f);
      ZDOID hover = ZDOID.None;

      foreach(KeyValuePair<ZDOID, Minimap.PinData> kv in Pins)
      {
        Minimap.PinData data = kv.Value;
        if(data == null || data.m_uiElement == null)  continue;
        if(large && hover == ZDOID.None
           && RectTransformUtility.RectangleContainsScreenPoint(
                  data.m_uiElement, pos, cam))
          hover = kv.Key;
        PortalInfo info;
        ById.TryGetValue(kv.Key, out info);
        PortalVisuals.PinRing(data, PortalUI.ShownColor(info));

        float target = 1f;
        if(large && Active)
        {
          if(kv.Key == _glowId)
            target = Plugin.PinSizePreview.Value;
          else if(RectTransformUtility.RectangleContainsScreenPoint(
                      data.m_uiElement, pos, cam))
            target = Plugin.PinSizeHover.Value;
        }
        else if(large && RectTransformUtility.RectangleContainsScreenPoint(
                            data.m_uiElement, pos, cam))
        {
          target = Plugin.PinSizeHover.Value;
        }

        float lagging;
        PinScale.TryGetValue(data, out lagging);
        // A missing entry reads as 0, which is treated as the normal scale of 1.
        if(lagging <= 0f)  lagging = 1f;
        lagging = Mathf.Lerp(lagging, target, contentEase);
        // Snaps once within 0.005 so the lerp settles instead of creeping forever.
        if(Mathf.Abs(lagging - target) < 0.005f)  lagging = target;
        PinScale[data] = lagging;
        data.m_uiElement.localScale = new Vector3(lagging, lagging, 1f);
        GameObject nameGo = data.m_NamePinData?.PinNameGameObject;
        if(nameGo != null)
          nameGo.transform.localScale = new Vector3(lagging, lagging, 1f);

        bool glown = kv.Key == _glowId;
        // Pins sit at 10 and their labels one step higher at 11. The previewed pin and label go to
        // 12 and 13, keeping it above all others. Outside a session both return to normal sorting.
        SetOnTop(data.m_uiElement.gameObject, choosing
                                              ? (glown ? 12 : 10) : 0);
        if(nameGo != null)
          SetOnTop(nameGo, choosing ? (glown ? 13 : 11) : 0);
        if(choosing && data.m_iconElement != null
            && data.m_iconElement.color != Color.white)
          data.m_iconElement.color = Color.white;
      }
      HoveredPin = Get(hover);
    }

    /// <summary>
    /// Preview camera state. The saved view is restored on leave, the from and target values drive
    /// the current animation, and _returning marks an animation back to the saved view.
    /// </summary>
    private static float _savedZoom, _targetZoom;
    private static Vector3   _savedOffset, _targetOffset;
    private static bool    _moving;
    private static bool    _saved;
    private static bool    _returning;
    private static Vector3   _fromOffset;
    private static float    _fromZoom, _moveStart, _moveTime;
    /// <summary>
    /// Direct access to the minimap's private map offset field, which the preview animation reads
    /// and writes.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, Vector3>
      MapOffset = AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");

    private static PortalInfo _hoverPortal;
    private static float   _hoverSince;
    private static float   _leftListAt;
    private static ZDOID    _glowId = ZDOID.None;

    /// <summary>
    /// Map view as left at the end of the previous frame. Any difference at the next frame was
    /// caused by something else, such as the player panning.
    /// </summary>
    private static Vector3 _lastOffset;
    private static float   _lastZoom;

    /// <summary>
    /// Records the current view as the animation start. An instant move gets zero duration, and
    /// other moves get at least 0.05 seconds.
    /// </summary>
    private static void StartMove(Minimap map, Vector3 offset, float zoom,
      bool instant)
    {
      _targetOffset  = offset;
      _targetZoom    = zoom;
      _fromOffset    = MapOffset(map);
      _fromZoom      = map.LargeZoom;
      _moveStart     = Time.unscaledTime;
      _moveTime      = instant ? 0f : Mathf.Max(0.05f,
                          Plugin.HoverMoveSeconds.Value);
      _moving        = true;
    }

    /// <summary>
    /// Chooses a large-map view for previewing a trip. Targets beyond HoverMaxFitMeters are centred
    /// alone at the configured readable zoom and jumped to at once. Otherwise it fits a box with
    /// 150 m margin around the source and 400 m around the target. Here zoom × metersPerZoom is the
    /// visible height in metres, and the width needed is scaled by the aspect and the part of the
    /// screen the panel leaves free.
    /// </summary>
    private static void PreviewView(Minimap map, Vector3 from,
      Vector3 to, out Vector3 center, out float zoom, out bool instant)
    {
      float metersPerZoom
          = Mathf.Max(1f, map.m_textureSize * map.m_pixelSize);
      float readableZoom
          = Mathf.Clamp(
              Plugin.HoverZoomMeters.Value / metersPerZoom,
              map.m_minZoom, map.m_maxZoom);

      if(Utils.DistanceXZ(from, to) > Plugin.HoverMaxFitMeters.Value)
      {
        center = to;
        zoom   = readableZoom;
        instant   = true;
        return;
      }

      const float fromMargin = 150f;
      const float toMargin   = 400f;

      float minX = Mathf.Min(from.x - fromMargin,
                                  to.x   - toMargin);
      float maxX = Mathf.Max(from.x + fromMargin,
                                  to.x   + toMargin);
      float minZ = Mathf.Min(from.z - fromMargin,
                                  to.z   - toMargin);
      float maxZ = Mathf.Max(from.z + fromMargin,
                                  to.z   + toMargin);

      Rect mapRect = map.m_mapImageLarge != null
              ? map.m_mapImageLarge.rectTransform.rect
              : new Rect(0f, 0f, Screen.width, Screen.height);
      float viewAspect = mapRect.height > 0
                             ? mapRect.width / mapRect.height
                             : (float)Screen.width / Screen.height;
      // The panel is measured as PanelRight over screen width. visibleFraction never drops below
      // 0.3, so a very wide panel cannot force an extreme zoom-out.
      float panelFraction = Mathf.Clamp01(
          PortalUI.PanelRight / Mathf.Max(1f, Screen.width));
      float visibleFraction
          = Mathf.Max(0.3f, 1f - panelFraction);

      // Example: source (0,0) and target (1000,0) give x −150..1400 and z −400..400. With
      // metersPerZoom 10000, aspect 1.78 and panel 0.25, height needs 0.08 and width needs
      // 1550/13350 ≈ 0.116, so zoom is 0.116 before clamping.
      float zoomForHeight   = (maxZ - minZ) / metersPerZoom;
      float zoomForWidth =
          (maxX - minX) / (metersPerZoom * viewAspect * visibleFraction);
      zoom = Mathf.Clamp(
          Mathf.Max(zoomForHeight, zoomForWidth),
          map.m_minZoom, map.m_maxZoom);

      // Continuing the example, spanX ≈ 2065 m and panelMeters ≈ 258 m, so the centre x moves from
      // 625 to about 367 to offset the view by half the panel's share.
      float spanX       = zoom * metersPerZoom * viewAspect;
      float panelMeters = panelFraction * 0.5f * spanX;
      center = new Vector3((minX + maxX) * 0.5f - panelMeters, to.y,
                            (minZ + maxZ) * 0.5f);
      instant = false;
    }

    /// <summary>
    /// Animates map previews while the list is hovered. It saves the view the first time a preview
    /// starts and moves to the preview once a hover lasts HoverDelay. After leaving the list for
    /// HoverReturnDelay it either animates back or keeps the current view. It also draws a line
    /// from the source to the previewed portal. When the feature is off or the map is not large,
    /// only the line is hidden.
    /// </summary>
    private static void UpdateMapFocus()
    {
      Minimap map = Minimap.instance;
      if(!Plugin.HoverShowsMap.Value
         || map.m_mode != Minimap.MapMode.Large)
      {
        FlowLine.Hide();
        return;
      }
      Player player = Player.m_localPlayer;
      PortalInfo hovered = PortalUI.HoveredPortal;

      // If the view changed by itself while nothing is hovered, the player moved the map, so the
      // saved view is dropped and no snap-back happens.
      if(_saved && hovered == null
         && ((MapOffset(map) - _lastOffset).sqrMagnitude > 1f
             || Mathf.Abs(map.LargeZoom - _lastZoom) > 0.0001f))
      {
        _saved     = false;
        _moving    = false;
        _returning = false;
      }

      if(hovered != null)
      {
        _leftListAt = 0f;
        if(_hoverPortal == null || hovered.Id != _hoverPortal.Id)
        {
          _hoverPortal = hovered;
          _hoverSince  = Time.unscaledTime;
        }
        // Fires once per new target. The _glowId check stops the animation from restarting every
        // frame on the same portal.
        if(Time.unscaledTime - _hoverSince >= Plugin.HoverDelay.Value
           && _glowId != hovered.Id)
        {
          if(!_saved)
          {
            _saved       = true;
            _savedOffset = MapOffset(map);
            _savedZoom   = map.LargeZoom;
          }
          PreviewView(map, SourcePosition, hovered.Position,
                             out Vector3 center, out float zoom,
                             out bool instantMove);
          // The map offset is applied relative to the player position, so the world centre is
          // converted by subtracting it.
          StartMove(map, center - player.transform.position, zoom,
                    instantMove);
          _returning = false;
          SetGlow(hovered.Id);
        }
      }
      else
      {
        _hoverPortal = null;
        if(_saved && !_returning)
        {
          // Zero means not yet timed, so the first frame away from the list starts the return
          // delay.
          if(_leftListAt == 0f)  _leftListAt = Time.unscaledTime;
          if(Time.unscaledTime - _leftListAt > Plugin.HoverReturnDelay.Value)
          {
            StopGlow();
            if(Plugin.HoverReturn.Value)
            {
              StartMove(map, _savedOffset, _savedZoom, false);
              _returning = true;
            }
            else
            {
              _saved     = false;
              _moving    = false;
            }
          }
        }
      }

      if(_moving)
      {
        float progress = _moveTime <= 0f
                     ? 1f
                     : Mathf.Clamp01((Time.unscaledTime - _moveStart)
                                    / _moveTime);
        // Smoothstep easing, so the motion starts and ends with zero speed.
        float eased = progress * progress * (3f - 2f * progress);
        Vector3 offset = Vector3.Lerp(_fromOffset, _targetOffset, eased);
        // Zoom is interpolated in log space so it scales by a steady factor. From 0.02 to 0.2 at
        // eased 0.5, it gives √(0.004) ≈ 0.063 instead of 0.11.
        float zoom = Mathf.Exp(Mathf.Lerp(
            Mathf.Log(Mathf.Max(0.00001f, _fromZoom)),
            Mathf.Log(Mathf.Max(0.00001f, _targetZoom)),
            eased));
        // The last step lands exactly on the target. Finishing a return also forgets the saved
        // view.
        if(progress >= 1f)
        {
          offset  = _targetOffset;
          zoom    = _targetZoom;
          _moving = false;
          if(_returning)
          {
            _returning   = false;
            _saved = false;
          }
        }
        MapOffset(map) = offset;
        map.LargeZoom  = zoom;
      }
      // Recorded after this frame's own changes, so the manual-pan check above ignores them.
      _lastOffset = MapOffset(map);
      _lastZoom   = map.LargeZoom;

      PortalInfo glowTarget = _glowId != ZDOID.None
                               ? Portals.FirstOrDefault(p => p.Id == _glowId)
                               : null;
      if(glowTarget != null && glowTarget.Id != SourceId
         && Plugin.HoverLine.Value)
      {
        Perf.Token lt = Perf.Begin();
        FlowLine.Show(map, SourcePosition, glowTarget.Position);
        Perf.End(Perf.Part.Line, lt);
      }
      else FlowLine.Hide();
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

    /// <summary>
    /// Maps each remembered back-spot to the nearest portal within 1.5 m horizontally and 3 m
    /// vertically. It skips the source and duplicates and keeps at most BackCount results, in the
    /// stored spot order.
    /// </summary>
    public static List<PortalInfo> BackPortals
    {
      get
      {
        var result = new List<PortalInfo>();
        foreach(Vector3 spot in Prefs.GetBackList())
        {
          PortalInfo best = null;
          float bestD = 1.5f;
          foreach(PortalInfo p in Portals)
          {
            float d = Utils.DistanceXZ(p.Position, spot);
            if(d < bestD && Mathf.Abs(p.Position.y - spot.y) < 3f)
            {
              bestD = d;
              best  = p;
            }
          }
          if(best != null && best.Id != SourceId && !result.Contains(best))
            result.Add(best);
        }
        return result.Take(Prefs.BackCount).ToList();
      }
    }

    public static IEnumerable<PortalInfo> Destinations
      => Portals.Where(p => p.Id != SourceId);

    /// <summary>
    /// Only portals with a positive build time, newest first, capped by LastBuiltCount.
    /// </summary>
    public static List<PortalInfo> LastBuilt
      => Portals.Where(p => p.BuiltAt > 0)
                .OrderByDescending(p => p.BuiltAt)
                .Take(Prefs.LastBuiltCount)
                .ToList();

    /// <summary>
    /// Refuses the source itself, portals missing from the current list, and, under restrictions,
    /// any failed vanilla rule. It then records the back-spot and destination, reports the trip,
    /// closes the session and moves the player. Companions are collected before the map closes the
    /// session, and sent only if the player's own teleport started. A mount makes the player stop
    /// controlling it first.
    /// </summary>
    public static void TeleportTo(PortalInfo target)
    {
      Player player = Player.m_localPlayer;
      if(player == null)  return;

      if(target.Id == SourceId)
      {
        player.Message(MessageHud.MessageType.Center,
            "You are already at this portal");
        return;
      }
      if(!Portals.Any(p => p.Id == target.Id))
      {
        player.Message(MessageHud.MessageType.Center,
            "This portal no longer exists");
        return;
      }
      if(Restricted && !PassesVanillaRules(player))  return;

      // The arrival point is the target's forward exit distance plus one metre up. A portal at
      // (100,30,200) facing +z with exit distance 1 gives (100,31,201).
      Vector3 dest = target.Position
                   + target.Rotation * Vector3.forward * _exitDistance
                   + Vector3.up;

      Perf.Token pt = Perf.Begin();
      // SourcePosition is read before Deactivate clears the source, so the back list and distance
      // use the portal travelled from.
      Prefs.PushBack(SourcePosition);
      Prefs.SetMisc("Dest", PosText(target.Position));
      if(ZRoutedRpc.instance != null && LocalPlayerId != 0)
        ZRoutedRpc.instance.InvokeRoutedRPC(PortalServer.RpcTrip,
            LocalPlayerId, player.GetPlayerName(), target.Id);
      Perf.TeleportStarted(target, dest,
          Utils.DistanceXZ(SourcePosition, target.Position));
      Perf.End(Perf.Part.Travel, pt);

      pt = Perf.Begin();
      Deactivate(true);
      Perf.End(Perf.Part.MapClose, pt);
      pt = Perf.Begin();
      PortalCompanions.Trip trip
          = PortalCompanions.Collect(player, _sourceAllowAllItems, Restricted);
      if(trip?.Mount != null)
        player.StopDoodadControl();
      QuickArrival.Begin(player);
      if(player.TeleportTo(dest, target.Rotation, true) && trip != null)
        PortalCompanions.Send(player, trip, dest, target.Rotation);
      Perf.End(Perf.Part.TpStart, pt);
      Plugin.Log.LogInfo("Teleporting to " + target.DisplayName);
    }

    /// <summary>
    /// Checks in this order: portals globally disabled, then, if boss portals are disabled, an
    /// active boss event or boss key, then the player's items against the source's allow-all-items
    /// setting. It shows the matching vanilla message for the first failure.
    /// </summary>
    private static bool PassesVanillaRules(Player player)
    {
      ZoneSystem zones = ZoneSystem.instance;

      if(zones != null
         && zones.GetGlobalKey(GlobalKeys.NoPortals))
      {
        player.Message(MessageHud.MessageType.Center, "$msg_blocked");
        return false;
      }
      if(zones != null
         && zones.GetGlobalKey(GlobalKeys.NoBossPortals))
      {
        if((RandEventSystem.instance != null
            && !string.IsNullOrEmpty(
                   RandEventSystem.instance.GetBossEvent()))
           || zones.GetGlobalKey(GlobalKeys.activeBosses, out float _))
        {
          player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
          return false;
        }
      }
      if(!player.IsTeleportable(_sourceAllowAllItems))
      {
        player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Nearest portal within radius on the XZ plane, including the source. Because ties are not
    /// skipped, an equal distance picks the later portal.
    /// </summary>
    public static PortalInfo PortalAtMapPoint(Vector3 worldPoint,
        float radius)
    {
      PortalInfo best = null;
      float bestD     = radius;
      foreach(PortalInfo p in Portals)
      {
        float d = Utils.DistanceXZ(p.Position, worldPoint);
        if(d > bestD)  continue;
        bestD = d;
        best  = p;
      }
      return best;
    }

    /// <summary>
    /// In pick mode any portal near the point, source included, becomes the pick. Otherwise the
    /// nearest non-source portal within radius is travelled to. It returns false when nothing is
    /// close enough, so the caller can treat the click normally.
    /// </summary>
    public static bool TryTeleportAtMapPoint(Vector3 worldPoint,
        float radius)
    {
      if(PortalUI.Picking)
      {
        PortalInfo any = PortalAtMapPoint(worldPoint, radius);
        if(any == null)  return false;
        PortalUI.PickTarget(any);
        return true;
      }
      PortalInfo target = null;
      float bestD       = radius;
      foreach(PortalInfo p in Destinations)
      {
        float d = Utils.DistanceXZ(p.Position, worldPoint);
        if(d > bestD)  continue;
        bestD  = d;
        target = p;
      }
      if(target == null)  return false;
      if(PortalUI.Picking)  PortalUI.PickTarget(target);
      else                  TeleportTo(target);
      return true;
    }

    /// <summary>
    /// Removes every pin this class added and creates one per portal with its category sprite. Pins
    /// are added through the minimap, so they appear in its own pin list. Clears the dirty flag
    /// only when a minimap exists, so a rebuild requested before the map exists runs later.
    /// </summary>
    private static void RefreshPins()
    {
      if(Minimap.instance == null)  return;
      _pinsDirty = false;
      foreach(Minimap.PinData pin in Pins.Values)
        Minimap.instance.RemovePin(pin);
      Pins.Clear();
      PinScale.Clear();
      if(_pinSprite == null)  _pinSprite = Art.PinSprite(0);
      foreach(PortalInfo p in Portals)
      {
        Minimap.PinData pin = Minimap.instance.AddPin(p.Position,
            Minimap.PinType.Icon4, p.DisplayName, false,
            false);
        pin.m_icon = Art.PinSprite(p.Category);
        Pins[p.Id] = pin;
        OurSprites.Add(pin.m_icon);
      }
    }

    private static readonly List<Minimap.PinData> HiddenForeign
      = new List<Minimap.PinData>();

    /// <summary>
    /// Collects other pins within ForeignPinRadius of any portal so HideForeignPins can hide them.
    /// Our pins, pins with our sprites, and player, death, ping and shout pins are exempt. The list
    /// is cleared first, so with no minimap or portals nothing stays hidden.
    /// </summary>
    private static void CollectForeignPins()
    {
      HiddenForeign.Clear();
      if(Minimap.instance == null || Portals.Count == 0)  return;
      List<Minimap.PinData> all = PinsField.Get(Minimap.instance);
      if(all == null)  return;
      var ours = new HashSet<Minimap.PinData>(Pins.Values);
      foreach(Minimap.PinData pin in all)
      {
        if(pin == null || ours.Contains(pin))        continue;
        if(OurSprites.Contains(pin.m_icon))          continue;
        if(pin.m_type == Minimap.PinType.Player
           || pin.m_type == Minimap.PinType.Death
           || pin.m_type == Minimap.PinType.Ping
           || pin.m_type == Minimap.PinType.Shout)   continue;
        foreach(PortalInfo p in Portals)
        {
          if(Utils.DistanceXZ(p.Position, pin.m_pos)
             > ForeignPinRadius)                     continue;
          HiddenForeign.Add(pin);
          break;
        }
      }
    }

    /// <summary>
    /// Only deactivates objects that are still active, leaving the rest alone. Pins are never
    /// re-enabled here.
    /// </summary>
    public static void HideForeignPins()
    {
      foreach(Minimap.PinData pin in HiddenForeign)
      {
        if(pin == null)  continue;
        if(pin.m_uiElement != null
           && pin.m_uiElement.gameObject.activeSelf)
          pin.m_uiElement.gameObject.SetActive(false);
        GameObject nameGo = pin.m_NamePinData?.PinNameGameObject;
        if(nameGo != null && nameGo.activeSelf)  nameGo.SetActive(false);
      }
    }

    /// <summary>
    /// A linear search over our pins, returning false for null.
    /// </summary>
    public static bool IsPortalPin(Minimap.PinData pin)
      => pin != null && Pins.ContainsValue(pin);
  }
}
