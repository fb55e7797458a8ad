/*
 * Entry point loaded by BepInEx. Awake binds every player setting into static entries that the
 * rest of the mod reads, then applies all Harmony patches in the assembly. Unity's Update,
 * LateUpdate and OnGUI callbacks then drive the mod's per-frame work in a fixed order. Each
 * callback times its main parts through Perf and logs any exception instead of letting it escape.
 * OnDestroy removes the patches again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Portaler
{
    /// <summary>
    /// BepInEx identifies the plugin by Guid, and the same string also serves as the Harmony id
    /// below.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lanvario.Portaler";
        public const string Name = "Portaler";
        public const string Version = "2.1.0";

        /// <summary>
        /// Set in Awake, so it is only valid once the plugin has loaded.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// These entries are null until Awake binds them; readers such as Perf.On check for that.
        /// </summary>
        internal static ConfigEntry<bool> VanillaRestrictions;
        internal static ConfigEntry<KeyCode> RenameKey;
        internal static ConfigEntry<KeyCode> CategoryKey;
        internal static ConfigEntry<KeyCode> LinkKey;
        internal static ConfigEntry<KeyCode> ColorKey;
        internal static ConfigEntry<bool> FloatingNames;
        internal static ConfigEntry<float> FloatingNameDistance;
        internal static ConfigEntry<bool> FloatingNamePictureFont;
        internal static ConfigEntry<bool> RowDistance;
        internal static ConfigEntry<bool> Gamepad;
        internal static ConfigEntry<bool> GraveDialog;
        internal static ConfigEntry<bool> BringTames;
        internal static ConfigEntry<bool> BringMounts;
        internal static ConfigEntry<bool> BringCarts;
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<bool> HoverShowsMap;
        internal static ConfigEntry<bool> HoverReturn;
        internal static ConfigEntry<bool> HoverLine;
        internal static ConfigEntry<bool> PerfLog;
        internal static ConfigEntry<bool> QuickArrival;
        internal static ConfigEntry<float> HoverDelay;
        internal static ConfigEntry<float> HoverZoomMeters;
        internal static ConfigEntry<float> HoverReturnDelay;
        internal static ConfigEntry<float> PinSizePreview;
        internal static ConfigEntry<float> PinSizeHover;
        internal static ConfigEntry<float> HoverMaxFitMeters;
        internal static ConfigEntry<float> HoverMoveSeconds;

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // BepInEx stores each entry under its section and key. Changing either string starts a
            // fresh entry with its default, and the value a player saved under the old key is no
            // longer read.
            VanillaRestrictions = Config.Bind("Server", "VanillaRestrictions", false,
                "false = no restrictions: everything can travel through every portal (default).\n" +
                "true = the game's own rules: no metals/ores etc. through the wooden portal, and the world modifiers 'no portals' / 'no portals during boss fights' apply.\n" +
                "Only the server's (or the host's) value counts; it is sent to all players.");
            RenameKey = Config.Bind("Controls", "RenameKey", KeyCode.E,
                "Hover a name in the list and press this key to rename the portal.");
            CategoryKey = Config.Bind("Controls", "CategoryKey", KeyCode.T,
                "Hover a name in the list and press this key to choose the portal's category.");
            LinkKey = Config.Bind("Controls", "LinkKey", KeyCode.L,
                "Hover a name or pin and press this key to link the portal you stand in to it. Looking at a portal in the world: link it, or remove its link.");
            ColorKey = Config.Bind("Controls", "ColorKey", KeyCode.C,
                "Hover a name or pin (or look at a portal) and press this key to choose the portal's colour.");
            FloatingNames = Config.Bind("World", "FloatingNames", true,
                "Show the destination's name above linked portals near you.");
            FloatingNameDistance = Config.Bind("World", "FloatingNameDistance", 20f,
                "How close (metres) you must be to a linked portal to see its destination's name.");
            FloatingNamePictureFont = Config.Bind("World", "FloatingNamePictureFont", true,
                "Write the names above portals in the gold Portaler letters " +
                "(false = the normal game font).");
            // The key is "DistanceOnEveryRow", not the field's name, so the field can be renamed
            // without touching the saved key.
            RowDistance = Config.Bind("List", "DistanceOnEveryRow", true,
                "Show the distance next to every portal in the list (false = only when sorted by distance).");
            // The acceptable range makes BepInEx clamp the stored value to 0.5–2, so readers never
            // see a value outside it.
            UiScale = Config.Bind("List", "UIScale", 1f,
                new ConfigDescription("Extra size of Portaler's list and windows, on top of the game's own UI scale setting (1 = follow the game).",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            BringTames = Config.Bind("Travel", "BringTames", true,
                "Tamed animals that follow you (wolves, boars, lox...) travel with you through Portaler. " +
                "Off automatically when TeleportEverything is installed.");
            BringMounts = Config.Bind("Travel", "BringMounts", true,
                "Riding a lox or other mount into a portal takes it along; you sit in the saddle again on arrival.");
            BringCarts = Config.Bind("Travel", "BringCarts", true,
                "A cart you pull travels with you (with its load) and is hitched again on arrival. " +
                "With VanillaRestrictions on, a cart with ore or metal stays behind.");
            GraveDialog = Config.Bind("List", "GraveDialog", true,
                "After you die, the first portal you walk into asks: travel to the portal nearest your grave, or to your last trip.");
            Gamepad = Config.Bind("Controls", "Gamepad", true,
                "Use the portal list with a gamepad (D-pad moves, A travels, X favorite, Y menu, B back). " +
                "Off = the gamepad works on the map as in the vanilla game.");
            HoverShowsMap = Config.Bind("Map", "HoverShowsMap", true,
                "Hovering a name in the list moves the map to that portal.");
            HoverDelay = Config.Bind("Map", "HoverDelay", 0.4f,
                "Seconds the mouse must rest on a name before the map moves.");
            HoverZoomMeters = Config.Bind("Map", "HoverZoomMeters", 1500f,
                "For far targets: how much of the world the map shows around the target portal (metres).");
            HoverReturn = Config.Bind("Map", "HoverReturn", true,
                "When the mouse leaves the list, the map glides back to where it was (unless you move or zoom the map yourself).");
            // The key "HoverStaySeconds" differs from the field name; only the key string ties the
            // entry to the saved config.
            HoverReturnDelay = Config.Bind("Map", "HoverStaySeconds", 10f,
                "Seconds the map stays on the preview after the mouse leaves the list, before it glides back.");
            HoverMaxFitMeters = Config.Bind("Map", "HoverMaxFitMeters", 2000f,
                "Portals closer than this (metres) are shown together: the map frames both. " +
                "Farther targets are shown directly, without gliding across the map.");
            HoverMoveSeconds = Config.Bind("Map", "HoverMoveSeconds", 1f,
                "How long the calm glide to a preview (and back) takes, in seconds.");
            PinSizePreview = Config.Bind("Map", "PinSizePreview", 1.6f,
                "Size of the previewed portal's pin on the map (1 = normal). " +
                "It stays this big as long as the fiery line is shown.");
            PinSizeHover = Config.Bind("Map", "PinSizeHover", 1.3f,
                "Size of a portal pin while the mouse is over it on the map (1 = normal).");
            HoverLine = Config.Bind("Map", "HoverLine", true,
                "Draw a fiery line from the portal you stand in to the previewed portal.");

            QuickArrival = Config.Bind("Travel", "QuickArrival", true,
                "Shorter waits for trips through Portaler: you are moved as soon as the screen is dark and " +
                "arrive as soon as the target area is loaded, instead of the game's fixed 2 s + at least 8 s. " +
                "You still never arrive before the area is ready. Switched off automatically when Fast Teleport is installed.");
            // Off by default. Perf.On reads it on every call, so switching it on or off takes
            // effect at once without a restart.
            PerfLog = Config.Bind("Debug", "PerfLog", false,
                "Write Portaler's own time and memory use per frame, and how long each teleport takes, to the BepInEx log every 10 seconds.");

            // Patches are applied only after every setting is bound, so patched methods that read
            // settings never find null entries.
            _harmony = new Harmony(Guid);
            // PatchAll applies every Harmony patch class in this assembly; UnpatchSelf later
            // removes only the patches made under this id.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(Name + " " + Version + " loaded");
        }

        private void Update()
        {
            try
            {
                // The server and client ticks are timed apart, and the pad tick is counted within
                // the client time.
                var token = Perf.Begin();
                PortalServer.Tick();
                Perf.End(Perf.Part.ServerTick, token);
                token = Perf.Begin();
                PortalClient.Tick();
                PortalPad.Tick();
                Perf.End(Perf.Part.ClientTick, token);
            }
            catch (System.Exception e) { Log.LogError(e); }
        }

        private void LateUpdate()
        {
            try
            {
                // LateUpdate runs after every Update of the frame, so these steps see the state
                // that the frame's Updates left behind.
                var token = Perf.Begin();
                PortalClient.HideForeignPins();
                Perf.End(Perf.Part.Hide, token);
                token = Perf.Begin();
                PortalClient.ScalePins();
                Perf.End(Perf.Part.Scale, token);
                // Floating-name upkeep is not timed.
                PortalVisuals.Tick();
                // The teleport tracker runs before Perf.Tick, so a report written this frame
                // already includes this frame's teleport state.
                Perf.TeleportTick();
                Perf.Tick();
            }
            catch (System.Exception e) { Log.LogError(e); }
        }

        private void OnGUI()
        {
            try
            {
                // IMGUI draws in call order, so the list drawn next appears on top of the floating
                // names; the names are not timed.
                PortalVisuals.DrawFloatingNames();
                var token = Perf.Begin();
                PortalUI.Draw();
                // Because OnGUI runs several times a frame, this adds up to the frame's gui time
                // and its call count.
                Perf.End(Perf.Part.Gui, token);
            }
            catch (System.Exception e) { Log.LogError(e); }
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that failed before the Harmony instance was created.
            _harmony?.UnpatchSelf();
        }
    }
}
