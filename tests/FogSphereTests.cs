/*
 * Checks the fog-sphere plugin through its load log, its per-layout entry lookup and the spheres
 * it allocates in built levels, read back from FogSphereAllocator.Allocated. Toggle events of type
 * 1001 go through the game's event entry point, mixed with ordinary events so the captured output
 * shows which ones reached the game. Entries are identified by the x of their sphere.
 */
using System;
using System.IO;
using System.Linq;
using FogSphere;
using GameData;
using Player;
using Xunit;
using static Tests.PluginsFixture;

namespace Tests;

[Collection("plugins")]
public class FogSphereTests
{
    private readonly PluginsFixture m_fixture;

    public FogSphereTests(PluginsFixture fixture) { m_fixture = fixture; }

    /// <summary>
    /// Layout 101 places its spheres at x of 0, 100, 200 and 300.
    /// </summary>
    private static float[] Centres() => FogSphereAllocator.Allocated.Select(s => s.Position.x).ToArray();

    private static FogSphereAllocator At(float x) => FogSphereAllocator.Allocated.Single(s => s.Position.x == x);

    /// <summary>
    /// Sends the events through the game's entry point with trigger None and returns what was
    /// printed, so tests can see which reached the game.
    /// </summary>
    private static string Events(params WardenObjectiveEventData[] events) => Capture(() =>
    {
        var list = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
        list.AddRange(events);
        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(list, eWardenObjectiveEventTrigger.None, true, 0f, null);
    });

    private static WardenObjectiveEventData Toggle(bool enabled, string filter) =>
        new WardenObjectiveEventData { Type = (eWardenObjectiveEventType)1001, Enabled = enabled, WorldEventObjectFilter = filter };

    [Fact]
    public void Load_ReadsEveryFileWithItsCountAndSkipsABrokenOne()
    {
        Assert.Contains("loaded a_main.json: layout=101 spheres=3", m_fixture.LoadLog);
        Assert.Contains("loaded d_pool.json: layout=103 spheres=5", m_fixture.LoadLog);
        Assert.Contains("[Error  :Fog Sphere] [FogSphere] skipped c_broken.json", m_fixture.LoadLog);
        Assert.Contains("config loaded: 3 file(s)", m_fixture.LoadLog);
    }

    [Fact]
    public void Load_WritesATemplateMatchingNoLevelIntoAnEmptyFolder()
    {
        string empty = Path.Combine(Path.GetTempPath(), "mods-tests-" + Guid.NewGuid().ToString("N"));
        // Points the custom path at a fresh empty folder; finally points it back and reloads so
        // later tests see the copied configs.
        MTFO.Managers.ConfigManager.CustomPath = empty;
        try
        {
            FogSphereConfig.Load();
            Assert.True(File.Exists(Path.Combine(empty, "DLXCustom", "FogSphere", "Template.json")));
            Assert.Empty(FogSphereConfig.ForLevel(101));
        }
        finally
        {
            MTFO.Managers.ConfigManager.CustomPath = m_fixture.CustomPath;
            FogSphereConfig.Load();
        }
    }

    [Fact]
    public void ForLevel_TakesEntriesByTheFilesLayoutOrTheirOwnList_InFileOrder()
    {
        // Layout 101 gets four entries though a_main.json holds three, and the entry at 300 also
        // serves layout 102.
        Assert.Equal(new float[] { 0, 100, 200, 300 }, FogSphereConfig.ForLevel(101).Select(e => e.Position.x));
        Assert.Equal(new float[] { 300, 400 }, FogSphereConfig.ForLevel(102).Select(e => e.Position.x));
        Assert.Empty(FogSphereConfig.ForLevel(999));
    }

    [Fact]
    public void LevelBuild_PlacesAnAllocatedSphereForEachEntryOfThatLevelOnly()
    {
        string log = InLevel(101, () => Assert.Equal(new float[] { 0, 100, 200, 300 }, Centres()));
        Assert.Contains("placed at (300.00, 0.00, 0.00) radius=3~3 density=0.00016~0.00016 intensity=2", log);
        Assert.DoesNotContain("(400.00", log);
    }

    [Fact]
    public void Animation_MovesBetweenMinAndMax_LoopRepeats_OneShotRestsAtMin_DurationZeroHoldsMax()
    {
        InLevel(101, () =>
        {
            Wait(0.5f);
            // Animated radii are compared to one decimal, the sphere at 0 to three: at 0.5 s the
            // one at 100 is near 3 and the one at 200 near 6, at 2 s near 6 and 2, and at 4.5 s
            // the one at 100 is back near 3 while 200 rests at 2.
            Assert.Equal(3f, At(100).Radius, 1);
            Assert.Equal(6f, At(200).Radius, 1);
            Assert.Equal(5f, At(0).Radius, 3);
            Wait(1.5f);
            Assert.Equal(6f, At(100).Radius, 1);
            Assert.Equal(2f, At(200).Radius, 3);
            Wait(2.5f);
            Assert.Equal(3f, At(100).Radius, 1);
            Assert.Equal(2f, At(200).Radius, 3);
        });
    }

