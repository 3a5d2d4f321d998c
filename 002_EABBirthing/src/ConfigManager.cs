/*
 * Builds the list of birthing specs from one JSON file in a settings folder, first writing an
 * example file if none exists. LoadOrCreate clears Specs, finds the folder through GetRoot, reads
 * the file with retries, parses it as either an array or a single object, and keeps only enabled
 * specs that have targets. It then calls Injector.ApplyDataTuning and attaches a folder listener,
 * which it does only once. Each reported .json event restarts an 800 ms timer, and that timer's
 * callback runs LoadOrCreate again on a timer thread, so a burst of saves triggers one reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using BepInEx.Logging;
using GTFO.API.Utilities;

namespace EABBirthing
{
    public class BirthingSpec
    {
        // 模式 A：怪生蛋 / 子代重生
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Entries are kept as raw JSON values, so any JSON shape is allowed here; loading checks
        /// only how many there are.
        /// </summary>
        public List<JsonElement> TargetEnemies { get; set; } = new List<JsonElement>();
        public int AbilityType { get; set; } = -1;     // 推荐 13（ShooterCharge）
        public float Cooldown { get; set; } = -1f;
        public List<SpawnEntry> Spawns { get; set; } = new List<SpawnEntry>();
        public int MaxBatches { get; set; } = -1;
        public int MaxAlive { get; set; } = 0;
        public uint SoundEvent { get; set; } = 0;       // 诞生音效 WwiseEventID（0=无声）
        public uint ChildrenGroupID { get; set; } = 0;  // 子代族群ID（阵营ID）
        public int ChildrenPerBirth { get; set; } = 2;
        public int ChildrenPerBirthMin { get; set; } = 1;
        public int ChildrenMax { get; set; } = 8;
        public float MinDelay { get; set; } = -1f;      // 生成后可战斗前延迟（秒，-1=配置默认）
        public float MaxDelay { get; set; } = -1f;
        public float ChildrenCost { get; set; } = 0f;   // 消耗母体 max HP 的比例（0~1，0=不消耗）
    }

    public class SpawnEntry
    {
        public uint EnemyID { get; set; }
        public int Count { get; set; } = 1;
    }

    internal static class ConfigManager
    {
        internal const string FolderName = "EnemyAbilities";
        internal const string FilePrefix = "EABBirthing";

        /// <summary>
        /// Rebuilt in place on every load, and stays empty when the folder can't be found or the
        /// file fails to read or parse.
        /// </summary>
        internal static readonly List<BirthingSpec> Specs = new List<BirthingSpec>();

        /// <summary>
        /// Filled by reflection the first time GetRoot succeeds in finding the path.
        /// </summary>
        private static string _cachedCustomPath;
        private static string _root;
        /// <summary>
        /// Non-null once hooked; HookFileWatcher uses it to avoid attaching a second listener on
        /// reloads.
        /// </summary>
        private static LiveEditListener s_listener;
        /// <summary>
        /// Holds the one pending reload timer, which is replaced on every file event.
        /// </summary>
        private static Timer s_debounce;

        /// <summary>
        /// Case-insensitive names, skipped comments and trailing commas let hand-edited files
        /// parse; indentation applies only to the written default file.
        /// </summary>
        private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true
        };

        // ===== 加载 =====

        internal static void LoadOrCreate()
        {
            // Because clearing comes first, a failed reload leaves no specs rather than the
            // previous ones.
            Specs.Clear();

            string root = GetRoot();
            // Without a folder, it returns before ApplyDataTuning and before any listener is
            // attached, so hot reload never starts.
            if (string.IsNullOrEmpty(root)) return;

            try
            {
                Directory.CreateDirectory(root);
                string path = Path.Combine(root, FilePrefix + ".json");
                if (!File.Exists(path))
                    WriteDefaultConfig(path);

                string content = ReadAllTextSafe(path);
                // Null only after all three read attempts have failed.
                if (content == null)
                    Plugin.Log?.LogWarning($"[EAB] 读取失败（文件被占用？）：{FilePrefix}.json");
                else
                    LoadFromContent(content, FilePrefix + ".json");

                Plugin.Log?.LogInfo($"[EAB] 配置已加载：{Specs.Count} 条（{root}）");

                // Runs after every pass that doesn't throw, even when the read failed or no specs
                // were accepted.
                Injector.ApplyDataTuning();
                HookFileWatcher(root);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[EAB] 配置加载失败：{ex.Message}");
            }
        }

        private static void LoadFromContent(string content, string fileName)
        {
            try
            {
                // The first non-whitespace character decides the mode. For example, "
                // [{...},{...}]" takes the list path and logs "2/2" when both entries pass Accept.
                if (content.TrimStart().StartsWith("["))
                {
                    var list = JsonSerializer.Deserialize<List<BirthingSpec>>(content, Opts);
                    // A file whose whole content is the JSON literal null deserializes to null.
                    if (list == null) return;
                    int valid = 0;
                    for (int i = 0; i < list.Count; i++)
                        if (Accept(list[i], fileName, i)) valid++;
                    Plugin.Log?.LogInfo($"[EAB] {fileName}：数组模式，加载 {valid}/{list.Count} 条");
                }
                else
                {
                    var spec = JsonSerializer.Deserialize<BirthingSpec>(content, Opts);
                    if (Accept(spec, fileName, -1))
                        Plugin.Log?.LogInfo($"[EAB] {fileName}：已加载");
                }
            }
            catch (Exception ex)
            {
                // Deserialize throws before any Accept call, so a parse error adds no specs from
                // this file.
                Plugin.Log?.LogWarning($"[EAB] 配置解析失败 {fileName}: {ex.Message}");
            }
        }

        private static bool Accept(BirthingSpec spec, string fileName, int index)
        {
            // An array entry is tagged by index, such as "EABBirthing.json[1]" for the second one;
            // a single object uses the bare file name.
            string tag = index >= 0 ? fileName + $"[{index}]" : fileName;

            if (spec == null) { Plugin.Log?.LogWarning($"[EAB] {tag}：内容为空"); return false; }
            if (!spec.Enabled) { Plugin.Log?.LogInfo($"[EAB] {tag}：Enabled=false，跳过"); return false; }
            if (spec.TargetEnemies == null || spec.TargetEnemies.Count == 0)
            {
                Plugin.Log?.LogInfo($"[EAB] {tag}：TargetEnemies 为空，跳过");
                return false;
            }

            // Specs are appended without any duplicate check, so identical entries are all kept.
            Specs.Add(spec);
            Plugin.Log?.LogInfo($"[EAB] {tag}：目标 {spec.TargetEnemies.Count} 个，AbilityType={spec.AbilityType}");
            return true;
        }

        private static string ReadAllTextSafe(string path)
        {
            // Up to three attempts, each followed by a 120 ms sleep on failure.
            // FileShare.ReadWrite lets the read succeed while another process still has the file
            // open for writing.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs)) return sr.ReadToEnd();
                }
                catch { Thread.Sleep(120); }
            }
            return null;
        }

        // ===== 热重载 =====

        private static void HookFileWatcher(string root)
        {
            // Repeated loads reuse the first listener, because this returns early once one exists.
            if (s_listener != null || string.IsNullOrEmpty(root)) return;
            try
            {
                s_listener = LiveEdit.CreateListener(root, "*.json", true);
                // All four event kinds go through the same debounce, including deletion. A deleted
                // config is rewritten with defaults on the next load.
                s_listener.FileChanged += e => ScheduleReload(e);
                s_listener.FileCreated += e => ScheduleReload(e);
                s_listener.FileDeleted += e => ScheduleReload(e);
                s_listener.FileRenamed += e => ScheduleReload(e);
                Plugin.Log?.LogInfo($"[EAB] 已启用配置监听：{root}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[EAB] 启用文件监听失败：{ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void ScheduleReload(LiveEditEventArgs e)
        {
            try
            {
                if (e == null) return;
                // Disposing the previous timer drops its pending callback, so only the last event
                // in a burst fires. For example, events at 0 ms and 500 ms give one reload at
                // about 1300 ms.
                s_debounce?.Dispose();
                // A due time of 800 with an infinite period makes the timer fire once.
                s_debounce = new Timer(_ =>
                {
                    try
                    {
                        Plugin.Log?.LogInfo("[EAB] 配置变化，重新加载");
                        LoadOrCreate();
                    }
                    catch (Exception ex) { Plugin.Log?.LogWarning($"[EAB] 重载失败：{ex.Message}"); }
                }, null, 800, Timeout.Infinite);
            }
            catch { }
        }

        // ===== 路径探测 =====

        internal static string GetRoot()
        {
            // Once resolved, the folder is cached for the process lifetime and reflection is
            // skipped.
            if (!string.IsNullOrEmpty(_root)) return _root;

            try
            {
                if (string.IsNullOrEmpty(_cachedCustomPath))
                {
                    // The type lookup returns null instead of throwing when that assembly isn't
                    // loaded.
                    var t = Type.GetType("MTFO.Managers.ConfigManager, MTFO", false);
                    if (t != null)
                    {
                        var f = t.GetField("CustomPath", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                        object val = f != null ? f.GetValue(null) : null;
                        // Falls back to a static property of the same name when no field exists or
                        // the field holds null.
                        if (val == null) { var p = t.GetProperty("CustomPath", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic); val = p?.GetValue(null); }
                        _cachedCustomPath = val as string;
                    }
                }
                // Nothing is cached on failure, so the next call repeats the lookup.
                if (string.IsNullOrEmpty(_cachedCustomPath)) return null;

                _root = Path.Combine(_cachedCustomPath, "DLXCustom", FolderName);
                return _root;
            }
            catch { return null; }
        }

        // ===== 默认配置 =====

        private static void WriteDefaultConfig(string path)
        {
            try
            {
                var example = new List<BirthingSpec>
                {
                    new BirthingSpec
                    {
                        // The empty target list makes Accept reject this example, so a fresh file
                        // loads zero specs until targets are filled in.
                        TargetEnemies = new List<JsonElement>(),
                        AbilityType    = -1,
                        Cooldown       = -1f,
                        Spawns         = new List<SpawnEntry>(),
                        MaxBatches     = -1,
                        MaxAlive       = 0,
                        SoundEvent     = 0,   // 音效留空
                        ChildrenGroupID = 0,  // 亲族ID 留空
                        ChildrenPerBirth    = 2,
                        ChildrenPerBirthMin = 1,
                        ChildrenMax         = 8,
                    },
                };
                // Written as an array, so the generated file takes the list path when loaded.
                File.WriteAllText(path, JsonSerializer.Serialize(example, Opts));
                Plugin.Log?.LogInfo($"[EAB] 已生成默认配置: {path}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[EAB] 生成默认配置失败: {ex.Message}");
            }
        }
    }
}
