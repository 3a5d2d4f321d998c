/*
 * A Harmony postfix on PlayerAgent.Update that polls BigPickupWatcher.
 */
using HarmonyLib;
using Player;

namespace CoordinateTriggerEvents;

[HarmonyPatch(typeof(PlayerAgent), "Update")]
internal static class Patch_PlayerAgentUpdate
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix()
    {
        BigPickupWatcher.Tick();
    }
}
