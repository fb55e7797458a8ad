/*
 * Settings are read lazily from a key=value file on the first access and then kept in static
 * fields. Each change that alters a value rewrites the whole file. Sort mode and direction are
 * global. Collapsed groups and the return point are stored under the local player's ID, or under
 * "0" when no local player exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Portaler
{
    // Personal client-side settings: list sort mode/direction plus the return
    // waypoint. Stored in a local file next to the game's persistent data;
    // shared by every character on this computer, so keyed per character.
    public static class Prefs
    {
        /// <summary>
        /// These defaults stay in place when the file is missing or its lines are invalid.
        /// </summary>
        private static string _mode = "Biome";
        private static bool _reversed;
        /// <summary>
        /// The flag is set before reading, so a failed or partial read is never retried in this
        /// session.
        /// </summary>
        private static bool _loaded;

        // Collapsed group headings, per character.
        private static readonly Dictionary<string, HashSet<string>> Collapsed =
            new Dictionary<string, HashSet<string>>();

        private static readonly Dictionary<string, Vector3> Back = new Dictionary<string, Vector3>();

        /// <summary>
        /// Before a player exists, every read and write falls under the shared key "0".
        /// </summary>
        private static string CharKey => Player.m_localPlayer != null
            ? Player.m_localPlayer.GetPlayerID().ToString() : "0";

        // Null until a return point has been stored for this character.
        public static Vector3? GetBack()
        {
            Load();
            return Back.TryGetValue(CharKey, out Vector3 p) ? (Vector3?)p : null;
        }

        public static void SetBack(Vector3 pos)
        {
            Load();
            // Unlike the other setters, this one saves even when the position is unchanged.
            Back[CharKey] = pos;
            Save();
        }

        public static bool IsCollapsed(string group)
        {
            Load();
            return Collapsed.TryGetValue(CharKey, out HashSet<string> g) && g.Contains(group);
        }

        public static void SetCollapsed(string group, bool collapsed)
        {
            Load();
            // An empty set may be created here even when collapsed is false. Save leaves empty
            // sets out of the file.
            if (!Collapsed.TryGetValue(CharKey, out HashSet<string> g))
                Collapsed[CharKey] = g = new HashSet<string>();
            // Add returns false for a duplicate and Remove returns false for a missing entry, so
            // the file is written only when the set actually changed.
            if (collapsed ? g.Add(group) : g.Remove(group))
                Save();
        }

        private static string FilePath => Path.Combine(Application.persistentDataPath, "Portaler.prefs");

        public static string SortMode
        {
            get { Load(); return _mode; }
            // The value is written only on a real change, and the same holds for SortReversed.
            set { Load(); if (_mode != value) { _mode = value; Save(); } }
        }

        public static bool SortReversed
        {
            get { Load(); return _reversed; }
            set { Load(); if (_reversed != value) { _reversed = value; Save(); } }
        }

        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    // A value of 0 or less skips lines with no '=' or a leading '=', which
                    // includes the "#" header that Save writes.
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    // An unknown SortMode keeps "Biome", and any SortReversed value other than
                    // "true" means false. The prefixes "Back." and "Collapsed." are 5 and 10
                    // characters long. For example, "Back.42=1.5;2;-3" stores (1.5, 2, -3) under
                    // "42".
                    if (key == "SortMode" && (val == "Biome" || val == "Name" || val == "Distance"))
                        _mode = val;
                    else if (key == "SortReversed")
                        _reversed = val == "true";
                    else if (key.StartsWith("Back.")
                             && TryParsePos(val, out float x, out float y, out float z))
                        Back[key.Substring(5)] = new Vector3(x, y, z);
                    else if (key.StartsWith("Collapsed."))
                        Collapsed[key.Substring(10)] =
                            new HashSet<string>(val.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (Exception e)
            {
                // Entries parsed before the error are kept.
                Plugin.Log.LogWarning("Could not read prefs: " + e.Message);
            }
        }

        private static void Save()
        {
            try
            {
                var lines = new List<string>
                {
                    "# Portaler personal settings",
                    "SortMode=" + _mode,
                    "SortReversed=" + (_reversed ? "true" : "false"),
                };
                // Characters whose sets are empty are left out of the file.
                foreach (KeyValuePair<string, HashSet<string>> c in Collapsed)
                    if (c.Value.Count > 0)
                        lines.Add("Collapsed." + c.Key + "=" + string.Join(",", c.Value));
                // The invariant culture matches TryParsePos. "0.###" keeps at most three decimals,
                // so 12.34567 is written as "12.346".
                var inv = CultureInfo.InvariantCulture;
                foreach (KeyValuePair<string, Vector3> b in Back)
                    lines.Add("Back." + b.Key + "=" + b.Value.x.ToString("0.###", inv) + ";"
                              + b.Value.y.ToString("0.###", inv) + ";" + b.Value.z.ToString("0.###", inv));
                // The whole file is overwritten, so all characters' entries come from memory.
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save prefs: " + e.Message);
            }
        }

        private static bool TryParsePos(string val, out float x, out float y, out float z)
        {
            // The outputs start at zero, so a failed parse still leaves defined values.
            x = y = z = 0f;
            string[] p = val.Split(';');
            var inv = CultureInfo.InvariantCulture;
            // A value is accepted only with exactly three ';'-separated parts. Short-circuiting
            // stops at the first part that fails.
            return p.Length == 3
                && float.TryParse(p[0], NumberStyles.Float, inv, out x)
                && float.TryParse(p[1], NumberStyles.Float, inv, out y)
                && float.TryParse(p[2], NumberStyles.Float, inv, out z);
        }
    }
}
