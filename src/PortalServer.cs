/*
 * Keeps the server's list of portals and the per-portal data players attach to them: favorites,
 * shared favorites, categories, colors, links, build times, auto-name counters and last teleports.
 * All of it is keyed by a string made from the portal's rounded position and saved to a text file
 * next to the world save. Register hooks the routed RPC handlers and resets state, so the file is
 * read again on the next EnsureLoaded. Tick then runs every two seconds: it names newly built
 * portals, rescans the loaded portals, drops data of portals that are gone, and broadcasts the
 * list when its hash changes. Most handlers save right away and set _nextScan to 0, so the
 * following Tick rescans and pushes the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Portaler
{
    /// <summary>
    /// Server side of the portal list. Only runs on the server.
    /// </summary>
    public static class PortalServer
    {
        /// <summary>
        /// Routed RPC names registered in Register; a sender has to use exactly the same string to
        /// reach these handlers.
        /// </summary>
        public const string RpcRequestList = "Portaler_RequestList";
        public const string RpcNewPortal = "Portaler_NewPortal";
        public const string RpcRequestFavs = "Portaler_RequestFavs";
        public const string RpcToggleFav = "Portaler_ToggleFav";
        public const string RpcRename = "Portaler_Rename";
        public const string RpcSetCategory = "Portaler_SetCategory";
        public const string RpcSetFavOrder = "Portaler_SetFavOrder";
        public const string RpcTrip = "Portaler_Trip";
        public const string RpcSetLink = "Portaler_SetLink";
        public const string RpcSetColor = "Portaler_SetColor";

        /// <summary>
        /// Settings are pushed on the first Tick and again whenever the VanillaRestrictions value
        /// differs from the last one sent.
        /// </summary>
        static bool _sentRestrictions;
        static bool _lastRestrictions;

        /// <summary>
        /// Tick skips its work until Time.time passes _nextScan. Handlers set _nextScan to 0 so the
        /// next Tick scans at once.
        /// </summary>
        const float ScanInterval = 2f; //seconds between scans of the loaded portals
        /// <summary>
        /// A pending new portal whose ZDO has not shown up on the server within this many seconds
        /// is dropped without being named.
        /// </summary>
        const float PendingTimeout = 60f;

        /// <summary>
        /// Hash of the last portal list sent. An empty value means nothing was sent yet, so the
        /// first Rebuild does not mark portals dirty.
        /// </summary>
        static string _lastHash = "";
        static List<PortalInfo> _current = new();
        static float _nextScan;

        /// <summary>
        /// Set by EnsureLoaded. Save does nothing while it is null, so changes made before loading
        /// are never written over the file.
        /// </summary>
        static string _dataFile;
        static bool _loaded;
        // biome (2 letters) -> last used number
        static readonly Dictionary<string, int> Counters = new();
        // portal key -> server time the portal was built (UTC ticks)
        static readonly Dictionary<string, long> BuiltAt = new();
        // SteamId -> keys of their favorite portals
        static readonly Dictionary<long, HashSet<string>> Favs = new();
        // keys of the shared favorites (every player sees them)
        static readonly HashSet<string> Shared = new();
        // key -> category
        static readonly Dictionary<string, int> Cats = new();
        // SteamId -> keys in the players own order
        static readonly Dictionary<long, List<string>> Order = new();
        // key of a portal -> the key of the portal it sends you to
        static readonly Dictionary<string, string> Links = new();
        // the grey, cap and text colors chosen for a portal
        static readonly Dictionary<string, int> Colors = new();
        // SteamId -> last confirmed teleport
        static readonly Dictionary<long, Trip> Trips = new();
        /// <summary>
        /// Name is trimmed to 40 characters and has its newlines replaced by spaces in OnTrip, so
        /// each trip fits on one line of the data file. Time is in UTC ticks.
        /// </summary>
        class Trip { public string Key; public long Time; public string Name; }
        // portal ZDO id -> key, rebuilt on every scan
        static readonly Dictionary<ZDOID, string> IdToKey = new();
        /// <summary>
        /// Reverse of IdToKey, rebuilt in the same scan. Favorites, trips and links are sent only
        /// for keys found here, which limits them to portals that currently exist.
        /// </summary>
        static readonly Dictionary<string, ZDOID> KeyToId = new();
        /// <summary>
        /// A portal reported by a client whose ZDO may not have reached the server yet. Pos is
        /// stored, but ProcessPending reads the position from the ZDO instead.
        /// </summary>
        class Pending { public ZDOID Id; public Vector3 Pos; public float Since; }
        static readonly List<Pending> PendingNames = new();
        /// <summary>
        /// Matches tags in the auto-name form, two capital letters, a dash and at least three
        /// digits, for example "AB-012". SeedCounter uses it to keep the counters above every
        /// number already in use.
        /// </summary>
        static readonly Regex AutoName = new(@"^([A-Z]{2})-(\d{3,})$");

        /// <summary>
        /// False on clients and before the network exists, so each handler below returns at once
        /// unless it runs on the server.
        /// </summary>
        static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Registering the handlers resets loaded state. Call it for each session so a new world
        /// reads its own data file and resends settings and the list.
        /// </summary>
        public static void Register()
        {
            ZRoutedRpc.instance.Register(RpcRequestList, new Action<long>(OnRequestList));
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(RpcNewPortal, new Action<long, ZDOID, Vector3>(OnNewPortal));
            ZRoutedRpc.instance.Register<long>(RpcRequestFavs, new Action<long, long>(OnRequestFavs));
            ZRoutedRpc.instance.Register<long, ZDOID>(RpcToggleFav, new Action<long, long, ZDOID>(OnToggleFav));
            ZRoutedRpc.instance.Register<ZDOID, string, string>(RpcRename, new Action<long, ZDOID, string, string>(OnRename));
            ZRoutedRpc.instance.Register<ZDOID, int>(RpcSetCategory, new Action<long, ZDOID, int>(OnSetCategory));
            ZRoutedRpc.instance.Register<long, ZPackage>(RpcSetFavOrder, new Action<long, long, ZPackage>(OnSetFavOrder));
            ZRoutedRpc.instance.Register<long, string, ZDOID>(RpcTrip, new Action<long, long, string, ZDOID>(OnTrip));
            ZRoutedRpc.instance.Register<ZDOID, ZDOID>(RpcSetLink, new Action<long, ZDOID, ZDOID>(OnSetLink));
            ZRoutedRpc.instance.Register<ZDOID, int>(RpcSetColor, new Action<long, ZDOID, int>(OnSetColor));
            _loaded = false;
            _sentRestrictions = false;
            _lastHash = "";
            _current = new List<PortalInfo>();
            PendingNames.Clear();
        }

        /// <summary>
        /// Runs all periodic server work in a fixed order. Load first, then name pending portals,
        /// so a new tag can show up in this scan. Rebuild comes next so trips are sent against
        /// fresh keys. Settings go last.
        /// </summary>
        public static void Tick()
        {
            if (!IsServer || ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + ScanInterval;
            EnsureLoaded();
            ProcessPending();
            Rebuild();
            if (_tripsDirty) { _tripsDirty = false; SendTrips(ZRoutedRpc.Everybody); }
            var restricted = Plugin.VanillaRestrictions.Value;
            if (!_sentRestrictions || restricted != _lastRestrictions)
            { _sentRestrictions = true; _lastRestrictions = restricted; SendSettings(ZRoutedRpc.Everybody); }
        }

        static void SendSettings(long target)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(target, PortalClient.RpcSettings,
                new object[] { Plugin.VanillaRestrictions.Value });
        }

        /// <summary>
        /// A client asking for the list gets the current portal list, the settings and the trips,
        /// all addressed to that sender only.
        /// </summary>
        static void OnRequestList(long sender)
        {
            if (!IsServer) return;
            EnsureLoaded();
            Rebuild();
            Send(sender);
            SendSettings(sender);
            SendTrips(sender);
        }

        /// <summary>
        /// Set when the trips others see may have changed, either after a list change or after dead
        /// trips were removed. Tick then broadcasts them once.
        /// </summary>
        static bool _tripsDirty;

        // last confirmed teleport of every player: player key -> portal key and the time of it
        static void OnTrip(long sender, long playerId, string name, ZDOID target)
        {
            // Player id 0 is rejected, and so is a target that resolves to no known portal. Each
            // player keeps only their latest trip, which overwrites the previous one.
            if (!IsServer || playerId == 0) return;
            EnsureLoaded();
            var key = KeyOf(target);
            if (key == null) return;
            name = (name ?? "").Replace('\n', ' ').Trim();
            if (name.Length > 40) name = name.Substring(0, 40);
            Trips[playerId] = new Trip { Key = key, Time = DateTime.UtcNow.Ticks, Name = name };
            Save();
            SendTrips(ZRoutedRpc.Everybody);
        }

        /// <summary>
        /// Package layout: count, then for each trip the player id, the name, the portal id and the
        /// age in whole seconds. For example, a trip 90 seconds old is 900,000,000 ticks, and
        /// dividing by 10,000,000 gives 90. Trips to portals missing from KeyToId are left out. If
        /// clocks go backwards, the age is clamped to 0.
        /// </summary>
        static void SendTrips(long target)
        {
            // With an empty KeyToId, as before the first scan, every trip would be filtered out,
            // so a scan is forced first.
            if (KeyToId.Count == 0) Rebuild();
            var pkg = new ZPackage();
            var list = Trips.Where(kv => KeyToId.ContainsKey(kv.Value.Key)).ToList();
            pkg.Write(list.Count);
            var now = DateTime.UtcNow.Ticks;
            foreach (var kv in list)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value.Name ?? "");
                pkg.Write(KeyToId[kv.Value.Key]);
                pkg.Write(Math.Max(0L, (now - kv.Value.Time) / 10000000));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, PortalClient.RpcTrips, new object[] { pkg });
        }

        static void OnRequestFavs(long sender, long playerId)
        {
            if (!IsServer) return;
            EnsureLoaded();
            SendFavs(sender, playerId);
        }

        /// <summary>
        /// Each toggle moves a portal one step in a cycle: not a favorite, then a personal
        /// favorite, then shared with everyone, then removed from both. For example, a portal in
        /// this player's set moves to Shared and leaves the set. The shared list is broadcast only
        /// when Shared itself changed, which is every step except the first.
        /// </summary>
        static void OnToggleFav(long sender, long playerId, ZDOID id)
        {
            if (!IsServer || playerId == 0) return;
            EnsureLoaded();
            // The player's set is created before the key is checked, so an unknown portal can
            // leave an empty set behind. An empty set writes no lines on save.
            if (!Favs.TryGetValue(playerId, out var set)) Favs[playerId] = set = new HashSet<string>();
            var key = KeyOf(id);
            if (key == null) return;
            bool sharedChanged = true;
            if (!Order.TryGetValue(playerId, out var order)) Order[playerId] = order = new List<string>();
            if (Shared.Contains(key))
            { Shared.Remove(key); set.Remove(key); order.Remove(key); }
            else if (set.Contains(key)) { set.Remove(key); Shared.Add(key); }
            else { set.Add(key); sharedChanged = false; }
            // Any portal still marked, personally or shared, is appended to the end of the
            // player's order if it is not there yet. A removed one was already taken out of the
            // order above.
            if (set.Contains(key) || Shared.Contains(key)) { if (!order.Contains(key)) order.Add(key); }
            Save();
            SendFavs(sender, playerId);
            if (sharedChanged) BroadcastShared();
        }

        /// <summary>
        /// The tag lives on the portal's ZDO. If a connected peer owns it, RPC_SetTag is routed to
        /// that ZDO and its owner applies the change. Otherwise the server writes the tag itself.
        /// </summary>
        static void OnRename(long sender, ZDOID id, string name, string author)
        {
            if (!IsServer) return;
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            name = (name ?? "").Trim();
            // Names are trimmed and cut to PortalClient.MaxNameLength. The author is passed
            // through as is, with null turned into an empty string.
            if (name.Length > PortalClient.MaxNameLength) name = name.Substring(0, PortalClient.MaxNameLength);
            if (zdo.HasOwner() && !zdo.IsOwner() && ZNet.instance.GetPeer(zdo.GetOwner()) != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, id, "RPC_SetTag", name, author ?? "");
            }
            else
            {
                // The server takes ownership only for the write and then hands it back as unowned
                // (0). A ZDO the server already owns keeps its owner.
                bool borrowed = !zdo.IsOwner();
                if (borrowed) zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_tag, name);
                zdo.Set(ZDOVars.s_tagauthor, author ?? "");
                if (borrowed) zdo.SetOwner(0L);
            }
            // Marks the portal list dirty so the game reconnects portals by their new tag. The
            // forced scan then sends the new name to clients.
            ZDOMan.instance.SetDirtyPortals();
            Plugin.Log.LogInfo("Portal renamed to '" + name + "'");
            _nextScan = 0f;
        }

        static void OnSetCategory(long sender, ZDOID id, int category)
        {
            if (!IsServer) return;
            EnsureLoaded();
            var key = KeyOf(id); if (key == null) return;
            // The value goes through Categories.Clamp. A result of 0 removes the entry, so
            // uncategorized portals take no line in the file.
            category = Categories.Clamp(category);
            if (category == 0) Cats.Remove(key); else Cats[key] = category;
            Save();
            _nextScan = 0f;
        }

        // to is ZDOID.None to clear the link
        static void OnSetLink(long sender, ZDOID from, ZDOID to)
        {
            if (!IsServer) return;
            EnsureLoaded();
            // Links are stored by key, not by ZDO id, so they survive id changes for a portal at
            // the same spot. A self link or a target that cannot be resolved is ignored and leaves
            // the old link in place.
            var key = KeyOf(from); if (key == null) return;
            if (to == ZDOID.None) Links.Remove(key);
            else
            {
                var target = KeyOf(to);
                if (target == null || target == key) return;
                Links[key] = target;
            }
            Save();
            _nextScan = 0f;
        }

        static void OnSetColor(long sender, ZDOID id, int color)
        {
            if (!IsServer) return;
            EnsureLoaded();
            var key = KeyOf(id); if (key == null) return;
            // Same pattern as categories: PortalColors.Clamp, and 0 removes the entry.
            color = PortalColors.Clamp(color);
            if (color == 0) Colors.Remove(key); else Colors[key] = color;
            Save();
            _nextScan = 0f;
        }

        /// <summary>
        /// Replaces the player's whole order with the ids in the package, read as a count followed
        /// by ZDOIDs. Unknown portals and repeats are dropped, so ids A, B, A give the order A, B.
        /// </summary>
        static void OnSetFavOrder(long sender, long playerId, ZPackage pkg)
        {
            if (!IsServer || playerId == 0) return;
            EnsureLoaded();
            var list = new List<string>();
            for (int i = pkg.ReadInt(); i > 0; i--)
            {
                var key = KeyOf(pkg.ReadZDOID());
                if (key != null && !list.Contains(key)) list.Add(key);
            }
            Order[playerId] = list;
            Save();
        }

        /// <summary>
        /// Sends three id lists in this order: the player's own favorites, the shared favorites,
        /// and the player's saved order. Keys without a live portal are skipped in each list.
        /// </summary>
        static void SendFavs(long target, long playerId)
        {
            var pkg = new ZPackage();
            Favs.TryGetValue(playerId, out var set);
            if (KeyToId.Count == 0) Rebuild();
            var list = new List<ZDOID>();
            if (set != null) foreach (var k in set) if (KeyToId.TryGetValue(k, out var z)) list.Add(z);
            WriteIds(pkg, list);
            WriteIds(pkg, SharedIds());
            var ordered = new List<ZDOID>();
            if (Order.TryGetValue(playerId, out var saved))
                foreach (var k in saved) if (KeyToId.TryGetValue(k, out var z)) ordered.Add(z);
            WriteIds(pkg, ordered);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, PortalClient.RpcFavs, new object[] { pkg });
        }

        /// <summary>
        /// Every client gets the new shared list whenever it changes, because shared favorites are
        /// the same for all players.
        /// </summary>
        static void BroadcastShared()
        {
            var pkg = new ZPackage();
            WriteIds(pkg, SharedIds());
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, PortalClient.RpcShared, new object[] { pkg });
        }

        static List<ZDOID> SharedIds()
        {
            var list = new List<ZDOID>();
            foreach (var k in Shared) if (KeyToId.TryGetValue(k, out var z)) list.Add(z);
            return list;
        }

        static void WriteIds(ZPackage pkg, List<ZDOID> ids)
        {
            pkg.Write(ids.Count);
            foreach (var z in ids) pkg.Write(z);
        }

        /// <summary>
        /// Uses the scan's cache first. For a portal not yet scanned it builds the key from the
        /// ZDO's position, and returns null only when the ZDO itself is unknown.
        /// </summary>
        static string KeyOf(ZDOID id)
        {
            if (IdToKey.TryGetValue(id, out var key)) return key;
            var zdo = ZDOMan.instance?.GetZDO(id);
            return zdo == null ? null : Key(zdo.GetPosition());
        }

        /// <summary>
        /// The portal is only queued here. ProcessPending runs now and on every Tick, so it is
        /// named once its ZDO reaches the server or dropped after PendingTimeout.
        /// </summary>
        static void OnNewPortal(long sender, ZDOID id, Vector3 pos)
        {
            if (!IsServer) return;
            EnsureLoaded();
            PendingNames.Add(new Pending { Id = id, Pos = pos, Since = Time.time });
            ProcessPending();
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. A build time is recorded only the
        /// first time a key is seen, so rebuilding on the same spot keeps the older time.
        /// </summary>
        static void ProcessPending()
        {
            for (int i = PendingNames.Count - 1; i >= 0; i--)
            {
                var p = PendingNames[i];
                var zdo = ZDOMan.instance.GetZDO(p.Id);
                if (zdo == null) { if (Time.time - p.Since > PendingTimeout) PendingNames.RemoveAt(i); continue; }
                PendingNames.RemoveAt(i);
                var key = Key(zdo.GetPosition());
                if (!BuiltAt.ContainsKey(key)) BuiltAt[key] = DateTime.UtcNow.Ticks;
                // tag of an unnamed portal: two letter biome + ever rising number
                if (string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_tag, "")))
                {
                    var biome = Biomes.CodeAt(zdo.GetPosition());
                    Counters.TryGetValue(biome, out var last);
                    // Counters only grow, so a number is never handed out twice for one code. For
                    // example, with a last value of 6 the new tag is "AB-007". The :000 format
                    // pads to three digits, and larger numbers such as 1234 keep all their digits.
                    int next = last + 1; Counters[biome] = next;
                    var name = $"{biome}-{next:000}";
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, p.Id, "RPC_SetTag", name, "");
                    Plugin.Log.LogInfo("Named new portal " + key + " as " + name);
                }
                Save();
                _nextScan = 0f;
            }
        }

        /// <summary>
        /// Rescans all portal ZDOs, rebuilds both key maps and builds a fresh list with the saved
        /// data merged in. Links are filled in a second pass because the target may be scanned
        /// after the source.
        /// </summary>
        static void Rebuild()
        {
            var list = new List<PortalInfo>();
            IdToKey.Clear();
            KeyToId.Clear();
            foreach (var zdo in ZDOMan.instance.GetPortalList())
            {
                if (zdo == null || !zdo.IsValid()) continue;
                var key = Key(zdo.GetPosition());
                IdToKey[zdo.m_uid] = key;
                KeyToId[key] = zdo.m_uid;
                BuiltAt.TryGetValue(key, out var built);
                var tag = zdo.GetString(ZDOVars.s_tag, "");
                list.Add(new PortalInfo
                {
                    Id = zdo.m_uid,
                    Name = tag,
                    Position = zdo.GetPosition(),
                    Rotation = zdo.GetRotation(),
                    BiomeCode = Biomes.CodeAt(zdo.GetPosition()),
                    BuiltAt = built,
                    Category = Cats.TryGetValue(key, out var c) ? c : 0,
                    Color = Colors.TryGetValue(key, out var cc) ? cc : 0
                });
                // Any tag already in the auto-name form raises its counter, so a hand-written
                // "AB-050" makes the next new portal "AB-051".
                SeedCounter(tag);
            }
            foreach (var info in list)
                if (IdToKey.TryGetValue(info.Id, out var key) && Links.TryGetValue(key, out var target)
                    && KeyToId.TryGetValue(target, out var z)) info.LinkTarget = z;

            // forget everything of portals that are gone, so the saved data
            // does not grow forever and deleted portals cannot get their name back
            if (list.Count > 0)
            {
                // Cleanup runs only when at least one portal was found. An empty scan, for example
                // before ZDOs arrive, would otherwise mark every key as dead and wipe all saved
                // data.
                var alive = new HashSet<string>(KeyToId.Keys);
                var dead = BuiltAt.Keys.Where(k => !alive.Contains(k)).ToList();
                bool cleaned = false;
                foreach (var k in dead) { BuiltAt.Remove(k); cleaned = true; }
                foreach (var set in Favs.Values)
                    if (set.RemoveWhere(k => !alive.Contains(k)) > 0) cleaned = true;
                if (Shared.RemoveWhere(k => !alive.Contains(k)) > 0) { cleaned = true; BroadcastShared(); }
                foreach (var k in Cats.Keys.Where(k => !alive.Contains(k)).ToList()) { Cats.Remove(k); cleaned = true; }
                foreach (var k in Colors.Keys.Where(k => !alive.Contains(k)).ToList()) { Colors.Remove(k); cleaned = true; }
                // A link is dropped when either end is gone, so no link is left pointing at a
                // missing portal.
                foreach (var k in Links.Where(kv => !alive.Contains(kv.Key) || !alive.Contains(kv.Value))
                    .Select(kv => kv.Key).ToList()) { Links.Remove(k); cleaned = true; }
                foreach (var o in Order.Values)
                    if (o.RemoveAll(k => !alive.Contains(k)) > 0) cleaned = true;
                var deadTrips = Trips.Where(kv => !alive.Contains(kv.Value.Key)).Select(kv => kv.Key).ToList();
                foreach (var k in deadTrips) { Trips.Remove(k); cleaned = true; }
                if (cleaned) Save();
                if (deadTrips.Count > 0) _tripsDirty = true;
            }
            // The list is resent only when its hash changes. Rotation and biome code are not part
            // of the hash, so changes to those alone are not broadcast.
            var hash = Hash(list);
            if (hash == _lastHash) return;
            if (_lastHash.Length > 0) ZDOMan.instance.SetDirtyPortals();
            _lastHash = hash; _current = list;
            Send(ZRoutedRpc.Everybody);
            _tripsDirty = true;
        }

        // target 0 broadcasts to everybody (new or renamed portals)
        static void Send(long target)
        {
            var pkg = new ZPackage();
            PortalInfo.WriteList(pkg, _current);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, PortalClient.RpcList, new object[] { pkg });
        }

        /// <summary>
        /// Only tags matching AutoName count. A counter is saved only when it actually rises.
        /// </summary>
        static void SeedCounter(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            var m = AutoName.Match(name);
            if (!m.Success) return;
            var biome = m.Groups[1].Value;
            if (!int.TryParse(m.Groups[2].Value, out var number)) return;
            Counters.TryGetValue(biome, out var cur);
            if (number > cur) { Counters[biome] = number; Save(); }
        }

        /// <summary>
        /// Sorting by id makes the hash independent of scan order. Positions are rounded to whole
        /// units, so tiny float drift does not cause resends.
        /// </summary>
        static string Hash(List<PortalInfo> list)
        {
            var sb = new StringBuilder();
            foreach (var portal in list.OrderBy(p => p.Id.UserID).ThenBy(p => p.Id.ID))
                sb.Append(portal.Id.UserID).Append(':').Append(portal.Id.ID).Append('|').Append(portal.Name).Append('|')
                  .Append(Mathf.RoundToInt(portal.Position.x)).Append(',').Append(Mathf.RoundToInt(portal.Position.z))
                  .Append('|').Append(portal.BuiltAt).Append('|').Append(portal.Category).Append('|').Append(portal.Color)
                  .Append('|').Append(portal.LinkTarget.UserID).Append(':').Append(portal.LinkTarget.ID).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// The position is rounded to a tenth of a unit on each axis. For example, (12.34, 30.02,
        /// -7.81) gives "123_300_-78". A portal rebuilt on the same spot gets the same key.
        /// </summary>
        static string Key(Vector3 pos) => Mathf.RoundToInt(pos.x * 10) + "_" + Mathf.RoundToInt(pos.y * 10) + "_" + Mathf.RoundToInt(pos.z * 10);

        /// <summary>
        /// Runs once after each Register. It clears every map, so data from a previous world does
        /// not leak in. Each line is parsed by its first word, and lines that do not match any form
        /// are skipped.
        /// </summary>
        static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            Counters.Clear();
            BuiltAt.Clear();
            Favs.Clear();
            Shared.Clear();
            Cats.Clear();
            Order.Clear();
            Trips.Clear();
            Links.Clear();
            Colors.Clear();
            var world = (ZNet.instance.GetWorldName() ?? "world");
            // Characters not allowed in file names are replaced with '_', so any world name gives
            // a usable path.
            foreach (var c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            _dataFile = DataFilePath(world);
            var file = _dataFile;
            if (!File.Exists(file))
            {
                // older files lived in the config folder
                var old = Path.Combine(Path.Combine(Paths.ConfigPath, "Portaler"), world + ".txt");
                if (!File.Exists(old)) { Plugin.Log.LogInfo("New data file: " + _dataFile); return; }
                file = old;
            }
            foreach (var line in File.ReadAllLines(file))
            {
                var parts = line.Split(' ');
                long player;
                // A trip name may contain spaces, so everything after the fourth word is joined
                // back into the name.
                if (parts.Length >= 4 && parts[0] == "trip" && long.TryParse(parts[1], out player)
                    && long.TryParse(parts[3], out var ticks))
                    Trips[player] = new Trip { Key = parts[2], Time = ticks,
                        Name = string.Join(" ", parts.Skip(4).ToArray()) };
                else if (parts.Length == 3 && parts[0] == "link") Links[parts[1]] = parts[2];
                else if (parts.Length == 3 && parts[0] == "color" && int.TryParse(parts[2], out var pc))
                { if (PortalColors.Has(pc)) Colors[parts[1]] = pc; }
                else if (parts.Length == 2 && parts[0] == "shared") Shared.Add(parts[1]);
                else if (parts.Length == 3 && parts[0] == "cat" && int.TryParse(parts[2], out var cc))
                    Cats[parts[1]] = Categories.Clamp(cc);
                else if (parts.Length == 3 && parts[0] == "order" && long.TryParse(parts[1], out var ord))
                    Order[ord] = parts[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                else if (parts.Length == 3 && parts[0] == "counter" && int.TryParse(parts[2], out var v)) Counters[parts[1]] = v;
                else if (parts.Length == 3 && !parts[1].Contains(":"))
                {
                    // Built and fav lines whose key contains ':' are ignored. Keys made by Key
                    // never contain one.
                    if (parts[0] == "built" && long.TryParse(parts[2], out var t)) BuiltAt[parts[1]] = t;
                    else if (parts[0] == "fav" && !parts[2].Contains(":") && long.TryParse(parts[1], out var steam))
                    {
                        if (!Favs.TryGetValue(steam, out var s)) Favs[steam] = s = new HashSet<string>();
                        s.Add(parts[2]);
                    }
                }
            }
            Plugin.Log.LogInfo($"Loaded {Counters.Count} counters, {BuiltAt.Count} build times and favorites of {Favs.Count} players from {file}");
            // When the data came from the config-folder file, it is saved again at once under the
            // world-folder path.
            if (file != _dataFile) Save();
        }

        // the world save folder, so the data goes along with the world backups
        static string DataFilePath(string world)
        {
            try
            {
                var db = ZNet.instance.GetWorld()?.GetDBPath();
                var dir = string.IsNullOrEmpty(db) ? null : Path.GetDirectoryName(db);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                    return Path.Combine(dir, world + ".portaler.txt");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("World folder not found, using config folder: " + e.Message); }
            var folder = Path.Combine(Paths.ConfigPath, "Portaler");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, world + ".txt");
        }

        /// <summary>
        /// Writes every map in full, one line per entry, in the same formats EnsureLoaded reads.
        /// Empty orders are skipped. Errors are logged, not thrown.
        /// </summary>
        static void Save()
        {
            if (_dataFile == null) return;
            try
            {
                var lines = new List<string>();
                foreach (var kv in Counters) lines.Add($"counter {kv.Key} {kv.Value}");
                foreach (var kv in BuiltAt) lines.Add($"built {kv.Key} {kv.Value}");
                foreach (var kv in Favs)
                    foreach (var k in kv.Value) lines.Add($"fav {kv.Key} {k}");
                foreach (var k in Shared) lines.Add("shared " + k);
                foreach (var kv in Cats) lines.Add($"cat {kv.Key} {kv.Value}");
                foreach (var kv in Order)
                    if (kv.Value.Count > 0) lines.Add($"order {kv.Key} {string.Join(",", kv.Value)}");
                foreach (var kv in Links) lines.Add("link " + kv.Key + " " + kv.Value);
                foreach (var kv in Colors) lines.Add($"color {kv.Key} {kv.Value}");
                foreach (var kv in Trips) lines.Add($"trip {kv.Key} {kv.Value.Key} {kv.Value.Time} {kv.Value.Name}");
                // The new file is written to a temp file first and only then moved over the old
                // one, so a failed write leaves the previous file in place.
                var tmp = _dataFile + ".tmp";
                File.WriteAllLines(tmp, lines.ToArray());
                if (File.Exists(_dataFile)) File.Delete(_dataFile);
                File.Move(tmp, _dataFile);
            }
            catch (Exception e) { Plugin.Log.LogError("Could not save " + _dataFile + ": " + e.Message); }
        }
    }
}
