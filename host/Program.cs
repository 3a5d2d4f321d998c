/*
 * The start. Sets MTFO's custom folder from the argument and BepInEx's root below it, loads every
 * plugin beside this program through the chainloader step, then reads commands from standard
 * input, one a line ('#' starts a comment), until the input ends. See README.md for the commands.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Enemies;
using GameData;
using GTFO.API;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project host -- <custom-dir>");
    return 2;
}
// The custom folder is set before LoadPlugins because the config loaders shown above read MTFO's
// CustomPath by reflection during Load; BepInEx's root then sits inside that folder.
MTFO.Managers.ConfigManager.CustomPath = Path.GetFullPath(args[0]);
Paths.BepInExRootPath = Path.Combine(MTFO.Managers.ConfigManager.CustomPath, "BepInEx");
IL2CPPChainloader.LoadPlugins(AppContext.BaseDirectory);

// Used only by the 'event' command: names match case-insensitively, public fields are filled, and
// enums are read by name or number.
var eventJson = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
string line;
while ((line = Console.ReadLine()) != null)
{
    // Everything from the first '#' on is dropped, so "wait 1 # settle" runs as "wait 1"; a blank
    // or comment-only line yields no words and is skipped.
    line = line.Split('#')[0].Trim();
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    Console.WriteLine("> " + line);
    // The rest is the line after the command word, trimmed, which 'event' reads as JSON; a failing
    // command is printed and reading continues.
    try { Run(a, line.Substring(a[0].Length).Trim()); }
    catch (Exception e) { Console.WriteLine($"[Host] {a[0]} failed: {e.Message}"); }
}
return 0;

void Run(string[] a, string rest)
{
    // Fetched once per command and used by pickup, player, immune and state.
    PlayerAgent player = PlayerManager.GetLocalPlayerAgent();
    switch (a[0])
    {
        case "enemy":
            // Each word after the name splits on ':'; "model:X" sets the model prefab, and any
            // other word "k:T:12" adds an EAB_Birthing ability of type T with group 12, or group 0
            // when "k:T" has no third part.
            var enemy = new EnemyDataBlock { persistentID = U(a[1]), name = a[2] };
            foreach (string[] b in a.Skip(3).Select(b => b.Split(':')))
            {
                if (b[0] == "model") enemy.ModelPrefab = b[1];
                else enemy.AI_Abilities.Add(new AbilityData { AbilityPrefab = "EAB_Birthing", AbilityType = E<Agents.AgentAbility>(b[1]), GroupData = b.Length > 2 ? U(b[2]) : 0 });
            }
            EnemyDataBlock.AddBlock(enemy);
            break;
        // "group 5 30 31" adds block 5, named Group5, holding enemies 30 and 31.
        case "group": EnemyGroupDataBlock.AddBlock(new EnemyGroupDataBlock { persistentID = U(a[1]), name = "Group" + a[1], EnemyIDs = a.Skip(2).Select(U).ToList() }); break;
        case "layout": LevelLayoutDataBlock.AddBlock(new LevelLayoutDataBlock { persistentID = U(a[1]), name = a[2] }); break;
        case "asset": AssetAPI.RegisterAsset(a[1], EngineLoop.CreatePlaceholder(Path.GetFileNameWithoutExtension(a[1]), a.Skip(2))); break;
        case "assets": AssetAPI.RaiseAssetBundlesLoaded(); break;
        case "level": RundownManager.StartLevel(U(a[1])); break;
        case "cleanup": RundownManager.CleanupLevel(); break;
        case "door":
            // Words 1 to 3 pick the zone and 4 to 6 the position; the gate type defaults to Medium
            // and the last value to 0.
            LG_SecurityDoor.Place(Zone(a), V(a, 4), a.Length > 7 ? E<LG_GateType>(a[7]) : LG_GateType.Medium, a.Length > 8 ? F(a[8]) : 0f);
            break;
        case "item": CarryItemPickup_Core.Place(Zone(a), int.Parse(a[4]), V(a, 5)); break;
        // The item number indexes the array FindObjectsOfType returns.
        case "pickup": Item(a[1]).OnInteractionPickUp(player); Item(a[1]).OnSyncStateChange(ePickupItemStatus.PickedUp, false); break;
        case "drop": Item(a[1]).OnSyncStateChange(ePickupItemStatus.PlacedInLevel, false); break;
        case "checkpoint": CheckpointManager.CheckpointUsage++; break;
        // A position is read from words 2 to 4 only when the line has at least five words;
        // otherwise the enemy spawns at the origin.
        case "spawn": EnemyAllocator.Current.SpawnEnemy(U(a[1]), null, Agents.AgentMode.Agressive, a.Length > 4 ? V(a, 2) : Vector3.zero, Quaternion.identity, null, -1); break;
        // The optional second number picks which of the enemy's EAB_Birthing components to
        // trigger, the first by default.
        case "birth": Console.WriteLine($"[Host] Trigger returned {Enemy(a[1]).GetComponentsInChildren<EAB_Birthing>()[a.Length > 2 ? int.Parse(a[2]) : 0].Trigger()}"); break;
        case "wake": new ES_HibernateWakeUp { m_enemyAgent = Enemy(a[1]) }.Enter(); break;
        case "hit": new ES_Hitreact { m_enemyAgent = Enemy(a[1]) }.Enter(); break;
        case "kill": Enemy(a[1]).Kill(); break;
        case "event":
            var events = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> { JsonSerializer.Deserialize<WardenObjectiveEventData>(rest, eventJson) };
            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(events, eWardenObjectiveEventTrigger.None, true, 0f, null);
            break;
        case "player": player.transform.position = V(a, 1); break;
        case "immune": player.Damage.ToggleInfectionImmunity = a[1] == "on"; break;
        case "master": SNet.IsMaster = true; break;
        case "client": SNet.IsMaster = false; break;
        case "peer": NetworkAPI.DeliverSent(2); break;
        case "wait": EngineLoop.Run(F(a[1])); break;
        case "state": State(player); break;
        default: Console.WriteLine($"[Host] unknown command: {a[0]}"); break;
    }
}

// Enemies are listed by the spawn index that Enemy() and the enemy commands take.
void State(PlayerAgent player)
{
    for (int i = 0; i < EnemyAllocator.Current.Spawned.Count; i++)
    {
        EnemyAgent e = EnemyAllocator.Current.Spawned[i];
        Console.WriteLine($"enemy {i} id={e.EnemyDataID} name={e.name} alive={e.Alive}");
    }
    foreach (Animator animator in UnityEngine.Object.FindObjectsOfType<Animator>())
        Console.WriteLine($"animator {ObjectPath(animator.gameObject)} state={animator.StateName ?? "-"}");
    foreach (FogSphereAllocator s in FogSphereAllocator.Allocated)
        Console.WriteLine($"fog sphere centre={s.Position} radius={s.Radius:0.###} density={s.Density:0.######} intensity={s.Intensity:0.###}");
    Console.WriteLine($"player position={player.Position} infection={player.Damage.Infection:0.###}");
    Console.WriteLine("objects: " + string.Join(", ", EngineLoop.SceneObjects().Select(ObjectPath)));
}

// Builds the path from the root down, joined by '/'; only an object whose own active flag is off
// is marked inactive.
static string ObjectPath(GameObject go) => (go.transform.parent == null ? "" : ObjectPath(go.transform.parent.gameObject) + "/") + go.name + (go.activeSelf ? "" : " (inactive)");
static EnemyAgent Enemy(string n) => EnemyAllocator.Current.Spawned[int.Parse(n, CultureInfo.InvariantCulture)];
static LG_Zone Zone(string[] a) => LG_Zone.Get(E<eDimensionIndex>(a[1]), E<LG_LayerType>(a[2]), E<eLocalZoneIndex>(a[3]));
static CarryItemPickup_Core Item(string n) => UnityEngine.Object.FindObjectsOfType<CarryItemPickup_Core>()[int.Parse(n, CultureInfo.InvariantCulture)];
// Enum names match case-insensitively, so "reality" parses like "Reality".
static T E<T>(string s) where T : struct, Enum => Enum.Parse<T>(s, true);
// Numbers parse with the invariant culture, so a '.' decimal point works under any system locale.
static uint U(string s) => uint.Parse(s, CultureInfo.InvariantCulture);
static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));
