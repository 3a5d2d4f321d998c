/*
 * Adds a postfix to the wake-up state's Enter, so each waking enemy resolves configs by its data
 * ID, opens its manager, then runs wake actions; Inject must be called once to install it.
 */
using HarmonyLib;
using Enemies;

namespace VenusRose;

internal static class Patch_ES_HibernateWakeUp
{
    public static void Inject(Harmony harmony)
    {
        try
        {
            var m = AccessTools.Method(typeof(ES_HibernateWakeUp), nameof(ES_HibernateWakeUp.Enter));
            // If the lookup returns null, this logs and skips patching, leaving wakes unhooked.
            if (m == null)
            {
                VenusRosePlugin.Log?.LogError("[VenusRose] ES_HibernateWakeUp.Enter not found");
                return;
            }
            harmony.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(Patch_ES_HibernateWakeUp), nameof(Postfix))));
            VenusRosePlugin.Log?.LogInfo("[VenusRose] patched ES_HibernateWakeUp.Enter");
        }
        catch (System.Exception e)
        {
            VenusRosePlugin.Log?.LogError($"[VenusRose] patch wake failed: {e}");
        }
    }

    private static void Postfix(ES_HibernateWakeUp __instance)
    {
        try
        {
            var ea = __instance.m_enemyAgent;
            if (ea == null) return;
            var cfgs = RoseConfig.ResolveAll(ea.EnemyDataID);
            // Returning early when no configs match means no manager is created for unconfigured
            // enemy types.
            if (cfgs.Count == 0) return;
            var manager = Manager_VenusRose.EnsureFor(ea);
            // If EnsureFor returns null, the open is skipped but the wake actions below still run.
            manager?.SyncTryOpen();
            RoseConfig.RunWake(cfgs);
        }
        catch (System.Exception e)
        {
            VenusRosePlugin.Log?.LogError($"[VenusRose] wake postfix: {e.Message}");
        }
    }
}
