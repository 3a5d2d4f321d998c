/*
 * Stand-in for GTFO-API's AssetAPI, LevelAPI, EventAPI and NetworkAPI. Callbacks are raised by
 * the host, each handler in turn (one that throws is printed and the rest still run). NetworkAPI
 * marshals each sent payload struct to bytes and keeps it until the host delivers it, as from
 * another player, to the handler registered under its event name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace GTFO.API
{
    public static class AssetAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> s_assets = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);

        public static event Action OnAssetBundlesLoaded;

        public static void RegisterAsset(string name, UnityEngine.Object asset) => s_assets[name] = asset;

        public static T GetLoadedAsset<T>(string path) where T : UnityEngine.Object =>
            s_assets.TryGetValue(path, out UnityEngine.Object asset) ? asset as T : null;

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

    public static class NetworkAPI
    {
        private static readonly Dictionary<string, Action<ulong, byte[]>> s_handlers = new Dictionary<string, Action<ulong, byte[]>>();
        private static readonly List<(string Name, byte[] Payload)> s_sent = new List<(string, byte[])>();

        public static void RegisterEvent<T>(string eventName, Action<ulong, T> onReceive) where T : struct =>
            s_handlers[eventName] = (sender, bytes) => onReceive(sender, MemoryMarshal.Read<T>(bytes));

        public static void InvokeEvent<T>(string eventName, T payload) where T : struct
        {
            s_sent.Add((eventName, MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref payload, 1)).ToArray()));
            Console.WriteLine($"[Game] sent {eventName}");
        }

        /// <summary>Hands each packet sent since the last call to its handler, as from that player.</summary>
        public static void DeliverSent(ulong sender)
        {
            (string Name, byte[] Payload)[] packets = s_sent.ToArray();
            s_sent.Clear();
            foreach (var (name, payload) in packets)
            {
                Console.WriteLine($"[Game] received {name} from player {sender}");
                if (s_handlers.TryGetValue(name, out var handler)) handler(sender, payload);
            }
        }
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
