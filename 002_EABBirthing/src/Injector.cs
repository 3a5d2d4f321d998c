/*
 * Prepares enemy data for the birthing replacement. ApplyDataTuning walks every EnemyDataBlock
 * and, for each spec with a cooldown set, writes that cooldown into the matching enemy's birthing
 * abilities, which it recognises by a prefab name containing EAB_Birthing. It then rebuilds the
 * set of enemies that match any spec and own such an ability. CustomSpawn shares MatchesEnemy, so
 * the same name and ID rules decide which spawns are replaced. ApplyToAbility writes a spec's
 * child counts, delays and group ID into one live EAB_Birthing instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Enemies;
using GameData;
using UnityEngine;

namespace EABBirthing;

/// <summary>
/// 按配置覆寫 EAB_Birthing 相關參數（冷卻、子代數量、延遲、子代組），
/// 並記錄擁有 EAB_Birthing 的候選敵人。
/// </summary>
internal static class Injector
{
    /// <summary>
    /// Keyed by full type name plus field name, and misses are stored as null, so a missing field
    /// is looked up only once.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> s_fieldCache = new();
    /// <summary>
    /// Also caches null for missing group IDs, so the lookup runs once while the warning in
    /// ApplyToAbility repeats.
    /// </summary>
    private static readonly Dictionary<uint, EnemyGroupDataBlock?> s_groupCache = new();
    /// <summary>
    /// Keys of messages already logged; cleared at level cleanup, so each message appears once per
    /// level.
    /// </summary>
    private static readonly HashSet<string> s_logged = new();
    /// <summary>
    /// persistentID of each enemy that matches a spec and owns a birthing ability; refilled by
    /// RebuildCandidates.
    /// </summary>
    private static readonly HashSet<uint> s_candidateEnemyIds = new();

    internal static void OnLevelCleanup()
    {
        s_logged.Clear();
        // Drops the pending birth and every per-ability counter, so cooldowns, batch counts and
        // offspring lists start fresh.
        CustomSpawn.Clear();
    }

    /// <summary>核心：為配置匹配的敵怪中的 EAB_Birthing 能力寫入冷卻，然後重建候選敵人。</summary>
    internal static void ApplyDataTuning()
    {
        // With no specs nothing is written, and the candidate set is left as it was.
        if (ConfigManager.Specs.Count == 0) return;

        try
        {
            var blocks = GameDataBlockBase<EnemyDataBlock>.GetAllBlocks();
            if (blocks == null || blocks.Length == 0) return;

            for (int i = 0; i < blocks.Length; i++)
            {
                var data = blocks[i];
                if (data == null) continue;

                // 只處理配置中設定了冷卻的規格
                for (int s = 0; s < ConfigManager.Specs.Count; s++)
                {
                    var spec = ConfigManager.Specs[s];
                    // A negative Cooldown leaves the game's value alone; 0 is written as-is.
                    if (spec.Cooldown < 0f) continue;           // 未設定CD
                    if (!MatchesEnemy(spec, data)) continue;    // name/id 不符

                    // 找出此敵怪中所有EAB_Birthing能力
                    var abilities = data.AI_Abilities;
                    if (abilities == null) continue;

                    for (int ai = 0; ai < abilities.Count; ai++)
                    {
                        AbilityData? ad = null;
                        try { ad = abilities[ai]; } catch { }
                        if (ad == null) continue;

                        var prefab = ad.AbilityPrefab;
                        // Abilities are identified by a case-insensitive substring of the prefab
                        // name, not by component type.
                        if (string.IsNullOrEmpty(prefab) || prefab.IndexOf("EAB_Birthing", StringComparison.OrdinalIgnoreCase) < 0)
                            continue; // 不是EAB_Birthing組件

                        int type = -1;
                        try { type = (int)ad.AbilityType; } catch { }
                        // The type stays -1 if it cannot be read, and only specs with a negative
                        // AbilityType accept that.
                        if (spec.AbilityType >= 0 && type != spec.AbilityType) continue;

                        // Every matching spec writes in turn, so when several specs match one
                        // ability the last in config order sets its cooldown, while ResolveSpec
                        // uses the first.
                        ad.Cooldown = spec.Cooldown;

                        // Keyed by enemy and ability type, so two abilities of the same type log
                        // only once.
                        string key = "cd:" + data.persistentID + ":" + type;
                        if (s_logged.Add(key))
                        {
                            Plugin.Log?.LogInfo($"[EAB] {data.name} (type={type}): 技能冷却 -> {spec.Cooldown}");
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"[EAB] 写入冷却失败：{e.GetType().Name}: {e.Message}");
        }

        // Runs even when writing cooldowns threw, so the candidates always reflect the current
        // specs.
        RebuildCandidates();
    }

    /// <summary>候選敵人——只記錄配置匹配且有EAB_Birthing的敵人。</summary>
    private static void RebuildCandidates()
    {
        s_candidateEnemyIds.Clear();
        try
        {
            var blocks = GameDataBlockBase<EnemyDataBlock>.GetAllBlocks();
            if (blocks == null) return;
            for (int i = 0; i < blocks.Length; i++)
            {
                var data = blocks[i];
                if (data == null) continue;

                bool matched = false;
                // Any spec counts here, including specs without a cooldown.
                for (int s = 0; s < ConfigManager.Specs.Count && !matched; s++)
                    matched = MatchesEnemy(ConfigManager.Specs[s], data);
                if (!matched) continue;

                // 檢查是否有EAB_Birthing
                bool hasBirthing = false;
                var abilities = data.AI_Abilities;
                if (abilities != null)
                {
                    for (int ai = 0; ai < abilities.Count; ai++)
                    {
                        AbilityData? ad = null;
                        try { ad = abilities[ai]; } catch { }
                        if (ad?.AbilityPrefab != null && ad.AbilityPrefab.IndexOf("EAB_Birthing", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            hasBirthing = true;
                            break;
                        }
                    }
                }
                if (hasBirthing)
                    s_candidateEnemyIds.Add(data.persistentID);
            }
            Plugin.Log?.LogInfo($"[EAB] 候选敌人 {s_candidateEnemyIds.Count} 个");
        }
        catch { }
    }

    // =====================================================================
    // 组件参数写入
    // =====================================================================

    private static void ApplyToAbility(EAB_Birthing eab, BirthingSpec spec, EnemyDataBlock data, int index, int total)
    {
        try
        {
            int type = -1;
            try { type = (int)eab.m_abilityType; } catch { }
            if (spec.AbilityType >= 0 && type != spec.AbilityType) return;

            // ChildrenCost and ChildrenMax are written only when positive, so 0 keeps the game's
            // values.
            if (spec.ChildrenCost > 0f) eab.m_childrenCost = spec.ChildrenCost;
            // Both the per-birth count and the allowed-spawn count take ChildrenPerBirth, floored
            // at 0.
            eab.m_childrenPerBirth = Mathf.Max(0, spec.ChildrenPerBirth);
            eab.m_childrenAllowedSpawn = Mathf.Max(0, spec.ChildrenPerBirth);
            eab.m_childrenPerBirthMin = Mathf.Max(0, spec.ChildrenPerBirthMin);
            if (spec.ChildrenMax > 0) eab.m_childrenMax = spec.ChildrenMax;
            // Negative delays keep the game's values, and max is raised to at least min: min 3
            // with max 1 gives max 3.
            if (spec.MinDelay >= 0) eab.m_minDelayUntilNextBirth = spec.MinDelay;
            if (spec.MaxDelay >= 0) eab.m_maxDelayUntilNextBirth = Mathf.Max(eab.m_minDelayUntilNextBirth, spec.MaxDelay);
            // Group 0 leaves the group unchanged; a nonexistent ID is still written, with only a
            // warning.
            if (spec.ChildrenGroupID != 0)
            {
                eab.m_groupData = spec.ChildrenGroupID;
                if (GetGroupBlock(spec.ChildrenGroupID) == null)
                    Plugin.Log?.LogWarning($"[EAB] EnemyGroupDataBlock {spec.ChildrenGroupID} 不存在");
            }

            // Logged once per enemy and ability index per level.
            string key = "tune:" + data.persistentID + ":" + index;
            if (s_logged.Add(key))
            {
                Plugin.Log?.LogInfo($"[EAB] {data.name} #{index}/{total}(type={type}) " +
                    $"prefab={SafeName(eab)} block={SafeBlockName(eab)}: " +
                    $"children={eab.m_childrenPerBirth}~{eab.m_childrenPerBirthMin} max={eab.m_childrenMax} " +
                    $"group={spec.ChildrenGroupID}");
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"[EAB] 应用 {data.name} 参数失败：{e.Message}");
        }
    }

    /// <summary>
    /// 由 EnemyAgent.Setup 后处理调用：对候选敌人的每个 EAB_Birthing 组件，写入第一个匹配其能力类型的规格。
    /// </summary>
    internal static void ApplyToEnemy(EnemyAgent enemy)
    {
        EnemyDataBlock? data = null;
        try { data = enemy.EnemyData; } catch { }
        // Candidates are rebuilt by ApplyDataTuning; any other enemy keeps its vanilla values.
        if (data == null || !s_candidateEnemyIds.Contains(data.persistentID)) return;

        // Each ability takes the first spec, in config order, that targets the enemy and matches
        // the ability's type, as ResolveSpec chooses.
        var abilities = enemy.GetComponentsInChildren<EAB_Birthing>(true);
        for (int i = 0; i < abilities.Length; i++)
        {
            int type = -1;
            try { type = (int)abilities[i].m_abilityType; } catch { }
            BirthingSpec? spec = ConfigManager.Specs.Find(s => MatchesEnemy(s, data) && (s.AbilityType < 0 || s.AbilityType == type));
            if (spec != null) ApplyToAbility(abilities[i], spec, data, i, abilities.Length);
        }
    }

    /// <summary>反射取字段（沿继承链向上查找）。</summary>
    private static FieldInfo? GetField(Type type, string name)
    {
        string key = type.FullName + "." + name;
        if (s_fieldCache.TryGetValue(key, out var fi)) return fi;
        Type? t = type;
        FieldInfo? found = null;
        // Walks up the base types because an Instance lookup does not return private fields
        // declared on a base class.
        while (t != null && found == null)
        {
            found = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            t = t.BaseType;
        }
        s_fieldCache[key] = found;
        return found;
    }

    private static string SafeName(EAB_Birthing eab)
    {
        // These name lookups swallow errors and fall back to "?", "null" or "err", so logging
        // never throws.
        try { return eab.gameObject != null ? eab.gameObject.name : "?"; } catch { return "?"; }
    }

    private static string SafeBlockName(EAB_Birthing eab)
    {
        try { return eab.m_groupDataBlock != null ? eab.m_groupDataBlock.name : "null"; } catch { return "err"; }
    }

    private static EnemyGroupDataBlock? GetGroupBlock(uint id)
    {
        if (s_groupCache.TryGetValue(id, out var b)) return b;
        EnemyGroupDataBlock? res = null;
        try { res = EnemyGroupBlockGet(id); } catch { }
        s_groupCache[id] = res;
        return res;
    }

    /// <summary>取任意 ID 的 EnemyGroupDataBlock。</summary>
    private static EnemyGroupDataBlock? EnemyGroupBlockGet(uint id)
    {
        return GameDataBlockBase<EnemyGroupDataBlock>.GetBlock(id);
    }

    /// <summary>匹配敌人数据块：按数字 ID 或名称匹配，其他忽略。</summary>
    internal static bool MatchesEnemy(BirthingSpec spec, EnemyDataBlock data)
    {
        if (spec == null || data == null) return false;
        // An empty or missing target list matches no enemy, so a spec must name its targets.
        if (spec.TargetEnemies == null || spec.TargetEnemies.Count == 0) return false;
        for (int i = 0; i < spec.TargetEnemies.Count; i++)
        {
            var e = spec.TargetEnemies[i];
            try
            {
                if (e.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    // GetUInt32 throws on negative, fractional or too-large numbers, and the catch
                    // then skips that entry.
                    if (e.GetUInt32() == data.persistentID) return true;
                }
                else if (e.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    // Names are trimmed before comparing; other JSON kinds, such as booleans or
                    // objects, never match.
                    string? want = e.GetString();
                    // Exact name match (case-insensitive). 防止 Kingpin 匹配到 Kingpin_Cocoon。
                    if (!string.IsNullOrEmpty(want) && string.Equals(want.Trim(), data.name, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
        }
        return false;
    }
}
