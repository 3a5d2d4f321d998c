/*
 * Tests for the VenusRose mod, which attaches a flower manager to a rose under an enemy model and
 * drives it by level, enemy state and network packets. Each test loads a flower prefab and spawns
 * enemies inside a level through the statically imported fixture helpers. It then enters wake,
 * hit-react or death, or delivers sent packets. Checks read the captured log text, the flower
 * animator's state name or which components exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Enemies;
using GameData;
using GTFO.API;
using SNetwork;
using UnityEngine;
using VenusRose;
using Xunit;
using static Tests.PluginsFixture;

namespace Tests;

/// <summary>
/// Tests in one xUnit collection run one after another and share the fixture, which matters because
/// they change static state such as the loaded profiles, the config path and SNet.IsMaster.
/// </summary>
[Collection("plugins")]
public class VenusRoseTests
{
    /// <summary>
    /// Asset key under which every test registers, replaces or nulls the flower prefab.
    /// </summary>
    private const string Flower = "Assets/Bundle/Enemies/flower.prefab";

    private readonly PluginsFixture m_fixture;

    public VenusRoseTests(PluginsFixture fixture)
    {
        m_fixture = fixture;
        // xUnit builds a new instance for each test, so enemy blocks 10, 11 and 12 are added again
        // before every test and spawned ids resolve to data.
        foreach (uint id in new uint[] { 10, 11, 12 }) EnemyDataBlock.AddBlock(new EnemyDataBlock { persistentID = id, name = "Enemy" + id });
    }

    /// <summary>Loads a flower prefab whose rose sits below a stem, as the game's bundles would.</summary>
    private static string LoadFlower() => Capture(() =>
    {
        // The rose is nested under "stem" rather than at the root, so lookups must search at any
        // depth; the tentacle sibling is what the tentacle test toggles.
        AssetAPI.RegisterAsset(Flower, EngineLoop.CreatePlaceholder("flower", new[] { "stem/rose", "stem/tentacle" }));
        // The mod reacts to this event, which is when the "Manager attached" message is written.
        AssetAPI.RaiseAssetBundlesLoaded();
    });

    /// <summary>
    /// The true argument includes inactive children, so a hidden flower is still found.
    /// </summary>
    private static Animator FlowerOf(EnemyAgent enemy) => enemy.GetComponentInChildren<Animator>(true);

    private static string Wake(EnemyAgent enemy) => Capture(() => new ES_HibernateWakeUp { m_enemyAgent = enemy }.Enter());

    [Fact]
    public void Load_ReadsTheProfilesAndLogsThem()
    {
        // The fixture's config holds six profiles: #0 targets enemy 10 on level 110 with two wake
        // events and one death event, and #5 names no enemy.
        Assert.Contains("BOSS_VenusWeed.json (profiles=6)", m_fixture.LoadLog);
        Assert.Contains("#0: enemy=10, enabled=True, levels=[110], wake=2, death=1", m_fixture.LoadLog);
        Assert.Contains("#5: enemy=unset", m_fixture.LoadLog);
    }

    [Fact]
    public void Load_WritesATemplate_WarnsWhenNoProfileNamesALevel_AndReadsASingleObject()
    {
        // A fresh temp folder holds no config, so the first Load has to create the file itself.
        string dir = Path.Combine(Path.GetTempPath(), "mods-tests-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(dir, "DLXCustom", "EnemyAbilities", "BOSS_VenusWeed.json");
        MTFO.Managers.ConfigManager.CustomPath = dir;
        try
        {
            // The written template names no level in any profile, which triggers the warning.
            string log = Capture(RoseConfig.Load);
            Assert.True(File.Exists(file));
            Assert.Contains("WARNING: all profiles have empty LevelLayoutData", log);
            // A lone object rather than an array is still read, as one profile.
            File.WriteAllText(file, "{ \"EnemyPersistentID\": 99, \"LevelLayoutData\": [ 1 ] }");
            log = Capture(RoseConfig.Load);
            Assert.Contains("(profiles=1)", log);
            Assert.DoesNotContain("WARNING", log);
            Assert.Equal(99u, RoseConfig.Profiles[0].EnemyPersistentID);
        }
        finally
        {
            // Restoring the fixture path and reloading puts back the six profiles that later tests
            // expect.
            MTFO.Managers.ConfigManager.CustomPath = m_fixture.CustomPath;
            Capture(RoseConfig.Load);
        }
    }

    [Fact]
    public void HotReload_SavingTheFileReloadsTheProfiles()
    {
        string file = Path.Combine(m_fixture.CustomPath, "DLXCustom", "EnemyAbilities", "BOSS_VenusWeed.json");
        string original = File.ReadAllText(file);
        Capture(() =>
        {
            // Saving a one-profile file should be picked up by the watcher within five seconds
            // without calling Load.
            File.WriteAllText(file, "[ { \"EnemyPersistentID\": 10, \"LevelLayoutData\": [ 110 ] } ]");
            Assert.True(SpinWait.SpinUntil(() => RoseConfig.Profiles.Count == 1, 5000));
            // The original text is written back and awaited so the shared six-profile state is
            // back before other tests run.
            File.WriteAllText(file, original);
            Assert.True(SpinWait.SpinUntil(() => RoseConfig.Profiles.Count == 6, 5000));
            SettleWatchers();
        });
    }

    [Fact]
    public void Prefab_AssetsAddTheManagerToTheRoseAtAnyDepth_AndAMissingPrefabOrChildIsLogged()
    {
        string log = Capture(() =>
        {
            // A null asset gives the "prefab not found" error, and a prefab with only "petal"
            // gives the missing-child message.
            AssetAPI.RegisterAsset(Flower, null);
            AssetAPI.RaiseAssetBundlesLoaded();
            AssetAPI.RegisterAsset(Flower, EngineLoop.CreatePlaceholder("flower", new[] { "petal" }));
            AssetAPI.RaiseAssetBundlesLoaded();
        });
        Assert.Contains("[Error  :Venus Rose] [VenusRose] prefab not found: " + Flower, log);
        Assert.Contains("child 'rose' not found under flower.prefab", log);

        Assert.Contains("Manager attached to rose prefab.", LoadFlower());
        GameObject prefab = AssetAPI.GetLoadedAsset<GameObject>(Flower);
        // Exactly one manager, placed on "rose" itself and not on the root or stem.
        Assert.Single(prefab.GetComponentsInChildren<Manager_VenusRose>(true));
        Assert.Equal("rose", prefab.GetComponentInChildren<Manager_VenusRose>(true).name);
    }

    [Fact]
    public void EnemySetup_GivesAMatchingEnemyExactlyOneManager_AndOthersNone()
    {
        LoadFlower();
        InLevel(110, () =>
        {
            // Enemy 10 on level 110 matches two profiles; enemy 12 matches none, and level 111
            // gives enemy 10 none.
            Assert.Single(Spawn(10).GetComponentsInChildren<Manager_VenusRose>(true));
            Assert.Equal(2, Manager_VenusRose.FindFor(EnemyAllocator.Current.Spawned[0]).Profiles.Count);
            Assert.Empty(Spawn(12).GetComponentsInChildren<Manager_VenusRose>(true));
        });
        InLevel(111, () => Assert.Empty(Spawn(10).GetComponentsInChildren<Manager_VenusRose>(true)));
    }

    [Fact]
    public void EnemySetup_BindsTheManagerThatComesWithTheEnemysModel()
    {
        LoadFlower();
        // With the flower as the enemy's model, the manager arrives with the model; the check
        // makes sure setup binds it instead of adding a second one.
        EnemyDataBlock.AddBlock(new EnemyDataBlock { persistentID = 10, name = "Enemy10", ModelPrefab = Flower });
        InLevel(110, () =>
        {
            EnemyAgent enemy = Spawn(10);
            Assert.Single(enemy.GetComponentsInChildren<Manager_VenusRose>(true));
            Wake(enemy);
            Assert.Equal("Open", FlowerOf(enemy).StateName);
        });
    }

    [Fact]
    public void EnsureFor_FallsBackToARoseInTheEnemysOwnModel()
    {
        InLevel(110, () =>
        {
            // With no flower prefab nothing comes with the model, so FindFor is null until wake,
            // which finds the child named "Rose" and attaches the manager there.
            AssetAPI.RegisterAsset(Flower, null);
            EnemyAgent enemy = Spawn(10);
            Assert.Null(Manager_VenusRose.FindFor(enemy));
            var rose = new GameObject("Rose");
            rose.transform.SetParent(enemy.transform);
            Wake(enemy);
            Assert.NotNull(rose.GetComponent<Manager_VenusRose>());
            Assert.Equal(2, rose.GetComponent<Manager_VenusRose>().Profiles.Count);
        });
    }

    [Fact]
    public void Wake_OpensTheFlowerAndFiresTheMergedWakeEventsInProfileOrder_NoneAsClient()
    {
        LoadFlower();
        InLevel(110, () =>
        {
            EnemyAgent enemy = Spawn(10);
            string log = Wake(enemy);
            Assert.Equal("Open", FlowerOf(enemy).StateName);
            // Profile order means the sound event comes before event 5, which comes before event
            // 7; the log is passed as the failure message.
            int sound = log.IndexOf("[Game] event PlaySound Trigger=OnStart SoundID=11");
            int five = log.IndexOf("[Game] event 5 Trigger=OnStart WorldEventObjectFilter=w");
            Assert.True(sound >= 0 && sound < five && five < log.IndexOf("[Game] event 7"), log);

            // A client fires no wake events; the finally block puts master back because the flag
            // is static.
            SNet.IsMaster = false;
            try { Assert.DoesNotContain("[Game] event", Wake(enemy)); }
            finally { SNet.IsMaster = true; }
        });
    }

    [Fact]
    public void Hit_ClosesTheFlower()
    {
        LoadFlower();
        InLevel(110, () =>
        {
            EnemyAgent enemy = Spawn(10);
            Wake(enemy);
            Capture(() => new ES_Hitreact { m_enemyAgent = enemy }.Enter());
            Assert.Equal("Close", FlowerOf(enemy).StateName);
        });
    }

    [Fact]
    public void Death_FiresTheDeathEventsOnce()
    {
        LoadFlower();
        string log = InLevel(110, () =>
        {
            Spawn(10).Kill();
            // The half-second wait leaves room for a repeat, so the count proves event 6 fires
            // exactly once.
            Wait(0.5f);
        });
        Assert.Single(log.Split('\n'), l => l.StartsWith("[Game] event 6"));
    }

    [Fact]
    public void Sync_DeliveredPacketsMakeTheReceivingManagerPlayTheSentState()
    {
        LoadFlower();
        InLevel(110, () =>
        {
            EnemyAgent enemy = Spawn(10);
            Wake(enemy);
            // Resetting to Idle means an "Open" state afterwards can only come from the delivered
            // packet, not from the earlier wake.
            FlowerOf(enemy).Play(Animator.StringToHash("Idle"), 0, 0f);
            // The 2 passed here appears as the player number in the log.
            string log = Capture(() => NetworkAPI.DeliverSent(2));
            Assert.Equal("Open", FlowerOf(enemy).StateName);
            Assert.Contains("flower opened by player 2", log);
        });
    }

    [Fact]
    public void Tentacles_ShowOnlyWhenAProfileSetsShowTentacles()
    {
        LoadFlower();
        InLevel(110, () =>
        {
            Transform Tentacle(EnemyAgent e) => e.GetComponentsInChildren<Transform>(true).Single(t => t.name == "tentacle");
            // Profiles for enemy 10 set ShowTentacles and the one for enemy 11 does not.
            Assert.True(Tentacle(Spawn(10)).gameObject.activeSelf);
            Assert.False(Tentacle(Spawn(11)).gameObject.activeSelf);
        });
    }

    [Fact]
    public void Cleanup_RemovesTheFlowersAndForgetsTheManagers()
    {
        LoadFlower();
        InLevel(110, () =>
        {
            EnemyAgent enemy = Spawn(10);
            Wake(enemy);
            GameObject flower = FlowerOf(enemy).gameObject;
            LevelAPI.RaiseLevelCleanup();
            // Unity's == reports a destroyed object as null: cleanup removes the flower but leaves
            // the enemy.
            Assert.True(flower == null);
            Assert.False(enemy == null);
            enemy.Kill();
            // Packets are still received after cleanup, but the forgotten manager neither opens
            // nor fires events.
            string log = Capture(() => { Wait(0.1f); NetworkAPI.DeliverSent(2); });
            Assert.Contains("[Game] received", log);
            Assert.DoesNotContain("flower opened", log);
            Assert.DoesNotContain("[Game] event", log);
        });
        // The next level gets a fresh manager, so cleanup does not stop later setup.
        InLevel(110, () => Assert.Single(Spawn(10).GetComponentsInChildren<Manager_VenusRose>(true)));
    }

    [Fact]
    public void ResolveAll_MatchesEnabledProfilesOfThatEnemyForTheActiveLevel()
    {
        // Outside a level no profile resolves, whatever the enemy.
        Assert.Empty(RoseConfig.ResolveAll(10));
        InLevel(110, () =>
        {
            Assert.Equal(2, RoseConfig.ResolveAll(10).Count);
            Assert.Single(RoseConfig.ResolveAll(11));
            Assert.Empty(RoseConfig.ResolveAll(12));
            Assert.Empty(RoseConfig.ResolveAll(0));
        });
        InLevel(111, () => Assert.Empty(RoseConfig.ResolveAll(10)));
    }

    [Fact]
    public void ToEvent_WritesOptionalFieldsOnlyWhenSet_AndFallsBackOnUnknownEnums()
    {
        // Unknown type and trigger fall back to None and OnStart; a blank DimensionIndex and an
        // empty AchievementKey are left out. LocalIndex is trimmed and capitalised, and the
        // position is printed with two decimals.
        var profile = new RoseConfigFile
        {
            WakeEvents = new List<EventDef>
            {
                new EventDef { Type = "nonsense", Trigger = "bogus", Count = 3, DimensionIndex = " ", LocalIndex = " zone_1 ", WardenIntel = "Intel", Position = new PosDef { x = 1, y = 2, z = 3 } },
                new EventDef { Type = "playsound", Layer = "NoSuchLayer", AchievementKey = "", ChainPuzzle = 4, UseStaticBioscanPoints = true },
            }
        };
        string log = Capture(() => RoseConfig.RunWake(new List<RoseConfigFile> { profile }));
        Assert.Contains("[Game] event None Trigger=OnStart LocalIndex=Zone_1 WardenIntel=Intel Count=3 Position=(1.00, 2.00, 3.00)\n", log);
        Assert.Contains("[Game] event PlaySound Trigger=OnStart ChainPuzzle=4 UseStaticBioscanPoints=True\n", log);
        // Type names match without regard to case ("playsound" becomes PlaySound); unknown names
        // log a warning naming the fallback.
        Assert.Contains("unknown eWardenObjectiveEventType: 'nonsense', using None", log);
        Assert.Contains("unknown LG_LayerType: 'NoSuchLayer', using MainLayer", log);
    }
}
