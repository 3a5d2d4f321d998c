/*
 * Stand-in for the game's agents: the local player (updated every frame) with its infection, and
 * enemies with their allocator and the wake-up and hit-reaction states.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameData;
using UnityEngine;

namespace Agents
{
    public enum AgentMode { Agressive }
}

namespace Enemies
{
    public class EnemyAgent : MonoBehaviour
    {
        public EnemyDataBlock EnemyData { get; internal set; }
        public uint EnemyDataID => EnemyData.persistentID;
        public ushort GlobalID { get; internal set; }
        public bool Alive { get; private set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup() { }

        public void Kill()
        {
            Alive = false;
            Console.WriteLine($"[Game] enemy {name} ({GlobalID}) died");
        }
    }

    public class EnemyAllocator
    {
        public static EnemyAllocator Current { get; } = new EnemyAllocator();

        /// <summary>Every enemy spawned this level; its index is its number.</summary>
        public readonly List<EnemyAgent> Spawned = new List<EnemyAgent>();

        public EnemyAgent SpawnEnemy(uint persistentID, Vector3 position)
        {
            EnemyDataBlock data = EnemyDataBlock.GetBlock(persistentID);
            if (data == null) { Console.WriteLine($"[Game] no EnemyDataBlock {persistentID}"); return null; }
            var go = new GameObject(data.name);
            go.transform.position = position;
            EnemyAgent enemy = go.AddComponent<EnemyAgent>();
            enemy.EnemyData = data;
            enemy.GlobalID = (ushort)Spawned.Count;
            Spawned.Add(enemy);
            enemy.Setup();
            Console.WriteLine($"[Game] spawned {data.name} ({persistentID}) as enemy {Spawned.Count - 1}");
            return enemy;
        }
    }

    public class ES_Base
    {
        public EnemyAgent m_enemyAgent;
    }

    public class ES_HibernateWakeUp : ES_Base
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enter() => Console.WriteLine($"[Game] enemy {m_enemyAgent.GlobalID} wakes up");
    }

    public class ES_Hitreact : ES_Base
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enter() => Console.WriteLine($"[Game] enemy {m_enemyAgent.GlobalID} reacts to a hit");
    }
}

namespace Player
{
    public class PlayerAgent : MonoBehaviour
    {
        public bool Alive { get; set; } = true;
        public Dam_PlayerDamageBase Damage { get; } = new Dam_PlayerDamageBase();
        public Vector3 Position => transform.position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { }
    }

    public static class PlayerManager
    {
        private static PlayerAgent s_local;

        public static PlayerAgent GetLocalPlayerAgent()
        {
            if (s_local == null)
            {
                var go = new GameObject("LocalPlayer");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_local = go.AddComponent<PlayerAgent>();
            }
            return s_local;
        }
    }
}

public enum pInfectionMode { Add }

public enum pInfectionEffect { None }

public struct pInfection
{
    public float amount;
    public pInfectionMode mode;
    public pInfectionEffect effect;
}

public class Dam_PlayerDamageBase
{
    public float Infection { get; set; }
    public bool ToggleInfectionImmunity { get; set; }

    /// <summary>Adds to the infection, capped at 1.</summary>
    public void ModifyInfection(pInfection data, bool sync, bool updatePageMap)
    {
        Infection = Math.Min(1f, Infection + data.amount);
    }
}
