/*
 * Takes over level events of type 1002 in the game's event executor. A Harmony prefix swallows
 * each such event and starts a level coroutine that waits out the remaining delay. The coroutine
 * drops the event if a checkpoint reload happened in the meantime or its condition fails, and
 * otherwise passes the enabled flag and object filter to BarrierManager. BarrierInstance
 * components play an on or off animation chosen by barrier size, and each logs its animator and
 * renderer state once, 1.5 seconds after its first update. Plugin loading registers
 * BarrierInstance with IL2CPP, installs the patch and hooks level build and cleanup.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using GTFO.API;
using GTFO.API.Utilities;
using SNetwork;
using UnityEngine;

namespace SecDoorBarrier;

// =======================================================================
// 实例
// =======================================================================
public sealed class BarrierInstance : MonoBehaviour
{
    /// <summary>
    /// The hashes are computed once so Play can start states by hash; medium and small barriers use
    /// separate clip pairs, and the off clips are the transitional Offing states.
    /// </summary>
    private static readonly int M_On = Animator.StringToHash("DLXBarrier_M_On");
    private static readonly int M_Off = Animator.StringToHash("DLXBarrier_M_Offing");
    private static readonly int S_On = Animator.StringToHash("DLXBarrier_S_On");
    private static readonly int S_Off = Animator.StringToHash("DLXBarrier_S_Offing");

    public string Id = "barrier";
    public bool IsSmall;
    public Animator? Animator;

    /// <summary>
    /// -1 means Update has not run yet, so the 1.5 s timer starts at the first frame rather than
    /// when the component is created.
    /// </summary>
    private float _spawnTime = -1f;
    private bool _reported = false;

    private void Update()
    {
        try
        {
            // Once the report is written, Update returns at once, so each instance logs only one
            // report.
            if (_reported) return;
            if (_spawnTime < 0f)
                _spawnTime = Time.realtimeSinceStartup;
            // 1.5s 后才开始报告；之后上报一次状态/渲染情况
            if (Time.realtimeSinceStartup - _spawnTime < 1.5f) return;
            _reported = true;

            string state = "?";
            float norm = -1f;
            try
            {
                var info = Animator!.GetCurrentAnimatorStateInfo(0);
                var h = info.shortNameHash;
                // Only the state hash is available here, so it is logged as eight hex digits.
                state = h.ToString("X8");
                norm = info.normalizedTime;
            }
            catch { }

            // The counts include inactive children because of the true argument; for example, 0/4
            // means four renderers exist but no camera currently draws any of them.
            int visible = 0, total = 0;
            try
            {
                var rends = GetComponentsInChildren<Renderer>(true);
                total = rends.Length;
                for (int i = 0; i < rends.Length; i++)
                    if (rends[i] != null && rends[i].isVisible) visible++;
            }
            catch { }

            Plugin.Log?.LogInfo($"[SDB] {Id} 1.5s: state={state} norm={norm:0.##} visible={visible}/{total} "
                + $"pos={transform.position} rot={transform.eulerAngles} scale={transform.lossyScale}");
        }
        catch { }
    }

    public void Play(bool open)
    {
        try
        {
            if (Animator == null) return;
            // For example, IsSmall true and open false selects S_Off; playing from time 0 on layer
            // 0 restarts the state even if it is already running.
            int hash = IsSmall ? (open ? S_On : S_Off) : (open ? M_On : M_Off);
            Animator.Play(hash, 0, 0f);
            Plugin.Log?.LogInfo($"[SDB] {Id}: play {(open ? "On" : "Offing")} ({(IsSmall ? "S" : "M")})");
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"[SDB] 播放动画失败：{e.Message}");
        }
    }
}

// =======================================================================
// Harmony：拦截 1002（自管 Delay）
// =======================================================================
internal static class Patches
{
    internal const int TypeToggle = 1002;

    internal static void Inject(Harmony harmony)
    {
        try
        {
            var target = AccessTools.Method(typeof(WorldEventManager), "ExecuteEvent");
            if (target == null) { Plugin.Log?.LogError("[SDB] 找不到 WorldEventManager.ExecuteEvent"); return; }
            // Because the prefix returns false for handled events, Harmony skips the original
            // ExecuteEvent for them.
            harmony.Patch(target, prefix: new HarmonyMethod(AccessTools.Method(typeof(Patches), nameof(Prefix))));
            Plugin.Log?.LogInfo("[SDB] patched WorldEventManager.ExecuteEvent (1002, 自管 Delay)");
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"[SDB] patch ExecuteEvent failed: {e.GetType().Name}: {e.Message}");
        }
    }

    private static bool Prefix(GameData.WardenObjectiveEventData eData, float currentDuration)
    {
        try
        {
            // Returning true lets the game run every event that is not 1002, and the catch below
            // also returns true, so any failure falls back to the game's own handling.
            if (eData == null) return true;
            if ((int)eData.Type != TypeToggle) return true;
            // 自己管理 Delay（按 1002 的 Duration）
            CoroutineDispatcher.StartInLevelCoroutine(Handle(eData, currentDuration));
            return false;
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"[SDB] event prefix failed: {e.GetType().Name}: {e.Message}");
            return true;
        }
    }

    private static System.Collections.IEnumerator Handle(GameData.WardenObjectiveEventData e, float currentDuration)
    {
        // For example, Delay 5 with currentDuration 2 waits 3 s, while currentDuration 6 clamps to
        // 0 and the event runs immediately.
        float wait = Mathf.Max(e.Delay - currentDuration, 0f);
        if (wait > 0f)
        {
            // The checkpoint use count is taken before the wait; a higher count afterwards means
            // the level was reloaded, and the event belongs to the discarded run.
            int reloadCount = CheckpointManager.CheckpointUsage;
            Plugin.Log?.LogInfo($"[SDB] 1002 延迟 {wait:0.##}s（Delay={e.Delay}, current={currentDuration}）");
            yield return new WaitForSeconds(wait);

            if (reloadCount < CheckpointManager.CheckpointUsage)
            {
                Plugin.Log?.LogInfo("[SDB] 延迟事件因检查点重载取消");
                yield break;
            }
        }

        // 与游戏 1002 一致：条件不满足则跳过
        try
        {
            bool condOk = WorldEventManager.GetCondition(e.Condition.ConditionIndex) == e.Condition.IsTrue;
            if (!condOk)
            {
                Plugin.Log?.LogInfo("[SDB] 事件条件不满足，跳过");
                yield break;
            }
        }
        catch { /* 取不到条件就当满足 */ }

        bool enabled = e.Enabled;
        // A null filter becomes empty; it is logged as <all> and passed on as the empty string.
        string filter = e.WorldEventObjectFilter ?? string.Empty;
        bool isMaster = false;
        // isMaster is only logged here; if the lookup throws, it stays false, and BarrierManager
        // gets the event on whichever peer reaches this line.
        try { isMaster = SNet.IsMaster; } catch { }
        Plugin.Log?.LogInfo($"[SDB] 事件 1002: Enabled={enabled} filter='{(filter.Length == 0 ? "<all>" : filter)}' master={isMaster}");

        BarrierManager.HandleEvent(enabled, filter);
    }
}

