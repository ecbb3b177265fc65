/*
 * Captures the pin being renamed before Minimap.OnPinTextEntered runs, then calls the private
 * SetTextAndGameObject on its name data to refresh the label.
 */
using HarmonyLib;

namespace ControllerKeyboard;

[HarmonyPatch(typeof(Minimap), nameof(Minimap.OnPinTextEntered))]
static class RefreshEditedMapPin
{
    /// <summary>
    /// The pin goes into Harmony's __state so the postfix sees the value read before the original
    /// ran.
    /// </summary>
    static void Prefix(Minimap.PinData ___m_namePin, out Minimap.PinData __state) => __state = ___m_namePin;

    static void Postfix(Minimap.PinData __state)
    {
        var pinName = __state?.m_NamePinData;
        // Does nothing when there is no pin, name data or label object.
        if (pinName?.PinNameGameObject != null)
            AccessTools.Method(typeof(Minimap.PinNameData), "SetTextAndGameObject").Invoke(pinName, new object[] { pinName.PinNameGameObject });
    }
}
