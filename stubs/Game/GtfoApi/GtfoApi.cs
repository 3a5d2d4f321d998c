/*
 * Stand-in for GTFO-API's AssetAPI, LevelAPI and EventAPI: their callbacks, raised by the host
 * (each handler in turn; one that throws is printed and the rest still run).
 */
using System;

namespace GTFO.API
{
    public static class AssetAPI
    {
        public static event Action OnAssetBundlesLoaded;

        public static void RaiseAssetBundlesLoaded() => Callbacks.Raise(OnAssetBundlesLoaded);
    }

    public static class LevelAPI
    {
        public static event Action OnBuildDone;
        public static event Action OnLevelCleanup;

        public static void RaiseBuildDone() => Callbacks.Raise(OnBuildDone);
        public static void RaiseLevelCleanup() => Callbacks.Raise(OnLevelCleanup);
    }

    public static class EventAPI
    {
        public static event Action OnExpeditionStarted;

        public static void RaiseExpeditionStarted() => Callbacks.Raise(OnExpeditionStarted);
    }

    internal static class Callbacks
    {
        internal static void Raise(Action callbacks)
        {
            if (callbacks == null) return;
            foreach (Action a in callbacks.GetInvocationList())
            {
                try { a(); }
                catch (Exception e) { Console.WriteLine($"[Game] callback {a.Method.Name} threw: {e}"); }
            }
        }
    }
}
