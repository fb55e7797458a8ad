/*
 * Keeps per-character map-list settings in memory and in one key=value text file under Unity's
 * persistent data path. Every public member first calls Load, which reads the file once per
 * session, then works on dictionaries keyed by the local player's ID. Every setter that changes
 * something calls Save, which rewrites the whole file from all characters' entries and increments
 * Version. Sort mode, reversal and the two counts are shared by all characters, while return
 * spots, misc values, group order, tracked and collapsed sets are stored per character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Portaler;

public static class Prefs
{
	private static bool _reversed;

	private static bool _loaded;

	private const int BackKeep = 4;

	public const int MaxBack = 3;

	public const int MaxLastBuilt = 5;

	private static string _mode = "Biome";

	/// <summary>
	/// Character key to the names of groups that are folded shut; sets with no entries are left out
	/// of the file.
	/// </summary>
	private static readonly Dictionary<string, HashSet<string>> Collapsed = new Dictionary<string, HashSet<string>>();

	/// <summary>
	/// Character key to recent return spots, newest first, at most four per character.
	/// </summary>
	private static readonly Dictionary<string, List<Vector3>> Back = new Dictionary<string, List<Vector3>>();

	private static int _backCount = 1;

	private static int _lastBuiltCount = 3;

	private static readonly Dictionary<string, string> Misc = new Dictionary<string, string>();

	/// <summary>
	/// Player ID as text, or "0" before a local player exists, so settings changed at that time
	/// land under a shared "0" entry.
	/// </summary>
	private static string CharKey
	{
		get
		{
			if (Player.m_localPlayer == null)
			{
				return "0";
			}
			return Player.m_localPlayer.GetPlayerID().ToString();
		}
	}

	/// <summary>
	/// Returns the stored list itself, not a copy, or a new empty list that is not stored when this
	/// character has none.
	/// </summary>
	public static List<Vector3> GetBackList()
	{
		Load();
		if (!Back.TryGetValue(CharKey, out var value))
		{
			return new List<Vector3>();
		}
		return value;
	}

	public static void PushBack(Vector3 pos)
	{
		Load();
		if (!Back.TryGetValue(CharKey, out var value))
		{
			Back[CharKey] = value = new List<Vector3>();
		}
		// Drops older spots within 1.5 m horizontally and 3 m vertically of the new one, so one
		// place never appears twice; then the newest goes first and the list is cut to four.
		value.RemoveAll((Vector3 v) => Utils.DistanceXZ(v, pos) < 1.5f && Mathf.Abs(v.y - pos.y) < 3f);
		value.Insert(0, pos);
		if (value.Count > BackKeep)
		{
			value.RemoveRange(BackKeep, value.Count - BackKeep);
		}
		Save();
	}

	public static int BackCount
	{
		get
		{
			Load();
			return _backCount;
		}
		set
		{
			Load();
			// Out-of-range values are clamped, e.g. 7 becomes 3 and 0 becomes 1; Load applies the
			// same clamp when reading the file.
			value = Mathf.Clamp(value, 1, MaxBack);
			if (_backCount != value)
			{
				_backCount = value;
				Save();
			}
		}
	}

	public static int LastBuiltCount
	{
		get
		{
			Load();
			return _lastBuiltCount;
		}
		set
		{
			Load();
			value = Mathf.Clamp(value, 1, MaxLastBuilt);
			if (_lastBuiltCount != value)
			{
				_lastBuiltCount = value;
				Save();
			}
		}
	}

	public static string GetMisc(string name)
	{
		Load();
		// Keys join the name and the character, e.g. "Dest.12345"; Load only reads back keys
		// starting with "Dest." or "Grave.", so other names last only until the game closes.
		// Returns null when unset.
		if (!Misc.TryGetValue(name + "." + CharKey, out var value))
		{
			return null;
		}
		return value;
	}

	public static void SetMisc(string name, string value)
	{
		Load();
		string key = name + "." + CharKey;
		// Writes the file only when the key is new or the value differs.
		if (!Misc.TryGetValue(key, out var old) || old != value)
		{
			Misc[key] = value;
			Save();
		}
	}

	public static readonly string[] DefaultGroupOrder = new string[] { "BACK", "TRIPS", "FAV", "LAST", "PORTALS" };

	private static readonly Dictionary<string, List<string>> GroupOrders = new Dictionary<string, List<string>>();

	public static List<string> GetGroupOrder()
	{
		Load();
		// Works on a copy, so callers never change the stored order; names not in
		// DefaultGroupOrder are dropped.
		List<string> list = GroupOrders.TryGetValue(CharKey, out var value) ? new List<string>(value) : new List<string>();
		list.RemoveAll((string k) => Array.IndexOf(DefaultGroupOrder, k) < 0);
		// Each missing default group is inserted just before the first later default group already
		// present, else appended. Example: stored FAV,BACK becomes TRIPS,FAV,BACK when TRIPS is
		// inserted before FAV, then LAST and PORTALS are appended, giving
		// TRIPS,FAV,BACK,LAST,PORTALS.
		for (int i = 0; i < DefaultGroupOrder.Length; i++)
		{
			string group = DefaultGroupOrder[i];
			if (!list.Contains(group))
			{
				int at = list.Count;
				for (int j = i + 1; j < DefaultGroupOrder.Length; j++)
				{
					int later = list.IndexOf(DefaultGroupOrder[j]);
					if (later >= 0)
					{
						at = later;
						break;
					}
				}
				list.Insert(at, group);
			}
		}
		return list;
	}

	public static void SetGroupOrder(List<string> order)
	{
		Load();
		// Stored as given, without checking; GetGroupOrder drops unknown names and fills in
		// missing ones on every read.
		GroupOrders[CharKey] = new List<string>(order);
		Save();
	}

	private static readonly Dictionary<string, HashSet<string>> Tracked = new Dictionary<string, HashSet<string>>();

	/// <summary>
	/// Null means this character never set a tracked list, which differs from an empty set; Save
	/// writes an empty set as "-" so that difference survives a reload.
	/// </summary>
	public static HashSet<string> GetTracked()
	{
		Load();
		if (!Tracked.TryGetValue(CharKey, out var value))
		{
			return null;
		}
		return value;
	}

	public static void SetTracked(IEnumerable<string> names)
	{
		Load();
		// Names compare without regard to case, both here and when read back from the file.
		Tracked[CharKey] = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
		Save();
	}

	public static bool IsCollapsed(string group)
	{
		Load();
		if (Collapsed.TryGetValue(CharKey, out var value))
		{
			return value.Contains(group);
		}
		return false;
	}

	public static void SetCollapsed(string group, bool collapsed)
	{
		Load();
		if (!Collapsed.TryGetValue(CharKey, out var value))
		{
			Collapsed[CharKey] = value = new HashSet<string>();
		}
		// Add and Remove report whether the set changed, so the file is rewritten only on a real
		// change.
		if (collapsed ? value.Add(group) : value.Remove(group))
		{
			Save();
		}
	}

	private static string FilePath => Path.Combine(Application.persistentDataPath, "Portaler.prefs");

	public static string SortMode
	{
		get
		{
			Load();
			return _mode;
		}
		set
		{
			Load();
			// Any string is accepted here, but Load only restores Biome, Name or Distance and
			// otherwise keeps the default Biome.
			if (_mode != value)
			{
				_mode = value;
				Save();
			}
		}
	}

	public static bool SortReversed
	{
		get
		{
			Load();
			return _reversed;
		}
		set
		{
			Load();
			if (_reversed != value)
			{
				_reversed = value;
				Save();
			}
		}
	}

	private static void Load()
	{
		if (_loaded)
		{
			return;
		}
		// Set before reading, so a missing or unreadable file is not retried and the defaults stay
		// for the session.
		_loaded = true;
		try
		{
			if (!File.Exists(FilePath))
			{
				return;
			}
			string[] lines = File.ReadAllLines(FilePath);
			for (int i = 0; i < lines.Length; i++)
			{
				int eq = lines[i].IndexOf('=');
				// Lines with no '=' or with '=' as their first character are skipped, which also
				// skips the "#" header line that Save writes.
				if (eq <= 0)
				{
					continue;
				}
				string key = lines[i].Substring(0, eq).Trim();
				string value = lines[i].Substring(eq + 1).Trim();
				switch (key)
				{
				case "SortMode":
					if (value == "Biome" || value == "Name" || value == "Distance")
					{
						_mode = value;
					}
					break;
				case "SortReversed":
					// Only the exact text "true" turns reversal on; any other value reads as
					// false.
					_reversed = value == "true";
					break;
				case "BackCount":
				{
					if (int.TryParse(value, out var backCount))
					{
						_backCount = Mathf.Clamp(backCount, 1, MaxBack);
					}
					break;
				}
				case "LastBuiltCount":
				{
					if (int.TryParse(value, out var lastBuiltCount))
					{
						_lastBuiltCount = Mathf.Clamp(lastBuiltCount, 1, MaxLastBuilt);
					}
					break;
				}
				default:
					if (key.StartsWith("Back."))
					{
						List<Vector3> list = new List<Vector3>();
						CultureInfo invariantCulture = CultureInfo.InvariantCulture;
						foreach (string spot in value.Split('|'))
						{
							string[] xyz = spot.Split(';');
							// Each spot is x;y;z in invariant culture, with spots joined by '|';
							// malformed spots are skipped, and a list with no valid spot is not
							// stored.
							if (xyz.Length == 3 && float.TryParse(xyz[0], NumberStyles.Float, invariantCulture, out var x) && float.TryParse(xyz[1], NumberStyles.Float, invariantCulture, out var y) && float.TryParse(xyz[2], NumberStyles.Float, invariantCulture, out var z))
							{
								list.Add(new Vector3(x, y, z));
							}
						}
						if (list.Count > 0)
						{
							// The Substring removes the "Back." prefix and leaves the character
							// key; the other prefixes are removed the same way by their lengths.
							Back[key.Substring(5)] = list;
						}
					}
					else if (key.StartsWith("Dest.") || key.StartsWith("Grave."))
					{
						// Misc keeps the full key, matching how GetMisc and SetMisc build it.
						Misc[key] = value;
					}
					else if (key.StartsWith("Groups."))
					{
						GroupOrders[key.Substring(7)] = new List<string>(value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
					}
					else if (key.StartsWith("Track."))
					{
						// The "-" placeholder written for an empty set is dropped, so it reads
						// back as an empty set rather than as a missing one.
						Tracked[key.Substring(6)] = new HashSet<string>(from n in value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
							where n != "-"
							select n, StringComparer.OrdinalIgnoreCase);
					}
					else if (key.StartsWith("Collapsed."))
					{
						Collapsed[key.Substring(10)] = new HashSet<string>(value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
					}
					break;
				}
			}
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Could not read prefs: " + ex.Message);
		}
	}

	public static int Version { get; private set; }

	private static void Save()
	{
		// Version counts Save calls, including ones whose write fails, so readers can compare it
		// with an earlier value to notice changed settings.
		Version++;
		try
		{
			List<string> list = new List<string>
			{
				"# Portaler personal settings",
				"SortMode=" + _mode,
				"SortReversed=" + (_reversed ? "true" : "false"),
				"BackCount=" + _backCount,
				"LastBuiltCount=" + _lastBuiltCount
			};
			foreach (KeyValuePair<string, HashSet<string>> folded in Collapsed)
			{
				if (folded.Value.Count > 0)
				{
					list.Add("Collapsed." + folded.Key + "=" + string.Join(",", folded.Value));
				}
			}
			foreach (KeyValuePair<string, List<Vector3>> spots in Back)
			{
				if (spots.Value.Count > 0)
				{
					CultureInfo ic = CultureInfo.InvariantCulture;
					// Coordinates keep at most three decimals, e.g. 12.34567 is written as
					// 12.346.
					list.Add("Back." + spots.Key + "=" + string.Join("|", (from p in spots.Value
						select p.x.ToString("0.###", ic) + ";" + p.y.ToString("0.###", ic) + ";" + p.z.ToString("0.###", ic)).ToArray()));
				}
			}
			foreach (KeyValuePair<string, string> misc in Misc)
			{
				list.Add(misc.Key + "=" + misc.Value);
			}
			foreach (KeyValuePair<string, List<string>> groupOrder in GroupOrders)
			{
				list.Add("Groups." + groupOrder.Key + "=" + string.Join(",", groupOrder.Value.ToArray()));
			}
			foreach (KeyValuePair<string, HashSet<string>> tracked in Tracked)
			{
				// An empty set is written as "-" rather than as an empty value.
				list.Add("Track." + tracked.Key + "=" + ((tracked.Value.Count > 0) ? string.Join("|", tracked.Value.ToArray()) : "-"));
			}
			File.WriteAllLines(FilePath, list.ToArray());
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Could not save prefs: " + ex.Message);
		}
	}
}
