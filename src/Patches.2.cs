/*
 * Harmony patches that hand the game's portal pads and map clicks over to PortalServer,
 * PortalClient and PortalUI. Both sides are registered after Game.Start, and the local player's
 * spawn requests the portal list. Walking into a pad calls PortalClient.Activate instead of the
 * game's own trigger handling. Tag pairing is switched off and every pad reports a target, so pads
 * stay open without a partner. A newly placed pad is announced by RPC, and while
 * PortalClient.Active is set, map clicks, map input and typed keys go to the client and its list.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Portaler
{
    internal static class Patches
    {
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Game_Start
        {
            /// <summary>
            /// As a postfix, both registrations run after Game.Start has finished, with the server
            /// registered before the client.
            /// </summary>
            private static void Postfix()
            {
                PortalServer.Register();
                PortalClient.Register();
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Player_OnSpawned
        {
            private static void Postfix(Player __instance)
            {
                // OnSpawned runs for every Player, so the check keeps remote players' spawns from
                // sending requests.
                if (__instance == Player.m_localPlayer)
                    PortalClient.RequestList();
            }
        }

        // Walk through a pad: the client takes over the whole flow, vanilla's
        // trigger handling is skipped.
        [HarmonyPatch(typeof(TeleportWorldTrigger), "OnTriggerEnter")]
        private static class TeleportWorldTrigger_OnTriggerEnter
        {
            private static bool Prefix(TeleportWorldTrigger __instance, Collider colliderIn)
            {
                Player player = colliderIn.GetComponent<Player>();
                // Every path returns false, so the game's handler never runs: non-players and
                // remote players touching the trigger cause nothing at all.
                if (player == null || player != Player.m_localPlayer)
                    return false;
                // GetComponentInParent also searches the trigger's ancestors, so this works when
                // the trigger collider sits on a child of the pad.
                TeleportWorld pad = __instance.GetComponentInParent<TeleportWorld>();
                if (pad != null)
                    PortalClient.Activate(pad);
                return false;
            }
        }

        // Without these, a pad never counts as connected and stays closed.
        [HarmonyPatch(typeof(TeleportWorld), "HaveTarget")]
        private static class TeleportWorld_HaveTarget
        {
            /// <summary>
            /// The postfix overwrites whatever the game computed, so the tag no longer decides
            /// whether a pad counts as connected.
            /// </summary>
            private static void Postfix(ref bool __result) { __result = true; }
        }

        [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
        private static class TeleportWorld_TargetFound
        {
            private static void Postfix(ref bool __result) { __result = true; }
        }

        // Vanilla pairs pads that share a tag; skip both calls that do it.
        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        private static class Game_ConnectPortals
        {
            private static bool Prefix() { return false; }
        }

        [HarmonyPatch(typeof(ZDOMan), "ConnectPortals")]
        private static class ZDOMan_ConnectPortals
        {
            private static bool Prefix() { return false; }
        }

        // A pad just placed by this client: announce it to everyone.
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        private static class Piece_SetCreator
        {
            private static void Postfix(Piece __instance)
            {
                // Pieces without a TeleportWorld are ignored.
                if (__instance.GetComponent<TeleportWorld>() == null) return;
                // Nothing is sent if the pad has no valid network view yet or routed RPCs are not
                // set up.
                if (!__instance.TryGetComponent<ZNetView>(out ZNetView view)
                    || !view.IsValid() || ZRoutedRpc.instance == null)
                    return;
                // The receiving handler reads the ZDO id first and the position second, in this
                // order.
                object[] args = { view.GetZDO().m_uid, __instance.transform.position };
                ZRoutedRpc.instance.InvokeRoutedRPC("Portaler_NewPortal", args);
            }
        }

        // A left click on the map teleports to a portal near the clicked point,
        // unless the click lands on the portal list.
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class Minimap_OnMapLeftClick
        {
            /// <summary>
            /// The delegates are built once when the class is first used, so the reflection lookup
            /// is not repeated on every click.
            /// </summary>
            private static readonly Func<Minimap, Vector3, Vector3> ScreenToWorld =
                AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(
                    AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint"));

            private static readonly Func<Minimap, float> PinRadius =
                AccessTools.MethodDelegate<Func<Minimap, float>>(
                    AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius"));

            /// <summary>
            /// This has three outcomes: when the client is inactive the game's click runs, a click
            /// over the list is swallowed, and otherwise a teleport is attempted and the game's
            /// click is skipped.
            /// </summary>
            private static bool Prefix(Minimap __instance)
            {
                if (!PortalClient.Active)
                    return true;
                if (PortalUI.MouseOverList)
                    return false;
                // The search radius is 1.5 times the pin radius. For example, a pin radius of 4
                // gives 6.
                PortalClient.TryTeleportAtMapPoint(ScreenToWorld(__instance, ZInput.pointerPosition),
                    PinRadius(__instance) * 1.5f);
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
        private static class Minimap_OnMapDblClick
        {
            /// <summary>
            /// Double and middle clicks reach the game only while the client is inactive.
            /// </summary>
            private static bool Prefix() { return !PortalClient.Active; }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapMiddleClick")]
        private static class Minimap_OnMapMiddleClick
        {
            private static bool Prefix() { return !PortalClient.Active; }
        }

        // While the mouse is over the portal list, the map takes no input.
        [HarmonyPatch(typeof(Minimap), "UpdateMap")]
        private static class Minimap_UpdateMap
        {
            /// <summary>
            /// The prefix changes the argument before UpdateMap reads it, so the map still updates
            /// but ignores input.
            /// </summary>
            private static void Prefix(ref bool takeInput)
            {
                if (PortalClient.Active && PortalUI.ListHasMouse)
                    takeInput = false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftDown")]
        private static class Minimap_OnMapLeftDown
        {
            private static bool Prefix()
            {
                // The press is blocked only when the client is active and the list has the mouse.
                return !PortalClient.Active
                    || !PortalUI.ListHasMouse;
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        private static class Minimap_UpdatePins
        {
            private static void Postfix()
            {
                // This runs after each pin update, so pins the game rebuilds are hidden again
                // every time.
                PortalClient.HideForeignPins();
            }
        }

        // Reporting "in text input" keeps typed keys from moving or zooming
        // the map while a name field has focus.
        [HarmonyPatch(typeof(Minimap), "InTextInput")]
        private static class Minimap_InTextInput
        {
            private static void Postfix(ref bool __result)
            {
                // This can only force true. It never clears a true result from the game.
                if (PortalClient.Active && PortalUI.BlocksKeys)
                    __result = true;
            }
        }
    }
}
