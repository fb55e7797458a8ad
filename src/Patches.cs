/*
 * Harmony patches that tie the game's portals and minimap to the mod's own client and server.
 * Portal linking by the game is switched off and every portal reports a target, while walking into
 * a portal hands the local player to PortalClient instead of teleporting. While
 * PortalClient.Active is true, map clicks are taken over: a left click tries a teleport, the
 * pin-removal click opens a portal menu, and map input is held back while the mouse is over the
 * mod's list or the map is blocked.
 */
using HarmonyLib;
using UnityEngine;

namespace Portaler;

internal static class Patches
{
	[HarmonyPatch(typeof(Game), "Start")]
	private static class Game_Start
	{
		private static void Postfix()
		{
			// Server handlers are registered before client ones each time a game starts.
			PortalServer.Register();
			PortalClient.Register();
		}
	}

	[HarmonyPatch(typeof(Player), "OnSpawned")]
	private static class Player_OnSpawned
	{
		private static void Postfix(Player __instance)
		{
			if (__instance == Player.m_localPlayer)
			{
				// Only the local player asks for the portal list, once per spawn.
				PortalClient.RequestList();
			}
		}
	}

	[HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter")]
	private static class TeleportWorldTrigger_OnTriggerEnter
	{
		private static bool Prefix(TeleportWorldTrigger __instance, Collider colliderIn)
		{
			Player player = colliderIn.GetComponent<Player>();
			if (player == null || player != Player.m_localPlayer)
			{
				// Returning false always skips the game's own handler, so no vanilla teleport
				// happens; objects other than the local player are ignored.
				return false;
			}
			TeleportWorld portal = __instance.GetComponentInParent<TeleportWorld>();
			if (portal != null)
			{
				PortalClient.OnPortalEntered(portal);
			}
			return false;
		}
	}

	[HarmonyPatch(typeof(TeleportWorld), "Awake")]
	private static class TeleportWorld_Awake
	{
		private static void Postfix(TeleportWorld __instance)
		{
			PortalVisuals.Register(__instance);
		}
	}

	[HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
	private static class TeleportWorld_GetHoverText
	{
		private static void Postfix(TeleportWorld __instance, ref string __result)
		{
			try
			{
				// Any exception leaves the game's own hover text in place.
				__result = PortalClient.HoverText(__instance, __result);
			}
			catch
			{
			}
		}
	}

	[HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
	private static class Minimap_RemovePinUnderPointer
	{
		private static readonly System.Func<Minimap, Vector3, Vector3> ScreenToWorld = AccessTools.MethodDelegate<System.Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));

		private static readonly System.Func<Minimap, float> PinRadius = AccessTools.MethodDelegate<System.Func<Minimap, float>>(AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius"));

		private static bool Prefix(Minimap __instance)
		{
			if (!PortalClient.Active)
			{
				return true;
			}
			if (PortalUI.ListHasMouse || PortalUI.MapBlocked)
			{
				return false;
			}
			Vector3 worldPoint = ScreenToWorld(__instance, ZInput.pointerPosition);
			// The hit radius is 1.5 times the map's pin radius; with no portal there, the game
			// removes the pin as usual.
			PortalInfo portalInfo = PortalClient.PortalAtMapPoint(worldPoint, PinRadius(__instance) * 1.5f);
			if (portalInfo == null)
			{
				return true;
			}
			PortalUI.OpenMenu(portalInfo, PortalUI.MouseGui());
			return false;
		}
	}

	[HarmonyPatch(typeof(TeleportWorld), "HaveTarget")]
	private static class TeleportWorld_HaveTarget
	{
		private static void Postfix(ref bool __result)
		{
			// Every portal reports a target, so the game treats each one as linked.
			__result = true;
		}
	}

	[HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
	private static class TeleportWorld_TargetFound
	{
		private static void Postfix(ref bool __result)
		{
			__result = true;
		}
	}

	[HarmonyPatch(typeof(Game), "ConnectPortals")]
	private static class Game_ConnectPortals
	{
		private static bool Prefix()
		{
			// Skipping both connect passes leaves portals unpaired; destinations come from the
			// mod's list instead.
			return false;
		}
	}

	[HarmonyPatch(typeof(ZDOMan), "ConnectPortals")]
	private static class ZDOMan_ConnectPortals
	{
		private static bool Prefix()
		{
			return false;
		}
	}

	[HarmonyPatch(typeof(Piece), "SetCreator")]
	private static class Piece_SetCreator
	{
		private static void Postfix(Piece __instance)
		{
			if (__instance.GetComponent<TeleportWorld>() != null)
			{
				ZNetView view = __instance.GetComponent<ZNetView>();
				if (view != null && view.IsValid() && ZRoutedRpc.instance != null)
				{
					// Only pieces with a TeleportWorld and a valid net view send the routed call
					// Portaler_NewPortal, carrying the ZDO id and position.
					ZRoutedRpc.instance.InvokeRoutedRPC(PortalServer.RpcNewPortal, view.GetZDO().m_uid, __instance.transform.position);
				}
			}
		}
	}

	[HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
	private static class Minimap_OnMapLeftClick
	{
		private static readonly System.Func<Minimap, Vector3, Vector3> ScreenToWorld = AccessTools.MethodDelegate<System.Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));

		private static readonly System.Func<Minimap, float> PinRadius = AccessTools.MethodDelegate<System.Func<Minimap, float>>(AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius"));

		private static bool Prefix(Minimap __instance)
		{
			if (!PortalClient.Active)
			{
				return true;
			}
			if (PortalUI.MouseOverList || PortalUI.MapBlocked)
			{
				// While active, the game's own left-click handling never runs, whether or not a
				// portal is hit.
				return false;
			}
			Vector3 worldPoint = ScreenToWorld(__instance, ZInput.pointerPosition);
			PortalClient.TryTeleportAtMapPoint(worldPoint, PinRadius(__instance) * 1.5f);
			return false;
		}
	}

	[HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
	private static class Minimap_OnMapDblClick
	{
		private static bool Prefix()
		{
			// Double and middle clicks are ignored by the map while PortalClient is active.
			return !PortalClient.Active;
		}
	}

	[HarmonyPatch(typeof(Minimap), "OnMapMiddleClick")]
	private static class Minimap_OnMapMiddleClick
	{
		private static bool Prefix()
		{
			return !PortalClient.Active;
		}
	}

	[HarmonyPatch(typeof(Minimap), "UpdateMap")]
	private static class Minimap_UpdateMap
	{
		private static void Prefix(ref bool takeInput)
		{
			if (PortalClient.Active && (PortalUI.ListHasMouse || PortalUI.MapBlocked))
			{
				// Clearing takeInput stops the map from taking input this frame while the mouse is
				// over the list or the map is blocked.
				takeInput = false;
			}
		}
	}

	[HarmonyPatch(typeof(Minimap), "OnMapLeftDown")]
	private static class Minimap_OnMapLeftDown
	{
		private static bool Prefix()
		{
			if (!PortalClient.Active || (!PortalUI.ListHasMouse && !PortalUI.MapBlocked))
			{
				return true;
			}
			return false;
		}
	}

	[HarmonyPatch(typeof(Minimap), "UpdatePins")]
	private static class Minimap_UpdatePins
	{
		private static void Postfix()
		{
			Perf.Token token = Perf.Begin();
			// Time spent hiding pins is recorded under Perf.Part.Hide.
			PortalClient.HideForeignPins();
			Perf.End(Perf.Part.Hide, token);
		}
	}

	[HarmonyPatch(typeof(Minimap), "InTextInput")]
	private static class Minimap_InTextInput
	{
		private static void Postfix(ref bool __result)
		{
			if (PortalClient.Active && PortalUI.BlocksKeys)
			{
				// Reporting text input makes the map treat keys as typing while the mod's UI needs
				// them.
				__result = true;
			}
		}
	}
}
