/*
 * Harmony postfixes on two CarryItemPickup_Core methods forward each call to
 * BigPickupWatcher.OnItemEvent with the instance, a held flag and a recall flag.
 */
using ePickupItemStatus = LevelGeneration.ePickupItemStatus;
using HarmonyLib;

namespace CoordinateTriggerEvents;

/// <summary>
/// 拾取/放置回调（即时响应）。
/// Postfix 在方法返回时同步调用——此时场景对象仍存活。
/// </summary>
[HarmonyPatch(typeof(CarryItemPickup_Core), nameof(CarryItemPickup_Core.OnSyncStateChange))]
internal static class Patch_BigPickupSyncState
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(CarryItemPickup_Core __instance, ePickupItemStatus status, bool isRecall)
    {
        // Held is true only for PickedUp; every other status is passed as false.
        BigPickupWatcher.OnItemEvent(__instance, status == ePickupItemStatus.PickedUp, isRecall);
    }
}

[HarmonyPatch(typeof(CarryItemPickup_Core), nameof(CarryItemPickup_Core.OnInteractionPickUp))]
internal static class Patch_BigPickupInteract
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(CarryItemPickup_Core __instance)
    {
        // An interaction pickup is always reported as held and not as a recall.
        BigPickupWatcher.OnItemEvent(__instance, true, false);
    }
}
