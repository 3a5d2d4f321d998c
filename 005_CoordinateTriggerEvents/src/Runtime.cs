/*
 * Shared runtime helpers: the plugin's log (set by Plugin.Load), verbose and throttled logging,
 * and ExecuteEventList, which turns JSON events (WardenObjectiveEventData's field names, enums by
 * name or number) into the game's event data and hands the list to the warden event system on
 * the host, as VenusRose's RoseConfig.Run does. A field that does not convert is logged and
 * skipped, so one bad field does not drop the event.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx.Logging;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Localization;
using SNetwork;
using UnityEngine;

namespace CoordinateTriggerEvents;

internal static class Runtime
{
    internal static ManualLogSource? Log;

    /// <summary>A repeated throttled message is written at most once in this many seconds.</summary>
    private const float ThrottleSeconds = 5f;
    private static readonly Dictionary<string, float> s_lastLogged = new();

    private static readonly JsonSerializerOptions s_fieldOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        Converters = { new JsonStringEnumConverter() }
    };

    internal static void LogVerbose(string message) => Log?.LogInfo(message);

    internal static void LogThrottled(string message)
    {
        float now = Time.realtimeSinceStartup;
        lock (s_lastLogged)
        {
            if (s_lastLogged.TryGetValue(message, out float last) && now - last < ThrottleSeconds) return;
            s_lastLogged[message] = now;
        }
        Log?.LogWarning(message);
    }

    internal static void ExecuteEventList(List<JsonElement> events, string tag)
    {
        if (events == null || events.Count == 0) return;
        // Only the host fires the events; other players return silently.
        if (!SNet.IsMaster) return;
        try
        {
            var list = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
            foreach (JsonElement json in events)
            {
                WardenObjectiveEventData? ev = ToEvent(json, tag);
                if (ev != null) list.Add(ev);
            }
            if (list.Count == 0) return;
            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(list, eWardenObjectiveEventTrigger.OnStart, true, 0f,
                (Il2CppStructArray<eWardenObjectiveEventType>?)null);
            LogVerbose($"[BPT] {tag}: {list.Count} event(s) fired");
        }
        catch (Exception e)
        {
            LogThrottled($"[BPT] {tag} failed: {e.Message}");
        }
    }

    private static WardenObjectiveEventData? ToEvent(JsonElement json, string tag)
    {
        // Anything but an object is not an event and is skipped.
        if (json.ValueKind != JsonValueKind.Object) return null;
        var ev = new WardenObjectiveEventData();
        foreach (JsonProperty field in json.EnumerateObject())
        {
            PropertyInfo? p = typeof(WardenObjectiveEventData).GetProperty(field.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p == null || !p.CanWrite)
            {
                LogThrottled($"[BPT] {tag}: unknown event field '{field.Name}'");
                continue;
            }
            try
            {
                // Intel is written as plain text, which the event carries untranslated.
                object? value = p.PropertyType == typeof(LocalizedText)
                    ? new LocalizedText { Id = 0, UntranslatedText = field.Value.GetString() }
                    : field.Value.Deserialize(p.PropertyType, s_fieldOpts);
                p.SetValue(ev, value);
            }
            catch (Exception e)
            {
                LogThrottled($"[BPT] {tag}: event field '{field.Name}' skipped: {e.Message}");
            }
        }
        return ev;
    }
}
