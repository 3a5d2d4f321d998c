/*
 * Adds a Harmony postfix to EnemyAgent.Setup that gives each configured enemy at most one
 * attachment, trying a separate flower first and the enemy's rose only when that returns null.
 * Failures are logged, never thrown into the game.
 */
using System;
using HarmonyLib;
using Enemies;

namespace VenusRose;

internal static class Patch_EnemyAgent_Setup
{
    public static void Inject(Harmony harmony)
    {
        try
        {
            // A missing method yields null, which is logged instead of being patched.
            var target = AccessTools.Method(typeof(EnemyAgent), "Setup");
            if (target == null) { VenusRosePlugin.Log?.LogError("[VenusRose] EnemyAgent.Setup not found"); return; }
            harmony.Patch(target,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(Patch_EnemyAgent_Setup), nameof(Postfix))));
            VenusRosePlugin.Log?.LogInfo("[VenusRose] patched EnemyAgent.Setup");
        }
        catch (Exception e) { VenusRosePlugin.Log?.LogError($"[VenusRose] patch EnemyAgent.Setup failed: {e}"); }
    }

    private static void Postfix(EnemyAgent __instance)
    {
        try
        {
            if (__instance == null) return;
            // only care about enemies that actually have a configured rose/flower
            if (RoseConfig.ResolveAll(__instance.EnemyDataID).Count == 0) return;
            // Any non-null FindFor result ends here, before either attach is tried.
            if (Manager_VenusRose.FindFor(__instance) != null) return;

            if (Manager_VenusRose.TryAttachSeparateFlower(__instance) != null) return;
            Manager_VenusRose.TryAttachToRose(__instance);
        }
        catch (Exception e) { VenusRosePlugin.Log?.LogError($"[VenusRose] Setup postfix: {e.Message}"); }
    }
}
