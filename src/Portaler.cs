/*
 * Keeps a server-side registry of the world's portals and shares it with clients over routed RPCs.
 * PortalServer.Register hooks up the request handlers and resets state. Tick does nothing except
 * on the server, and at most every two seconds it loads the per-world data file once, names
 * freshly built portals, rebuilds the PortalInfo list and broadcasts it when its hash changes.
 * Build times, categories, private and shared favourites and favourite order are stored by a
 * position key, not by ZDOID, and IdToKey and KeyToId translate between the two after each scan.
 * Changes to that data are written back through Save, and scans prune entries whose portal is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Splatform;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Portaler
{
    /// <summary>
    /// Reaches the Minimap's private m_pins field through a cached Harmony field reference. Get
    /// hands back the list object the map itself holds, so edits to it act on the map's own pins.
    /// </summary>
    internal class MinimapPins
    {
        public List<Minimap.PinData> Get(Minimap m) => _ref(m);
        private readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _ref =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    }

    /// <summary>
    /// One portal's data as carried in a Portaler_List package, which WriteList and ReadList turn
    /// into bytes and back.
    /// </summary>
    public class PortalInfo
    {
        public ZDOID Id;
        public string Name;
        public Vector3 Position;
        public Quaternion Rotation;
        public string BiomeCode;
        public long BuiltAt;   // ticks UTC, 0 = unknown
        public int Category;

        /// <summary>
        /// Falls back to "(unnamed)" for both a null and an empty tag.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Name) ? "(unnamed)" : Name;

        /// <summary>
        /// Writes the count and then each portal's fields in a fixed order. ReadList must read the
        /// same fields in the same order, so a change here needs the matching change there. A null
        /// name or biome code goes out as an empty string.
        /// </summary>
        public static void WriteList(ZPackage pkg, List<PortalInfo> list)
        {
            pkg.Write(list.Count);
            foreach (PortalInfo p in list)
            {
                pkg.Write(p.Id);
                pkg.Write(p.Name ?? "");
                pkg.Write(p.Position);
                pkg.Write(p.Rotation);
                pkg.Write(p.BiomeCode ?? "");
                pkg.Write(p.BuiltAt);
                pkg.Write(p.Category);
            }
        }

        /// <summary>
        /// Reads the count first and uses it to size the list, then reads each portal's fields in
        /// WriteList's order. Category passes through Categories.Clamp on the way in.
        /// </summary>
        public static List<PortalInfo> ReadList(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            var list = new List<PortalInfo>(n);
            for (int i = 0; i < n; i++)
            {
                list.Add(new PortalInfo
                {
                    Id = pkg.ReadZDOID(),
                    Name = pkg.ReadString(),
                    Position = pkg.ReadVector3(),
                    Rotation = pkg.ReadQuaternion(),
                    BiomeCode = pkg.ReadString(),
                    BuiltAt = pkg.ReadLong(),
                    Category = Categories.Clamp(pkg.ReadInt())
                });
            }
            return list;
        }
    }

    public static class PortalServer
    {
        /// <summary>
        /// Names of the routed RPCs this class handles. The names it sends (Portaler_List,
        /// Portaler_Favs, Portaler_Shared, Portaler_Settings) are written inline at their call
        /// sites.
        /// </summary>
        public const string RpcRequestList = "Portaler_RequestList";
        public const string RpcNewPortal = "Portaler_NewPortal";
        public const string RpcRequestFavs = "Portaler_RequestFavs";
        public const string RpcToggleFav = "Portaler_ToggleFav";
        public const string RpcRename = "Portaler_Rename";
        public const string RpcSetCategory = "Portaler_SetCategory";
        public const string RpcSetFavOrder = "Portaler_SetFavOrder";

        /// <summary>
        /// Hash of the last list sent. Empty means nothing has been built since Register, which
        /// also stops Rebuild from marking portals dirty on its first pass.
        /// </summary>
        private static string _lastHash = "";
        /// <summary>
        /// These two record whether the restriction setting was broadcast and which value went out,
        /// so Tick resends only on a change.
        /// </summary>
        private static bool _sentRestrictions;
        private static bool _lastRestrictions;
        private static List<PortalInfo> _current = new List<PortalInfo>();

        /// <summary>
        /// Highest auto-name number per biome code, for example "MD" maps to 12 once MD-012 exists.
        /// </summary>
        private static readonly Dictionary<string, int> Counters =
            new Dictionary<string, int>();
        /// <summary>
        /// Build time in UTC ticks per position key.
        /// </summary>
        private static readonly Dictionary<string, long> BuiltAt =
            new Dictionary<string, long>();
        /// <summary>
        /// Private favourites by player id, each a set of position keys.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> Favs =
            new Dictionary<long, HashSet<string>>();
        /// <summary>
        /// Favourites shared with every player, as position keys.
        /// </summary>
        private static readonly HashSet<string> Shared = new HashSet<string>();
        /// <summary>
        /// Category per position key. Category 0 is never stored; OnSetCategory removes the entry
        /// instead.
        /// </summary>
        private static readonly Dictionary<string, int> Cats =
            new Dictionary<string, int>();
        /// <summary>
        /// Each player's favourite order as a list of position keys.
        /// </summary>
        private static readonly Dictionary<long, List<string>> Order =
            new Dictionary<long, List<string>>();
        /// <summary>
        /// Both maps are cleared and refilled by every Rebuild, so they cover only the portals seen
        /// in the last scan.
        /// </summary>
        private static readonly Dictionary<ZDOID, string> IdToKey =
            new Dictionary<ZDOID, string>();
        private static readonly Dictionary<string, ZDOID> KeyToId =
            new Dictionary<string, ZDOID>();
        /// <summary>
        /// Portals announced through RpcNewPortal whose ZDO the server may not hold yet.
        /// </summary>
        private static readonly List<Pending> PendingNames = new List<Pending>();
        private static readonly Regex AutoName = new Regex(@"^([A-Z]{2})-(\d{3,})$");

        private class Pending { public ZDOID Id; public Vector3 Pos; public float Since; }

        /// <summary>
        /// ScanInterval is the seconds between scans, and PendingTimeout is how many seconds a
        /// pending portal may wait for its ZDO before it is dropped.
        /// </summary>
        private const float ScanInterval = 2f;
        private const float PendingTimeout = 60f;

        /// <summary>
        /// Time.time of the next allowed scan. Handlers set it to 0 so the very next Tick rescans.
        /// </summary>
        private static float _nextScan;
        private static string _dataFile;
        private static bool _loaded;

        private static bool IsServer =>
            ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Registers the handlers on ZRoutedRpc.instance, so that instance must already exist. It
        /// then resets _loaded, the hash and the pending list, so the next Tick or request reloads
        /// the data file for the current world and sends the list again.
        /// </summary>
        public static void Register()   
        {
            ZRoutedRpc.instance.Register(RpcRequestList,
                new Action<long>(OnRequestList));
            ZRoutedRpc.instance.Register<ZDOID, Vector3>(RpcNewPortal,
                new Action<long, ZDOID, Vector3>(OnNewPortal));
            ZRoutedRpc.instance.Register<long>(RpcRequestFavs,
                new Action<long, long>(OnRequestFavs));
            ZRoutedRpc.instance.Register<long, ZDOID>(RpcToggleFav,
                new Action<long, long, ZDOID>(OnToggleFav));
            ZRoutedRpc.instance.Register<ZDOID, string, string>(RpcRename,
                new Action<long, ZDOID, string, string>(OnRename));
            ZRoutedRpc.instance.Register<ZDOID, int>(RpcSetCategory,
                new Action<long, ZDOID, int>(OnSetCategory));
            ZRoutedRpc.instance.Register<long, ZPackage>(RpcSetFavOrder,
                new Action<long, long, ZPackage>(OnSetFavOrder));
            _loaded = false;
            _sentRestrictions = false;
            _lastHash = "";
            _current = new List<PortalInfo>();
            PendingNames.Clear();
        }

        public static void Tick()
        {
            // Clients and the period before the networking singletons exist skip everything. The
            // throttle then limits the full scan to once per ScanInterval.
            if (!IsServer || ZDOMan.instance == null || ZRoutedRpc.instance == null)
                return;
            if (Time.time < _nextScan)
                return;
            _nextScan = Time.time + ScanInterval;
            EnsureLoaded();
            ProcessPending();
            Rebuild();
            // Settings go to everyone (target 0) on the first scan, and again whenever
            // VanillaRestrictions differs from the value last sent.
            bool r = Plugin.VanillaRestrictions.Value;
            if (!_sentRestrictions || r != _lastRestrictions)
            {
                _sentRestrictions = true;
                _lastRestrictions = r;
                SendSettings(0);
            }
        }

        private static void SendSettings(long target)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "Portaler_Settings",
                Plugin.VanillaRestrictions.Value);
        }

        /// <summary>
        /// Replies only to the requester, with the current list and the settings. The Rebuild may
        /// also broadcast to all if the list changed.
        /// </summary>
        private static void OnRequestList(long sender)
        {
            if (!IsServer)
                return;
            EnsureLoaded();
            Rebuild();
            Send(sender);
            SendSettings(sender);
        }

        private static void OnRequestFavs(long sender, long playerId)
        {
            if (!IsServer)
                return;
            EnsureLoaded();
            SendFavs(sender, playerId);
        }

        /// <summary>
        /// Cycles a portal through three states: not a favourite, then this player's private
        /// favourite (no broadcast), then shared with everyone (broadcast), then neither, which
        /// also drops it from this player's order (broadcast). A shared key is un-shared even when
        /// another player shared it. A playerId of 0 is ignored.
        /// </summary>
        private static void OnToggleFav(long sender, long playerId, ZDOID id)
        {
            if (!IsServer || playerId == 0)
                return;
            EnsureLoaded();
            if (!Favs.TryGetValue(playerId, out HashSet<string> set))
                Favs[playerId] = set = new HashSet<string>();
            string key = KeyOf(id);
            // The key is null when the id was not in the last scan and the server holds no ZDO for
            // it.
            if (key == null)
                return;
            bool broadcast = true;
            if (!Order.TryGetValue(playerId, out List<string> order))
                Order[playerId] = order = new List<string>();
            if (Shared.Contains(key))
            {
                Shared.Remove(key);
                set.Remove(key);
                order.Remove(key);
            }
            else if (set.Contains(key))
            {
                set.Remove(key);
                Shared.Add(key);
            }
            else
            {
                set.Add(key);
                broadcast = false;
            }
            // Appends the portal to the end of the order while it is still a favourite in either
            // form and not yet listed.
            if ((set.Contains(key) || Shared.Contains(key)) && !order.Contains(key))
                order.Add(key);
            Save();
            // The sender gets the private, shared and order lists. Other players hear only about
            // changes to the shared list.
            SendFavs(sender, playerId);
            if (broadcast)
                BroadcastShared();
        }

        private static void OnRename(long sender, ZDOID id, string name, string author)
        {
            if (!IsServer)
                return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null)
                return;
            // The name is trimmed and then cut to 25 characters, so a 30-character name keeps its
            // first 25.
            name = (name ?? "").Trim();
            if (name.Length > 25)
                name = name.Substring(0, 25);
            // When another connected peer owns the ZDO, the tag change is routed as RPC_SetTag to
            // everyone, aimed at this ZDO, for the owner to apply.
            bool owned = zdo.HasOwner() && !zdo.IsOwner()
                && ZNet.instance.GetPeer(zdo.GetOwner()) != null;
            if (owned)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0, id, "RPC_SetTag",
                    name, author ?? "");
            }
            else
            {
                // Otherwise the server writes the tag itself. If it is not already the owner, it
                // takes ownership for the two writes and then clears the owner to 0.
                bool temp = !zdo.IsOwner();
                if (temp)
                    zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_tag, name);
                zdo.Set(ZDOVars.s_tagauthor, author ?? "");
                if (temp)
                    zdo.SetOwner(0);
            }
            // Marks the portal list dirty and forces a rescan on the next Tick, so the new name
            // reaches clients.
            ZDOMan.instance.SetDirtyPortals();
            Plugin.Log.LogInfo("Portal renamed to '" + name + "'");
            _nextScan = 0;
        }

        private static void OnSetCategory(long sender, ZDOID id, int category)
        {
            if (!IsServer)
                return;
            EnsureLoaded();
            string key = KeyOf(id);
            if (key == null)
                return;
            // After clamping, category 0 removes the entry. The category is part of the list hash,
            // so the forced rescan broadcasts the change.
            category = Categories.Clamp(category);
            if (category == 0)
                Cats.Remove(key);
            else
                Cats[key] = category;
            Save();
            _nextScan = 0;
        }

        /// <summary>
        /// Replaces the player's order with the ids in pkg (a count, then ZDOIDs) mapped to keys.
        /// Ids without a key are dropped, and a duplicate keeps its first position. Nothing is sent
        /// back.
        /// </summary>
        private static void OnSetFavOrder(long sender, long playerId, ZPackage pkg)
        {
            if (!IsServer || playerId == 0)
                return;
            EnsureLoaded();
            var list = new List<string>();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string key = KeyOf(pkg.ReadZDOID());
                if (key != null && !list.Contains(key))
                    list.Add(key);
            }
            Order[playerId] = list;
            Save();
        }

        /// <summary>
        /// Builds one package holding three id lists in order: this player's private favourites,
        /// the shared ones, and this player's order. Keys with no portal in KeyToId are left out.
        /// </summary>
        private static void SendFavs(long target, long playerId)
        {
            var pkg = new ZPackage();
            Favs.TryGetValue(playerId, out HashSet<string> set);
            // An empty map means no scan has filled it yet, for example when a request comes in
            // before the first Tick.
            if (KeyToId.Count == 0)
                Rebuild();
            var mine = new List<ZDOID>();
            if (set != null)
                foreach (string key in set)
                    if (KeyToId.TryGetValue(key, out ZDOID id))
                        mine.Add(id);
            WriteIds(pkg, mine);
            WriteIds(pkg, SharedIds());
            var order = new List<ZDOID>();
            if (Order.TryGetValue(playerId, out List<string> list))
                foreach (string key in list)
                    if (KeyToId.TryGetValue(key, out ZDOID id))
                        order.Add(id);
            WriteIds(pkg, order);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "Portaler_Favs", pkg);
        }

        /// <summary>
        /// Sends the whole shared list to everyone (target 0).
        /// </summary>
        private static void BroadcastShared()
        {
            var pkg = new ZPackage();
            WriteIds(pkg, SharedIds());
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "Portaler_Shared", pkg);
        }

        private static List<ZDOID> SharedIds()
        {
            var list = new List<ZDOID>();
            foreach (string key in Shared)
                if (KeyToId.TryGetValue(key, out ZDOID id))
                    list.Add(id);
            return list;
        }

        /// <summary>
        /// Same layout as PortalInfo.WriteList: the count first, then each id.
        /// </summary>
        private static void WriteIds(ZPackage pkg, List<ZDOID> ids)
        {
            pkg.Write(ids.Count);
            foreach (ZDOID id in ids)
                pkg.Write(id);
        }


        /// <summary>
        /// Returns the key cached by the last scan, or else derives it from the ZDO's position.
        /// Returns null if the server has no such ZDO.
        /// </summary>
        private static string KeyOf(ZDOID id)
        {
            if (IdToKey.TryGetValue(id, out string key))
                return key;
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            return zdo == null ? null : Key(zdo.GetPosition());
        }

        /// <summary>
        /// Queues the newly built portal and tries it at once. If its ZDO has not reached the
        /// server yet, each later Tick retries it.
        /// </summary>
        private static void OnNewPortal(long sender, ZDOID id, Vector3 pos)
        {
            if (!IsServer)
                return;
            EnsureLoaded();
            PendingNames.Add(new Pending { Id = id, Pos = pos, Since = Time.time });
            ProcessPending();
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip entries. A portal whose ZDO is still
        /// missing stays queued until it is older than PendingTimeout, then is dropped unnamed.
        /// </summary>
        private static void ProcessPending()
        {
            for (int i = PendingNames.Count - 1; i >= 0; i--)
            {
                Pending pn = PendingNames[i];
                ZDO zdo = ZDOMan.instance.GetZDO(pn.Id);
                if (zdo == null)
                {
                    if (Time.time - pn.Since > PendingTimeout)
                        PendingNames.RemoveAt(i);
                    continue;
                }
                PendingNames.RemoveAt(i);
                string key = Key(zdo.GetPosition());
                // The first build time recorded for a position is kept, so a later portal on the
                // same key inherits the earlier time.
                if (!BuiltAt.ContainsKey(key))
                    BuiltAt[key] = DateTime.UtcNow.Ticks;
                // Only untagged portals get an auto-name. The biome's counter goes up by one: if
                // MD stands at 7, the name is "MD-008". Past 999 the width grows to "MD-1000",
                // which AutoName still matches.
                if (string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_tag, "")))
                {
                    string code = Biomes.CodeAt(zdo.GetPosition());
                    Counters.TryGetValue(code, out int c);
                    c++;
                    Counters[code] = c;
                    string name = $"{code}-{c:000}";
                    // The name is routed as RPC_SetTag to everyone, aimed at the ZDO, rather than
                    // written into the ZDO here.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0, pn.Id, "RPC_SetTag",
                        name, "");
                    Plugin.Log.LogInfo("Named new portal " + key + " as " + name);
                }
                Save();
                _nextScan = 0;
            }
        }

        /// <summary>
        /// Scans every valid portal ZDO into a fresh list and refills both id/key maps. Stored data
        /// for keys no longer present is pruned, and the list is broadcast only when its hash
        /// differs from the last one sent.
        /// </summary>
        private static void Rebuild()
        {
            var list = new List<PortalInfo>();
            IdToKey.Clear();
            KeyToId.Clear();
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            {
                if (zdo == null || !zdo.IsValid())
                    continue;
                string k = Key(zdo.GetPosition());
                IdToKey[zdo.m_uid] = k;
                KeyToId[k] = zdo.m_uid;
                BuiltAt.TryGetValue(k, out long built);
                string name = zdo.GetString(ZDOVars.s_tag, "");
                list.Add(new PortalInfo
                {
                    Id = zdo.m_uid,
                    Name = name,
                    Position = zdo.GetPosition(),
                    Rotation = zdo.GetRotation(),
                    BiomeCode = Biomes.CodeAt(zdo.GetPosition()),
                    BuiltAt = built,
                    Category = Cats.TryGetValue(k, out int cat) ? cat : 0
                });
                // Raises the biome's counter to the highest number among existing auto-names, so
                // new names never reuse a number already taken.
                SeedCounter(name);
            }
            // Self-clean: drop data for portals that no longer exist.
            if (list.Count > 0)
            {
                // Pruning is skipped when the scan finds no portals, so an empty scan never erases
                // stored data. An entry is stale when its key is not among this scan's keys.
                HashSet<string> alive = new HashSet<string>(KeyToId.Keys);
                var stale = BuiltAt.Keys.Where(k => !alive.Contains(k)).ToList();
                bool dirty = false;
                foreach (string k in stale)
                {
                    BuiltAt.Remove(k);
                    dirty = true;
                }
                foreach (HashSet<string> set in Favs.Values)
                    if (set.RemoveWhere(k => !alive.Contains(k)) > 0)
                        dirty = true;
                // Dropping shared keys also broadcasts the shortened shared list to everyone right
                // away.
                if (Shared.RemoveWhere(k => !alive.Contains(k)) > 0)
                {
                    dirty = true;
                    BroadcastShared();
                }
                foreach (string k in Cats.Keys.Where(k => !alive.Contains(k)).ToList())
                {
                    Cats.Remove(k);
                    dirty = true;
                }
                foreach (List<string> plist in Order.Values)
                    if (plist.RemoveAll(k => !alive.Contains(k)) > 0)
                        dirty = true;
                if (dirty)
                    Save();
            }
            string hash = Hash(list);
            if (hash == _lastHash)
                return;
            // On the first list after Register the hash is empty, so SetDirtyPortals is skipped,
            // but the list is still broadcast to all.
            if (_lastHash.Length > 0)
                ZDOMan.instance.SetDirtyPortals();
            _lastHash = hash;
            _current = list;
            Send(0);
        }

        private static void Send(long target)
        {
            var pkg = new ZPackage();
            PortalInfo.WriteList(pkg, _current);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "Portaler_List", pkg);
        }

        private static void SeedCounter(string name)
        {
            if (string.IsNullOrEmpty(name))
                return;
            Match m = AutoName.Match(name);
            if (!m.Success)
                return;
            string code = m.Groups[1].Value;
            if (!int.TryParse(m.Groups[2].Value, out int n))
                return;
            Counters.TryGetValue(code, out int cur);
            if (n > cur)
            {
                Counters[code] = n;
                Save();
            }
        }

        /// <summary>
        /// Portals are sorted by ZDOID, so scan order does not change the hash. Only the id, the
        /// name, x and z rounded to whole units, the build time and the category go in. A change to
        /// rotation, height or biome code alone, or a move that leaves rounded x and z the same,
        /// triggers no resend.
        /// </summary>
        private static string Hash(List<PortalInfo> list)
        {
            var sb = new System.Text.StringBuilder();
            foreach (PortalInfo p in list.OrderBy(p => p.Id.UserID).ThenBy(p => p.Id.ID))
                sb.Append(p.Id.UserID).Append(':').Append(p.Id.ID)
                  .Append('|').Append(p.Name)
                  .Append('|').Append(Mathf.RoundToInt(p.Position.x)).Append(',')
                  .Append(Mathf.RoundToInt(p.Position.z))
                  .Append('|').Append(p.BuiltAt)
                  .Append('|').Append(p.Category)
                  .Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// Rounds each axis to tenths, so (12.34, 30, -5.06) becomes "123_300_-51". Keys contain
        /// only digits, minus signs and underscores, and positions that round alike share a key.
        /// </summary>
        private static string Key(Vector3 pos) =>
            Mathf.RoundToInt(pos.x * 10) + "_" + Mathf.RoundToInt(pos.y * 10)
            + "_" + Mathf.RoundToInt(pos.z * 10);

        /// <summary>
        /// Reads the data file once per Register, after clearing every map. _loaded is set before
        /// reading, so a failure part way leaves partial data with no retry.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loaded)
                return;
            _loaded = true;
            Counters.Clear();
            BuiltAt.Clear();
            Favs.Clear();
            Shared.Clear();
            Cats.Clear();
            Order.Clear();
            // A null world name becomes "world", and every character invalid in a file name
            // becomes '_'.
            string world = ZNet.instance.GetWorldName() ?? "world";
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                world = world.Replace(c, '_');
            _dataFile = DataFilePath(world);
            string path = _dataFile;
            // If the world-folder file is missing, the file in the config folder is read instead.
            // If neither exists, data starts empty and the file is created by the first Save.
            if (!System.IO.File.Exists(path))
            {
                string legacy = System.IO.Path.Combine(
                    System.IO.Path.Combine(Paths.ConfigPath, "Portaler"),
                    world + ".txt");
                if (!System.IO.File.Exists(legacy))
                {
                    Plugin.Log.LogInfo("New data file: " + _dataFile);
                    return;
                }
                path = legacy;
            }
            // Each line splits on spaces into "shared key", "cat key n", "order player k1,k2",
            // "counter code n", "built key ticks" or "fav player key". Lines that fit none of
            // these, or whose numbers do not parse, are ignored.
            foreach (string line in System.IO.File.ReadAllLines(path))
            {
                string[] p = line.Split(' ');
                if (p.Length == 2 && p[0] == "shared")
                {
                    Shared.Add(p[1]);
                    continue;
                }
                if (p.Length == 3 && p[0] == "cat" && int.TryParse(p[2], out int cat))
                {
                    Cats[p[1]] = Categories.Clamp(cat);
                    continue;
                }
                if (p.Length == 3 && p[0] == "order" && long.TryParse(p[1], out long uid))
                {
                    Order[uid] = p[2].Split(new[] { ',' },
                        StringSplitOptions.RemoveEmptyEntries).ToList();
                    continue;
                }
                if (p.Length != 3)
                    continue;
                // Built and fav lines are read only when their key has no colon, a character that
                // keys made by Key never contain.
                if (p[0] == "counter" && int.TryParse(p[2], out int n))
                    Counters[p[1]] = n;
                else if (!p[1].Contains(":"))
                {
                    if (p[0] == "built" && long.TryParse(p[2], out long ticks))
                        BuiltAt[p[1]] = ticks;
                    else if (p[0] == "fav" && !p[2].Contains(":")
                        && long.TryParse(p[1], out long uid2))
                    {
                        if (!Favs.TryGetValue(uid2, out HashSet<string> set))
                            Favs[uid2] = set = new HashSet<string>();
                        set.Add(p[2]);
                    }
                }
            }
            Plugin.Log.LogInfo($"Loaded {Counters.Count} counters, "
                + $"{BuiltAt.Count} build times and favorites of "
                + $"{Favs.Count} players from {path}");
            // After reading the config-folder file, Save writes the data to the new path. The
            // config-folder file itself is left in place.
            if (path != _dataFile)
                Save();
        }

        /// <summary>
        /// Prefers "&lt;world&gt;.portaler.txt" beside the world database, creating that folder if
        /// needed. On an empty path or an exception it falls back to "&lt;world&gt;.txt" in the
        /// Portaler subfolder of the BepInEx config path, the same file EnsureLoaded checks as its
        /// second choice.
        /// </summary>
        private static string DataFilePath(string world)
        {
            try
            {
                string db = ZNet.instance.GetWorld()?.GetDBPath();
                string dir = string.IsNullOrEmpty(db)
                    ? null : System.IO.Path.GetDirectoryName(db);
                if (!string.IsNullOrEmpty(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                    return System.IO.Path.Combine(dir, world + ".portaler.txt");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("World folder not found, using config folder: "
                    + e.Message);
            }
            string fallback = System.IO.Path.Combine(
                Paths.ConfigPath, "Portaler");
            System.IO.Directory.CreateDirectory(fallback);
            return System.IO.Path.Combine(fallback, world + ".txt");
        }

        /// <summary>
        /// Does nothing until EnsureLoaded has set _dataFile. It writes every map to a .tmp file
        /// and then swaps that file in, so a failure while writing leaves the old file intact.
        /// Empty order lists are not written, and errors are logged rather than thrown.
        /// </summary>
        private static void Save()
        {
            if (_dataFile == null)
                return;
            try
            {
                var lines = new List<string>();
                foreach (var kv in Counters)
                    lines.Add($"counter {kv.Key} {kv.Value}");
                foreach (var kv in BuiltAt)
                    lines.Add($"built {kv.Key} {kv.Value}");
                foreach (var kv in Favs)
                    foreach (string k in kv.Value)
                        lines.Add($"fav {kv.Key} {k}");
                foreach (string k in Shared)
                    lines.Add("shared " + k);
                foreach (var kv in Cats)
                    lines.Add($"cat {kv.Key} {kv.Value}");
                foreach (var kv in Order)
                    if (kv.Value.Count > 0)
                        lines.Add($"order {kv.Key} " + string.Join(",", kv.Value));
                string tmp = _dataFile + ".tmp";
                System.IO.File.WriteAllLines(tmp, lines.ToArray());
                if (System.IO.File.Exists(_dataFile))
                    System.IO.File.Delete(_dataFile);
                System.IO.File.Move(tmp, _dataFile);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not save " + _dataFile + ": " + e.Message);
            }
        }

    }
}
