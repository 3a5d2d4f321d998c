/*
 * Hands DoTrigger of matched birthings to CustomSpawn.OnDoTrigger, whose result decides whether
 * the original runs; unmatched birthings and errors run it unchanged.
 */
using HarmonyLib;

namespace EABBirthing;

/// <summary>
/// 拦截 DoTrigger：匹配配置的 birthing 登记一次待生成，不允许时阻止原版触发。
/// </summary>
[HarmonyPatch(typeof(EAB_Birthing), nameof(EAB_Birthing.DoTrigger))]
internal static class Patch_EAB_DoTriggerCustom
{
    [HarmonyPrefix]
    [HarmonyWrapSafe]
    private static bool Prefix(EAB_Birthing __instance)
    {
        try
        {
            var spec = CustomSpawn.ResolveSpec(__instance);
            if (spec == null) return true; // 未匹配的 birthing 走原版
            return CustomSpawn.OnDoTrigger(__instance, spec);
        }
        catch { return true; }
    }
}
