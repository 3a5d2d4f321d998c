/*
 * Replaces a birthing ability's vanilla offspring with configured enemies while keeping its
 * animation. A DoTrigger that passes the cooldown, batch and living-cap checks records one pending
 * birth in s_active and lets the original DoTrigger run. The next static EnemyGroup.Spawn call
 * consumes that record and spawns the configured enemies through EnemyAllocator instead of the
 * group. If no such call comes, the Update hook spawns them once the eight-second deadline passes.
 * Per-ability state lives in s_states, keyed by the birthing instance's native pointer, and Clear
 * resets both.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using GameData;
using UnityEngine;

namespace EABBirthing;

/// <summary>
/// 自定义的孵化生成逻辑（替代原版的"产子"）。
///
/// 工作方式（确保一定能生成怪）：
///  1. EAB_Birthing.DoTrigger 被拦截时，若允许触发则仍执行原版 DoTrigger——它会播放孵化动画、更新动画参数
///     （原版"要生产"的视觉表现由此产生），所以动画一定会播。
///  2. 同时在本地记录一次待生成（带计时器）。
///  3. EAB_Birthing.Update 动画跑完后，原版会调用 EnemyGroup.Spawn(m_groupData)。
///     我们让这个 Spawn 方法立即返回（不再生成原版怪物），
///     并在拦截处直接调用 EnemyAllocator.SpawnEnemy 生成配置的怪物。
///  4. 若动画意外没有调用 EnemyGroup.Spawn，则靠兜底计时器（约 8 秒后）在 Update 后处理里自行生成。
///
/// 这样无论原版走什么路径，最终一定能生成我们配置的怪物。
/// </summary>
internal static class CustomSpawn
{
    // 每种 birthing 的本地状态：冷却、计数、本批生成的存活敌人
    private static readonly Dictionary<IntPtr, SpawnState> s_states = new();

    /// <summary>
    /// Per-ability counters. Batches counts accepted triggers, not successful spawns. Alive holds
    /// only enemies created by SpawnAll, so vanilla-spawned children never count toward MaxAlive.
    /// </summary>
    private sealed class SpawnState
    {
        /// <summary>
        /// Realtime instant before which CanSpawn refuses. It starts at 0, so the first trigger is
        /// never held back by cooldown.
        /// </summary>
        public float NextSpawn;
        public int Batches;
        public readonly List<EnemyAgent> Alive = new();
    }

    // 待生成的一次孵化事件（由 DoTrigger 创建）
    private sealed class ActiveBirth
    {
        public EAB_Birthing Eab = null!;
        public BirthingSpec Spec = null!;
        public EnemyAgent Owner = null!;
        public IntPtr Key;
        public float Deadline;     // 兜底计时截止
        /// <summary>
        /// Set before spawning, so the interceptor and the fallback never both spawn for one birth,
        /// and a spawn that throws is not retried.
        /// </summary>
        public bool Handled;
    }
    /// <summary>
    /// Only one pending birth exists at a time; a later accepted DoTrigger from any birthing
    /// replaces it, whether or not it was handled.
    /// </summary>
    private static ActiveBirth? s_active;

    private static SpawnState GetState(IntPtr key)
    {
        if (!s_states.TryGetValue(key, out var st))
        {
            st = new SpawnState();
            s_states[key] = st;
        }
        return st;
    }

    /// <summary>根据 birthing 实例解析其匹配的配置规格。</summary>
    internal static BirthingSpec? ResolveSpec(EAB_Birthing eab)
    {
        // Any failure reading the owner or its data yields null, which makes every patch fall back
        // to vanilla behaviour.
        try
        {
            var owner = eab.m_owner;
            if (owner == null) return null;
            EnemyDataBlock? data = null;
            try { data = owner.EnemyData; } catch { }
            if (data == null) return null;
            int type = -1;
            // If the ability type cannot be read it stays -1, so only specs with a negative
            // AbilityType can match.
            try { type = (int)eab.m_abilityType; } catch { }

            // Specs are tried in config order and the first match wins, so an earlier broad spec
            // hides later, narrower ones for the same enemy.
            for (int i = 0; i < ConfigManager.Specs.Count; i++)
            {
                var spec = ConfigManager.Specs[i];
                if (!MatchesSpec(spec, data, type)) continue;
                return spec;
            }
        }
        catch { }
        return null;
    }

    private static bool MatchesSpec(BirthingSpec spec, EnemyDataBlock data, int type)
    {
        if (!Injector.MatchesEnemy(spec, data)) return false;
        if (spec.AbilityType >= 0 && spec.AbilityType != type) return false;
        // A spec with no spawn entries never matches, which leaves that birthing fully vanilla.
        return spec.Spawns != null && spec.Spawns.Count > 0;
    }

    /// <summary>判断当前是否允许触发孵化（控制冷却、批次、上限），不允许则原版也不会触发。</summary>
    internal static bool CanSpawn(EAB_Birthing eab, BirthingSpec spec)
    {
        try
        {
            var st = GetState(eab.Pointer);
            float now = Time.realtimeSinceStartup;
            // A negative MaxBatches means unlimited and 0 blocks every trigger; with 3, the fourth
            // trigger is refused.
            if (spec.MaxBatches >= 0 && st.Batches >= spec.MaxBatches) return false;
            if (now < st.NextSpawn) return false;
            // MaxAlive of zero or less disables the cap; otherwise dead offspring are pruned
            // first, so only living ones count.
            if (spec.MaxAlive > 0)
            {
                Prune(st);
                if (st.Alive.Count >= spec.MaxAlive) return false;
            }
            return true;
        }
        catch { return true; }
    }

    /// <summary>
    /// 由 DoTrigger 调用：登记一次待生成（原版 DoTrigger 仍正常执行以播放动画）。
    /// </summary>
    internal static bool OnDoTrigger(EAB_Birthing eab, BirthingSpec spec)
    {
        // Returning false here skips the original DoTrigger, so a refused birth plays no animation
        // either.
        if (!CanSpawn(eab, spec)) return false;
        var owner = eab.m_owner;
        if (owner == null) return false;

        var st = GetState(eab.Pointer);
        // Cooldown has a 0.2 s floor: Cooldown 5 gives now+5, while 0 or a negative value gives
        // now+0.2.
        st.NextSpawn = Time.realtimeSinceStartup + Mathf.Max(0.2f, spec.Cooldown > 0 ? spec.Cooldown : 0f);
        st.Batches++; // 此次孵化事件计入批次（是否真的生成由动画驱动）

        s_active = new ActiveBirth
        {
            Eab = eab,
            Spec = spec,
            Owner = owner,
            Key = eab.Pointer,
            Deadline = Time.realtimeSinceStartup + 8f,   // 兜底：8 秒后若动画没触发则自行生成
        };

        return true; // 仍由原版 DoTrigger 播放动画与循环动画参数
    }

    /// <summary>
    /// 由 Update 后处理调用：若本次孵化尚未被处理且已超过兜底期限，则自行生成；
    /// 否则等待后续 Spawn 拦截或兜底。
    /// </summary>
    internal static void ProcessPending()
    {
        var active = s_active;
        if (active == null || active.Handled) return;

        // 兜底生成
        if (Time.realtimeSinceStartup > active.Deadline)
        {
            active.Handled = true;
            try
            {
                // With no stored state, for example after Clear, the birth is dropped; Handled is
                // already set, so it is not tried again.
                if (active.Owner == null || !s_states.TryGetValue(active.Key, out var st)) return;
                SpawnAll(active.Spec, active.Owner, st, active.Eab);
                Plugin.Log?.LogInfo("[EAB] 兜底：未拦截到原版刷怪，已自行生成");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[EAB] 兜底生成失败：{e.Message}");
            }
        }
    }

    /// <summary>
    /// 由 EnemyGroup.Spawn 的 Harmony Prefix 调用：
    /// 若存在待处理的孵化事件，则拦截这次原版刷怪，改为生成配置内容。
    /// 返回 true 表示拦截成功（原版 Spawn 不执行）。
    /// </summary>
    internal static bool TryInterceptVanillaSpawn()
    {
        var active = s_active;
        if (active == null || active.Handled) return false;
        // Past the deadline the record is discarded and the vanilla spawn proceeds, so whichever
        // of this and ProcessPending sees an expired record first decides the outcome.
        if (Time.realtimeSinceStartup > active.Deadline) { s_active = null; return false; }
        if (active.Owner == null) { s_active = null; return false; }

        // Any static EnemyGroup.Spawn call made while a birth is pending is consumed here,
        // whatever code issued it.
        active.Handled = true;
        // From here on the vanilla spawn is suppressed, even if the state is missing or SpawnAll
        // throws.
        try
        {
            if (s_states.TryGetValue(active.Key, out var st))
            {
                Plugin.Log?.LogInfo("[EAB] 拦截到原版刷怪（动画生产帧），替换为配置内容");
                SpawnAll(active.Spec, active.Owner, st, active.Eab);
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"[EAB] 拦截生成失败：{e.Message}");
        }
        return true; // 原版 Spawn 不执行
    }

    private static void Prune(SpawnState st)
    {
        // Walks backwards so that RemoveAt does not shift entries not yet checked.
        for (int i = st.Alive.Count - 1; i >= 0; i--)
        {
            var a = st.Alive[i];
            bool dead = false;
            // An agent whose native object throws on access is treated as dead and removed.
            try { dead = a == null || !a.Alive; }
            catch { dead = true; }
            if (dead) st.Alive.RemoveAt(i);
        }
    }

    internal static void Clear()
    {
        s_states.Clear();
        s_active = null;
    }

    /// <summary>直接通过敌人分配器生成配置内容（不依赖敌人组）。</summary>
    private static void SpawnAll(BirthingSpec spec, EnemyAgent owner, SpawnState st, EAB_Birthing eab)
    {
        // All offspring spawn at the owner's position, rotation and course node; a node that
        // cannot be read is passed as null.
        Vector3 pos = owner.Position;
        Quaternion rot = owner.Rotation;
        AIGraph.AIG_CourseNode? node = null;
        try { node = owner.CourseNode; } catch { }

        int total = 0;
        string detail = string.Empty;
        for (int si = 0; si < spec.Spawns.Count; si++)
        {
            var entry = spec.Spawns[si];
            // Null entries and entries with EnemyID 0 are skipped and left out of the log.
            if (entry == null || entry.EnemyID == 0) continue;
            // Count is clamped to 0..50 per entry: 70 spawns 50, and a negative count spawns none.
            int count = Mathf.Clamp(entry.Count, 0, 50);
            for (int i = 0; i < count; i++)
            {
                // The cap is checked per enemy against the growing Alive list. With MaxAlive 4, 3
                // alive and an entry of 5, one spawns, and later entries then stop at their first
                // iteration.
                if (spec.MaxAlive > 0 && st.Alive.Count >= spec.MaxAlive) break;
                try
                {
                    var enemy = EnemyAllocator.Current.SpawnEnemy(
                        entry.EnemyID, node, AgentMode.Agressive, pos, rot, null, -1);
                    if (enemy != null)
                    {
                        st.Alive.Add(enemy);
                        total++;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning($"[EAB] 生成 {entry.EnemyID} 失败：{e.Message}");
                    // A failed spawn abandons only the rest of this entry; the next entry is still
                    // attempted.
                    break;
                }
            }
            // The log records the clamped request per entry, not how many actually spawned; total
            // holds that.
            detail += (detail.Length > 0 ? "," : "") + entry.EnemyID + "x" + count;
        }

        Plugin.Log?.LogInfo($"[EAB] 自定义生成：{detail}（实际 {total} 只，共 {st.Batches} 组，场上 {st.Alive.Count}" + (spec.MaxAlive > 0 ? $"/{spec.MaxAlive}" : "") + "）");
    }
}
