/*
 * Gates Trigger for birthings that match a spec. When CanSpawn refuses, the original Trigger is
 * skipped and reports false; unmatched birthings and any error leave it untouched.
 */
using HarmonyLib;

namespace EABBirthing;

/// <summary>防止原版在冷却未到时触发孵化（保证冷却/批次/上限生效）。</summary>
[HarmonyPatch(typeof(EAB_Birthing), nameof(EAB_Birthing.Trigger))]
internal static class Patch_EAB_TriggerGate
{
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    private static bool Prefix(EAB_Birthing __instance, ref bool __result)
    {
        try
        {
            var spec = CustomSpawn.ResolveSpec(__instance);
            if (spec == null) return true;
            if (!CustomSpawn.CanSpawn(__instance, spec))
            {
                __result = false;
                return false;
            }
            return true;
        }
        catch { return true; }
    }
}
