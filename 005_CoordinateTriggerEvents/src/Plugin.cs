/*
 * Entry point that wires up the config loader, the file watcher, the game event hooks, the Harmony
 * patches and a persistent ticker object when the plugin loads. Config is read here and read again
 * once asset bundles are loaded, and the start of an expedition resets BigPickupWatcher. Each
 * setup step sits in its own try block, so one failure leaves the rest running.
 */
using System;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace CoordinateTriggerEvents;

[BepInPlugin("com.gtfo.bigpickupevents", "BigPickupTriggers", "3.2.0")]
[BepInDependency("dev.gtfomodding.gtfo-api")]
[BepInDependency("MTFO", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    public override void Load()
    {
        Runtime.Log = base.Log;
        ConfigManager.LoadOrCreate(base.Log, true);
        ConfigManager.HookFileWatcher(base.Log);
        // Each subscription is guarded separately, so a missing API event stops neither the others
        // nor the patching below.
        try { GTFO.API.EventAPI.OnExpeditionStarted += OnExpeditionStarted; } catch { }
        try { GTFO.API.AssetAPI.OnAssetBundlesLoaded += OnAssetsLoaded; } catch { }
        try { GTFO.API.LevelAPI.OnBuildDone += BigPickupWatcher.OnLevelBuildDone; } catch { }
        try
        {
            var h = new HarmonyLib.Harmony("com.gtfo.bigpickupevents");
            Patch(h, typeof(Patch_PlayerAgentUpdate));
            Patch(h, typeof(Patch_BigPickupSyncState));
            Patch(h, typeof(Patch_BigPickupInteract));
        }
        catch (Exception e) { base.Log.LogWarning($"[BPT] patch init failed: {e.Message}"); }
        try
        {
            // The type must be registered with the IL2CPP runtime before AddComponent can attach
            // it, and DontDestroyOnLoad keeps the ticker alive across scene loads.
            ClassInjector.RegisterTypeInIl2Cpp<BigPickupTicker>();
            GameObject go = new GameObject("BigPickupTriggersTicker");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<BigPickupTicker>();
            base.Log.LogInfo("[BPT] ticker started");
        }
        catch (Exception e) { base.Log.LogWarning($"[BPT] ticker start failed: {e.Message}"); }
        base.Log.LogInfo($"{PluginInfo.PLUGIN_NAME} {PluginInfo.PLUGIN_VERSION} loaded. configs={ConfigManager.Specs.Count}");
    }

    private void Patch(HarmonyLib.Harmony harmony, System.Type type)
    {
        // Calling PatchAll for one type at a time lets a failed patch be logged while the rest
        // still apply.
        try { harmony.PatchAll(type); base.Log.LogInfo($"[BPT] patch ok: {type.Name}"); }
        catch (Exception e) { base.Log.LogWarning($"[BPT] patch failed: {type.Name}: {e.GetType().Name}: {e.Message}"); }
    }

    private void OnAssetsLoaded()
    {
        // Config is reloaded after assets load; HookFileWatcher returns early because the listener
        // from Load already exists.
        ConfigManager.Reload(base.Log);
        ConfigManager.HookFileWatcher(base.Log);
    }

    private void OnExpeditionStarted()
    {
        try { BigPickupWatcher.Reset(); base.Log.LogInfo($"[BPT] expedition started, configs={ConfigManager.Specs.Count}"); }
        catch (Exception e) { base.Log.LogWarning($"[BPT] expedition start failed: {e.Message}"); }
    }
}
