/*
 * Tests the security-door barrier plugin in built levels: the constructor registers placeholder
 * medium and small barrier prefabs, tests place doors in zones before building, and barriers are
 * then found in the scene by the name SDB_ plus their spec id and checked by transform or animator
 * state. Toggle events of type 1002 are written as JSON and deserialized into the game's event
 * data. The load test edits SecDoorBarrier.json and restores and reloads it in finally.
 */
using System.IO;
using System.Linq;
using GameData;
using GTFO.API;
using LevelGeneration;
using SecDoorBarrier;
using UnityEngine;
using Xunit;
using static Tests.PluginsFixture;

namespace Tests;

[Collection("plugins")]
public class SecDoorBarrierTests
{
    private const string PrefabM = "Assets/Bundle/CustomBarrier/DLXBarrier_M.prefab";
    private const string PrefabS = "Assets/Bundle/CustomBarrier/DLXBarrier_S.prefab";

    private readonly PluginsFixture m_fixture;

    public SecDoorBarrierTests(PluginsFixture fixture)
    {
        m_fixture = fixture;
        LevelLayoutDataBlock.AddBlock(new LevelLayoutDataBlock { persistentID = 202, name = "L202" });
        // Registered only when no prefab is loaded, so a test after the fallback test, which
        // destroys the medium prefab, gets a fresh placeholder; the glow child marks the small
        // prefab.
        if (AssetAPI.GetLoadedAsset<GameObject>(PrefabM) == null)
            AssetAPI.RegisterAsset(PrefabM, EngineLoop.CreatePlaceholder("DLXBarrier_M", new[] { "frame" }));
        if (AssetAPI.GetLoadedAsset<GameObject>(PrefabS) == null)
            AssetAPI.RegisterAsset(PrefabS, EngineLoop.CreatePlaceholder("DLXBarrier_S", new[] { "frame", "glow" }));
    }

    private static LG_SecurityDoor Door(int zone, float x, float z, LG_GateType type = LG_GateType.Medium, float yaw = 0f) =>
        LG_SecurityDoor.Place(LG_Zone.Get(eDimensionIndex.Reality, LG_LayerType.MainLayer, (eLocalZoneIndex)zone), new Vector3(x, 0, z), type, yaw);

    /// <summary>Zone 1: a medium door at x=-5 and a small one turned 90 at x=10; zone 3: one door; zone 0: one door.</summary>
    private static void Doors()
    {
        Door(1, 10, 0, LG_GateType.Small, 90);
        Door(1, -5, 0);
        Door(3, 0, 7);
        Door(0, 0, 0);
    }

    /// <summary>
    /// Finds the barrier of a spec id in the scene by name, or null if none spawned.
    /// </summary>
    private static GameObject Barrier(string id) => GameObject("SDB_" + id);

    private static GameObject GameObject(string name) => EngineLoop.SceneObjects().FirstOrDefault(g => g.name == name);

    /// <summary>
    /// Null until the animator has played a state, which the delay test relies on.
    /// </summary>
    private static string StateOf(string id) => Barrier(id).GetComponent<Animator>().StateName;

