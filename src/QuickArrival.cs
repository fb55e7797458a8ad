/*
 * Shortens the distant-teleport wait for one chosen player by moving the game's private teleport
 * timer forward. Begin marks the player when the feature is enabled. A Harmony prefix on
 * Player.UpdateTeleport then, each frame, moves the timer to 2 once the loading screen is up and
 * to 8 once the target area is loaded and has a floor. The mark is cleared when teleporting ends
 * or when anything throws.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Portaler;

public static class QuickArrival
{
	private const float MoveAt = 2f;

	private const float ArriveAt = 8f;

	private const float MaxFade = 1.5f;

	private static Player _player;

	private static bool _otherMod;

	private static bool _checked;

	public static bool Enabled
	{
		get
		{
			// Off when a conflicting mod was found or the config entry is not bound yet.
			if (!OtherModInstalled && Plugin.QuickArrival != null)
			{
				return Plugin.QuickArrival.Value;
			}
			return false;
		}
	}

	private static bool OtherModInstalled
	{
		get
		{
			// The plugin list is scanned only once and the result cached; only FastTeleport names
			// switch the feature off, and the other matches only log a message.
			if (_checked)
			{
				return _otherMod;
			}
			_checked = true;
			foreach (KeyValuePair<string, PluginInfo> plugin in Chainloader.PluginInfos)
			{
				string guid = plugin.Key ?? "";
				string name = plugin.Value?.Metadata?.Name ?? "";
				if (Has(guid, "FastTeleport") || Has(name, "Fast Teleport") || Has(name, "FastTeleport"))
				{
					_otherMod = true;
					Plugin.Log.LogInfo(name + " is installed: Portaler's QuickArrival stays off.");
				}
				if (Has(guid, "QuickTeleport") || Has(name, "QuickTeleport") || Has(name, "Quick Teleport"))
				{
					Plugin.Log.LogInfo(name + " is installed: Portaler trips still use Portaler's QuickArrival (set [Travel] QuickArrival = false to leave them to " + name + ").");
				}
				if (Has(guid, "TeleportEverything") || Has(name, "TeleportEverything") || Has(name, "Teleport Everything") || Has(guid, "TeleportCreatures") || Has(name, "TeleportCreatures") || Has(guid, "TeleportCarts") || Has(name, "TeleportCarts"))
				{
					Plugin.Log.LogInfo(name + " is installed: tames and carts can travel along on Portaler trips.");
				}
			}
			return _otherMod;
		}
	}

	private static bool Has(string s, string part)
	{
		return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
	}

	/// <summary>
	/// These field references read and write the game's private teleport fields directly, so the
	/// timer can be changed in place.
	/// </summary>
	private static readonly AccessTools.FieldRef<Player, bool> Teleporting = AccessTools.FieldRefAccess<Player, bool>("m_teleporting");

	private static readonly AccessTools.FieldRef<Player, float> Timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");

	private static readonly AccessTools.FieldRef<Player, Vector3> Target = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");

	private static readonly AccessTools.FieldRef<Player, bool> Distant = AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");

	private static readonly AccessTools.FieldRef<Hud, CanvasGroup> LoadingScreen = AccessTools.FieldRefAccess<Hud, CanvasGroup>("m_loadingScreen");

	public static void Begin(Player player)
	{
		// Enabled is checked only here, at the start of a trip.
		_player = Enabled ? player : null;
	}

	[HarmonyPatch(typeof(Player), "UpdateTeleport")]
	private static class Player_UpdateTeleport
	{
		private static void Prefix(Player __instance, float dt)
		{
			if (_player != null && __instance == _player)
			{
				// Once teleporting has ended the mark is dropped, so later teleports are left
				// alone until Begin is called again.
				if (!Teleporting(__instance))
				{
					_player = null;
					return;
				}
				if (!Distant(__instance))
				{
					return;
				}
				try
				{
					ref float timer = ref Timer(__instance);
					if (timer + dt <= MoveAt)
					{
						CanvasGroup canvasGroup = Hud.instance != null ? LoadingScreen(Hud.instance) : null;
						// The jump to 2 waits until the loading screen is nearly opaque or cannot
						// be found, but happens anyway once the timer reaches 1.5 s.
						if (canvasGroup == null || canvasGroup.alpha >= 0.99f || timer + dt >= MaxFade)
						{
							timer = MoveAt;
						}
					}
					else if (timer > MoveAt && timer + dt <= ArriveAt)
					{
						Vector3 position = Target(__instance);
						if (ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(position) && ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(position, out var _))
						{
							timer = ArriveAt;
						}
					}
				}
				catch (Exception ex)
				{
					_player = null;
					Plugin.Log.LogWarning("QuickArrival switched off for this trip: " + ex.Message);
				}
			}
		}
	}
}
