/*
 * Lets callers read a minimap's private pin list directly, through a Harmony field reference that
 * is bound once for each instance of this wrapper.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Portaler
{
    /// <summary>Direct access to the minimap's private pin list.</summary>
    internal class MinimapPins
    {
        public List<Minimap.PinData> Get(Minimap m) => _ref.Invoke(m);

        private readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _ref =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    }
}