    [Fact]
    public void Infection_GrowsInsideAnInfectingSphereUpToOne_NotOutsideNorWhenImmune()
    {
        PlayerAgent player = PlayerManager.GetLocalPlayerAgent();
        InLevel(101, () =>
        {
            player.Damage.Infection = 0f;
            player.transform.position = new UnityEngine.Vector3(1, 0, 0);
            Wait(1f);
            // Half a unit after 1 s inside the sphere at 0, then capped at 1 after two more
            // seconds.
            Assert.Equal(0.5f, player.Damage.Infection, 1);
            Wait(2f);
            Assert.Equal(1f, player.Damage.Infection);

            player.Damage.Infection = 0f;
            // One second immune, then one second in the sphere at 300, which is expected not to
            // infect, leaves the infection at 0.
            player.Damage.ToggleInfectionImmunity = true;
            Wait(1f);
            player.Damage.ToggleInfectionImmunity = false;
            player.transform.position = new UnityEngine.Vector3(300, 0, 0);
            Wait(1f);
            Assert.Equal(0f, player.Damage.Infection);
        });
    }

    [Fact]
    public void Event1001_SwitchesSpheresByFilterOrAll_AndOtherEventsStillReachTheGame()
    {
        InLevel(101, () =>
        {
            // Disabling filter a removes only the sphere at 0; event 5 reaches the game and the
            // toggle does not.
            string log = Events(Toggle(false, "a"), new WardenObjectiveEventData { Type = (eWardenObjectiveEventType)5 });
            Assert.Equal(new float[] { 100, 200, 300 }, Centres());
            Assert.Contains("[Game] event 5", log);
            Assert.DoesNotContain("[Game] event 1001", log);

            Events(Toggle(true, "a"));
            Assert.Equal(4, Centres().Length);
            // An empty or a null filter is expected to switch every sphere.
            Events(Toggle(false, ""));
            Assert.Empty(Centres());
            Events(Toggle(true, null));
            Assert.Equal(4, Centres().Length);
        });
    }

    [Fact]
    public void EventPrefix_RemovesEveryToggleFromTheList_AndKeepsTheRestInOrder()
    {
        InLevel(101, () =>
        {
            // Filter b is the sphere at 100; events 6 and 7 keep their order.
            string log = Events(new WardenObjectiveEventData { Type = (eWardenObjectiveEventType)6 }, Toggle(false, "a"),
                new WardenObjectiveEventData { Type = (eWardenObjectiveEventType)7 }, Toggle(false, "b"));
            Assert.Equal(new float[] { 200, 300 }, Centres());
            Assert.True(log.IndexOf("[Game] event 6") < log.IndexOf("[Game] event 7"));
            Assert.DoesNotContain("[Game] event 1001", log);
            Events(Toggle(true, ""));
        });
    }

    [Fact]
    public void Pool_EntriesBeyondItWaitForASlot_AndAreGivenUpAfterTenSeconds()
    {
        var blockers = new[] { new FogSphereAllocator(), new FogSphereAllocator() };
        foreach (var b in blockers) Assert.True(b.TryAllocate());
        string log = InLevel(103, () =>
        {
            Wait(1f);
            // x > 0 counts the level's spheres and leaves out the two blockers; two are placed
            // while both blockers hold slots, a third once one is freed.
            Assert.Equal(2, Centres().Count(x => x > 0));
            blockers[0].Deallocate();
            Wait(0.1f);
            Assert.Equal(3, Centres().Count(x => x > 0));
            Wait(9f);
        });
        blockers[1].Deallocate();
        Assert.Contains("sphere allocated on retry", log);
        // Five entries with three placed, so two are given up after the ten seconds.
        Assert.Contains("[Warning:Fog Sphere] [FogSphere] giving up on 2 sphere(s)", log);
    }

    [Fact]
    public void Cleanup_FreesEverySphere()
    {
        // Builds without InLevel so the cleanup can be checked on its own.
        RundownManager.StartLevel(101);
        Assert.Equal(4, FogSphereAllocator.Allocated.Count);
        RundownManager.CleanupLevel();
        Assert.Empty(FogSphereAllocator.Allocated);
    }
}
