/*
 * Stand-in for the game's data: warden event data and its enums, zone and layer enums, localized
 * text, the expedition in play, and the data blocks (added by the host; looked up by persistent ID).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LevelGeneration;
using Localization;
using UnityEngine;

public enum eDimensionIndex { Reality = 0 }

public enum eLocalZoneIndex { Zone_0 = 0, Zone_1 = 1 }

namespace LevelGeneration
{
    public enum LG_LayerType { MainLayer = 0 }

    public enum LG_GateType { Small, Medium }

    public enum ePickupItemStatus { PlacedInLevel, PickedUp }
}

namespace Localization
{
    public class LocalizedText
    {
        public uint Id;
        public string UntranslatedText;

        public override string ToString() => UntranslatedText;
    }
}

namespace GameData
{
    public enum eWardenObjectiveEventType { None = 0, PlaySound = 1 }

    public enum eWardenObjectiveEventTrigger { None = 0, OnStart = 1 }

    public class WardenObjectiveEventData
    {
        public eWardenObjectiveEventType Type { get; set; }
        public eWardenObjectiveEventTrigger Trigger { get; set; }
        public float Delay { get; set; }
        public float Duration { get; set; }
        public bool Enabled { get; set; }
        public string WorldEventObjectFilter { get; set; }
        public eDimensionIndex DimensionIndex { get; set; }
        public LG_LayerType Layer { get; set; }
        public eLocalZoneIndex LocalIndex { get; set; }
        public LocalizedText WardenIntel { get; set; }
        public uint SoundID { get; set; }
        public uint FogSetting { get; set; }
        public float FogTransitionDuration { get; set; }
        public uint EnemyID { get; set; }
        public int Count { get; set; }
        public string AchievementKey { get; set; }
        public Vector3 Position { get; set; }
        public uint ChainPuzzle { get; set; }
        public bool UseStaticBioscanPoints { get; set; }
        public WorldEventConditionPair Condition { get; set; }

        /// <summary>The type, then each field that is set, as the game's event log shows it.</summary>
        public override string ToString()
        {
            var parts = new List<string> { Type.ToString() };
            foreach (PropertyInfo p in GetType().GetProperties())
            {
                object value = p.GetValue(this);
                object unset = p.PropertyType.IsValueType ? Activator.CreateInstance(p.PropertyType) : null;
                if (p.Name != nameof(Type) && value != null && !value.Equals(unset) && !"".Equals(value)) parts.Add($"{p.Name}={value}");
            }
            return string.Join(" ", parts);
        }
    }

    /// <summary>The event runs only while world event condition ConditionIndex equals IsTrue.</summary>
    public struct WorldEventConditionPair
    {
        public int ConditionIndex;
        public bool IsTrue;

        public override string ToString() => $"{ConditionIndex}:{IsTrue}";
    }

    public class ExpeditionInTierData
    {
        public uint LevelLayoutData;
    }

    public class GameDataBlockBase<T> where T : GameDataBlockBase<T>
    {
        private static readonly List<T> s_blocks = new List<T>();

        public uint persistentID;
        public string name = "";

        public static void AddBlock(T block)
        {
            s_blocks.RemoveAll(b => b.persistentID == block.persistentID);
            s_blocks.Add(block);
        }

        /// <summary>Every block added so far; empty before the game's data is loaded.</summary>
        public static T[] GetAllBlocks() => s_blocks.ToArray();

        public static T GetBlock(uint id) => s_blocks.Find(b => b.persistentID == id);

        public static string GetBlockName(uint id) => GetBlock(id)?.name;
    }

    public class LevelLayoutDataBlock : GameDataBlockBase<LevelLayoutDataBlock> { }

    public class EnemyDataBlock : GameDataBlockBase<EnemyDataBlock>
    {
        public Il2CppSystem.Collections.Generic.List<AbilityData> AI_Abilities = new Il2CppSystem.Collections.Generic.List<AbilityData>();
        /// <summary>The AssetAPI path of the model that SpawnEnemy puts a copy of under the enemy; null for none.</summary>
        public string ModelPrefab;
    }

    public class AbilityData
    {
        public string AbilityPrefab;
        public Agents.AgentAbility AbilityType;
        public float Cooldown;
        /// <summary>The group that the ability's prefab births (its EAB_Birthing.m_groupData).</summary>
        public uint GroupData;
    }

    public class EnemyGroupDataBlock : GameDataBlockBase<EnemyGroupDataBlock>
    {
        public List<uint> EnemyIDs = new List<uint>();
    }
}
