/*
 * Loads boss profiles from BOSS_VenusWeed.json under MTFO's custom folder, writes a template when
 * the file is missing, and reloads on any JSON change in that folder. ResolveAll picks the enabled
 * profiles for an enemy ID and the active level. RunWake and RunDeath merge their event lists in
 * profile order and hand them to the game's warden event system on the host only. Profiles is
 * shared state, refilled in place on each successful load; a failed or empty parse leaves the
 * previous profiles untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using GameData;
using GTFO.API.Utilities;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Localization;
using UnityEngine;

namespace VenusRose
{
	// Load from MTFO CustomPath: DLXCustom/EnemyAbilities/BOSS_VenusWeed.json
	public static class RoseConfig
	{
		public static readonly List<RoseConfigFile> Profiles = new List<RoseConfigFile>();
		/// <summary>
		/// Holds the marker "&lt;defaults&gt;" until a file has been parsed. TryLoadIfPending and
		/// ReloadIfChanged use the marker to tell whether any load has succeeded.
		/// </summary>
		public static string LoadedFrom = "<defaults>";
		/// <summary>
		/// MinValue means no timestamp has been seen yet.
		/// </summary>
		private static DateTime s_lastWriteUtc = DateTime.MinValue;

		private const string FILE_NAME = "BOSS_VenusWeed.json";

		/// <summary>
		/// Case-insensitive names, skipped JSON comments and trailing commas let hand-edited files
		/// parse. WriteIndented only affects the template.
		/// </summary>
		private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true,
			ReadCommentHandling = JsonCommentHandling.Skip,
			AllowTrailingCommas = true,
			WriteIndented = true
		};

		// Hot-reload: true only when the JSON file actually changed.
		public static bool ReloadIfChanged()
		{
			try
			{
				string path = LoadedFrom;
				if (string.IsNullOrEmpty(path) || path == "<defaults>")
					return false;
				if (!File.Exists(path))
					return false;
				DateTime cur = File.GetLastWriteTimeUtc(path);
				if (cur == s_lastWriteUtc)
					return false;
				// The first call only records the timestamp. After a load, the first check stores
				// time T and returns false; a later save at T2 reloads and returns true. Load
				// itself never updates s_lastWriteUtc.
				bool first = s_lastWriteUtc == DateTime.MinValue;
				s_lastWriteUtc = cur;
				if (first)
					return false;
				Load();
				return true;
			}
			catch { return false; }
		}

		// Hot reload — uses GTFO-API LiveEdit file watcher.
		private static LiveEditListener s_listener;

		private static void HookFileWatcher(string dir)
		{
			// Only one listener is ever kept. If creation throws, s_listener stays null and the
			// next successful Load tries again.
			if (s_listener != null)
				return;
			try
			{
				s_listener = LiveEdit.CreateListener(dir, "*.json", true);
				// Every event kind, for any .json in the folder, reloads the one fixed file.
				s_listener.FileChanged += e => OnFileEvent(e);
				s_listener.FileCreated += e => OnFileEvent(e);
				s_listener.FileDeleted += e => OnFileEvent(e);
				s_listener.FileRenamed += e => OnFileEvent(e);
				VenusRosePlugin.Log?.LogInfo($"[VenusRose] 已启用配置监听：{dir}");
			}
			catch (Exception ex)
			{
				VenusRosePlugin.Log?.LogWarning($"[VenusRose] 启用文件监听失败：{ex.GetType().Name}: {ex.Message}");
			}
		}

		private static void OnFileEvent(LiveEditEventArgs e)
		{
			// The changed file's name is only logged; Load always reads BOSS_VenusWeed.json.
			try { if (e == null) return; VenusRosePlugin.Log?.LogInfo($"[VenusRose] 检测到配置变化：{e.FileName}，重新加载"); Load(); }
			catch (Exception ex) { VenusRosePlugin.Log?.LogWarning($"[VenusRose] 文件变化处理失败：{ex.Message}"); }

		}

		public static void Load()
		{
			try
			{
				// Null when MTFO is not loaded or exposes no CustomPath. The early return leaves
				// LoadedFrom unchanged, so a later call retries.
				string customPath = GetMtfoCustomPath();
				if (string.IsNullOrEmpty(customPath))
				{
					Log("[VenusRose] MTFO CustomPath 不可用，稍后重试。");
					return;
				}
				string dir = Path.Combine(customPath, "DLXCustom", "EnemyAbilities");
				Directory.CreateDirectory(dir);
				string path = Path.Combine(dir, FILE_NAME);
				if (!File.Exists(path))
				{
					// The template's profile has enemy ID 0 and no levels, so it matches nothing
					// until edited. If writing fails, ReadAllText below throws, and the outer
					// catch logs a load failure.
					WriteTemplate(path);
					Log("[VenusRose] 已生成默认配置: " + path);
				}
				string json = File.ReadAllText(path);

				List<RoseConfigFile> loaded = ParseProfiles(json);
				// Returning before Profiles.Clear keeps the previous profiles active when an edit
				// blanks the file. A JSON syntax error reaches the catch with the same effect.
				if (loaded == null || loaded.Count == 0)
				{
					Log("[VenusRose] config parse returned empty: " + path);
					return;
				}
				// Null list fields are replaced with empty lists, so later code can count and
				// iterate them without checks. Null entries in an array root are dropped.
				Profiles.Clear();
				foreach (RoseConfigFile p in loaded)
				{
					if (p == null) continue;
					if (p.LevelLayoutData == null) p.LevelLayoutData = new List<uint>();
					if (p.WakeEvents == null) p.WakeEvents = new List<EventDef>();
					if (p.DeathEvents == null) p.DeathEvents = new List<EventDef>();
					Profiles.Add(p);
				}
				LoadedFrom = path;
				HookFileWatcher(dir);
				Log($"[VenusRose] config loaded: {path} (profiles={Profiles.Count})");
				for (int k = 0; k < Profiles.Count; k++)
				{
					var p = Profiles[k];
					Log($"[VenusRose]   #{k}: enemy={(p.EnemyPersistentID.HasValue ? p.EnemyPersistentID.Value.ToString() : "unset")}, enabled={p.Enabled}, " +
						$"levels=[{string.Join(",", p.LevelLayoutData)}], " +
						$"wake={p.WakeEvents.Count}, death={p.DeathEvents.Count}");
				}
				// Uses the same level rule as LevelMatches: an enabled profile with no level IDs
				// is never applied, so this only warns.
				bool anyHasLevels = false;
				for (int k = 0; k < Profiles.Count; k++)
					if (Profiles[k] != null && Profiles[k].Enabled && Profiles[k].LevelLayoutData != null && Profiles[k].LevelLayoutData.Count > 0) { anyHasLevels = true; break; }
				if (!anyHasLevels)
					Log("[VenusRose] WARNING: all profiles have empty LevelLayoutData -> plugin stays inactive. Fill in the level ID to enable.");
			}
			catch (Exception ex)
			{
				Log("[VenusRose] config load failed: " + ex.Message);
			}
		}

		// ---------------- JSON parsing (array or single-object root) ----------------

		private static List<RoseConfigFile> ParseProfiles(string json)
		{
			string trimmed = json?.TrimStart();
			if (string.IsNullOrEmpty(trimmed))
				return null;
			// The first non-whitespace character picks the root kind. '[' deserializes a list;
			// anything else becomes one object wrapped in a one-item list, e.g. "{...}" gives one
			// profile and "[{...},{...}]" gives two.
			if (trimmed[0] == '[')
				return JsonSerializer.Deserialize<List<RoseConfigFile>>(json, JsonOpts);
			RoseConfigFile single = JsonSerializer.Deserialize<RoseConfigFile>(json, JsonOpts);
			return single == null ? null : new List<RoseConfigFile> { single };
		}

		private static string GetMtfoCustomPath()
		{
			try
			{
				// Found by reflection, so there is no compile-time reference to MTFO. A static
				// field is tried before a static property of the same name, and any failure
				// returns null.
				Type t = Type.GetType("MTFO.Managers.ConfigManager, MTFO");
				if (t == null)
					return null;
				FieldInfo f = t.GetField("CustomPath", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
				if (f != null)
					return f.GetValue(null) as string;
				PropertyInfo p = t.GetProperty("CustomPath", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
				return p?.GetValue(null) as string;
			}
			catch { return null; }
		}

		public static void TryLoadIfPending()
		{
			// Loads only while nothing has loaded yet; after that, reloads come from the file
			// watcher.
			if (LoadedFrom != "<defaults>")
				return;
			Load();
		}

		/// <summary>
		/// Returns a new list on each call, empty when nothing matches. Several profiles can match
		/// one enemy, and all are returned in file order.
		/// </summary>
		public static List<RoseConfigFile> ResolveAll(uint enemyId)
		{
			var result = new List<RoseConfigFile>();
			for (int i = 0; i < Profiles.Count; i++)
			{
				RoseConfigFile p = Profiles[i];
				if (p == null || !p.Enabled)
					continue;
				// EnemyPersistentID=0 / unset matches no enemy.
				if (!p.EnemyPersistentID.HasValue || p.EnemyPersistentID.Value == 0)
					continue;
				if (p.EnemyPersistentID.Value != enemyId)
					continue;
				if (!LevelMatches(p))
					continue;
				result.Add(p);
			}
			return result;
		}

		public static void RunWake(List<RoseConfigFile> profiles)
		{
			Run(Merge(profiles, wake: true), "wake");
		}

		public static void RunDeath(List<RoseConfigFile> profiles)
		{
			Run(Merge(profiles, wake: false), "death");
		}

		/// <summary>
		/// Concatenates the chosen lists in profile order and skips nulls. Profiles A with 2 wake
		/// events and B with 1 give A1, A2, B1.
		/// </summary>
		private static List<EventDef> Merge(List<RoseConfigFile> profiles, bool wake)
		{
			var result = new List<EventDef>();
			if (profiles == null)
				return result;
			for (int i = 0; i < profiles.Count; i++)
			{
				RoseConfigFile p = profiles[i];
				if (p == null)
					continue;
				List<EventDef> src = wake ? p.WakeEvents : p.DeathEvents;
				if (src == null)
					continue;
				for (int j = 0; j < src.Count; j++)
				{
					if (src[j] != null)
						result.Add(src[j]);
				}
			}
			return result;
		}

		private static bool LevelMatches(RoseConfigFile p)
		{
			try
			{
				// Level restriction: if LevelLayoutData list is empty -> matches no level.
				if (p.LevelLayoutData == null || p.LevelLayoutData.Count == 0)
					return false;
				// With no active expedition, nothing matches. Any exception also counts as no
				// match.
				ExpeditionInTierData exp = RundownManager.ActiveExpedition;
				if (exp == null)
					return false;
				return p.LevelLayoutData.Contains(exp.LevelLayoutData);
			}
			catch { return false; }
		}

		// ---------------- Event execution ----------------

		internal static void Run(List<EventDef> defs, string tag)
		{
			if (defs == null || defs.Count == 0)
				return;
			// Only the host fires the events; other players return silently.
			if (!SNetwork.SNet.IsMaster)
			{
				return;
			}
			try
			{
				var events = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
				foreach (EventDef d in defs)
				{
					// ToEvent returns null only for a null definition, which is skipped.
					WardenObjectiveEventData ev = ToEvent(d);
					if (ev != null)
						events.Add(ev);
				}
				// If nothing converted, the game call and the log line are both skipped.
				if (events.Count == 0)
					return;
				WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(
					events,
					eWardenObjectiveEventTrigger.OnStart,
					true,
					0f,
					(Il2CppStructArray<eWardenObjectiveEventType>)null);
				Log($"[VenusRose] {tag} events fired: {events.Count}");
			}
			catch (Exception ex)
			{
				Log("[VenusRose] " + tag + " events failed: " + ex.Message);
			}
		}

		private static WardenObjectiveEventData ToEvent(EventDef d)
		{
			if (d == null)
				return null;

			// Type falls back to None, and Trigger to OnStart, when the string names no enum
			// value.
			WardenObjectiveEventData ev = new WardenObjectiveEventData
			{
				Type = ParseEnum(d.Type, eWardenObjectiveEventType.None),
				Trigger = ParseEnum(d.Trigger, eWardenObjectiveEventTrigger.OnStart),
				Delay = d.Delay,
				Duration = d.Duration,
				SoundID = d.SoundID,
				FogSetting = d.FogSetting,
				FogTransitionDuration = d.FogTransitionDuration,
				EnemyID = d.EnemyID,
				Count = d.Count,
			};

			// Optional fields are written only when set in the config, so empty or zero values
			// leave the game's defaults in place.
			if (!string.IsNullOrEmpty(d.AchievementKey))
				ev.AchievementKey = d.AchievementKey;
			if (!string.IsNullOrEmpty(d.WorldEventObjectFilter))
				ev.WorldEventObjectFilter = d.WorldEventObjectFilter;
			if (d.ChainPuzzle != 0)
				ev.ChainPuzzle = d.ChainPuzzle;
			if (d.UseStaticBioscanPoints)
				ev.UseStaticBioscanPoints = true;
			if (!string.IsNullOrWhiteSpace(d.DimensionIndex))
				ev.DimensionIndex = ParseEnum(d.DimensionIndex, eDimensionIndex.Reality);
			if (!string.IsNullOrWhiteSpace(d.Layer))
				ev.Layer = ParseEnum(d.Layer, LevelGeneration.LG_LayerType.MainLayer);
			if (!string.IsNullOrWhiteSpace(d.LocalIndex))
				ev.LocalIndex = ParseEnum(d.LocalIndex, eLocalZoneIndex.Zone_1);
			// Intel is wrapped as LocalizedText with Id 0, carrying the raw string in
			// UntranslatedText.
			if (!string.IsNullOrWhiteSpace(d.WardenIntel))
				ev.WardenIntel = new LocalizedText()
				{
					Id = 0,
					UntranslatedText = d.WardenIntel
				};

			if (d.Position != null)
				ev.Position = new UnityEngine.Vector3(d.Position.x, d.Position.y, d.Position.z);

			return ev;
		}

		private static T ParseEnum<T>(string value, T fallback) where T : struct
		{
			if (string.IsNullOrWhiteSpace(value))
				return fallback;
			try
			{
				// Input is trimmed and matched ignoring case, so " mainlayer " parses as
				// MainLayer. Enum.Parse also accepts numeric strings, even ones that name no
				// defined value.
				return (T)Enum.Parse(typeof(T), value.Trim(), ignoreCase: true);
			}
			catch
			{
				// Unknown names are logged and replaced by the fallback, so one bad field does not
				// drop the whole event.
				Log($"[VenusRose] unknown {typeof(T).Name}: '{value}', using {fallback}");
				return fallback;
			}
		}

		private static void Log(string msg)
		{
			VenusRosePlugin.Log?.LogInfo(msg);
		}

		private static void WriteTemplate(string path)
		{
			try
			{
				List<RoseConfigFile> def = new List<RoseConfigFile>
				{
					new RoseConfigFile
					{
						EnemyPersistentID = 0u,
						LevelLayoutData = new List<uint>(),
						WakeEvents = new List<EventDef>(),
						DeathEvents = new List<EventDef>(),
						ShowTentacles = false
					}
				};
				File.WriteAllText(path, JsonSerializer.Serialize(def, JsonOpts));
				Log("[VenusRose] template written: " + path);
			}
			catch (Exception ex)
			{
				Log("[VenusRose] template write failed: " + ex.Message);
			}
		}
	}
}
