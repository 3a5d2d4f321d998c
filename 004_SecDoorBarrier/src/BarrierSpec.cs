/*
 * One barrier of SecDoorBarrier.json: the layouts it applies to (IDs as JSON numbers or strings,
 * or layout block names), the zone whose security door carries it and which of that zone's doors,
 * and how the barrier is turned, offset and scaled on it. WorldEventObjectFilter names the barrier
 * for level events. Values missing from the JSON keep these defaults.
 */
using System.Collections.Generic;
using System.Text.Json;
using LevelGeneration;

namespace SecDoorBarrier
{
    public class BarrierSpec
    {
        public string WorldEventObjectFilter { get; set; } = "";
        public List<JsonElement> MainLevelLayoutIDs { get; set; } = new List<JsonElement>();
        public eDimensionIndex DimensionIndex { get; set; } = eDimensionIndex.Reality;
        public LG_LayerType LayerType { get; set; } = LG_LayerType.MainLayer;
        public eLocalZoneIndex LocalIndex { get; set; } = eLocalZoneIndex.Zone_0;
        /// <summary>Which of the zone's doors, in x, y, z order; out of range is clamped.</summary>
        public int Index { get; set; }
        public float RotationY { get; set; }
        public float Scale { get; set; } = 1f;
        /// <summary>In the door's own frame.</summary>
        public OffsetDef Offset { get; set; } = new OffsetDef();

        public class OffsetDef
        {
            public float x { get; set; }
            public float y { get; set; }
            public float z { get; set; }
        }
    }
}
