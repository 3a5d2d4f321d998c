/*
 * Finds a config folder under the path exposed by MTFO, writes a template there if none exists,
 * and parses every other JSON file below it into BigPickupSpec entries held in the shared Specs
 * list. Reload clears and rebuilds that list from disk. HookFileWatcher adds a live-edit listener
 * whose events are collapsed into one delayed Reload followed by BigPickupWatcher.Reset, which
 * BigPickupTicker runs on the main thread. The folder is cached after it is first resolved, so
 * MTFO is only probed by reflection until a path is found. Parsing is lenient: malformed fields
 * fall back to defaults, and a broken file is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BepInEx.Logging;
using GameData;
using GTFO.API.Utilities;
using LevelGeneration;

namespace CoordinateTriggerEvents;

internal static class ConfigManager
{
    internal const string ConfigFolderName = "BigPickupTriggers";
    /// <summary>
    /// _cachedCustomPath holds the MTFO path once it has been read; _root holds the full folder
    /// built from it and, once set, is returned without further checks.
    /// </summary>
    private static string? _cachedCustomPath;
    private static string? _root;
    private static LiveEditListener? s_listener;
    /// <summary>
    /// Each file event replaces this timer, so only the most recent one is live.
    /// </summary>
    private static System.Threading.Timer? s_debounce;
    /// <summary>
    /// The reload the debounce timer hands over; RunPendingReload takes it on the main thread, so
    /// Specs and the watcher's state never change while game code reads them.
    /// </summary>
    private static Action? s_pendingReload;
    /// <summary>
    /// Rebuilt in place by Reload; readers keep this same list instance, so it is cleared rather
    /// than reassigned.
    /// </summary>
    internal static readonly List<BigPickupSpec> Specs = new();
    internal static string ConfigPathSummary => Specs.Count > 0 ? string.Join(" | ", Specs.Select(s => s.FilePath)) : "<none>";

    internal static void LoadOrCreate(ManualLogSource log, bool force)
    {
        Reload(log);
    }

    internal static void Reload(ManualLogSource log)
    {
        // Cleared before the root check, so a missing MTFO path leaves Specs empty rather than
        // stale.
        Specs.Clear();
        string? root = GetConfigRoot(log);
        if (string.IsNullOrEmpty(root)) return;

        try
        {
            Directory.CreateDirectory(root);
            EnsureTemplate(root);
            // The search is recursive and the full paths are sorted ordinally ignoring case, so
            // Specs order is stable, e.g. root/a.json, then root/B.json, then root/sub/c.json.
            foreach (string file in Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                // Any name beginning with Template, such as Template.json or template_old.json, is
                // skipped, so the written template never yields specs.
                if (Path.GetFileName(file).StartsWith("Template", StringComparison.OrdinalIgnoreCase)) continue;
                // ParseAll returns its list only at the end, so a file that throws adds no specs
                // at all, while specs from earlier files stay and the loop goes on.
                try { foreach (var spec in ParseAll(file)) if (spec != null) Specs.Add(spec); }
                catch (Exception e) { log?.LogWarning($"[BPT] config parse failed '{file}': {e.GetType().Name}: {e.Message}"); }
            }
            log?.LogInfo($"[BPT] configs loaded: {Specs.Count}, root {root}");
        }
        catch (Exception e) { log?.LogWarning($"[BPT] load config dir failed: {e.GetType().Name}: {e.Message}"); }
    }

    private static string? GetConfigRoot(ManualLogSource log)
    {
        if (!string.IsNullOrEmpty(_root)) return _root;

        try
        {
            if (string.IsNullOrEmpty(_cachedCustomPath))
            {
                // MTFO is a soft dependency, so it is looked up by assembly-qualified name;
                // Type.GetType returns null when that assembly is not loaded.
                Type? mtfo = Type.GetType("MTFO.Managers.ConfigManager, MTFO");
                if (mtfo != null)
                {
                    FieldInfo? f = mtfo.GetField("CustomPath", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    // A static field named CustomPath is tried first, then a static property of
                    // the same name; a value that is not a string leaves the cache empty.
                    object? v = f?.GetValue(null) ?? mtfo.GetProperty("CustomPath", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
                    _cachedCustomPath = v as string;
                }
            }

            if (string.IsNullOrEmpty(_cachedCustomPath))
            {
                log?.LogWarning("[BPT] MTFO CustomPath not found.");
                return null;
            }

            // Two fixed subfolders are appended to the MTFO path, and the folder is created here
            // so later enumeration never meets a missing directory.
            _root = Path.Combine(_cachedCustomPath!, "GARROVELCustom", ConfigFolderName);
            Directory.CreateDirectory(_root);
            return _root;
        }
        catch (Exception e)
        {
            log?.LogWarning($"[BPT] MTFO CustomPath read failed: {e.Message}");
        }

        return null;
    }

    private static void EnsureTemplate(string root)
    {
        string tp = Path.Combine(root, "Template.json");
        // An existing template is never overwritten, so edits to it survive reloads.
        if (File.Exists(tp)) return;
        File.WriteAllText(tp, TemplateJson);
    }

    /// <summary>
    /// One entry showing every field ParseSpec reads; the four mode names under TriggerMode become
    /// the keys stored in Modes.
    /// </summary>
    private static readonly string TemplateJson = "{\r\n  \"MainLevelLayout\": 0,\r\n  \"BigPickupTriggers\": [\r\n    {\r\n      \"DimensionIndex\": 0,\r\n      \"LayerType\": 0,\r\n      \"LocalIndex\": 0,\r\n      \"InstanceIndex\": 0,\r\n      \"WorldEventObjectFilter\": \"bigpickup_1\",\r\n\r\n      \"TriggerMode\": {\r\n        \"OnBigPickupPickup\": {\r\n          \"Events\": [],\r\n          \"RepeatEvents\": []\r\n        },\r\n        \"OnBigPickupDrop\": {\r\n          \"Events\": [],\r\n          \"RepeatEvents\": []\r\n        },\r\n        \"OnBigPickupHeld\": {\r\n          \"Events\": [],\r\n          \"RepeatEvents\": [],\r\n          \"LoopEvents\": [],\r\n          \"LoopTime\": 0\r\n        },\r\n        \"OnBigPickupPlaced\": {\r\n          \"Events\": [],\r\n          \"RepeatEvents\": [],\r\n          \"LoopEvents\": [],\r\n          \"LoopTime\": 0\r\n        }\r\n      }\r\n    }\r\n  ]\r\n}";

    internal static void HookFileWatcher(ManualLogSource log)
    {
        // Only one listener is created per process; later calls, such as the one after asset
        // bundles load, return here.
        if (s_listener != null) return;
        try
        {
            string? root = GetConfigRoot(log);
            if (string.IsNullOrEmpty(root)) return;
            s_listener = LiveEdit.CreateListener(root, "*.json", true);
            s_listener.FileChanged += (LiveEditEventArgs e) => OnFileEvent(log, e);
            s_listener.FileCreated += (LiveEditEventArgs e) => OnFileEvent(log, e);
            s_listener.FileDeleted += (LiveEditEventArgs e) => OnFileEvent(log, e);
            s_listener.FileRenamed += (LiveEditEventArgs e) => OnFileEvent(log, e);
            log?.LogInfo($"[BPT] file watcher enabled: {root}");
        }
        catch (Exception e) { log?.LogWarning($"[BPT] enable file watcher failed: {e.GetType().Name}: {e.Message}"); }
    }

    private static void OnFileEvent(ManualLogSource log, LiveEditEventArgs? e)
    {
        try
        {
            if (e == null) return;
            if ((e.FileName ?? "").StartsWith("Template", StringComparison.OrdinalIgnoreCase)) return;
            s_debounce?.Dispose();
            // A burst of saves less than 800 ms apart ends in a single reload 800 ms after the
            // last event. The callback runs on a thread-pool thread, so it only hands the reload
            // over, and the ticker's next frame runs it.
            s_debounce = new System.Threading.Timer(_ => s_pendingReload = () =>
            {
                try
                {
                    log?.LogInfo("[BPT] config changed, reloading");
                    Reload(log!);
                    // Reset is called only after Reload has finished rebuilding Specs.
                    BigPickupWatcher.Reset();
                }
                catch (Exception ex) { log?.LogWarning($"[BPT] reload failed: {ex.Message}"); }
            }, null, 800, System.Threading.Timeout.Infinite);
        }
        catch { }
    }

    internal static void RunPendingReload() => System.Threading.Interlocked.Exchange(ref s_pendingReload, null)?.Invoke();

    // ---- JSON parser ----

    private static List<BigPickupSpec> ParseAll(string file)
    {
        // Comments and trailing commas are accepted. The document is disposed when this method
        // returns, which is why ReadEventArray clones the event elements.
        var results = new List<BigPickupSpec>();
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });

        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return results;

        // MainLevelLayout applies to the whole file and is passed to every spec; 0, a missing
        // value or a non-integer value means no layout ID is attached.
        int mainLayout = GetInt(root, "MainLevelLayout", 0);

        if (!root.TryGetProperty("BigPickupTriggers", out JsonElement arr)) return results;
        if (arr.ValueKind != JsonValueKind.Array) return results;

        foreach (JsonElement el in arr.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            BigPickupSpec? spec = ParseSpec(el, file, mainLayout);
            if (spec != null) results.Add(spec);
        }

        return results;
    }

    private static BigPickupSpec? ParseSpec(JsonElement root, string file, int mainLevelLayout)
    {
        var spec = new BigPickupSpec
        {
            FilePath = file,
            DimensionIndex = GetEnum(root, "DimensionIndex", eDimensionIndex.Reality),
            LayerType = GetEnum(root, "LayerType", LG_LayerType.MainLayer),
            LocalIndex = GetEnum(root, "LocalIndex", eLocalZoneIndex.Zone_0),
            InstanceIndex = GetInt(root, "InstanceIndex", 0),
            WorldEventObjectFilter = GetString(root, "WorldEventObjectFilter", string.Empty)!,
        };

        // For example, a MainLevelLayout of 12 adds the string "12" to MainLevelLayoutIDs.
        if (mainLevelLayout != 0)
            spec.MainLevelLayoutIDs.Add(mainLevelLayout.ToString());

        if (root.TryGetProperty("TriggerMode", out JsonElement modeEl) && modeEl.ValueKind == JsonValueKind.Object)
        {
            // Every object-valued property of TriggerMode becomes a Modes entry under its own
            // name; names are not checked against the template's four.
            foreach (JsonProperty prop in modeEl.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-array event list becomes an empty list, and LoopTime defaults
                // to 0.
                var rules = new BigPickupModeRules
                {
                    Events = ReadEventArray(prop.Value, "Events"),
                    RepeatEvents = ReadEventArray(prop.Value, "RepeatEvents"),
                    LoopEvents = ReadEventArray(prop.Value, "LoopEvents"),
                    LoopTime = GetFloat(prop.Value, "LoopTime", 0f),
                };
                spec.Modes[prop.Name] = rules;
            }
        }

        return spec;
    }

    // ---- helpers ----

    private static T GetEnum<T>(JsonElement obj, string name, T fallback) where T : struct, Enum
    {
        if (!obj.TryGetProperty(name, out JsonElement v)) return fallback;
        // Numbers are converted without checking that the enum defines them, so a LayerType of 7
        // gives the value 7 even if no member has it. Strings are trimmed and matched ignoring
        // case.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n))
            return (T)Enum.ToObject(typeof(T), n);
        if (v.ValueKind == JsonValueKind.String)
        {
            string? s = v.GetString();
            if (!string.IsNullOrWhiteSpace(s) && Enum.TryParse(s.Trim(), ignoreCase: true, out T parsed))
                return parsed;
        }
        return fallback;
    }

    private static List<JsonElement> ReadEventArray(JsonElement parent, string name)
    {
        var list = new List<JsonElement>();
        if (!parent.TryGetProperty(name, out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
            return list;
        // Clone detaches each element from the JsonDocument disposed at the end of ParseAll, so it
        // stays usable afterwards.
        foreach (JsonElement el in arr.EnumerateArray()) list.Add(el.Clone());
        return list;
    }

    private static bool GetBool(JsonElement obj, string name, bool fallback)
    {
        if (!obj.TryGetProperty(name, out JsonElement v)) return fallback;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallback
        };
    }

    private static int GetInt(JsonElement obj, string name, int fallback)
    {
        if (!obj.TryGetProperty(name, out JsonElement v)) return fallback;
        // Fractional or out-of-range numbers, such as 1.5 or 3000000000, fail TryGetInt32 and
        // return the fallback.
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : fallback;
    }

    private static float GetFloat(JsonElement obj, string name, float fallback)
    {
        if (!obj.TryGetProperty(name, out JsonElement v)) return fallback;
        // Only JSON numbers are read; a quoted value such as "2.5" returns the fallback.
        return v.ValueKind == JsonValueKind.Number && v.TryGetSingle(out float n) ? n : fallback;
    }

    private static string? GetString(JsonElement obj, string name, string? fallback)
    {
        if (!obj.TryGetProperty(name, out JsonElement v)) return fallback;
        if (v.ValueKind != JsonValueKind.String) return fallback;
        // A JSON string is returned as it is, empty included; values of any other kind, null among
        // them, give the fallback.
        return v.GetString() ?? fallback;
    }
}