    private static string Event(string json) => Capture(() =>
    {
        // IncludeFields and the string enum converter let the JSON fill the game's event fields.
        var e = System.Text.Json.JsonSerializer.Deserialize<WardenObjectiveEventData>(json, new System.Text.Json.JsonSerializerOptions
        {
            IncludeFields = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        });
        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData> { e },
            eWardenObjectiveEventTrigger.None, true, 0f, null);
    });

    [Fact]
    public void Load_ReadsTheFile_WritesATemplateWhenMissing_AndAssetsLoadAgainWhenNoSpecLoaded()
    {
        Assert.Contains("[SDB] 配置已加载：4 条", m_fixture.LoadLog);
        string file = Path.Combine(m_fixture.CustomPath, "DLXCustom", "SecDoorBarrier", "SecDoorBarrier.json");
        string original = File.ReadAllText(file);
        try
        {
            File.Delete(file);
            // A missing file is rewritten with a one-spec default; a zone name the enum lacks
            // fails the whole load and leaves no specs.
            Assert.Contains("已生成默认配置", Capture(ConfigManager.LoadOrCreate));
            Assert.Single(ConfigManager.Specs);
            File.WriteAllText(file, "[ { \"LocalIndex\": \"NoSuchZone\" } ]");
            Assert.Contains("[Error  :Security Door Barrier] [SDB] 配置加载失败", Capture(ConfigManager.LoadOrCreate));
            Assert.Empty(ConfigManager.Specs);
            File.WriteAllText(file, original);
            // With no spec loaded, the asset-bundles event is expected to load the restored file
            // again.
            Capture(AssetAPI.RaiseAssetBundlesLoaded);
            Assert.Equal(4, ConfigManager.Specs.Count);
        }
        finally
        {
            File.WriteAllText(file, original);
            Capture(ConfigManager.LoadOrCreate);
        }
    }

    [Fact]
    public void Spawn_PutsEachMatchingSpecsBarrierOnItsDoor_ByLayoutNumberStringOrName()
    {
        Doors();
        string log = InLevel(201, () =>
        {
            GameObject b1 = Barrier("b1");
            Assert.NotNull(b1.transform.Find("glow"));
            // b1 uses the small prefab on the door at x=10 turned 90 and lands at x=11; on the
            // unturned door in layout 202 it lands at z=1, so its offset follows the door's yaw.
            Assert.Equal(new Vector3(11, 0, 0).ToString(), b1.transform.position.ToString());
            Assert.Equal(180f, b1.transform.eulerAngles.y, 2);
            Assert.Equal(2f, b1.transform.localScale.x);
            Assert.Null(Barrier("b2").transform.Find("glow"));
            Assert.Equal(7f, Barrier("b2").transform.position.z);
            Assert.Null(Barrier("b4"));
        });
        // b3 is logged as having no matching door.
        Assert.Contains("[SDB] door[3]", log);
        Assert.Contains("[SDB] b3: 没有匹配的门", log);

        Door(1, 10, 0, LG_GateType.Small);
        InLevel(202, () =>
        {
            Assert.Equal(new Vector3(10, 0, 1).ToString(), Barrier("b1").transform.position.ToString());
            Assert.Null(Barrier("b2"));
        });
    }

    [Fact]
    public void ZoneMatching_PrefersTheZoneTheDoorLeadsInto_AndFallsBackToTheZoneItLeadsFrom()
    {
        LG_Gate fromOnly = Door(1, 0, 0).Gate;
        // This door now only leads from zone 1; the zone-3 door below leads into zone 3 from zone
        // 1.
        fromOnly.m_linksFrom = fromOnly.m_linksTo;
        fromOnly.m_linksTo = null;
        LG_Gate intoOther = Door(3, 5, 0).Gate;
        intoOther.m_linksFrom = LG_Zone.Get(eDimensionIndex.Reality, LG_LayerType.MainLayer, eLocalZoneIndex.Zone_1).Area(0);
        InLevel(201, () =>
        {
            // b1 falls back to the door leading from zone 1, while b2 takes the door into zone 3.
            Assert.Equal(0f, Barrier("b1").transform.position.x);
            Assert.Equal(5f, Barrier("b2").transform.position.x);
        });
    }

    [Fact]
    public void Event1002_PlaysOffingOrOnOnTheBarriersOfThatFilterOrAll_AndOtherEventsReachTheGame()
    {
        Doors();
        InLevel(201, () =>
        {
            // Filter B1 is expected to reach b1 despite its case and to leave b2 untouched.
            Event("{\"Type\":1002,\"Enabled\":false,\"WorldEventObjectFilter\":\"B1\"}");
            Assert.Equal("DLXBarrier_S_Offing", StateOf("b1"));
            Assert.Null(StateOf("b2"));
            Event("{\"Type\":1002,\"Enabled\":true,\"WorldEventObjectFilter\":\"\"}");
            Assert.Equal("DLXBarrier_S_On", StateOf("b1"));
            Assert.Equal("DLXBarrier_M_On", StateOf("b2"));
            // A type-4 event with b1's filter goes to the game and leaves b1 on.
            string log = Event("{\"Type\":4,\"Enabled\":false,\"WorldEventObjectFilter\":\"b1\"}");
            Assert.Contains("[Game] event 4 WorldEventObjectFilter=b1", log);
            Assert.Equal("DLXBarrier_S_On", StateOf("b1"));
        });
    }

    [Fact]
    public void Delay_TogglesAfterTheDelay_ACheckpointCancelsIt_AFalseConditionSkipsIt()
    {
        Doors();
        InLevel(201, () =>
        {
            Event("{\"Type\":1002,\"Enabled\":false,\"WorldEventObjectFilter\":\"b2\",\"Delay\":3}");
            // Nothing at 2.9 s, Offing by 3.1 s for a 3 s delay.
            Wait(2.9f);
            Assert.Null(StateOf("b2"));
            Wait(0.2f);
            Assert.Equal("DLXBarrier_M_Offing", StateOf("b2"));

            Event("{\"Type\":1002,\"Enabled\":true,\"WorldEventObjectFilter\":\"b2\",\"Delay\":3}");
            Wait(1f);
            // Raising the checkpoint count during the delay is expected to cancel the pending
            // toggle.
            CheckpointManager.CheckpointUsage++;
            string log = Capture(() => Wait(3f));
            Assert.Contains("延迟事件因检查点重载取消", log);
            Assert.Equal("DLXBarrier_M_Offing", StateOf("b2"));

            // A condition that does not hold skips the event.
            log = Event("{\"Type\":1002,\"Enabled\":true,\"WorldEventObjectFilter\":\"b2\",\"Condition\":{\"ConditionIndex\":3,\"IsTrue\":true}}");
            Assert.Contains("事件条件不满足，跳过", log);
            Assert.Equal("DLXBarrier_M_Offing", StateOf("b2"));
        });
    }

    [Fact]
    public void Report_LogsTheAnimatorStateAndVisibleRenderersOnce_OneAndAHalfSecondsAfterTheFirstFrame()
    {
        Doors();
        string log = InLevel(201, () =>
        {
            Wait(1.4f);
            // No report by 1.5 s of frames; exactly one b1 line is expected during the following 3
            // s.
            Assert.DoesNotContain("1.5s:", Capture(() => Wait(0.1f)));
            Wait(3f);
        });
        Assert.Single(log.Split('\n'), l => l.Contains("[SDB] b1 1.5s: state=00000000") && l.Contains("visible=2/2"));
    }

    [Fact]
    public void Cleanup_DestroysTheBarriers_AndTheNextLevelSpawnsThemAgain()
    {
        Doors();
        GameObject first = null;
        InLevel(201, () => first = Barrier("b1"));
        // == is used so the destroyed barrier compares equal to null; doors are placed again
        // before the second level.
        Assert.True(first == null);
        Assert.Null(Barrier("b1"));
        Doors();
        InLevel(201, () => Assert.NotNull(Barrier("b1")));
    }

    [Fact]
    public void PrefabFallback_TriesTheBarrierBundlesUnderBepInEx_WhenAssetApiHasNoPrefab()
    {
        // Destroys the medium prefab and registers null in its place, so only the bundle file
        // under the fixture's BepInEx root is left to try.
        Object.Destroy(AssetAPI.GetLoadedAsset<GameObject>(PrefabM));
        AssetAPI.RegisterAsset(PrefabM, null);
        Doors();
        string log = InLevel(201, () => Assert.Null(Barrier("b2")));
        Assert.Contains("[Game] AssetBundle.LoadFromFile(" + Path.Combine(m_fixture.CustomPath, "BepInEx", "Assets", "AssetBundles", "barriers.bundle"), log);
        Assert.Contains("[Warning:Security Door Barrier] [SDB] 取不到 prefab: " + PrefabM, log);
    }
}
