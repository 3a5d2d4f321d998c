/*
 * Stand-in for the game's agents: the local player (updated every frame) with its infection, and
 * enemies with their allocator, groups, the wake-up and hit-reaction states, and the birthing
 * ability: Trigger starts a birth that ends about a second of frames later in EnemyGroup.Spawn
 * for its group at the mother, unless the mother died meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AIGraph;
using Agents;
using Enemies;
using GameData;
using UnityEngine;

namespace Agents
{
    public enum AgentMode { Agressive }

    public enum AgentAbility { None = 0, ShooterCharge = 13 }
}

namespace Enemies
{
    public class EnemyAgent : MonoBehaviour
    {
        public EnemyDataBlock EnemyData { get; internal set; }
        public uint EnemyDataID => EnemyData.persistentID;
        public ushort GlobalID { get; internal set; }
        public bool Alive { get; private set; } = true;
        public Vector3 Position => transform.position;
        public Quaternion Rotation => transform.rotation;
        public AIG_CourseNode CourseNode { get; internal set; }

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

        /// <summary>An enemy of that block, with a copy of its model and an EAB_Birthing for each of its abilities, set up.</summary>
        public EnemyAgent SpawnEnemy(uint persistentID, AIG_CourseNode courseNode, AgentMode mode, Vector3 position,
            Quaternion rotation, EnemyGroup group, int placementIndex)
        {
            EnemyDataBlock data = EnemyDataBlock.GetBlock(persistentID);
            if (data == null) { Console.WriteLine($"[Game] no EnemyDataBlock {persistentID}"); return null; }
            var go = new GameObject(data.name);
            go.transform.position = position;
            go.transform.rotation = rotation;
            EnemyAgent enemy = go.AddComponent<EnemyAgent>();
            enemy.EnemyData = data;
            enemy.CourseNode = courseNode;
            enemy.GlobalID = (ushort)Spawned.Count;
            GameObject model = data.ModelPrefab == null ? null : GTFO.API.AssetAPI.GetLoadedAsset<GameObject>(data.ModelPrefab);
            if (model != null) UnityEngine.Object.Instantiate(model).transform.SetParent(go.transform, false);
            foreach (AbilityData ability in data.AI_Abilities)
            {
                var child = new GameObject(ability.AbilityPrefab);
                child.transform.SetParent(go.transform, false);
                EAB_Birthing birthing = child.AddComponent<EAB_Birthing>();
                birthing.m_owner = enemy;
                birthing.m_abilityType = ability.AbilityType;
                birthing.m_groupData = ability.GroupData;
                birthing.m_groupDataBlock = EnemyGroupDataBlock.GetBlock(ability.GroupData);
            }
            Spawned.Add(enemy);
            enemy.Setup();
            Console.WriteLine($"[Game] spawned {data.name} ({persistentID}) as enemy {Spawned.Count - 1}");
            return enemy;
        }
    }

    public class EnemyGroup
    {
        /// <summary>Spawns the group's enemies at that position.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Spawn(uint groupDataId, Vector3 position, AIG_CourseNode courseNode)
        {
            EnemyGroupDataBlock block = EnemyGroupDataBlock.GetBlock(groupDataId);
            Console.WriteLine(block == null ? $"[Game] no EnemyGroupDataBlock {groupDataId}" : $"[Game] group {groupDataId} spawns {block.EnemyIDs.Count} enemies");
            if (block == null) return;
            foreach (uint id in block.EnemyIDs)
                EnemyAllocator.Current.SpawnEnemy(id, courseNode, AgentMode.Agressive, position, Quaternion.identity, null, -1);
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
            // This stub makes a player on the first call and keeps it across level unloads, unlike
            // the game, which returns null while no local player exists.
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

public class EAB_Birthing : MonoBehaviour
{
    private const float BirthTime = 1f;

    public EnemyAgent m_owner;
    public AgentAbility m_abilityType;
    public uint m_groupData;
    public EnemyGroupDataBlock m_groupDataBlock;
    public float m_childrenCost;
    public int m_childrenPerBirth;
    public int m_childrenAllowedSpawn;
    public int m_childrenPerBirthMin;
    public int m_childrenMax;
    public float m_minDelayUntilNextBirth;
    public float m_maxDelayUntilNextBirth;

    /// <summary>Seconds until the birth in progress ends; negative while none is.</summary>
    private float m_birthLeft = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Trigger()
    {
        DoTrigger();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoTrigger()
    {
        m_birthLeft = BirthTime;
        Console.WriteLine($"[Game] enemy {m_owner.GlobalID} starts a birth of group {m_groupData}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_birthLeft < 0f) return;
        m_birthLeft -= Time.deltaTime;
        if (m_birthLeft > 0f) return;
        m_birthLeft = -1f;
        if (!m_owner.Alive) { Console.WriteLine($"[Game] enemy {m_owner.GlobalID} died before its birth ended"); return; }
        EnemyGroup.Spawn(m_groupData, m_owner.Position, m_owner.CourseNode);
    }
}
