/*
 * One trigger of a BigPickupTriggers file, as ConfigManager.ParseSpec builds it: the file it came
 * from, the layouts it applies to, the zone and instance index of its item, its group name for
 * enabling, and the rules of each trigger mode under the mode's name.
 */
using System.Collections.Generic;
using LevelGeneration;

namespace CoordinateTriggerEvents;

internal sealed class BigPickupSpec
{
    public string FilePath { get; set; } = string.Empty;
    public eDimensionIndex DimensionIndex { get; set; }
    public LG_LayerType LayerType { get; set; }
    public eLocalZoneIndex LocalIndex { get; set; }
    public int InstanceIndex { get; set; }
    public string WorldEventObjectFilter { get; set; } = string.Empty;
    /// <summary>Layout IDs as text, or layout block names.</summary>
    public List<string> MainLevelLayoutIDs { get; } = new();
    public Dictionary<string, BigPickupModeRules> Modes { get; } = new();

    /// <summary>The rules stored under that mode name, or null.</summary>
    public BigPickupModeRules? GetMode(string name) => Modes.TryGetValue(name, out var rules) ? rules : null;
}
