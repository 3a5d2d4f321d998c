/*
 * Entry point: loads the birthing specs, applies the birthing patches (the trigger gate, the
 * DoTrigger hand-over, the pending-birth poll after Update, the spec tuning after enemy setup) and
 * the vanilla group spawn interceptor, and clears per-level state at level cleanup. The config is
 * loaded again once the asset bundles are loaded, when the game's data blocks exist, so that
 * ApplyDataTuning reaches the enemies.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using HarmonyLib;

namespace EABBirthing;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.dak.MTFO", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BasePlugin
{
    public const string GUID = "EABBirthing.Core";
    public const string NAME = "EAB Birthing";
    public const string VERSION = "1.0.0";

    internal static new ManualLogSource Log = null!;

    public override void Load()
    {
        Log = base.Log;
        ConfigManager.LoadOrCreate();

        try
        {
            var harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(Patch_EAB_TriggerGate));
            harmony.PatchAll(typeof(Patch_EAB_DoTriggerCustom));
            harmony.PatchAll(typeof(Patch_EAB_UpdatePendingSpawn));
            harmony.PatchAll(typeof(Patch_EnemyAgentSetup));
            Patch_EnemyGroupSpawn.Inject(harmony);
        }
        catch (Exception e) { Log.LogError($"[EAB] 补丁失败：{e}"); }

        LevelAPI.OnLevelCleanup += Injector.OnLevelCleanup;
        AssetAPI.OnAssetBundlesLoaded += ConfigManager.LoadOrCreate;

        Log.LogInfo($"{NAME} {VERSION} loaded. specs={ConfigManager.Specs.Count}");
    }
}
