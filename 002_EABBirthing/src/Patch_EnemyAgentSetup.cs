/*
 * Writes the matching spec into a set-up enemy's birthing abilities after EnemyAgent.Setup, so the
 * spec's child counts, delays and children group take effect on live enemies.
 */
using Enemies;
using HarmonyLib;

namespace EABBirthing;

/// <summary>敌人初始化后，把配置写入其 EAB_Birthing 组件。</summary>
[HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.Setup))]
internal static class Patch_EnemyAgentSetup
{
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void Postfix(EnemyAgent __instance)
    {
        Injector.ApplyToEnemy(__instance);
    }
}
