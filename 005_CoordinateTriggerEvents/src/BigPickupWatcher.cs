/*
 * Tracks configured carried items per level and runs their event lists when their held state
 * changes. OnLevelBuildDone decides whether any enabled spec matches the current layout, then
 * scans the scene into RegisteredItems, which the creation postfix also feeds through Register.
 * Tick is called every frame but acts at most every 0.2 s. On each poll it resolves each enabled,
 * layout-matching spec to one item by zone, area and position, and Evaluate compares that item's
 * held flag with the spec's SpecState from the previous poll. All state is static and shared;
 * Reset clears per-spec state and group overrides between levels, and SetTriggerEnabled can change
 * groups at any time.
 */
using System;
using System.Collections.Generic;
using Agents;
using AIGraph;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using Player;
using UnityEngine;

namespace CoordinateTriggerEvents;

/// <summary>
/// 大型物品「区域/有无交互」触发器（复用 ConfigManager）。
/// 物品定位：先按 ZoneFilter（维度/层/本地编号）筛，再按 InstanceIndex 取同层实例（区域内确定）。
/// 状态机（每个配置独立 SpecState）：
///   1. 由无 → 拾取：OnBigPickupPickup Events（只一次）
///   2. 由有 → 放下：OnBigPickupDrop 与 OnBigPickupPlaced Events（各只一次）
///   3. 拿着物品时（轮询）：OnBigPickupHeld LoopEvents + LoopTime
///   已放置的物品上的轮询：OnBigPickupPlaced LoopEvents + LoopTime
/// 注册模式：Postfix 注册 + OnLevelBuildDone 全局扫描补录。
/// </summary>
internal static class BigPickupWatcher
{
    // ---------- per-config 状态 ----------
    private sealed class SpecState
    {
        /// <summary>
        /// Once flags latch after a mode's Events list runs, so each such list fires at most once
        /// until Reset clears States. The Was* fields hold the previous poll's view. The Next*Loop
        /// fields are realtimeSinceStartup seconds at which the next loop run is allowed.
        /// </summary>
        public bool OncePickup;
        public bool OnceDrop;
        public bool OnceHeld;
        public bool OncePlaced;
        public bool WasHeld;
        public bool WasPlaced;
        public bool Initialized;
        /// <summary>
        /// Set on the first not-held to held transition after initialization; placed loops run only
        /// once this is true, so an item that has never been carried runs no placed loop.
        /// </summary>
        public bool EverPickedUp;
        public float NextHeldLoop;
        public float NextPlacedLoop;
    }
    /// <summary>
    /// Keyed by the spec itself, so each trigger of a file has its own state.
    /// </summary>
    private static readonly Dictionary<BigPickupSpec, SpecState> States = new();

    // 区域开关覆盖：filter 名(不区分大小写) -> 是否启用；空 filter = 全部
    private static readonly Dictionary<string, bool> EnabledOverrides = new(StringComparer.OrdinalIgnoreCase);

    // ---------- 运行时数据 ----------
    // 所有已生成的物品（Postfix 注册 + Tick 原地清理失效）。
    private static readonly List<CarryItemPickup_Core> RegisteredItems = new();
    // 持有状态专门用 IntPtr 字典
    private static readonly Dictionary<IntPtr, bool> ItemHeld = new();
    // 轮询节流
    private const float PollInterval = 0.2f;
    /// <summary>
    /// Starting far in the past makes the first Tick pass the throttle at once.
    /// </summary>
    private static float _lastPollTime = -999f;
    // 本关是否存在本模块的配置（无则整场 Tick 直接 return，近乎零开销）
    private static bool s_activeForLevel;
    private static bool _firstTickLogged;
    // 全部区域开关
    private static bool s_allDisabled;
    // 当前关卡 layout（Tick 缓存，id 匹配，含数值 string 与块名）
    private static uint _cachedLayoutId = uint.MaxValue;
    /// <summary>
    /// The cache starts at uint.MaxValue with an empty name, so the first non-zero id always
    /// resolves through ResolveLayoutName.
    /// </summary>
    private static string _cachedLayoutName = string.Empty;

    // 泛型状态（避免跨关残留）
    internal static void Reset()
    {
        // Clears per-spec latches and loop clocks, group overrides and the throttle; the
        // all-groups flag, the level's active flag (set by OnLevelBuildDone, which comes first),
        // registered items, match log and layout-name cache are left as they are.
        States.Clear();
        EnabledOverrides.Clear();
        _lastPollTime = -999f;
    }

