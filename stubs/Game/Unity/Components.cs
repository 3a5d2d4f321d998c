/*
 * Stand-in for UnityEngine's Animator, Renderer and AssetBundle. An Animator has no controller
 * here: Play records the state it was asked for (by hash; StringToHash remembers each name so the
 * host can print it) and the time it started, taken as a clip of one second. A Renderer draws
 * nothing: its bounds are a unit cube at its object, scaled, and it counts as visible while
 * enabled and active. The engine's bundle format is not rebuilt, so no bundle loads (and Unload
 * has nothing to let go).
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        private float m_playedAt;

        public int StateHash { get; private set; }

        /// <summary>Always null: no animator controller is rebuilt here.</summary>
        public RuntimeAnimatorController runtimeAnimatorController => null;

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

        /// <summary>False: without a controller there are no states.</summary>
        public bool HasState(int layerIndex, int stateID) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { shortNameHash = StateHash, normalizedTime = Time.time - m_playedAt };

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            StateHash = stateNameHash;
            m_playedAt = Time.time - normalizedTime;
            System.Console.WriteLine($"[Game] animator {name} plays {StateName}");
        }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; set; }
        public float normalizedTime { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path)
        {
            Console.WriteLine($"[Game] AssetBundle.LoadFromFile({path}): the bundle format is not rebuilt here, nothing loads");
            return null;
        }

        public Object LoadAsset(string name) => null;

        public Object[] LoadAllAssets() => Array.Empty<Object>();

        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
