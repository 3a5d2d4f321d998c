/*
 * Polls the pending birth's fallback deadline after every EAB_Birthing Update; with several
 * birthings this runs several times per frame, which the Handled flag makes harmless.
 */
using HarmonyLib;

namespace EABBirthing;

/// <summary>每帧检查待生成的孵化是否需要兜底生成。</summary>
[HarmonyPatch(typeof(EAB_Birthing), nameof(EAB_Birthing.Update))]
internal static class Patch_EAB_UpdatePendingSpawn
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix()
    {
        CustomSpawn.ProcessPending();
    }
}
