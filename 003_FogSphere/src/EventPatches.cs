/*
 * Intercepts the game's objective-event dispatch so that events of numeric type 1001 go to the fog
 * runtime instead of the game. Inject attaches one shared Prefix to each
 * CheckAndExecuteEventsOnTrigger overload whose first parameter is a single event or a generic
 * type. For a lone matching event, the prefix applies it and skips the original call. For a list,
 * it applies and removes the matching entries, so the game then runs only the rest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameData;
using HarmonyLib;

namespace FogSphere
{
    internal static class EventPatches
    {
        internal const int TypeToggle = 1001;

        internal static void Inject(Harmony harmony)
        {
            int patched = 0;
            try
            {
                // Patch the overloads whose first parameter is the event payload
                // (a generic list or a single item).
                List<MethodInfo> methods = AccessTools.GetDeclaredMethods(typeof(WardenObjectiveManager));
                for (int i = 0; i < methods.Count; i++)
                {
                    MethodInfo m = methods[i];
                    if (m == null || m.Name != "CheckAndExecuteEventsOnTrigger") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0) continue;
                    // Any generic first parameter passes this check; Prefix then tests the actual
                    // runtime type and lets unrecognised kinds through unchanged.
                    if (!ps[0].ParameterType.IsGenericType && ps[0].ParameterType != typeof(WardenObjectiveEventData)) continue;
                    try
                    {
                        harmony.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(EventPatches), nameof(Prefix))));
                        patched++;
                    }
                    catch (Exception e)
                    {
                        FogSpherePlugin.Log?.LogWarning($"[FogSphere] patch {m} failed: {e.GetType().Name}: {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                FogSpherePlugin.Log?.LogError($"[FogSphere] scan event methods failed: {e.Message}");
            }
            FogSpherePlugin.Log?.LogInfo($"[FogSphere] patched {patched} event method(s) ({TypeToggle})");
        }

        /// <summary>
        /// Returning true lets the original method run and false skips it; exceptions are logged
        /// and fall through to true, so a fault here never blocks the game's own handling.
        /// </summary>
        private static bool Prefix(object[] __args)
        {
            try
            {
                if (__args == null || __args.Length == 0) return true;
                object arg = __args[0];
                if (arg == null) return true;

                // The payload may be a single event or a list of either kind;
                // matching events are handled here and removed from the list.
                if (arg is WardenObjectiveEventData single)
                {
                    if ((int)single.Type != TypeToggle) return true;
                    Apply(single);
                    return false;
                }

                if (arg is Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> il2)
                {
                    // iterate backwards to avoid skipped entries after RemoveAt on Il2Cpp lists
                    for (int i = il2.Count - 1; i >= 0; i--)
                    {
                        WardenObjectiveEventData d = il2[i];
                        // Walking backwards keeps the indices still to be visited stable: with
                        // matches at 1 and 3 in four entries, removing 3 first leaves entry 1
                        // where it was.
                        if (d != null && (int)d.Type == TypeToggle) { Apply(d); il2.RemoveAt(i); }
                    }
                    // The list is changed in place, so the original method then executes only the
                    // non-fog events.
                    return true;
                }

                if (arg is List<WardenObjectiveEventData> cs)
                {
                    for (int i = cs.Count - 1; i >= 0; i--)
                    {
                        WardenObjectiveEventData d = cs[i];
                        if (d != null && (int)d.Type == TypeToggle) { Apply(d); cs.RemoveAt(i); }
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                FogSpherePlugin.Log?.LogWarning($"[FogSphere] event prefix failed: {e.GetType().Name}: {e.Message}");
            }
            return true;
        }

        private static void Apply(WardenObjectiveEventData ev)
        {
            bool enabled = ev.Enabled;
            // A null filter becomes empty, which is logged as <all> and passed on to the runtime
            // as the empty string.
            string filter = ev.WorldEventObjectFilter ?? string.Empty;
            FogSpherePlugin.Log?.LogInfo($"[FogSphere] 事件 {TypeToggle}: Enabled={enabled} filter='{(filter.Length == 0 ? "<all>" : filter)}'");
            FogSphereRuntime.SetEventEnabled(enabled, filter);
        }
    }
}
