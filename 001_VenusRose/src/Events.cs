/*
 * Plain data classes that System.Text.Json fills from the profile file: one RoseConfigFile per
 * profile, each with wake and death lists of EventDef, which RoseConfig.ToEvent turns into game
 * event data.
 */
using UnityEngine;

namespace VenusRose
{
	public class EventDef
	{
		/// <summary>
		/// Enum-valued fields are kept as strings and parsed by name, ignoring case. An
		/// unrecognised Type becomes None, not this default.
		/// </summary>
		public string Type { get; set; } = "PlaySound";
		public string Trigger { get; set; } = "OnStart";
		public float Delay { get; set; }
		public float Duration { get; set; }
		/// <summary>
		/// Left null or blank, the dimension, layer, zone and intel fields are not written, so the
		/// game event keeps its own values.
		/// </summary>
		public string DimensionIndex { get; set; }
		public string Layer { get; set; }
		public string LocalIndex { get; set; }
		public string WardenIntel { get; set; }
		public uint SoundID { get; set; }
		public uint FogSetting { get; set; }
		public float FogTransitionDuration { get; set; }
		public uint EnemyID { get; set; }
		public int Count { get; set; }
		public string AchievementKey { get; set; }
		public string WorldEventObjectFilter { get; set; }
		/// <summary>
		/// Null means no position is set on the event.
		/// </summary>
		public PosDef Position { get; set; }
		public uint ChainPuzzle { get; set; }
		public bool UseStaticBioscanPoints { get; set; }
	}

	public class PosDef
	{
		/// <summary>
		/// Lowercase names still match X, Y and Z in the JSON, because property matching ignores
		/// case.
		/// </summary>
		public float x { get; set; }
		public float y { get; set; }
		public float z { get; set; }
	}

	public class RoseConfigFile
	{
		// 目标 Boss 的 EnemyDataID (persistentID)。
		public uint? EnemyPersistentID { get; set; }
		// Levels in which this configuration takes effect (LevelLayout).
		public System.Collections.Generic.List<uint> LevelLayoutData { get; set; } = new System.Collections.Generic.List<uint>();
		// 总开关，默认启用。
		public bool Enabled { get; set; } = true;
		// 触发事件列表（JSON 使用 PascalCase 属性名）。
		public System.Collections.Generic.List<EventDef> WakeEvents { get; set; } = new System.Collections.Generic.List<EventDef>();
		public System.Collections.Generic.List<EventDef> DeathEvents { get; set; } = new System.Collections.Generic.List<EventDef>();
		public bool ShowTentacles { get; set; } = false;
	}
}
