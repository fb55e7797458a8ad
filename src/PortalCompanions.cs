/*
 * Carries a rider's mount, following tames and a pulled cart along with the player on a portal
 * trip. Collect gathers them before the teleport, and Send moves each one near the exit straight
 * away and then starts Settle. Settle waits for the player to arrive, finds each companion again
 * by its network id and stands it on the floor, and ends with SettleCart placing and rehitching
 * the cart. Send and Settle must hand out the same slot numbers in the same order, mount first, so
 * each animal is grounded where it was sent. The plugin check, layer mask and overlap buffer are
 * static and shared by every trip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Portaler
{
    /// <summary>Brings along the mount the player is riding, the tamed animals
    /// following them and a cart they are pulling, through a portal. A cart
    /// whose load may not pass a restricted portal is left behind.
    ///
    /// The cart is detached before the trip and placed in front of the player
    /// once they have arrived, then offered back to them until it is hitched
    /// again. If no place fits, the cart is put back where it was and the
    /// player is told.
    ///
    /// When another mod that does the same job is installed, this is left to
    /// it, so the two do not both move the same companions.</summary>
    internal static class PortalCompanions
    {
        /// <summary>
        /// Measured on the horizontal plane only, so a tame on a ledge above or below still counts
        /// when it is within 12 m sideways.
        /// </summary>
        private const float TameRadius = 12f;
        /// <summary>
        /// Applied after sorting by distance, so the eight nearest followers go and the rest stay.
        /// </summary>
        private const int MaxTames = 8;

        // Cart placement: the margin kept between the portal and the cart,
        // the largest floor height difference allowed under a corner of the
        // cart, and how far a found floor may be from the expected height.
        private const float CartMargin = 0.8f;
        private const float MaxCorner = 1.2f;
        /// <summary>
        /// Used both as a height tolerance in Floor and, in Settle, as the number of seconds to
        /// wait for the mount and tames to appear.
        /// </summary>
        private const float MaxFloorJump = 10f;

        /// <summary>
        /// Accessors to private game members, bound once when the class is first used and reused on
        /// every trip.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> CharBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> CharMaxAir =
            AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Vagon, ZNetView> CartView =
            AccessTools.FieldRefAccess<Vagon, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Vagon, ConfigurableJoint> CartJoint =
            AccessTools.FieldRefAccess<Vagon, ConfigurableJoint>("m_attachJoin");
        private static readonly AccessTools.FieldRef<Vagon, GameObject> CartAttached =
            AccessTools.FieldRefAccess<Vagon, GameObject>("m_attachedObject");
        private static readonly AccessTools.FieldRef<Vagon, Rigidbody[]> CartBodies =
            AccessTools.FieldRefAccess<Vagon, Rigidbody[]>("m_bodies");
        /// <summary>
        /// The carts list is static on Vagon, so it is read with a null instance.
        /// </summary>
        private static readonly FieldInfo CartInstancesField =
            AccessTools.Field(typeof(Vagon), "m_instances");
        /// <summary>
        /// Open delegates to private cart methods: the cart is the first argument and the player's
        /// object, where there is one, the second.
        /// </summary>
        private static readonly Action<Vagon> CartDetach =
            AccessTools.MethodDelegate<Action<Vagon>>(AccessTools.Method(typeof(Vagon), "Detach"));
        private static readonly Action<Vagon, GameObject> CartAttachTo =
            AccessTools.MethodDelegate<Action<Vagon, GameObject>>(AccessTools.Method(typeof(Vagon), "AttachTo"));
        private static readonly Func<Vagon, GameObject, bool> CartCanAttach =
            AccessTools.MethodDelegate<Func<Vagon, GameObject, bool>>(AccessTools.Method(typeof(Vagon), "CanAttach"));

        /// <summary>Where the cart is tried, relative to the standing place:
        /// sideways and further out, in this order.</summary>
        private static readonly Vector2[] CartTries =
        {
            new Vector2(0f, 0f),     // straight ahead at the exit
            new Vector2(0f, 1.5f),
            new Vector2(0f, 3f),
            new Vector2(-2.5f, 0f),
            new Vector2(2.5f, 0f),
            new Vector2(-2.5f, 1.5f),
            new Vector2(2.5f, 1.5f),
        };

        /// <summary>
        /// Minus one marks the mask as not yet built. Fits builds it on its first call, once layer
        /// names can be looked up.
        /// </summary>
        private static int _solidMask = -1;
        /// <summary>
        /// Shared overlap buffer. Any overlaps past 32 are not seen by Fits.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];

        /// <summary>Whether another mod that takes companions through portals
        /// is installed, detected by plugin GUID or name.</summary>
        private static bool? _otherMod;

        /// <summary>All carts in the world, read on demand rather than cached,
        /// because carts are loaded and unloaded as their zone streams in and
        /// out.</summary>
        private static List<Vagon> CartInstances() =>
            CartInstancesField?.GetValue(null) as List<Vagon>;

        /// <summary>
        /// Scanned once and cached, so the plugin list is only walked on the first trip.
        /// </summary>
        private static bool OtherModInstalled
        {
            get
            {
                if (_otherMod.HasValue) return _otherMod.Value;
                // Set to false before the scan, so a scan with no match still caches a result.
                _otherMod = false;
                foreach (KeyValuePair<string, BepInEx.PluginInfo> plugin in Chainloader.PluginInfos)
                {
                    string guid = plugin.Key ?? "";
                    string title = plugin.Value?.Metadata?.Name ?? "";
                    // A plain case-insensitive substring test, so any GUID or display name
                    // containing one of these words counts as a match.
                    foreach (string match in new[] { "TeleportEverything", "TeleportCreatures", "TeleportCarts" })
                    {
                        if (guid.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0
                            || title.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _otherMod = true;
                            Plugin.Log.LogInfo(title + " is installed: Portaler leaves tames, mounts and carts to it.");
                        }
                    }
                }
                return _otherMod.Value;
            }
        }

        /// <summary>What the player has with them that may go along, taken
        /// before the teleport: the mount they ride, the cart they pull if its
        /// load may pass, and tamed animals that follow them.</summary>
        public static Trip Collect(Player player, bool allowAllItems, bool restricted)
        {
            // A null result tells the caller there is nothing to send, whether the player is
            // missing or another mod handles it.
            if (player == null || OtherModInstalled) return null;
            Trip trip = new Trip();
            try
            {
                if (Plugin.BringMounts.Value) trip.Mount = RiddenMount(player);

                if (Plugin.BringCarts.Value)
                {
                    Vagon cart = PulledCart(player);
                    if (cart != null)
                    {
                        Inventory load = cart.m_container != null ? cart.m_container.GetInventory() : null;
                        // The load blocks the cart only on a restricted portal. A cart with no
                        // container inventory always goes.
                        if (restricted && load != null && !load.IsTeleportable(allowAllItems))
                            player.Message(MessageHud.MessageType.Center, "The cart stays here: its load cannot go through portals");
                        else
                            trip.Cart = cart;
                    }
                }

                if (Plugin.BringTames.Value) CollectTames(player, trip);
            }
            catch (Exception e)
            {
                // Anything already gathered before the exception stays in the trip and is still
                // returned.
                Plugin.Log.LogWarning("Companions: " + e.Message);
            }

            return trip.Any ? trip : null;
        }

        /// <summary>Moves the collected companions to the destination: each one
        /// to its own place near the exit, the cart detached and set below the
        /// exit. They are settled a moment later, from a coroutine that waits
        /// until the player has finished teleporting.</summary>
        public static void Send(Player player, Trip trip, Vector3 exit, Quaternion rot)
        {
            if (player == null || trip == null) return;
            try
            {
                List<ZDOID> tames = new List<ZDOID>();
                ZDOID mountId = ZDOID.None, cartId = ZDOID.None;
                // When the cart cannot be measured, PlanCart gives null and the cart is not moved,
                // though the animals still are.
                CartPlan cartPlan = trip.Cart != null ? PlanCart(trip.Cart, player) : null;
                // The animals' rows start beyond the cart's standing-off distance. With Push 4.1,
                // slot 0 lands 4.1 + 2.5 m in front of the exit.
                Vector3 front = exit + rot * Vector3.forward * (cartPlan != null ? cartPlan.Push : 0f);

                // The mount takes slot 0 and tames follow. A character without a valid network
                // view takes no slot and no id, which keeps Settle's count in step.
                int slot = 0;
                if (trip.Mount != null)
                {
                    ZNetView nv = CharView(trip.Mount);
                    if (nv != null && nv.IsValid())
                    {
                        mountId = nv.GetZDO().m_uid;
                        // Its id is kept because the object may be unloaded and recreated at the
                        // destination, and Settle finds it again by that id.
                        MoveCharacter(trip.Mount, Spot(front, rot, slot++));
                    }
                }

                foreach (Character tame in trip.Tames)
                {
                    ZNetView nv = CharView(tame);
                    if (nv == null || !nv.IsValid()) continue;
                    tames.Add(nv.GetZDO().m_uid);
                    MoveCharacter(tame, Spot(front, rot, slot++));
                }

                if (trip.Cart != null && cartPlan != null)
                {
                    ZNetView nv = CartView(trip.Cart);
                    if (nv != null && nv.IsValid())
                    {
                        cartId = nv.GetZDO().m_uid;
                        // Detach before the cart is moved, so the joint does
                        // not hold it to the player's old position.
                        CartDetach(trip.Cart);
                        // Kept below the exit height until it is placed
                        // properly once the player has arrived.
                        Vector3 cartTo;
                        Quaternion cartRot;
                        CartPose(cartPlan, front, rot, out cartTo, out cartRot);
                        // The cart's final height is not known yet, so it waits half a metre below
                        // the exit until SettleCart finds a floor for it.
                        cartTo.y = exit.y - 0.5f;
                        MoveCart(trip.Cart, cartTo, cartRot);
                        // Read the record back to check it really moved.
                        ZDO record = nv.GetZDO();
                        // A record more than 0.1 m from the target is only logged; the trip
                        // carries on.
                        if (record == null || Vector3.Distance(record.GetPosition(), cartTo) > 0.1f)
                            Plugin.Log.LogWarning($"Cart record not moved (is {record?.GetPosition()}, wanted {cartTo})");
                    }
                }

                // Without a plugin instance no coroutine runs, so companions stay where Send put
                // them and the cart is not placed or rehitched.
                if (Plugin.Instance != null)
                    Plugin.Instance.StartCoroutine(Settle(player, exit, rot, tames, mountId, cartId, cartPlan));

                // The mount counts as one animal when its id was taken.
                int animals = tames.Count + (!mountId.IsNone() ? 1 : 0);
                Plugin.Log.LogInfo($"Taking along: {animals} animal(s){(cartId.IsNone() ? "" : " and a cart")}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Companions: " + e.Message);
            }
        }

        /// <summary>The animal the player is riding, when it is alive.</summary>
        private static Character RiddenMount(Player player)
        {
            // Only a saddle controller yields a mount. Any other controller the player holds gives
            // null.
            if (!player.IsRiding()) return null;
            Sadle saddle = player.GetDoodadController() as Sadle;
            Character mount = saddle != null ? saddle.GetCharacter() : null;
            if (mount == null || mount.IsDead()) return null;
            return mount;
        }

        /// <summary>The cart the player is pulling, read from the cart's own
        /// attachment (attached object, else the joint's connected body).</summary>
        private static Vagon PulledCart(Player player)
        {
            // Every loaded cart is checked, since the cart records whom it is hitched to and the
            // player does not.
            List<Vagon> carts = CartInstances();
            if (carts == null) return null;
            GameObject me = player.gameObject;
            foreach (Vagon cart in carts)
            {
                if (cart == null) continue;
                // The attached object is checked first, with the joint's connected body as a
                // second way to match.
                if (CartAttached(cart) == me) return cart;
                ConfigurableJoint joint = CartJoint(cart);
                if (joint != null && joint.connectedBody != null && joint.connectedBody.gameObject == me)
                    return cart;
            }
            return null;
        }

        private static void CollectTames(Player player, Trip trip)
        {
            // The player's name is matched against the follow value in each tame's network record.
            // This catches followers whose AI does not currently point at the player object.
            Vector3 me = player.transform.position;
            string name = player.GetPlayerName();
            List<Character> found = new List<Character>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // The ridden mount is excluded so it is not moved twice.
                if (c == null || c == trip.Mount || c.IsPlayer() || c.IsDead() || !c.IsTamed()) continue;
                if (Utils.DistanceXZ(c.transform.position, me) > TameRadius) continue;
                ZNetView nv = CharView(c);
                if (nv == null || !nv.IsValid()) continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                bool following = (ai != null && ai.GetFollowTarget() == player.gameObject)
                              || nv.GetZDO().GetString(ZDOVars.s_follow, "") == name;
                if (!following) continue;
                Sadle saddle = c.GetComponentInChildren<Sadle>();
                // A tame carrying a rider is left behind, even when it follows this player.
                if (saddle != null && saddle.HaveValidUser()) continue;
                found.Add(c);
            }

            // Sorted nearest first, so the cap keeps the closest followers.
            found.Sort((a, b) => Utils.DistanceXZ(a.transform.position, me)
                .CompareTo(Utils.DistanceXZ(b.transform.position, me)));
            if (found.Count > MaxTames) found.RemoveRange(MaxTames, found.Count - MaxTames);
            trip.Tames.AddRange(found);
        }

        /// <summary>The place for one character, arranged in front of the exit:
        /// three abreast with each row a little further out, so a whole pack
        /// lands together near the portal instead of pushing for one spot.</summary>
        private static Vector3 Spot(Vector3 front, Quaternion rot, int i)
        {
            // Slot i sits in column i mod 3, at -2, 0 or +2 m sideways. For example, slots 0, 1
            // and 2 are at -2, 0 and +2.
            float side = ((i % 3) - 1) * 2f;
            // Each group of three moves 2 m further out. Slot 3 is at side -2 m, 4.5 m ahead.
            float row = 2.5f + (i / 3) * 2f;
            return front + rot * new Vector3(side, 0f, row);
        }

        private static void MoveCharacter(Character c, Vector3 pos)
        {
            ZNetView nv = CharView(c);
            // Ownership is claimed first, so the position written to the network record is this
            // client's.
            nv.ClaimOwnership();
            c.transform.position = pos;
            nv.GetZDO().SetPosition(pos);
            Rigidbody body = CharBody(c);
            if (body != null)
            {
                body.position = pos;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            // Fall damage is measured from the recorded altitude, so it is
            // reset to the new place.
            CharMaxAir(c) = pos.y;
        }

        /// <summary>Moves a cart's transform, the record its zone reloads it
        /// from, and its bodies, so it does not settle back where it was.</summary>
        private static void MoveCart(Vagon v, Vector3 pos, Quaternion rot)
        {
            ZNetView nv = CartView(v);
            nv.ClaimOwnership();
            v.transform.SetPositionAndRotation(pos, rot);
            nv.GetZDO().SetPosition(pos);
            nv.GetZDO().SetRotation(rot);
            Rigidbody[] bodies = CartBodies(v);
            if (bodies == null) return;
            foreach (Rigidbody b in bodies)
            {
                if (b == null) continue;
                // The transform has already moved its child bodies, so each body takes its
                // transform's position and its velocity is cleared.
                b.position = b.transform.position;
                b.linearVelocity = Vector3.zero;
                b.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>Waits out the player's own teleport, then grounds the mount
        /// and puts the player back in its saddle, grounds each tame at its
        /// place, and finally settles the cart.</summary>
        private static IEnumerator Settle(Player player, Vector3 exit, Quaternion rot, List<ZDOID> tames, ZDOID mount, ZDOID cart, CartPlan plan)
        {
            // Waits at most 30 s for the teleport to end, then carries on anyway.
            float deadline = Time.time + 30f;
            while (player != null && player.IsTeleporting() && Time.time < deadline) yield return null;
            if (player == null) yield break;
            // One extra frame after the teleport ends, so the destination area can finish loading.
            yield return null;

            // Recomputed the same way as in Send, so the slots match the places the companions
            // were sent.
            Vector3 front = exit + rot * Vector3.forward * (plan != null ? plan.Push : 0f);

            // One 10-second deadline is shared by the mount and all tames, not given to each.
            float wait = Time.time + MaxFloorJump;
            int slot = 0;
            if (!mount.IsNone())
            {
                GameObject go = Find(mount);
                // Polls each frame until the object is loaded at the destination or the deadline
                // passes.
                while (go == null && Time.time < wait) { yield return null; go = Find(mount); }
                if (go != null)
                {
                    Character c = go.GetComponent<Character>();
                    if (c != null) Ground(c, Spot(front, rot, slot));

                    Sadle saddle = go.GetComponentInChildren<Sadle>();
                    // A frame passes between grounding the mount and remounting, so the mount is
                    // at its new place first.
                    yield return null;
                    // Only mount again when the player is alive and not
                    // attached to anything else.
                    if (saddle != null && player != null && !player.IsDead()
                        && !player.IsAttached() && player.GetDoodadController() == null)
                    {
                        // The saddle is used as if the player interacted with it, which puts them
                        // back on.
                        saddle.Interact(player, false, false);
                    }
                }
                // The mount's slot is used up even when it was not found, so tame slots stay
                // aligned with Send.
                slot++;
            }
            foreach (ZDOID id in tames)
            {
                GameObject go = Find(id);
                while (go == null && Time.time < wait) { yield return null; go = Find(id); }
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c != null) Ground(c, Spot(front, rot, slot));
                slot++;
            }

            // The cart is settled last, as a nested coroutine, after the mount and tames.
            if (!cart.IsNone() && plan != null)
                yield return SettleCart(player, exit, rot, cart, plan);
        }

        /// <summary>Puts the cart down in front of the player, on the first
        /// place its body fits, a first pass demanding a flat floor and a
        /// second one not. When the player is at the exit, or the cart went
        /// straight ahead, it is offered to them for a few seconds until it is
        /// hitched again; if it still is not, the reason is logged. When no
        /// place fits, the cart goes back to where it was.</summary>
        private static IEnumerator SettleCart(Player player, Vector3 exit, Quaternion rot, ZDOID cart, CartPlan plan)
        {
            // The cart gets its own 30-second wait to be loaded, separate from the animals'
            // deadline.
            float wait = Time.time + 30f;
            GameObject go = Find(cart);
            while (go == null && Time.time < wait) { yield return null; go = Find(cart); }
            Vagon v = go != null ? go.GetComponent<Vagon>() : null;
            // When the cart never appears, its record's position is logged, and nothing more is
            // done with it.
            if (v == null)
            {
                ZDO record = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(cart) : null;
                Plugin.Log.LogWarning(record != null
                    ? $"Cart not shown after 30 s; it waits at {record.GetPosition()}"
                    : "Cart is gone");
                yield break;
            }

            if (player == null || player.IsDead()) yield break;
            // A player who is no longer at the exit gets the cart around
            // where they are, facing their own way.
            bool arrived = Utils.DistanceXZ(player.transform.position, exit) < 3f && !player.IsAttached();
            // Arrived means within 3 m of the exit horizontally and not attached to anything.
            // Otherwise the cart is placed around the player, facing the player's yaw, with no
            // stand-off.
            Vector3 standAt = arrived ? exit : player.transform.position;
            Quaternion frame = arrived ? rot : Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);
            float push = arrived ? plan.Push : 0f;
            // At the exit, the floor is looked for 1 m below the exit height.
            float floorNear = arrived ? exit.y - 1f : player.transform.position.y;

            bool placed = false;
            bool retry = false;
            // Pass 0 demands level corners and pass 1 only demands free space. Every place is
            // tried level before any is tried uneven.
            for (int pass = 0; pass < 2 && !placed; pass++)
            {
                foreach (Vector2 place in CartTries)
                {
                    // For example, with push 4.1, the place (-2.5, 1.5) puts the standing point
                    // 2.5 m to the left and 5.6 m ahead.
                    Vector3 stand = standAt + frame * new Vector3(place.x, 0f, push + place.y);
                    // Anchor at the floor near the player's own standing
                    // height.
                    stand.y = Floor(stand, floorNear);
                    Vector3 pos;
                    Quaternion crot;
                    CartPose(plan, stand, frame, out pos, out crot);
                    // The cart sits 0.1 m above the floor found under its origin. Fits takes that
                    // 0.1 back to recover the floor height.
                    pos.y = Floor(pos, stand.y) + 0.1f;
                    string why;
                    if (!Fits(v, plan, pos, crot, pass == 0, out why))
                    {
                        Plugin.Log.LogInfo($"Cart place {place} (pass {pass + 1}) not used: {why}");
                        continue;
                    }

                    // The player is moved onto the standing point, so the hitch placed by CartPose
                    // lines up with them.
                    if (arrived) MoveCharacter(player, stand + Vector3.up * 0.05f);
                    MoveCart(v, pos, crot);
                    placed = true;
                    // Rehitching is tried only when the player was moved onto the standing point,
                    // or the cart went straight ahead.
                    retry = arrived || place == Vector2.zero;
                    Plugin.Log.LogInfo($"Cart placed at {pos} (place {place}, pass {pass + 1}), you at {stand}");
                    break;
                }
            }
            // With no fitting place in either pass, the cart returns to the pose PlanCart recorded
            // at the start.
            if (!placed)
            {
                MoveCart(v, plan.SrcPos, plan.SrcRot);
                player.Message(MessageHud.MessageType.Center,
                    "Your cart stayed at the start portal: no room for it here");
                yield break;
            }
            if (!retry) yield break;

            // Thirty tries 0.1 s apart, about three seconds in all.
            for (int i = 0; i < 30; i++)
            {
                yield return new WaitForSeconds(0.1f);
                if (player == null || v == null || player.IsDead()) yield break;
                if (v.IsAttached(player))
                {
                    Plugin.Log.LogInfo($"Cart hitched again (try {i + 1})");
                    yield break;
                }
                ZNetView nv = CartView(v);
                // Ownership is taken again each try, since the cart may be handed to another
                // client while it loads.
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                // Offered again on every try, once the player is done
                // teleporting and the cart accepts them.
                if (!player.IsTeleporting() && CartCanAttach(v, player.gameObject))
                    CartAttachTo(v, player.gameObject);
            }
            // Reached only after all tries fail. It logs the hitch distance, uprightness and
            // ownership, the values that decide whether the cart can attach.
            if (v != null && player != null && !v.IsAttached(player))
            {
                ZNetView nv = CartView(v);
                // The distance is given as -1 when the cart has no attach point.
                float hitchGap = v.m_attachPoint != null
                    ? Vector3.Distance(player.transform.position + v.m_attachOffset, v.m_attachPoint.position)
                    : -1f;
                Plugin.Log.LogInfo($"Cart placed but not hitched again: hitch {hitchGap:0.00} m away (max {v.m_detachDistance:0.00}), "
                    + $"upright {v.transform.up.y:0.00}, "
                    + $"owner {(nv != null && nv.IsValid() && nv.IsOwner())}, "
                    + $"cart at {v.transform.position}, you at {player.transform.position}, offset {v.m_attachOffset}");
            }
        }

        /// <summary>Measures the cart: the box its solid colliders fill,
        /// relative to its origin, where its hitch sits, and how far the
        /// player has to stand off the portal for the cart to clear it.</summary>
        private static CartPlan PlanCart(Vagon v, Player player)
        {
            try
            {
                Transform t = v.transform;
                // The inverse rotation turns world points into the cart's own frame.
                Quaternion inv = Quaternion.Inverse(t.rotation);
                bool anyCorner = false;
                Bounds box = default(Bounds);
                foreach (Collider c in v.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger || !c.enabled) continue;
                    Bounds b = c.bounds;
                    // The eight corners of each collider's world-aligned bounds are brought into
                    // the cart frame. The local box encloses every solid collider but can be
                    // larger than them when the cart is turned.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                                (i & 2) == 0 ? b.min.y : b.max.y,
                                                (i & 4) == 0 ? b.min.z : b.max.z);
                        Vector3 local = inv * (p - t.position);
                        if (!anyCorner) { box = new Bounds(local, Vector3.zero); anyCorner = true; }
                        else box.Encapsulate(local);
                    }
                }
                // When there is no solid collider, a 2 by 1.6 by 3 m box, 0.8 m up, stands in for
                // the body.
                if (!anyCorner) box = new Bounds(new Vector3(0f, 0.8f, 0f), new Vector3(2f, 1.6f, 3f));

                // Without an attach point the hitch is taken to be at the
                // front of the box.
                CartPlan plan = new CartPlan
                {
                    Local = box,
                    HitchLocal = v.m_attachPoint != null
                        ? inv * (v.m_attachPoint.position - t.position)
                        : new Vector3(0f, 0f, box.max.z),
                    AttachOffset = v.m_attachOffset,
                    SrcPos = t.position,
                    SrcRot = t.rotation
                };
                // Push off enough that the offset point, and the hitch part
                // itself where the offset is pointed back, clears the portal.
                float hitchOut = plan.HitchLocal.z >= box.center.z
                    ? plan.HitchLocal.z - box.min.z
                    : box.max.z - plan.HitchLocal.z;
                // The hitch's reach is measured from the far end of the box. For example, with a
                // box from -1.5 to 1.5 m, a hitch at 1.8 m and no offset, the reach is 3.3 m and
                // Push is 4.1 m.
                plan.Push = CartMargin + Mathf.Max(0f, -v.m_attachOffset.z) + hitchOut;
                return plan;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Cart: " + e.Message);
                // A null plan leaves the cart out of Send.
                return null;
            }
        }

        /// <summary>The cart pose for a standing point: body yawed so its hitch
        /// end faces the way the player faces, origin back where that keeps
        /// the hitch where its offset reaches the player's own standing
        /// point.</summary>
        private static void CartPose(CartPlan plan, Vector3 stand, Quaternion rot, out Vector3 pos, out Quaternion crot)
        {
            // The heading from the origin to the hitch in the cart's frame. A hitch straight ahead
            // gives 0 degrees, and one nearer than 0.1 m is treated as ahead.
            float yawOffset = new Vector2(plan.HitchLocal.x, plan.HitchLocal.z).sqrMagnitude > 0.01f
                ? Mathf.Atan2(plan.HitchLocal.x, plan.HitchLocal.z) * Mathf.Rad2Deg
                : 0f;
            // Subtracting that heading turns the cart so its hitch points the way the frame faces.
            crot = Quaternion.Euler(0f, rot.eulerAngles.y - yawOffset, 0f);
            // The offset is added as is, without turning it by the frame.
            Vector3 point = stand + plan.AttachOffset;
            // The origin is set back from the hitch point. With the example above, the standing
            // point is 4.1 m out, the origin 2.3 m out, and the back of the box 0.8 m out, which
            // is the margin.
            pos = point - crot * plan.HitchLocal;
        }

        /// <summary>May the cart body go here: when asked for, a floor under
        /// each corner of its footprint close to its own height, and nothing
        /// solid other than the cart itself or a character inside its box.</summary>
        private static bool Fits(Vagon v, CartPlan plan, Vector3 pos, Quaternion crot, bool flat, out string why)
        {
            Bounds b = plan.Local;
            // Undoes the 0.1 m that SettleCart adds above the floor.
            float own = pos.y - 0.1f; // the floor the cart was set on
            if (flat)
            {
                // The four footprint corners, taken from the box's x and z extremes at the
                // origin's height.
                for (int i = 0; i < 4; i++)
                {
                    float cornerFloor = Floor(pos + crot * new Vector3((i & 1) == 0 ? b.min.x : b.max.x, 0f,
                        (i & 2) == 0 ? b.min.z : b.max.z), own);
                    // One corner more than 1.2 m above or below the cart's own floor rejects the
                    // place.
                    if (Mathf.Abs(cornerFloor - own) > MaxCorner)
                    {
                        why = $"uneven floor ({cornerFloor - own:0.0} m at a corner)";
                        return false;
                    }
                }
            }

            // Default, static_solid, piece and vehicle layers are tested for blocking.
            if (_solidMask < 0) _solidMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");

            // Raised 0.25 m and shrunk below, so the floor under the cart does not count as a
            // blocker.
            Vector3 center = pos + crot * (b.center + Vector3.up * 0.25f);
            const float skin = 0.1f; // shrunk past resting contact with the floor it sits on
            // Each half extent is at least 0.1 m, so a thin measured box still gives a valid
            // query.
            Vector3 half = new Vector3(Mathf.Max(0.1f, b.extents.x - skin), Mathf.Max(0.1f, b.extents.y - 0.15f), Mathf.Max(0.1f, b.extents.z - skin));
            int n = Physics.OverlapBoxNonAlloc(center, half, Hits, crot, _solidMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i];
                // The cart's own colliders are skipped, because the cart is already standing at
                // the place being tested.
                if (c == null || c.transform.IsChildOf(v.transform)) continue;
                // Characters are skipped, since the player and the animals stand close to the
                // cart.
                if (c.GetComponentInParent<Character>() != null) continue;
                why = "blocked by " + c.transform.root.name;
                return false;
            }

            why = null;
            return true;
        }

        private static GameObject Find(ZDOID id)
        {
            // Gives null until the object with that id is loaded in the scene.
            return ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        }

        /// <summary>Stands a character on the floor near a spot: where they
        /// are when they are already close to it, at the spot when they are
        /// not, on the floor found near the spot's height.</summary>
        private static void Ground(Character c, Vector3 spot)
        {
            Vector3 at = c.transform.position;
            // A character within 6 m of its spot keeps its current horizontal place and only gets
            // a new height.
            if (Utils.DistanceXZ(at, spot) > 6f) at = spot;
            // The floor is looked for from 1 m below the spot's height, and the character is set
            // 0.2 m above it.
            at.y = Floor(at, spot.y - 1f) + 0.2f;
            MoveCharacter(c, at);
        }

        /// <summary>The height of the floor below a point near a given height,
        /// falling back to the ground height, and to the given height itself
        /// when neither is close enough to it.</summary>
        private static float Floor(Vector3 pos, float near)
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return near;
            // The probe starts 0.6 m above the expected height, so a floor slightly higher is
            // still found.
            Vector3 above = new Vector3(pos.x, near + 0.6f, pos.z);
            // A floor more than 10 m from the expected height is not used. For example, with near
            // 30, a floor at 45 is rejected, and ground at 29 is used instead.
            if (zs.FindFloor(above, out float height) && Mathf.Abs(height - near) < MaxFloorJump) return height;
            float ground = zs.GetGroundHeight(above);
            if (Mathf.Abs(ground - near) < MaxFloorJump) return ground;
            // With no usable floor or ground, the expected height itself is used.
            return near;
        }

        /// <summary>What the player takes along through a portal.</summary>
        internal sealed class Trip
        {
            public Character Mount;
            public Vagon Cart;
            public readonly List<Character> Tames = new List<Character>();

            /// <summary>
            /// A trip counts as empty when it has no mount, no cart and no tames.
            /// </summary>
            public bool Any => Mount != null || Cart != null || Tames.Count > 0;
        }

        /// <summary>How a cart is measured: the box its body fills, where the
        /// hitch is within it, the hitch's own offset to the player, how far
        /// the player stands off the portal for it, and where the cart was,
        /// for putting it back when there is nowhere at the destination that
        /// it fits.</summary>
        private sealed class CartPlan
        {
            /// <summary>
            /// Local and HitchLocal are in the cart's own frame, while SrcPos and SrcRot are the
            /// world pose the cart had before the trip.
            /// </summary>
            public Bounds Local;
            public Vector3 HitchLocal;
            public Vector3 AttachOffset;
            public float Push;
            public Vector3 SrcPos;
            public Quaternion SrcRot;
        }
    }
}