    /// <summary>设置某区域（WorldEventObjectFilter）启用状态；filter 为空 = 全部区域。</summary>
    internal static int SetTriggerEnabled(string filter, bool enabled)
    {
        // A null or blank filter addresses every group: it sets the global flag, drops all
        // per-group overrides and returns the total spec count. Otherwise the override is stored
        // and the return counts specs whose filter equals it ignoring case, e.g. two of five specs
        // with filter "A" give 2. A filter no spec uses is still stored and returns 0.
        filter = (filter ?? string.Empty).Trim();
        if (filter.Length == 0)
        {
            s_allDisabled = !enabled;
            EnabledOverrides.Clear();
            return ConfigManager.Specs.Count;
        }
        EnabledOverrides[filter] = enabled;
        int count = 0;
        foreach (var spec in ConfigManager.Specs)
        {
            if (string.Equals(spec.WorldEventObjectFilter, filter, StringComparison.OrdinalIgnoreCase)) count++;
        }
        return count;
    }

    private static bool IsEnabled(BigPickupSpec spec)
    {
        // The global flag wins over any override. The ternary binds last, so a spec with a
        // non-empty filter that has a stored override gets that value, and any other spec is
        // enabled.
        if (s_allDisabled) return false;
        return !string.IsNullOrEmpty(spec.WorldEventObjectFilter)
               && EnabledOverrides.TryGetValue(spec.WorldEventObjectFilter, out var on) ? on : true;
    }

    // ---------- 注册（Postfix 调用）----------
    internal static void Register(CarryItemPickup_Core item)
    {
        try
        {
            // Items are compared by native pointer rather than by wrapper reference, so a scene
            // scan that re-finds an item already registered from the postfix adds nothing. The
            // check is a linear scan, and any exception is swallowed.
            if (item == null || item.Pointer == IntPtr.Zero) return;
            for (int i = 0; i < RegisteredItems.Count; i++)
            {
                if (RegisteredItems[i] != null && RegisteredItems[i].Pointer == item.Pointer) return;
            }
            RegisteredItems.Add(item);
        }
        catch { /* 静默 */ }
    }

    // ---------- 拾取/放置回调（PickupCallbacks 调用）----------
    internal static void OnItemEvent(CarryItemPickup_Core item, bool held, bool isRecall)
    {
        try
        {
            // The held state recorded here is what Evaluate reads first for this item.
            if (item == null || item.Pointer == IntPtr.Zero) return;
            Register(item);
            ItemHeld[item.Pointer] = held;
            Runtime.LogVerbose($"[BPT] item {item.gameObject.name} held={held} recall={isRecall}");
        }
        catch { /* 静默 */ }
    }

    private static List<CarryItemPickup_Core> GetItems()
    {
        // Prunes entries equal to null in place and returns the shared list itself, which Tick
        // passes on to ResolveInstance.
        RegisteredItems.RemoveAll(x => x == null);
        return RegisteredItems;
    }

    // ---------- 关卡构建完成：配置预检 + 全场物品扫描补录 ----------
    internal static void OnLevelBuildDone()
    {
        // 配置预检：本关没有任何匹配配置 → 禁用所有后续 Tick
        try
        {
            // Only specs that are enabled now and match the layout count. s_activeForLevel is set
            // only here, so if none qualifies, Tick does nothing for this level even if a group is
            // enabled later.
            uint layoutId = GetLayoutId();
            string layoutName = GetLayoutName(layoutId);
            bool any = false;
            foreach (var spec in ConfigManager.Specs)
            {
                if (!IsEnabled(spec)) continue;
                if (LayoutMatches(spec, layoutId, layoutName)) { any = true; break; }
            }
            s_activeForLevel = any;
            if (!any)
            {
                Runtime.LogVerbose($"[BPT] 本关无配置（layout={layoutId} {layoutName}），跳过");
                return;
            }
        }
        catch (Exception ex)
        {
            // On failure the scan is skipped and s_activeForLevel keeps whatever value it had
            // before.
            Runtime.LogThrottled("[BPT] 配置检查失败：" + ex.Message);
            return;
        }

        try
        {
            // A scene-wide pass for items the postfix did not register; Register's pointer check
            // makes any overlap harmless.
            var all = UnityEngine.Object.FindObjectsOfType<CarryItemPickup_Core>();
            int found = all != null ? all.Length : 0;
            if (all != null)
            {
                foreach (var item in all) Register(item);
            }
            Runtime.LogVerbose($"[BPT] build done scan: found={found}, registered={RegisteredItems.Count}");
        }
        catch (Exception ex)
        {
            Runtime.LogThrottled("[BPT] build done scan failed: " + ex.Message);
        }
    }

