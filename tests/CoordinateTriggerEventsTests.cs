/*
 * Drives the big-pickup trigger plugin through the shared fixture: it reads the log printed while
 * the plugins loaded, writes and deletes files in the trigger folder to force hot reloads, and
 * builds levels around carry items placed beforehand. Pickups and drops are simulated by calling
 * the item's hooks directly, and results are read by counting the game's event lines in captured
 * output. Tests that add a file delete it and wait until the spec count is back to three.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CoordinateTriggerEvents;
using GameData;
using LevelGeneration;
using Player;
using UnityEngine;
using Xunit;
using static Tests.PluginsFixture;

namespace Tests;

[Collection("plugins")]
public class CoordinateTriggerEventsTests
{
    private readonly PluginsFixture m_fixture;

    public CoordinateTriggerEventsTests(PluginsFixture fixture)
    {
        m_fixture = fixture;
        // Layout 302 is named L302 so the layout-matching test can match it by the lower-case name
        // l302.
        LevelLayoutDataBlock.AddBlock(new LevelLayoutDataBlock { persistentID = 302, name = "L302" });
    }

    private string Folder => Path.Combine(m_fixture.CustomPath, "GARROVELCustom", "BigPickupTriggers");

    /// <summary>
    /// Places a carry item in the given zone of the reality main layer; area and x decide its place
    /// in the order the selection test checks.
    /// </summary>
    private static CarryItemPickup_Core Item(int zone, int area, float x) =>
        CarryItemPickup_Core.Place(LG_Zone.Get(eDimensionIndex.Reality, LG_LayerType.MainLayer, (eLocalZoneIndex)zone), area, new Vector3(x, 0, 0));

    /// <summary>
    /// Reports the interaction with the local player and then the PickedUp sync state; Drop only
    /// reports PlacedInLevel.
    /// </summary>
    private static void PickUp(CarryItemPickup_Core item)
    {
        item.OnInteractionPickUp(PlayerManager.GetLocalPlayerAgent());
        item.OnSyncStateChange(ePickupItemStatus.PickedUp, false);
    }

    private static void Drop(CarryItemPickup_Core item) => item.OnSyncStateChange(ePickupItemStatus.PlacedInLevel, false);

    /// <summary>
    /// A prefix match, so lines carrying extra fields such as SoundID=5 still count for their type.
    /// </summary>
    private static int Count(string log, int type) => log.Split('\n').Count(l => l.StartsWith($"[Game] event {type}"));

    private static BigPickupSpec SpecOf(string file) => ConfigManager.Specs.Single(s => Path.GetFileName(s.FilePath) == file);

    /// <summary>Runs a frame, in which the ticker takes a reload the watcher handed over.</summary>
    private static bool ReloadedTo(int count)
    {
        // Each SpinUntil poll advances the engine by 0.02 s; without a frame the reload handed
        // over by the watcher never reaches Specs.
        Wait(0.02f);
        return ConfigManager.Specs.Count == count;
    }

    [Fact]
    public void Load_ReadsEveryFileButTemplates_WritesTheTemplate_AndSkipsABrokenFile()
    {
        // The fixture's load log is expected to name d_broken.json as a parse failure, yet three
        // configs still load and none comes from the written template.
        Assert.True(File.Exists(Path.Combine(Folder, "Template.json")));
        Assert.Contains("[BPT] config parse failed", m_fixture.LoadLog);
        Assert.Contains("d_broken.json", m_fixture.LoadLog);
        Assert.Contains("[BPT] configs loaded: 3", m_fixture.LoadLog);
        Assert.DoesNotContain(ConfigManager.Specs, s => s.FilePath.Contains("Template"));
    }

    [Fact]
    public void HotReload_ABurstOfSavesReloadsOnceAfterTheLast_ThenResetsTheWatcher()
    {
        string file = Path.Combine(Folder, "e_new.json");
        string log = Capture(() =>
        {
            for (int i = 0; i < 3; i++)
            {
                // Each save adds one more space, so every write changes the file's content.
                File.WriteAllText(file, "{ \"MainLevelLayout\": 306, \"BigPickupTriggers\": [ {}" + new string(' ', i) + "] }");
                Thread.Sleep(200);
            }
            // No frame runs meanwhile, so the specs that game code reads stay as they were.
            Thread.Sleep(1500);
            Assert.Equal(3, ConfigManager.Specs.Count);
            Assert.True(SpinWait.SpinUntil(() => ReloadedTo(4), 5000));
            // A pause after the first reload keeps the deletion apart from the burst, so it is
            // expected to log a reload line of its own.
            Thread.Sleep(1000);
            File.Delete(file);
            Assert.True(SpinWait.SpinUntil(() => ReloadedTo(3), 5000));
            Thread.Sleep(100);
        });
        // Two reload lines: one for the three saves together, one for the deletion.
        Assert.Equal(2, log.Split('\n').Count(l => l.Contains("[BPT] config changed, reloading")));
    }

    [Fact]
    public void Level_AnUnconfiguredLayoutLeavesTheModuleIdle_AConfiguredOneRegistersTheItems()
    {
        Item(1, 0, 0);
        string log = InLevel(399, () => { });
        Assert.Contains("[BPT] 本关无配置（layout=399 ），跳过", log);
        Item(1, 0, 0);
        Item(4, 0, 0);
        Assert.Contains("[BPT] build done scan: found=2", InLevel(301, () => { }));
    }

    [Fact]
    public void PickupAndDrop_FireTheirEventsOnce_AndTheirRepeatEventsEveryTime()
    {
        // With items at x=0 and x=5 in area 0 of zone 1, the x=5 item sits at index 1, the index
        // layout 301 selects according to the selection test.
        Item(1, 0, 0);
        CarryItemPickup_Core item = Item(1, 0, 5);
        string log = InLevel(301, () =>
        {
            // Lets the first poll see the item lying in the level; an item already held at that
            // poll fires no pickup events, as the once-flag test shows.
            Wait(0.3f);
            for (int i = 0; i < 2; i++)
            {
                PickUp(item);
                Wait(0.3f);
                Drop(item);
                Wait(0.3f);
            }
        });
        // The first type of each pair is expected once over the two cycles, the second on every
        // cycle.
        Assert.Equal(1, Count(log, 3011));
        Assert.Equal(2, Count(log, 3012));
        Assert.Contains("[Game] event 3012 SoundID=5", log);
        Assert.Equal((1, 2), (Count(log, 3021), Count(log, 3022)));
        Assert.Equal((1, 2), (Count(log, 3041), Count(log, 3042)));
    }

    [Fact]
    public void Loops_HeldLoopRunsEveryLoopTimeWhileHeld_PlacedLoopRunsOnceDroppedAfterAPickup()
    {
        Item(1, 0, 0);
        CarryItemPickup_Core item = Item(1, 0, 5);
        string held = "", placed = "";
        InLevel(301, () =>
        {
            Wait(2.5f);
            held = Capture(() =>
            {
                PickUp(item);
                Wait(3.6f);
            });
            // Held and placed runs are captured apart, so 3031 counts only the time held and 3043
            // only the time after the drop.
            placed = Capture(() =>
            {
                Drop(item);
                Wait(4.3f);
            });
        });
        Assert.Equal(4, Count(held, 3031));
        Assert.Equal(0, Count(held, 3043));
        Assert.Equal(3, Count(placed, 3043));
        Assert.Equal(0, Count(placed, 3031));
    }

    [Fact]
    public void TwoEntriesInOneFile_EachKeepsItsOwnState()
    {
        string file = Path.Combine(Folder, "f_two.json");
        File.WriteAllText(file, "{ \"MainLevelLayout\": 307, \"BigPickupTriggers\": [ " +
            "{ \"LocalIndex\": 1, \"TriggerMode\": { \"OnBigPickupPickup\": { \"Events\": [ { \"Type\": 3071 } ], \"RepeatEvents\": [ { \"Type\": 3073 } ] } } }, " +
            "{ \"LocalIndex\": 0, \"TriggerMode\": { \"OnBigPickupPickup\": { \"Events\": [ { \"Type\": 3072 } ] }, \"OnBigPickupDrop\": { \"Events\": [ { \"Type\": 3074 } ] } } } ] }");
        try
        {
            // Three loaded specs plus one for each of the file's two entries gives five, so each
            // entry becomes a spec of its own.
            Assert.True(SpinWait.SpinUntil(() => ReloadedTo(5), 5000));
            Thread.Sleep(100);
            CarryItemPickup_Core a = Item(1, 0, 0), b = Item(0, 0, 0);
            string log = InLevel(307, () =>
            {
                Wait(0.3f);
                PickUp(a);
                Wait(1f);
                Drop(a);
                Wait(1f);
                PickUp(b);
                Wait(0.3f);
            });
            // A's pickup fires 3071 and 3073, b's pickup fires 3072, and a's drop is not expected
            // to fire b's drop event 3074.
            Assert.Equal((1, 1, 1, 0), (Count(log, 3071), Count(log, 3072), Count(log, 3073), Count(log, 3074)));
        }
        finally
        {
            File.Delete(file);
            Assert.True(SpinWait.SpinUntil(() => ReloadedTo(3), 5000));
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void OnceFlags_AnItemHeldAtTheFirstPollFiresNoPickupEvents_AndNoPlacedLoopUntilPickedUpAgain()
    {
        Item(1, 0, 0);
        CarryItemPickup_Core item = Item(1, 0, 5);
        string log = InLevel(301, () =>
        {
            // Picked up before any frame runs, so the first poll already sees it held.
            PickUp(item);
            Wait(0.3f);
            Drop(item);
            Wait(3f);
        });
        Assert.Equal(0, Count(log, 3011));
        Assert.Equal(1, Count(log, 3021));
        Assert.Equal(0, Count(log, 3043));
    }

    [Fact]
    public void Selection_PicksTheZonesItemByInstanceIndex_InAreaThenPositionOrder_Clamped()
    {
        // Zone 1 ordered by area then x gives -3 and 5 in area 0, then -10 in area 1; index 1 is
        // the x=5 item, and total=3 leaves out the zone-2 item.
        Item(1, 1, -10);
        Item(1, 0, 5);
        Item(1, 0, -3);
        Item(2, 0, 0);
        string log = InLevel(301, () => Wait(0.3f));
        Assert.Contains("name=CarryItem_1 area=0 pos=(5.00, 0.00, 0.00) total=3 index=1", log);

        // Zone 2 now orders as 50 in area 0, then 1 and 9 in area 1, so index 2 is the x=9 item;
        // total=3 leaves out the zone-2 item of the earlier level.
        Item(2, 0, 50);
        Item(2, 1, 1);
        CarryItemPickup_Core last = Item(2, 1, 9);
        log = InLevel(303, () =>
        {
            Wait(0.3f);
            PickUp(last);
            Wait(0.3f);
        });
        Assert.Contains("name=CarryItem_2 area=1 pos=(9.00, 0.00, 0.00) total=3 index=2", log);
        Assert.Contains("[Game] event PlaySound WardenIntel=got it SoundID=3311", log);
    }

    [Fact]
    public void ExpeditionStart_ResetsThePerSpecState_SoTheEventsFireAgainNextLevel()
    {
        // Runs the same level twice; 3011 once in each run shows the once flags were reset in
        // between.
        for (int level = 0; level < 2; level++)
        {
            Item(1, 0, 0);
            CarryItemPickup_Core item = Item(1, 0, 5);
            string log = InLevel(301, () =>
            {
                Wait(0.3f);
                PickUp(item);
                Wait(0.3f);
            });
            Assert.Equal(1, Count(log, 3011));
        }
    }

    [Fact]
    public void ParseSpec_FallsBackOnMalformedFieldsAndSkipsNonObjects()
    {
        // The spec from c_lenient.json is expected to hold fallback values for its fields, with
        // the layout kept as the string 304.
        BigPickupSpec spec = SpecOf("c_lenient.json");
        Assert.Equal(eDimensionIndex.Reality, spec.DimensionIndex);
        Assert.Equal((LG_LayerType)7, spec.LayerType);
        Assert.Equal(eLocalZoneIndex.Zone_0, spec.LocalIndex);
        Assert.Equal(0, spec.InstanceIndex);
        Assert.Equal("", spec.WorldEventObjectFilter);
        Assert.Equal(new[] { "304" }, spec.MainLevelLayoutIDs);
        Assert.Null(spec.GetMode("OnBigPickupDrop"));
        Assert.Empty(spec.GetMode("OnBigPickupHeld").Events);
        Assert.Equal(0f, spec.GetMode("OnBigPickupHeld").LoopTime);
    }

    [Fact]
    public void LayoutMatching_TakesTheLayoutsNumberOrItsBlockName()
    {
        // Added straight to Specs instead of through a file, so no reload runs; the finally
        // removes it so later tests see three specs again.
        var named = new BigPickupSpec { FilePath = "named" };
        named.MainLevelLayoutIDs.Add("l302");
        ConfigManager.Specs.Add(named);
        try
        {
            Assert.Contains("[BPT] build done scan", InLevel(302, () => { }));
            // 303x is neither the number 302 nor the block's name, so layout 302 becomes
            // unconfigured.
            named.MainLevelLayoutIDs[0] = "303x";
            Assert.Contains("本关无配置", InLevel(302, () => { }));
        }
        finally { ConfigManager.Specs.Remove(named); }
    }
}
