/*
 * Stand-in for the game's level side: the expedition in play and its start and cleanup, who is
 * master, the
 * warden event system (events wait out their delay in a level coroutine, then print what the
 * game would do), and the fog sphere pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Enemies;
using GameData;
using GTFO.API;
using LevelGeneration;
using Player;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace AIGraph
{
    public class AIG_CourseNode
    {
        public LG_Zone m_zone;
        public LG_Area m_area;
    }
}

namespace LevelGeneration
{
    public class LG_Layer
    {
        public LG_LayerType m_type;
    }

    public class LG_Area : Il2CppObjectBase
    {
        public LG_Zone m_zone;
    }

    public class LG_Zone : MonoBehaviour
    {
        public eDimensionIndex m_dimensionIndex;
        public LG_Layer m_layer;
        public eLocalZoneIndex LocalIndex;
        public Il2CppSystem.Collections.Generic.List<LG_Area> m_areas = new Il2CppSystem.Collections.Generic.List<LG_Area>();

        /// <summary>The level's zone of that dimension, layer and local index, made on first use.</summary>
        public static LG_Zone Get(eDimensionIndex dimension, LG_LayerType layer, eLocalZoneIndex index)
        {
            LG_Zone zone = FindObjectsOfType<LG_Zone>().FirstOrDefault(z => z.m_dimensionIndex == dimension && z.m_layer.m_type == layer && z.LocalIndex == index);
            if (zone != null) return zone;
            zone = new GameObject($"Zone_{(int)index} ({dimension}, {layer})").AddComponent<LG_Zone>();
            zone.m_dimensionIndex = dimension;
            zone.m_layer = new LG_Layer { m_type = layer };
            zone.LocalIndex = index;
            return zone;
        }

        /// <summary>The zone's area of that index, made (with those before it) on first use.</summary>
        public LG_Area Area(int index)
        {
            while (m_areas.Count <= index) m_areas.Add(new LG_Area { m_zone = this });
            return m_areas[index];
        }
    }

    public class LG_Gate
    {
        public LG_Area m_linksFrom;
        public LG_Area m_linksTo;
        public LG_GateType Type;
    }

    public class LG_SecurityDoor : MonoBehaviour
    {
        public LG_Gate Gate;

        /// <summary>A door with a frame renderer whose gate leads into the zone's first area.</summary>
        public static LG_SecurityDoor Place(LG_Zone into, Vector3 position, LG_GateType type, float yaw)
        {
            var go = new GameObject($"SecurityDoor_{FindObjectsOfType<LG_SecurityDoor>().Length}");
            go.transform.position = position;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            go.AddComponent<Renderer>();
            LG_SecurityDoor door = go.AddComponent<LG_SecurityDoor>();
            door.Gate = new LG_Gate { m_linksTo = into.Area(0), Type = type };
            return door;
        }
    }
}

public static class RundownManager
{
    public static ExpeditionInTierData ActiveExpedition { get; set; }

    /// <summary>Builds the level: sets the expedition, raises build done, then enters it.</summary>
    public static void StartLevel(uint layoutId)
    {
        ActiveExpedition = new ExpeditionInTierData { LevelLayoutData = layoutId };
        LevelAPI.RaiseBuildDone();
        GameStateManager.IsInExpedition = true;
        EventAPI.RaiseExpeditionStarted();
    }

    /// <summary>Raises level cleanup, leaves the expedition and removes the level's objects.</summary>
    public static void CleanupLevel()
    {
        LevelAPI.RaiseLevelCleanup();
        GameStateManager.IsInExpedition = false;
        ActiveExpedition = null;
        EngineLoop.UnloadLevel();
        EnemyAllocator.Current.Spawned.Clear();
    }
}

namespace SNetwork
{
    public static class SNet
    {
        /// <summary>
        /// This is settable and true by default here, whereas in the game it reports whether the
        /// local player is the session's host.
        /// </summary>
        public static bool IsMaster { get; set; } = true;
    }
}

public class CarryItemPickup_Core : MonoBehaviour
{
    public AIGraph.AIG_CourseNode SpawnNode { get; private set; }
    public PlayerAgent PickedUpByPlayer { get; private set; }
    public ePickupItemStatus PickupItemStatus { get; private set; }

    /// <summary>A big pickup lying in that area of the zone.</summary>
    public static CarryItemPickup_Core Place(LG_Zone zone, int area, Vector3 position)
    {
        int number = FindObjectsOfType<CarryItemPickup_Core>().Length;
        var go = new GameObject($"CarryItem_{number}");
        go.transform.position = position;
        CarryItemPickup_Core item = go.AddComponent<CarryItemPickup_Core>();
        item.SpawnNode = new AIGraph.AIG_CourseNode { m_zone = zone, m_area = zone.Area(area) };
        Console.WriteLine($"[Game] {go.name} placed as item {number}");
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInteractionPickUp(PlayerAgent player)
    {
        PickedUpByPlayer = player;
        Console.WriteLine($"[Game] {name} picked up");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSyncStateChange(ePickupItemStatus status, bool isRecall)
    {
        PickupItemStatus = status;
        if (status != ePickupItemStatus.PickedUp) PickedUpByPlayer = null;
        Console.WriteLine($"[Game] {name} is {status}");
    }
}

public static class CheckpointManager
{
    public static int CheckpointUsage { get; set; }
}

public static class GameStateManager
{
    public static bool IsInExpedition { get; set; }
}

public static class WardenObjectiveManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CheckAndExecuteEventsOnTrigger(Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> eventsToActivate,
        eWardenObjectiveEventTrigger trigger, bool ignoreTrigger, float currentDuration, Il2CppStructArray<eWardenObjectiveEventType> onlyTypes)
    {
        foreach (WardenObjectiveEventData e in eventsToActivate.ToArray())
        {
            if (e == null || (!ignoreTrigger && e.Trigger != trigger) || !Allowed(onlyTypes, e.Type)) continue;
            WorldEventManager.ExecuteEvent(e, currentDuration);
        }
    }

    private static bool Allowed(Il2CppStructArray<eWardenObjectiveEventType> onlyTypes, eWardenObjectiveEventType type)
    {
        if (onlyTypes == null) return true;
        for (int i = 0; i < onlyTypes.Length; i++)
            if (onlyTypes[i] == type) return true;
        return false;
    }
}

public static class WorldEventManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ExecuteEvent(WardenObjectiveEventData eData, float currentDuration)
    {
        EngineLoop.StartCoroutine(Execute(eData, Math.Max(eData.Delay - currentDuration, 0f)), true);
    }

    /// <summary>
    /// Every condition reads false in this stub, whereas the game's WorldEventManager returns the
    /// state stored for that index, which events can change.
    /// </summary>
    public static bool GetCondition(int index) => false;

    private static IEnumerator Execute(WardenObjectiveEventData e, float wait)
    {
        if (wait > 0f) yield return new WaitForSeconds(wait);
        // The event is only printed here, whereas the game carries out what its type asks for,
        // such as playing a sound or changing the fog.
        Console.WriteLine($"[Game] event {e}");
    }
}

/// <summary>The engine's volumetric fog spheres: a small fixed pool.</summary>
public class FogSphereAllocator
{
    public const int PoolSize = 4;

    public static readonly List<FogSphereAllocator> Allocated = new List<FogSphereAllocator>();

    public Vector3 Position { get; private set; }
    public float Radius { get; private set; }
    public float Density { get; private set; }
    public Color Color { get; private set; }
    public float Intensity { get; private set; }

    public bool TryAllocate()
    {
        if (Allocated.Count >= PoolSize) return false;
        Allocated.Add(this);
        return true;
    }

    public void SetPositionRange(Vector3 position, float range) { Position = position; Radius = range; }
    public void SetDensity(float density) => Density = density;
    public void SetRadiance(Color color, float intensity) { Color = color; Intensity = intensity; }
    public void Deallocate() => Allocated.Remove(this);
}
