/*
 * Builds the list of barrier specs from one JSON file in a settings folder, first writing an
 * example file if none exists. LoadOrCreate clears Specs, finds the folder through GetRoot (MTFO's
 * custom path, found by reflection), and parses the file as either an array or a single object.
 * A file that fails to read or parse is logged and leaves Specs empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecDoorBarrier
{
    internal static class ConfigManager
    {
        internal const string FolderName = "SecDoorBarrier";
        internal const string FileName = "SecDoorBarrier.json";

        /// <summary>
        /// Rebuilt in place on every load, and stays empty when the folder can't be found or the
        /// file fails to read or parse.
        /// </summary>
        internal static readonly List<BarrierSpec> Specs = new List<BarrierSpec>();

        private static string? _root;

        /// <summary>
        /// Case-insensitive names, skipped comments, trailing commas and enums by name or number
        /// let hand-edited files parse; indentation applies only to the written default file.
        /// </summary>
        private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        // ===== 加载 =====

        internal static void LoadOrCreate()
        {
            Specs.Clear();

            string? root = GetRoot();
            if (string.IsNullOrEmpty(root))
            {
                Plugin.Log?.LogWarning("[SDB] MTFO CustomPath 不可用，稍后重试");
                return;
            }

            string path = Path.Combine(root, FileName);
            try
            {
                Directory.CreateDirectory(root);
                if (!File.Exists(path))
                    WriteDefaultConfig(path);

                // The first non-whitespace character decides between an array and one spec.
                string content = File.ReadAllText(path);
                if (content.TrimStart().StartsWith("["))
                {
                    var list = JsonSerializer.Deserialize<List<BarrierSpec>>(content, Opts);
                    if (list != null)
                        foreach (var spec in list)
                            if (spec != null) Specs.Add(spec);
                }
                else
                {
                    var spec = JsonSerializer.Deserialize<BarrierSpec>(content, Opts);
                    if (spec != null) Specs.Add(spec);
                }
                Plugin.Log?.LogInfo($"[SDB] 配置已加载：{Specs.Count} 条（{path}）");
            }
            catch (Exception ex)
            {
                Specs.Clear();
                Plugin.Log?.LogError($"[SDB] 配置加载失败 {FileName}: {ex.Message}");
            }
        }

        // ===== 路径探测 =====

        internal static string? GetRoot()
        {
            // Once resolved, the folder is cached for the process lifetime.
            if (!string.IsNullOrEmpty(_root)) return _root;

            try
            {
                var t = Type.GetType("MTFO.Managers.ConfigManager, MTFO", false);
                if (t == null) return null;
                var f = t.GetField("CustomPath", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                object? val = f != null ? f.GetValue(null) : null;
                if (val == null) { var p = t.GetProperty("CustomPath", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic); val = p?.GetValue(null); }
                // Nothing is cached on failure, so the next call repeats the lookup.
                if (!(val is string customPath) || customPath.Length == 0) return null;

                _root = Path.Combine(customPath, "DLXCustom", FolderName);
                return _root;
            }
            catch { return null; }
        }

        // ===== 默认配置 =====

        private static void WriteDefaultConfig(string path)
        {
            try
            {
                // The empty layout list matches no level until it is filled in.
                var example = new List<BarrierSpec>
                {
                    new BarrierSpec { WorldEventObjectFilter = "barrier_1" },
                };
                File.WriteAllText(path, JsonSerializer.Serialize(example, Opts));
                Plugin.Log?.LogInfo($"[SDB] 已生成默认配置: {path}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[SDB] 生成默认配置失败: {ex.Message}");
            }
        }
    }
}
