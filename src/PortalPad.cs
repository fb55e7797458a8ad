/*
 * Polls the arrow keys and the controller once per Tick into static flags that the gate window
 * reads. It also hides the controller's navigation buttons from the game while that window or the
 * rename dialog is open. Flags are OR-ed in, so a press stays set until Clear runs. The Harmony
 * prefixes below make ZInput report those buttons as not pressed, and Tick sets _reading while it
 * polls so that it still sees real input.
 */
using HarmonyLib;
using UnityEngine;

namespace Portaler
{
    internal static class PortalPad
    {
        /// <summary>
        /// Set by the first arrow-key press while the window is open, and dropped when the window
        /// closes or the rename dialog opens. It also lets Enter act as A.
        /// </summary>
        public static bool KeyNav;
        public static bool Up, Down, Left, Right, A, B, X, Y, LB, RB;
        public static Vector2 Stick;
        /// <summary>
        /// Holds -1, 0 or 1 while the left or right tab button is held. LB and RB, by contrast,
        /// only mark the press.
        /// </summary>
        public static int Tab;

        private static readonly AccessTools.FieldRef<TextInput, GameObject> Panel = AccessTools.FieldRefAccess<TextInput, GameObject>("m_panel");

        public static void Clear()
        {
            Up = Down = Left = Right = A = B = X = Y = LB = RB = false;
        }

        private static bool _reading;

        private static float _nextUp, _nextDown, _nextLeft, _nextRight;
        private static bool _heldUp, _heldDown, _heldLeft, _heldRight;
        private const float RepeatDelay = 0.4f;
        private const float RepeatRate = 0.09f;

        public static bool Active
        {
            get { return (PortalClient.Active || PortalUI.RenameOpen) && (PadInput || KeyNav); }
        }

        public static bool PadInput
        {
            get { return Plugin.Gamepad.Value && (PortalClient.Active || PortalUI.RenameOpen) && ZInput.IsGamepadActive(); }
        }

        public static void Tick()
        {
            bool open = PortalClient.Active || PortalUI.RenameOpen;
            if (!open || PortalUI.RenameOpen) KeyNav = false;

            bool pad = PadInput;

            // When the game's own text box, the search field or a keyboard-only rename is in use,
            // everything is zeroed, so typed arrows and Enter never navigate.
            if (!open || RealTextInput() || PortalUI.SearchFocused || (PortalUI.RenameOpen && !pad))
            {
                Clear();
                Stick = Vector2.zero;
                Tab = 0;
                return;
            }

            _reading = true;
            try
            {
                const float dz = 0.2f;

                float sy = 0f, sx = 0f;
                if (pad)
                {
                    sy = ZInput.GetJoyRightStickY();
                    sx = ZInput.GetJoyRightStickX();
                }
                // Each axis is ignored below 0.2. A right-stick Y past 0.5 also steps Up or Down,
                // with negative values meaning Up.
                Stick = new Vector2(Mathf.Abs(sx) > dz ? sx : 0f, Mathf.Abs(sy) > dz ? sy : 0f);

                bool u = ZInput.GetKey(KeyCode.UpArrow, true), d = ZInput.GetKey(KeyCode.DownArrow, true);
                bool l = ZInput.GetKey(KeyCode.LeftArrow, true), r = ZInput.GetKey(KeyCode.RightArrow, true);
                if (!KeyNav && (u || d || l || r)) KeyNav = true;

                Up    |= Repeat((pad && ZInput.GetButton("JoyDPadUp")   || sy < -0.5f) || u, ref _nextUp,    ref _heldUp);
                Down  |= Repeat((pad && ZInput.GetButton("JoyDPadDown") || sy >  0.5f) || d, ref _nextDown,  ref _heldDown);
                Left  |= Repeat((pad && ZInput.GetButton("JoyDPadLeft"))   || l, ref _nextLeft,  ref _heldLeft);
                Right |= Repeat((pad && ZInput.GetButton("JoyDPadRight"))  || r, ref _nextRight, ref _heldRight);

                if (KeyNav)
                    A |= ZInput.GetKeyDown(KeyCode.Return, true) || ZInput.GetKeyDown(KeyCode.KeypadEnter, true);

                if (pad)
                {
                    A |= ZInput.GetButtonDown("JoyButtonA");
                    B |= ZInput.GetButtonDown("JoyButtonB");
                    X |= ZInput.GetButtonDown("JoyButtonX");
                    Y |= ZInput.GetButtonDown("JoyButtonY");
                    LB |= ZInput.GetButtonDown("JoyTabLeft");
                    RB |= ZInput.GetButtonDown("JoyTabRight");

                    Tab = (ZInput.GetButton("JoyTabRight") ? 1 : 0) - (ZInput.GetButton("JoyTabLeft") ? 1 : 0);
                }
                else Tab = 0;
            }
            finally
            {
                _reading = false;
            }
        }

        private static bool Repeat(bool held, ref float next, ref bool was)
        {
            // When held from time 0, this fires at 0, 0.4, 0.49, 0.58 and so on. Releasing resets
            // was, so the next press fires at once. Unscaled time keeps the timing independent of
            // the game's time scale.
            float now = Time.unscaledTime;
            bool first = held && !was;
            was = held;

            if (first) { next = now + RepeatDelay; return true; }
            if (held && now >= next) { next = now + RepeatRate; return true; }
            return false;
        }

        public static bool RealTextInput()
        {
            TextInput ti = TextInput.instance;
            if (ti == null) return false;
            // m_panel is private, so it is read through a field ref. When it is active, the game's
            // text dialog is showing.
            var p = Panel(ti);
            return p != null && p.activeSelf;
        }

        private static bool Owns(string name)
        {
            // Nothing is taken while Tick is reading, when the controller is not in use, or when
            // the game's text dialog is up.
            if (_reading || !PadInput || RealTextInput()) return false;
            switch (name)
            {
                case "JoyDPadUp":
                case "JoyDPadDown":
                case "JoyDPadLeft":
                case "JoyDPadRight":
                case "JoyButtonA":
                case "JoyButtonX":
                case "JoyButtonY":
                case "JoyTabLeft":
                case "JoyTabRight":
                    return true;
                case "JoyButtonB":
                    // B stays with the game unless the gate window is open or picking is under
                    // way.
                    return PortalUI.WindowOpen || PortalUI.Picking;
            }
            return false;
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
        private static class ZInput_GetButtonDown
        {
            private static bool Prefix(string name, ref bool __result)
            {
                // Skipping the original with a false result makes the game see an owned button as
                // not pressed. The other two patches work the same way.
                if (!Owns(name)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetButton")]
        private static class ZInput_GetButton
        {
            private static bool Prefix(string name, ref bool __result)
            {
                if (!Owns(name)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonUp")]
        private static class ZInput_GetButtonUp
        {
            private static bool Prefix(string name, ref bool __result)
            {
                if (!Owns(name)) return true;
                __result = false;
                return false;
            }
        }

    }
}
