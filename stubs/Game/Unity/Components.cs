/*
 * Stand-in for UnityEngine's Animator and Renderer. An Animator has no controller here: Play
 * records the state it was asked for (by hash; StringToHash remembers each name so the host can
 * print it). A Renderer draws nothing.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        public int StateHash { get; private set; }

        /// <summary>The name behind the current state's hash, or null before any Play.</summary>
        public string StateName => s_names.TryGetValue(StateHash, out string n) ? n : (StateHash == 0 ? null : StateHash.ToString("X8"));

        /// <summary>A stable 32-bit hash of the name (FNV-1a).</summary>
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            lock (s_names) s_names[(int)hash] = name;
            return (int)hash;
        }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            StateHash = stateNameHash;
            System.Console.WriteLine($"[Game] animator {name} plays {StateName}");
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }
}
