/*
 * Sets up a BepInEx mod for portal travel: on load it binds its settings, stores them and its
 * logger in static fields that other classes read, and applies every Harmony patch in the
 * assembly. Unity then calls its frame methods. These pass control to PortalServer and
 * PortalClient on each update, to the client's pin hiding and scaling after all updates, and to
 * PortalUI for immediate-mode drawing. Each hand-off logs an exception instead of letting it
 * escape, and the patches are removed when the component is destroyed.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using PartList = System.Collections.Generic.List<(int, string)>;

namespace Portaler
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lanvario.Portaler";
        public const string Name = "Portaler";
        public const string Version = "1.0.5";

        /// <summary>
        /// Set at the start of Awake, before patching, so other classes can reach the plugin and
        /// its logger as soon as any patched code runs.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> VanillaRestrictions;
        internal static ConfigEntry<KeyCode> RenameKey;
        internal static ConfigEntry<KeyCode> CategoryKey;
        internal static ConfigEntry<bool> HoverShowsMap;
        internal static ConfigEntry<bool> HoverReturn;
        internal static ConfigEntry<bool> HoverLine;
        internal static ConfigEntry<float> HoverDelay;
        internal static ConfigEntry<float> HoverZoomMeters;
        internal static ConfigEntry<float> HoverReturnDelay;
        internal static ConfigEntry<float> PinSizePreview;
        internal static ConfigEntry<float> PinSizeHover;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Each Bind creates or reads the entry under its section and key in the plugin's
            // config file. The entry objects stay live, so callers read .Value whenever they need
            // the current setting.
            VanillaRestrictions = Config.Bind("Server", "VanillaRestrictions", false,
                "false = no restrictions: everything can travel through every portal (default).\n" +
                "true = the game's own rules: no metals/ores etc. through the wooden portal, and the world modifiers 'no portals' / 'no portals during boss fights' apply.\n" +
                "Only the server's (or the host's) value counts; it is sent to all players.");
            RenameKey = Config.Bind("Controls", "RenameKey", KeyCode.E,
                "Hover a name in the list and press this key to rename the portal.");
            CategoryKey = Config.Bind("Controls", "CategoryKey", KeyCode.T,
                "Hover a name in the list and press this key to choose the portal's category.");
            HoverShowsMap = Config.Bind("Map", "HoverShowsMap", true,
                "Hovering a name in the list moves the map to that portal.");
            HoverDelay = Config.Bind("Map", "HoverDelay", 0.4f,
                "Seconds the mouse must rest on a name before the map moves.");
            HoverZoomMeters = Config.Bind("Map", "HoverZoomMeters", 1500f,
                "How much of the world the map shows around the portal (metres). The map only zooms in, never out.");
            HoverReturn = Config.Bind("Map", "HoverReturn", true,
                "When the mouse leaves the list, the map glides back to where it was (unless you move or zoom the map yourself).");
            HoverReturnDelay = Config.Bind("Map", "HoverReturnDelay", 5f,
                "Seconds the map stays on the previewed portal after the mouse leaves the list.");
            PinSizePreview = Config.Bind("Map", "PinSizePreview", 1.6f,
                "Size of the previewed portal's pin on the map (1 = normal). It stays this big as long as the fiery line is shown.");
            PinSizeHover = Config.Bind("Map", "PinSizeHover", 1.3f,
                "Size of a portal pin while the mouse is over it on the map (1 = normal).");
            HoverLine = Config.Bind("Map", "HoverLine", true,
                "Draw a fiery line from the portal you stand in to the previewed portal.");

            // The Harmony id is the plugin Guid, which lets UnpatchSelf in OnDestroy remove only
            // this plugin's patches.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void Update()
        {
            // The server tick runs before the client tick inside the same try. If the server tick
            // throws, the error is logged and the client tick is skipped for that frame.
            try { PortalServer.Tick(); PortalClient.Tick(); }
            catch (Exception e) { Log.LogError(e); }
        }

        private void LateUpdate()
        {
            // This runs in LateUpdate, after every Update including the ticks above, so pins are
            // hidden and scaled after this frame's ticks.
            try { PortalClient.HideForeignPins(); PortalClient.ScalePins(); }
            catch (Exception e) { Log.LogError(e); }
        }

        private void OnGUI()
        {
            try { PortalUI.Draw(); }
            catch (Exception e) { Log.LogError(e); }
        }

        private void OnDestroy()
        {
            // _harmony is null when Awake stopped before creating the Harmony instance.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
