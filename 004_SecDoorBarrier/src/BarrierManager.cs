/*
 * Spawns barrier props on security doors once a level finishes building, and lets level events
 * switch them on or off. OnLevelBuildDone calls SpawnAll, which reads the active layout, logs
 * every door, and for each spec whose layout list matches calls AttachForSpec. AttachForSpec
 * filters doors by zone, sorts them by position, picks one by index, instantiates the small or
 * medium prefab and records a BarrierInstance. HandleEvent later plays on or off on recorded
 * instances whose Id matches a filter. s_instances and s_spawned are shared across these calls,
 * and OnLevelCleanup destroys and forgets the barriers between levels, while prefabs stay cached
 * by path.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using LevelGeneration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace SecDoorBarrier
{
    // ── BarrierManager ──

    internal static class BarrierManager
    {
        /// <summary>
        /// These paths are both the cache keys in s_prefabs and the names looked up inside bundles;
        /// the M prefab serves every gate type except Small.
        /// </summary>
        internal const string PREFAB_M = "Assets/Bundle/CustomBarrier/DLXBarrier_M.prefab";
        internal const string PREFAB_S = "Assets/Bundle/CustomBarrier/DLXBarrier_S.prefab";

        /// <summary>
        /// Makes a second SpawnAll in the same level do nothing; both lifecycle entry points reset
        /// it.
        /// </summary>
        private static bool s_spawned = false;
        /// <summary>
        /// Every barrier spawned this level, in spawn order; HandleEvent walks it and
        /// OnLevelCleanup destroys and empties it.
        /// </summary>
        private static readonly List<BarrierInstance> s_instances = new();
        /// <summary>
        /// Case-insensitive, so a path written in another case hits the same entry; it is not
        /// cleared on cleanup, so prefabs are reused across levels.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_prefabs = new(StringComparer.OrdinalIgnoreCase);

        // === Level lifecycle ===

        internal static void OnLevelBuildDone()
        {
            try
            {
                // Cleared first so a rebuild spawns again even when cleanup did not run before it.
                s_spawned = false;
                SpawnAll();
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-spec loop, such as the door search, so the
                // exception does not escape into the build callback.
                Plugin.Log?.LogError($"[SDB] 生成屏障失败：{ex.GetType().Name}: {ex.Message}");
            }
        }

        internal static void OnLevelCleanup()
        {
            try
            {
                // Unity defers Destroy to the end of the frame, while the list below is emptied at
                // once.
                for (int i = 0; i < s_instances.Count; i++)
                {
                    var inst = s_instances[i];
                    if (inst != null && inst.gameObject != null)
                        UnityEngine.Object.Destroy(inst.gameObject);
                }
            }
            catch { }
            // Clearing and resetting run even if a Destroy threw, so the next level starts from an
            // empty list.
            s_instances.Clear();
            s_spawned = false;
        }

        // === Spawn ===

        private static void SpawnAll()
        {
            if (s_spawned) return;
            s_spawned = true;

            // With no specs there is no door search and no logging at all.
            if (ConfigManager.Specs.Count == 0) return;

            var doors = UnityEngine.Object.FindObjectsOfType<LevelGeneration.LG_SecurityDoor>();
            if (doors == null || doors.Length == 0)
            {
                Plugin.Log?.LogInfo("[SDB] 本关没有安全门");
                return;
            }

            // A failed lookup gives 0, which GetLayoutName turns into an empty name; then only a
            // spec listing "0" can match.
            uint layoutId = GetLayoutId();
            string layoutName = GetLayoutName(layoutId);
            Plugin.Log?.LogInfo($"[SDB] 关卡 {layoutId} ({layoutName})，安全门 {doors.Length} 个");

            // Diagnostic: log all security doors and their gate info
            for (int di = 0; di < doors.Length; di++)
            {
                var d = doors[di];
                if (d == null) continue;
                LG_Gate gt = null;
                // A door whose Gate cannot be read, or is null, is skipped here and in matching
                // alike.
                try { gt = d.Gate; } catch { }
                if (gt == null) continue;
                LG_Zone from = null;
                try { from = gt.m_linksFrom != null ? gt.m_linksFrom.m_zone : null; } catch { }
                // Gate type, zone local indices, dimension and layer are logged as integers; "?"
                // marks a missing link. Dim and layer come from the from-zone, although
                // ZoneMatches prefers the to-zone.
                Plugin.Log?.LogInfo($"[SDB] door[{di}] type={(int)gt.Type} pos={d.transform.position} " +
                    $"from={(from != null ? ((int)from.LocalIndex).ToString() : "?")} " +
                    $"to={(gt.m_linksTo != null && gt.m_linksTo.m_zone != null ? ((int)gt.m_linksTo.m_zone.LocalIndex).ToString() : "?")} " +
                    $"dim={(from != null ? ((int)from.m_dimensionIndex).ToString() : "?")} " +
                    $"layer={(from != null ? ((int)from.m_layer.m_type).ToString() : "?")}");
            }

            foreach (var spec in ConfigManager.Specs)
            {
                // Each spec has its own try, so one failing spec only logs a warning and the rest
                // still attach.
                try
                {
                    if (!LayoutMatches(spec, layoutId, layoutName))
                        continue;
                    // Every spec gets the same full door array, so two specs can put barriers on
                    // the same door.
                    AttachForSpec(spec, (LevelGeneration.LG_SecurityDoor[])doors, layoutId, layoutName);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[SDB] 处理 {spec.WorldEventObjectFilter} 失败：{ex.Message}");
                }
            }
        }

        private static void AttachForSpec(BarrierSpec spec, LevelGeneration.LG_SecurityDoor[] doors,
            uint layoutId, string layoutName)
        {
            // Collect matching doors
            var matching = new List<(LevelGeneration.LG_SecurityDoor door, UnityEngine.Vector3 pos)>();
            for (int di = 0; di < doors.Length; di++)
            {
                var d = doors[di];
                if (d == null) continue;
                LG_Gate ga = null;
                try { ga = d.Gate; } catch { }
                if (ga == null) continue;
                // Only doors whose zone matches the spec's dimension, layer and local index are
                // collected, together with their world position for sorting.
                if (!ZoneMatches(spec, ga)) continue;
                matching.Add((d, d.transform.position));
            }

            if (matching.Count == 0)
            {
                Plugin.Log?.LogInfo($"[SDB] {spec.WorldEventObjectFilter}: 没有匹配的门");
                return;
            }

            // Sort deterministically so Index is stable
            matching.Sort((a, b) =>
            {
                // Ordering by x, then y, then z gives Index the same meaning every time this
                // layout builds; doors at x=5 and x=-3 give Index 0 to the one at x=-3.
                int c = a.pos.x.CompareTo(b.pos.x);
                if (c != 0) return c;
                c = a.pos.y.CompareTo(b.pos.y);
                if (c != 0) return c;
                return a.pos.z.CompareTo(b.pos.z);
            });

            // Out-of-range Index is clamped, not rejected: with 3 matching doors, Index 7 picks
            // the last and Index -1 the first.
            int idx = UnityEngine.Mathf.Clamp(spec.Index, 0, matching.Count - 1);
            var target = matching[idx];
            LG_Gate gate = null;
            try { gate = target.door.Gate; } catch { }
            if (gate == null) return;

            // Only a Small gate gets the S prefab; any other type gets M.
            bool isSmall = gate.Type == LG_GateType.Small;
            string prefabPath = isSmall ? PREFAB_S : PREFAB_M;
            GameObject prefab = GetPrefab(prefabPath);
            if (prefab == null)
            {
                Plugin.Log?.LogWarning($"[SDB] 取不到 prefab: {prefabPath}");
                return;
            }

            // Instantiate the prefab
            GameObject go = UnityEngine.Object.Instantiate(prefab);
            if (go == null) return;

            go.name = "SDB_" + spec.WorldEventObjectFilter;
            // RotationY is applied after the door's rotation, so it turns the barrier about the
            // door's own vertical axis; 180 faces it the opposite way.
            go.transform.rotation =
                target.door.transform.rotation * UnityEngine.Quaternion.Euler(0f, spec.RotationY, 0f);
            // Scale is floored at 0.01, so zero or negative config values still give a small,
            // unmirrored object.
            go.transform.localScale =
                UnityEngine.Vector3.one * UnityEngine.Mathf.Max(0.01f, spec.Scale);

            go.SetActive(true);

            // Ensure all child renderers are enabled
            var renderers = go.GetComponentsInChildren<UnityEngine.Renderer>(true);
            for (int ri = 0; ri < renderers.Length; ri++)
            {
                if (renderers[ri] != null)
                    renderers[ri].enabled = true;
            }

            // Both bounds are only logged; placement depends only on the door's pivot and the
            // offset.
            var doorBounds = GetDoorBounds(target.door);
            // Taken before the barrier is moved, so only its size, which the move does not change,
            // is logged.
            var beforeBounds = GetBounds(go);
            // The offset is rotated into the door's frame: Offset (0,0,1) on a door turned 90°
            // about Y moves the barrier one unit along world +x.
            UnityEngine.Vector3 off = target.door.transform.rotation * new UnityEngine.Vector3(spec.Offset.x, spec.Offset.y, spec.Offset.z);
            go.transform.position = target.door.transform.position + off;
            Plugin.Log?.LogInfo($"[SDB] door bounds size={doorBounds.size} center={doorBounds.center}; " +
                $"barrier pivot={go.transform.position} size={beforeBounds.size}");

            // Layer and name of the first renderer's object, for diagnosis only.
            string prefabLayer = "?";
            try
            {
                if (renderers.Length > 0 && renderers[0] != null)
                    prefabLayer = renderers[0].gameObject.layer + " ('" + renderers[0].name + "')";
            }
            catch { }
            Plugin.Log?.LogInfo($"[SDB] prefab layer: {prefabLayer}, door layer: {target.door.gameObject.layer}");

            // Verify the prefab's Animator
            var anim = go.GetComponentInChildren<UnityEngine.Animator>(true);
            // State names are checked by hash on layer 0, choosing S or M names to match the
            // prefab; the result is only logged.
            Plugin.Log?.LogInfo($"[SDB] prefab diag: renderers={renderers.Length} active={go.activeInHierarchy} layer={go.layer} " +
                $"controller={(anim != null && anim.runtimeAnimatorController != null ? "yes" : "no")} " +
                $"hasOn={(anim != null && anim.HasState(0, UnityEngine.Animator.StringToHash(isSmall ? "DLXBarrier_S_On" : "DLXBarrier_M_On")) ? "yes" : "no")} " +
                $"hasOff={(anim != null && anim.HasState(0, UnityEngine.Animator.StringToHash(isSmall ? "DLXBarrier_S_Offing" : "DLXBarrier_M_Offing")) ? "yes" : "no")}");

            // Id is the spec's filter, so specs sharing a filter answer the same event together.
            var inst = go.AddComponent<BarrierInstance>();
            inst.Id = spec.WorldEventObjectFilter;
            inst.IsSmall = isSmall;
            inst.Animator = anim;
            s_instances.Add(inst);

            Plugin.Log?.LogInfo($"[SDB] 已挂载 {spec.WorldEventObjectFilter} 到 {target.door.name} " +
                $"({(isSmall ? "Small" : "Medium")}) " +
                $"zone={(gate.m_linksFrom != null && gate.m_linksFrom.m_zone != null ? ((int)gate.m_linksFrom.m_zone.LocalIndex).ToString() : "?")} " +
                $"anim={(anim != null ? "ok" : "null")}");
        }

        // === Filters ===

        private static bool LayoutMatches(BarrierSpec spec, uint layoutId, string layoutName)
        {
            // An empty or missing list makes the spec never apply; there is no match-all value.
            if (spec.MainLevelLayoutIDs == null || spec.MainLevelLayoutIDs.Count == 0)
                return false;
            for (int i = 0; i < spec.MainLevelLayoutIDs.Count; i++)
            {
                // Entries may be JSON strings or numbers; other kinds leave text null and are
                // skipped, and a number GetInt64 cannot read, such as 1.5, throws into the catch
                // and is skipped.
                JsonElement node = spec.MainLevelLayoutIDs[i];
                string text = null;
                try
                {
                    switch (node.ValueKind)
                    {
                        case JsonValueKind.String:
                            text = node.GetString();
                            break;
                        case JsonValueKind.Number:
                            text = node.GetInt64().ToString();
                            break;
                    }
                }
                catch { }
                if (string.IsNullOrWhiteSpace(text))
                    continue;
                text = text.Trim();
                // Layout 1234 matches an entry 1234 or " 1234 "; a string entry equal to the
                // layout's datablock name, in any case, also matches.
                if (string.Equals(text, layoutId.ToString(), StringComparison.OrdinalIgnoreCase))
                    return true;
                if (!string.IsNullOrEmpty(layoutName) && string.Equals(text, layoutName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool ZoneMatches(BarrierSpec spec, LG_Gate gate)
        {
            LG_Zone zone = null;
            // The zone the door leads into is preferred, and the from-zone is used only when that
            // link or its zone is missing.
            try { zone = gate.m_linksTo != null ? gate.m_linksTo.m_zone : null; } catch { }
            if (zone == null)
            {
                try { zone = gate.m_linksFrom != null ? gate.m_linksFrom.m_zone : null; } catch { }
            }
            if (zone == null) return false;

            // All three of dimension, layer type and local index must equal the spec's values.
            if (zone.m_dimensionIndex != spec.DimensionIndex) return false;
            if (zone.m_layer.m_type != spec.LayerType) return false;
            if (zone.LocalIndex != spec.LocalIndex) return false;
            return true;
        }

        // === Helpers ===

        private static UnityEngine.Bounds GetDoorBounds(LG_SecurityDoor door)
        {
            // With no renderers or any failure, the fallback is a 2-unit cube centred on the
            // door's pivot.
            try
            {
                var renderers = door.GetComponentsInChildren<UnityEngine.Renderer>(true);
                if (renderers != null && renderers.Length > 0)
                {
                    bool hasBounds = false;
                    UnityEngine.Bounds bounds = default;
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        if (renderers[i] == null) continue;
                        if (!hasBounds) { bounds = renderers[i].bounds; hasBounds = true; }
                        else bounds.Encapsulate(renderers[i].bounds);
                    }
                    if (hasBounds) return bounds;
                }
            }
            catch { }
            return new UnityEngine.Bounds(door.transform.position, UnityEngine.Vector3.one * 2f);
        }

        private static UnityEngine.Bounds GetBounds(GameObject go)
        {
            var renderers = go.GetComponentsInChildren<UnityEngine.Renderer>(true);
            bool hasBounds = false;
            UnityEngine.Bounds bounds = default;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                if (!hasBounds)
                {
                    bounds = renderers[i].bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }
            // With no renderers the barrier is treated as a 1-unit cube at its pivot.
            if (!hasBounds)
                return new UnityEngine.Bounds(go.transform.position, UnityEngine.Vector3.one);
            return bounds;
        }

        // === Event handler ===

        internal static void HandleEvent(bool enabled, string filter)
        {
            // A null or blank filter becomes empty and addresses every barrier; otherwise the Id
            // must match exactly, ignoring case.
            filter = (filter ?? string.Empty).Trim();
            for (int i = 0; i < s_instances.Count; i++)
            {
                var inst = s_instances[i];
                // Destroyed barriers are skipped but stay in the list until cleanup.
                if (inst == null || inst.gameObject == null) continue;
                if (filter.Length > 0 && !string.Equals(filter, inst.Id, StringComparison.OrdinalIgnoreCase))
                    continue;
                inst.Play(enabled);
            }
        }

        // === Asset loading ===

        private static GameObject GetPrefab(string path)
        {
            GameObject go;
            // A cached prefab Unity has since destroyed compares equal to null and is loaded
            // again.
            if (s_prefabs.TryGetValue(path, out go) && go != null)
                return go;

            // Source 1: AssetAPI loaded bundles
            try
            {
                var loaded = GTFO.API.AssetAPI.GetLoadedAsset<GameObject>(path);
                if (loaded != null)
                {
                    s_prefabs[path] = loaded;
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[SDB] AssetAPI 取 prefab 失败：{ex.GetType().Name}: {ex.Message}");
            }

            // Source 2: Fallback — scan BepInEx/Assets/AssetBundles directory
            var fromFile = TryLoadFromBundles(path);
            if (fromFile != null)
            {
                s_prefabs[path] = fromFile;
            }
            return fromFile;
        }

        private static GameObject TryLoadFromBundles(string assetPath)
        {
            try
            {
                string dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "Assets", "AssetBundles");
                if (!System.IO.Directory.Exists(dir)) return null;

                // All subfolders are searched; only files whose full path contains "barrier" in
                // any case are opened, and .meta.json files are passed over.
                foreach (var f in System.IO.Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories))
                {
                    if (f.EndsWith(".meta.json", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (f.IndexOf("barrier", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    UnityEngine.AssetBundle ab = null;
                    try
                    {
                        ab = UnityEngine.AssetBundle.LoadFromFile(f);
                        if (ab == null) continue;

                        // When the exact path is not in a bundle, the first GameObject among all
                        // its assets is returned, whichever of the two paths was asked for.
                        var obj = ab.LoadAsset(assetPath);
                        var go = obj != null ? obj.TryCast<GameObject>() : null;
                        if (go != null) return go;

                        var all = ab.LoadAllAssets();
                        if (all != null)
                        {
                            for (int i = 0; i < all.Length; i++)
                            {
                                var candidate = all[i] != null ? all[i].TryCast<GameObject>() : null;
                                if (candidate != null) return candidate;
                            }
                        }
                    }
                    catch { }
                    // The bundle is let go once searched (its loaded assets stay), so it can be
                    // opened again for the other prefab.
                    finally { if (ab != null) ab.Unload(false); }
                }
            }
            catch { }
            return null;
        }

        // === Zone / Layout helpers ===

        private static uint GetLayoutId()
        {
            try
            {
                // Any failure reading the active expedition gives 0.
                return RundownManager.ActiveExpedition.LevelLayoutData;
            }
            catch { return 0; }
        }

        private static string GetLayoutName(uint id)
        {
            // Zero means no layout, so the name is empty and only ID entries can match.
            if (id == 0) return string.Empty;
            try
            {
                // The name comes from GetBlockName first, then from the block's own name; blank
                // results fall through to an empty string.
                string name = GameData.LevelLayoutDataBlock.GetBlockName(id);
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
            catch { }
            try
            {
                var block = GameData.LevelLayoutDataBlock.GetBlock(id);
                if (block != null && !string.IsNullOrWhiteSpace(block.name))
                    return block.name;
            }
            catch { }
            return string.Empty;
        }
    }
}