    // ---------- 更新（每帧调用，内部节流）----------
    internal static void Tick()
    {
        try
        {
            // Throttles on real time since startup, which the game's time scale does not affect;
            // the clock advances even on polls that stop at the checks below.
            if (Time.realtimeSinceStartup - _lastPollTime < PollInterval) return;
            _lastPollTime = Time.realtimeSinceStartup;

            if (!GameStateManager.IsInExpedition) return;
            if (!s_activeForLevel) return;
            if (ConfigManager.Specs.Count == 0) return;

            // 当前关卡 layout（Tick 缓存）
            uint layoutId = GetLayoutId();
            // The layout is read on every poll, but GetLayoutName caches the name lookup by id.
            string layoutName = GetLayoutName(layoutId);

            var items = GetItems();
            if (items.Count == 0) return;

            foreach (var spec in ConfigManager.Specs)
            {
                if (!IsEnabled(spec)) continue;                 // 区域开关
                if (!LayoutMatches(spec, layoutId, layoutName)) continue;

                // Each spec resolves to at most one item; specs pointing at the same item each
                // evaluate it against their own state.
                var item = ResolveInstance(items, spec);
                if (item == null) continue;

                Evaluate(spec, item);
            }
        }
        catch (Exception ex)
        {
            Runtime.LogThrottled("[BPT] Watch tick failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // 当前关卡 layout 数值（ActiveExpedition.LevelLayoutData 是 LevelLayoutData ID；0 = 未知）
    private static uint GetLayoutId()
    {
        try { return RundownManager.ActiveExpedition.LevelLayoutData; }
        catch { return 0u; }
    }

    // 解析 layout id → 游戏数据块名；0 / 解析失败 返回 string.Empty
    private static string GetLayoutName(uint id)
    {
        // Id 0 means unknown and returns empty without touching the cache, so LayoutMatches can
        // then match only an entry of "0".
        if (id == 0) return string.Empty;
        if (id == _cachedLayoutId) return _cachedLayoutName;
        _cachedLayoutId = id;
        _cachedLayoutName = ResolveLayoutName(id);
        return _cachedLayoutName;
    }

    private static string ResolveLayoutName(uint id)
    {
        try
        {
            // Tries the block-name lookup first, then the block object's name. Each step swallows
            // exceptions and falls through on an empty result, ending in string.Empty.
            string name = GameDataBlockBase<LevelLayoutDataBlock>.GetBlockName(id);
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        catch
        {
            /* ignore */
        }

        try
        {
            var block = GameDataBlockBase<LevelLayoutDataBlock>.GetBlock(id);
            if (block != null && !string.IsNullOrWhiteSpace(block.name)) return block.name;
        }
        catch
        {
            /* ignore */
        }

        return string.Empty;
    }

    // layouts 匹配：
    //   a. 无 MainLevelLayoutIDs → 不匹配（跳过配置）
    //   b. 任一 ID 等于 layout 数值（string 比较 id.ToString()）→ 匹配
    //   c. 任一 ID 等于 layout 块名（不区分大小写）→ 匹配
    private static bool LayoutMatches(BigPickupSpec spec, uint layoutId, string layoutName)
    {
        // Example: layout 42 named "L1" matches an entry "42" or "l1". Blank entries are skipped,
        // and an empty name never matches.
        if (spec.MainLevelLayoutIDs.Count == 0) return false;
        foreach (var entry in spec.MainLevelLayoutIDs)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            if (string.Equals(entry, layoutId.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(layoutName) &&
                string.Equals(entry, layoutName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static CarryItemPickup_Core ResolveInstance(List<CarryItemPickup_Core> all, BigPickupSpec spec)
    {
        // Collects items whose spawn node lies in the spec's zone, along with their area index and
        // position, to order them.
        var inZone = new List<(CarryItemPickup_Core item, int area, Vector3 pos)>();
        foreach (var item in all)
        {
            if (item == null) continue;
            AIG_CourseNode node = null;
            try { node = item.SpawnNode; } catch { /* ignore spawn query failure */ }
            if (node == null) continue;
            if (!ZoneMatches(node, spec)) continue;
            inZone.Add((item, GetAreaIndex(node), SafePosition(item)));
        }
        if (inZone.Count == 0) return null;

        // Orders items by area index within the zone, then by x, y and z of world position, so an
        // InstanceIndex keeps pointing at the same item while those values stay the same. Items
        // with an unknown area sort last.
        inZone.Sort((a, b) =>
        {
            if (a.area != b.area) return a.area.CompareTo(b.area);
            int cmp = a.pos.x.CompareTo(b.pos.x);
            if (cmp != 0) return cmp;
            cmp = a.pos.y.CompareTo(b.pos.y);
            if (cmp != 0) return cmp;
            return a.pos.z.CompareTo(b.pos.z);
        });

        // Out-of-range indices are clamped: with 3 items in the zone, InstanceIndex 5 picks index
        // 2 and -1 picks index 0.
        int idx = Mathf.Clamp(spec.InstanceIndex, 0, inZone.Count - 1);
        var best = inZone[idx].item;
        LogMatchOnce(spec, best, inZone.Count, idx);
        return best;
    }

    private static int GetAreaIndex(AIG_CourseNode node)
    {
        try
        {
            LG_Zone zone = node.m_zone;
            LG_Area area = node.m_area;
            // int.MaxValue marks an unresolved area, which sorts such items after all resolved
            // ones.
            if (zone == null || area == null || zone.m_areas == null) return int.MaxValue;
            for (int i = 0; i < zone.m_areas.Count; i++)
            {
                // Areas are matched by native pointer to find the node's area in the zone's list.
                if (zone.m_areas[i] != null && zone.m_areas[i].Pointer == area.Pointer) return i;
            }
        }
        catch
        {
            /* ignore */
        }
        return int.MaxValue;
    }

    private static Vector3 SafePosition(CarryItemPickup_Core item)
    {
        // A failed read yields the origin, so such items tie on position, and List.Sort does not
        // keep the order of ties.
        try { return item.transform.position; }
        catch { return Vector3.zero; }
    }

    /// <summary>
    /// Holds the last diagnostic line per spec, so the 0.2 s poll logs a match only when it
    /// changes.
    /// </summary>
    private static readonly Dictionary<BigPickupSpec, string> LastMatchLog = new();

    private static void LogMatchOnce(BigPickupSpec spec, CarryItemPickup_Core item, int total, int index)
    {
        try
        {
            string diag = $"name={item.gameObject.name} area={GetAreaIndex(item.SpawnNode)} pos={SafePosition(item)} total={total} index={index}";
            if (LastMatchLog.TryGetValue(spec, out var prev) && prev == diag) return;
            LastMatchLog[spec] = diag;
            Runtime.LogVerbose($"[BPT] match '{spec.FilePath}' -> {diag}");
        }
        catch { /* ignore */ }
    }

    private static bool ZoneMatches(AIG_CourseNode node, BigPickupSpec spec)
    {
        try
        {
            LG_Zone zone = node.m_zone;
            if (zone == null) return false;
            // Dimension, layer type and zone local index must all equal the spec's values; any
            // exception counts as no match.
            if (zone.m_dimensionIndex != spec.DimensionIndex) return false;
            if (zone.m_layer.m_type != spec.LayerType) return false;
            if (zone.LocalIndex != spec.LocalIndex) return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ---------- 状态机求值 ----------
    private static void Evaluate(BigPickupSpec spec, CarryItemPickup_Core item)
    {
        var state = GetState(spec);

        // 当前是否被拿着（缓存优先，否则查询物品状态）
        bool held;
        // A cached ItemHeld entry for the pointer takes precedence. Otherwise the item counts as
        // held when a player is recorded as holding it or its status is PickedUp, and a failed
        // query counts as not held.
        if (ItemHeld.TryGetValue(item.Pointer, out var cached))
        {
            held = cached;
        }
        else
        {
            try { held = item.PickedUpByPlayer != null || item.PickupItemStatus == ePickupItemStatus.PickedUp; }
            catch { held = false; }
        }

        // Placed is simply the negation, so any item that is not held, including one never moved,
        // counts as placed.
        bool placed = !held;

        // 首次轮询：写入初始态并注入 loop 时钟（不触发变化事件）
        if (!state.Initialized)
        {
            // The first poll for a spec only records the current state, so an item already held at
            // that point fires no pickup Events. The loop clocks start now, so the first loop can
            // run on the next poll.
            state.Initialized = true;
            state.WasHeld = held;
            state.WasPlaced = placed;
            state.NextHeldLoop = Time.realtimeSinceStartup;
            state.NextPlacedLoop = Time.realtimeSinceStartup;
            Runtime.LogVerbose($"[BPT] init state held={held}");
            return;
        }

        // ---------- 状态变化（Once 标志防止 Events 重复）----------
        if (!state.WasHeld && held)
        {
            state.EverPickedUp = true;
            // Restarting the held clock here lets the first held loop run on this same poll.
            FireEnter(spec, "OnBigPickupPickup", ref state.OncePickup);
            state.NextHeldLoop = Time.realtimeSinceStartup; // 拿起后立即启动 Held loop
        }
        else if (state.WasHeld && !held)
        {
            // A drop runs the drop and placed entry modes, each with its own once flag. The placed
            // loop then runs in this same poll if EverPickedUp is set; an item already held at the
            // first poll has not set it, so no placed loop runs after its drop until a later
            // pickup.
            FireEnter(spec, "OnBigPickupDrop", ref state.OnceDrop);
            FireEnter(spec, "OnBigPickupPlaced", ref state.OncePlaced);
            state.NextPlacedLoop = Time.realtimeSinceStartup; // 放下时启动 Placed loop
        }

        // ---------- 拿着：持续跑 Held LoopEvents ----------
        if (held)
        {
            FireLoop(spec, "OnBigPickupHeld", ref state.NextHeldLoop);
        }
        // ---------- 已放置：持续跑 Placed LoopEvents（仅当曾被拿起过）----------
        else if (placed && state.EverPickedUp)
        {
            FireLoop(spec, "OnBigPickupPlaced", ref state.NextPlacedLoop);
        }

        // Stored last so the next poll compares against this one.
        state.WasHeld = held;
        state.WasPlaced = placed;
    }

    private static SpecState GetState(BigPickupSpec spec)
    {
        if (!States.TryGetValue(spec, out var state))
        {
            state = new SpecState();
            States[spec] = state;
        }
        return state;
    }

    // 一次性进入类事件：Events(只一次) + RepeatEvents(每次进入都执行)
    private static void FireEnter(BigPickupSpec spec, string modeName, ref bool onceFlag)
    {
        // A spec with no rule for the mode does nothing. Events run once per state lifetime and
        // only if non-empty, since the flag is not set for an empty list. RepeatEvents run on
        // every transition into the mode.
        var rule = spec.GetMode(modeName);
        if (rule == null) return;

        if (!onceFlag && rule.Events.Count > 0)
        {
            onceFlag = true;
            Runtime.ExecuteEventList(rule.Events, $"BigPickup '{spec.FilePath}' {modeName} Events");
            Runtime.LogVerbose($"[BPT] {modeName} Events fired ({spec.FilePath})");
        }

        if (rule.RepeatEvents.Count > 0)
        {
            Runtime.ExecuteEventList(rule.RepeatEvents, $"BigPickup '{spec.FilePath}' {modeName} RepeatEvents");
            Runtime.LogVerbose($"[BPT] {modeName} RepeatEvents fired ({spec.FilePath})");
        }
    }

    // 持续轮询类事件：满足当前间隔则执行 LoopEvents
    private static void FireLoop(BigPickupSpec spec, string modeName, ref float nextLoopTime)
    {
        var rule = spec.GetMode(modeName);
        if (rule == null) return;
        // A LoopTime of 0.01 s or less, or an empty loop list, disables the loop.
        if (rule.LoopTime <= 0.01f || rule.LoopEvents.Count == 0) return;

        if (Time.realtimeSinceStartup < nextLoopTime) return;

        // The next time counts from when the loop actually ran, and polls come every 0.2 s, so the
        // real period is rounded up to the poll spacing. With LoopTime 1 s and a run at t=10.0,
        // the next run comes at the first poll at or after 11.0.
        nextLoopTime = Time.realtimeSinceStartup + rule.LoopTime;

        Runtime.ExecuteEventList(rule.LoopEvents, $"BigPickup '{spec.FilePath}' {modeName} LoopEvents");
        Runtime.LogVerbose($"[BPT] {modeName} LoopEvents fired ({spec.FilePath})");
    }
}