// =======================================================================
// 入口
// =======================================================================
[BepInPlugin("Zalreren.SecDoorBarrier", "Security Door Barrier", "3.1.0")]
[BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.dak.MTFO", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BasePlugin
{
    public const string GUID = "Zalreren.SecDoorBarrier";
    public const string NAME = "Security Door Barrier";
    public const string VERSION = "3.1.0";

    internal static new ManualLogSource Log = null!;

    public override void Load()
    {
        // Log is assigned before everything else so the config load, patching and handlers can all
        // log through Plugin.Log.
        Log = base.Log;
        ConfigManager.LoadOrCreate();

        try { ClassInjector.RegisterTypeInIl2Cpp<BarrierInstance>(); }
        catch (Exception e) { Log.LogWarning($"[SDB] register type failed: {e.Message}"); }

        try { Patches.Inject(new Harmony(GUID)); }
        catch (Exception e) { Log.LogError($"[SDB] patch failed: {e}"); }

        try
        {
            // If no specs were loaded at startup, the config load is tried again whenever asset
            // bundles finish loading; a failure to subscribe to that event is ignored.
            try { AssetAPI.OnAssetBundlesLoaded += () => { if (ConfigManager.Specs.Count == 0) ConfigManager.LoadOrCreate(); }; } catch { }
            LevelAPI.OnBuildDone += BarrierManager.OnLevelBuildDone;
            LevelAPI.OnLevelCleanup += BarrierManager.OnLevelCleanup;
        }
        catch (Exception e) { Log.LogError($"[SDB] subscribe level events failed: {e.Message}"); }

        Log.LogInfo($"{NAME} {VERSION} loaded. specs={ConfigManager.Specs.Count}");
    }
}
