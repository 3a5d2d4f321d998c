/*
 * Tests the birthing-ability plugin: the constructor registers enemies carrying a birthing
 * ability, their child enemies and groups, then raises the asset-bundles-loaded event so the
 * plugin sees them. Tests that rewrite EABBirthing.json restore it in finally, wait out the folder
 * watchers and reload, so each test starts from the original two specs. Level tests spawn a mother
 * with the fixture's Spawn, trigger its ability directly and count spawned enemies by data ID.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Agents;
using EABBirthing;
using Enemies;
using GameData;
using GTFO.API;
using Xunit;
using static Tests.PluginsFixture;

namespace Tests;

[Collection("plugins")]
public class EABBirthingTests
{
    private readonly PluginsFixture m_fixture;

    public EABBirthingTests(PluginsFixture fixture)
    {
        m_fixture = fixture;
        // Five enemies share one birthing ability with cooldown 7 and group 40; the tests tell
        // them apart by ID and name, and Queen_Cocoon checks that names match only in full.
        Enemy(20, "Mother");
        Enemy(21, "Queen");
        Enemy(22, "Tuned");
        Enemy(23, "Plain");
        Enemy(24, "Queen_Cocoon");
        // Group 40 holds one enemy 30 and group 41 two enemies 31: an unmatched birth of Plain is
        // expected to spawn one 30, a redirect to group 41 two 31s.
        EnemyDataBlock.AddBlock(new EnemyDataBlock { persistentID = 30, name = "Child" });
        EnemyDataBlock.AddBlock(new EnemyDataBlock { persistentID = 31, name = "Big" });
        EnemyGroupDataBlock.AddBlock(new EnemyGroupDataBlock { persistentID = 40, EnemyIDs = { 30 } });
        EnemyGroupDataBlock.AddBlock(new EnemyGroupDataBlock { persistentID = 41, EnemyIDs = { 31, 31 } });
        // The blocks are added after the plugins loaded, so the event is raised again for the
        // cooldown test to find these blocks tuned; Capture keeps its output out of the test run.
        Capture(AssetAPI.RaiseAssetBundlesLoaded);
    }

    private static void Enemy(uint id, string name)
    {
        var block = new EnemyDataBlock { persistentID = id, name = name };
        block.AI_Abilities.Add(new AbilityData { AbilityPrefab = "EAB_Birthing", AbilityType = AgentAbility.ShooterCharge, Cooldown = 7, GroupData = 40 });
        EnemyDataBlock.AddBlock(block);
    }

    /// <summary>
    /// Named File, this property hides System.IO.File inside the class, which is why the tests
    /// spell out System.IO.File.
    /// </summary>
    private static string File => Path.Combine(MTFO.Managers.ConfigManager.CustomPath, "DLXCustom", "EnemyAbilities", "EABBirthing.json");

    private static bool Birth(EnemyAgent mother) => mother.GetComponentInChildren<EAB_Birthing>().Trigger();

    /// <summary>
    /// Counts every spawned enemy with that data ID, mothers included if the ID matches.
    /// </summary>
    private static int Spawned(uint id) => EnemyAllocator.Current.Spawned.Count(e => e.EnemyDataID == id);

    [Fact]
    public void Load_ReadsAnArrayOrOneObject_WritesATemplate_AndSkipsSpecsWithoutTargetsOrDisabled()
    {
        Assert.Contains("[EAB] EABBirthing.json：数组模式，加载 2/4 条", m_fixture.LoadLog);
        Assert.Contains("[EAB] EABBirthing.json[2]：TargetEnemies 为空，跳过", m_fixture.LoadLog);
        Assert.Contains("[EAB] EABBirthing.json[3]：Enabled=false，跳过", m_fixture.LoadLog);
        string original = System.IO.File.ReadAllText(File);
        try
        {
            System.IO.File.Delete(File);
            // With the file gone, LoadOrCreate is expected to write a default config that yields
            // no specs; a single object instead of an array then loads as one spec.
            Assert.Contains("已生成默认配置", Capture(ConfigManager.LoadOrCreate));
            Assert.Empty(ConfigManager.Specs);
            System.IO.File.WriteAllText(File, "{ \"TargetEnemies\": [ 23 ] }");
            Assert.Contains("[EAB] EABBirthing.json：已加载", Capture(ConfigManager.LoadOrCreate));
            Assert.Single(ConfigManager.Specs);
        }
        finally
        {
            // Restores the file, waits out both folder watchers, then reloads directly so the next
            // test starts from the original two specs.
            System.IO.File.WriteAllText(File, original);
            SettleWatchers();
            Capture(ConfigManager.LoadOrCreate);
        }
    }

    [Fact]
    public void HotReload_ABurstOfSavesReloadsOnce()
    {
        string original = System.IO.File.ReadAllText(File);
        string log = Capture(() =>
        {
            for (int i = 0; i < 3; i++)
            {
                // Each save appends one more space, keeping the two specs while changing the
                // content; saves 200 ms apart fall inside the 800 ms debounce, so one reload line
                // is expected.
                System.IO.File.WriteAllText(File, original + new string(' ', i + 1));
                Thread.Sleep(200);
            }
            SettleWatchers();
        });
        Assert.Single(log.Split('\n'), l => l.Contains("[EAB] 配置变化，重新加载"));
        Assert.Equal(2, ConfigManager.Specs.Count);
    }

    [Fact]
    public void CooldownTuning_MatchingEnemiesBirthingsTakeTheCooldown_ByIdOrExactName_NegativeLeavesIt()
    {
        float Cooldown(uint id) => EnemyDataBlock.GetBlock(id).AI_Abilities[0].Cooldown;
        // Mother and Queen match and take 5; Tuned and Queen_Cocoon keep the 7 set by Enemy.
        Assert.Equal(5f, Cooldown(20));
        Assert.Equal(5f, Cooldown(21));
        Assert.Equal(7f, Cooldown(22));
        Assert.Equal(7f, Cooldown(24));
        Assert.Contains("[EAB] 候选敌人 3 个", Capture(AssetAPI.RaiseAssetBundlesLoaded));
    }

    [Fact]
    public void Gate_ABirthingOnCooldownRefusesTheTriggerAndStartsNoBirth()
    {
        InLevel(120, () =>
        {
            EnemyAgent mother = Spawn(20);
            // The first trigger is accepted; a second one straight after is expected to be refused
            // while on cooldown, and the game must log no birth.
            Assert.True(Birth(mother));
            bool accepted = true;
            string log = Capture(() => accepted = Birth(mother));
            Assert.False(accepted);
            Assert.DoesNotContain("starts a birth", log);
        });
    }

    [Fact]
    public void Replacement_TheGroupSpawnOfAnAcceptedBirthIsReplacedByTheSpawns_ClampedAndCapped()
    {
        string log = InLevel(120, () =>
        {
            // Mother at x=7: every spawn after the first, which is the mother, is expected at that
            // x.
            EnemyAgent mother = Spawn(20, 7f);
            Birth(mother);
            Wait(1.1f);
            Assert.Equal((2, 1), (Spawned(30), Spawned(31)));
            Assert.All(EnemyAllocator.Current.Spawned.Skip(1), e => Assert.Equal(7f, e.Position.x));
        });
        // 30x2 and 31x50 are requested yet three spawn in all, matching the 3/3 alive cap in the
        // log; the game's own group 40 spawn never runs.
        Assert.Contains("[EAB] 自定义生成：30x2,31x50（实际 3 只，共 1 组，场上 3/3）", log);
        Assert.DoesNotContain("[Game] group 40", log);
    }

    [Fact]
    public void Fallback_WhenTheMotherDiesDuringTheBirth_TheSpawnsAppearAfterEightSeconds()
    {
        string log = InLevel(120, () =>
        {
            EnemyAgent mother = Spawn(21);
            Birth(mother);
            mother.Kill();
            // Nothing by 7.9 s, two of 30 by 8.1 s: with the mother dead, the fallback spawns
            // after eight seconds.
            Wait(7.9f);
            Assert.Equal(0, Spawned(30));
            Wait(0.2f);
            Assert.Equal(2, Spawned(30));
        });
        Assert.Contains("[EAB] 兜底：未拦截到原版刷怪，已自行生成", log);
    }

    [Fact]
    public void Vanilla_UnmatchedBirthsSpawnTheirGroup_ChildrenGroupIdRedirectsIt_AndTheTuningIsLoggedOnce()
    {
        string log = InLevel(120, () =>
        {
            Birth(Spawn(23));
            Wait(1.1f);
            Assert.Equal(1, Spawned(30));
            EnemyAgent tuned = Spawn(22);
            // Spawning Tuned twice is still expected to give one tuning log line.
            Spawn(22);
            Assert.Equal(41u, tuned.GetComponentInChildren<EAB_Birthing>().m_groupData);
            Assert.Equal(3, tuned.GetComponentInChildren<EAB_Birthing>().m_childrenPerBirth);
            Birth(tuned);
            Wait(1.1f);
            Assert.Equal(2, Spawned(31));
        });
        Assert.Single(log.Split('\n'), l => l.Contains("[EAB] Tuned #0/1"));
    }

    [Fact]
    public void Tuning_EachBirthingAbilityTakesTheFirstSpecOfItsOwnType()
    {
        var twin = new EnemyDataBlock { persistentID = 25, name = "Twin" };
        foreach (AgentAbility type in new[] { (AgentAbility)5, AgentAbility.ShooterCharge })
            twin.AI_Abilities.Add(new AbilityData { AbilityPrefab = "EAB_Birthing", AbilityType = type, GroupData = 70 });
        EnemyDataBlock.AddBlock(twin);
        string original = System.IO.File.ReadAllText(File);
        try
        {
            // Spec type 5 gives group 40 and type 13 group 41; the second ability, ShooterCharge,
            // is expected to take 41, so each ability follows the spec of its own type.
            System.IO.File.WriteAllText(File, "[ { \"TargetEnemies\": [ 25 ], \"AbilityType\": 5, \"ChildrenGroupID\": 40 }, { \"TargetEnemies\": [ 25 ], \"AbilityType\": 13, \"ChildrenGroupID\": 41 } ]");
            SettleWatchers();
            Capture(ConfigManager.LoadOrCreate);
            InLevel(120, () =>
            {
                EAB_Birthing[] abilities = Spawn(25).GetComponentsInChildren<EAB_Birthing>();
                Assert.Equal(new uint[] { 40, 41 }, abilities.Select(a => a.m_groupData));
                abilities[1].Trigger();
                Wait(1.1f);
                Assert.Equal(2, Spawned(31));
            });
        }
        finally
        {
            System.IO.File.WriteAllText(File, original);
            SettleWatchers();
            Capture(ConfigManager.LoadOrCreate);
        }
    }

    [Fact]
    public void Cleanup_ResetsCooldownsBatchesAndThePendingBirth()
    {
        InLevel(120, () =>
        {
            EnemyAgent mother = Spawn(20);
            Birth(mother);
            // Cleanup after the birth is expected to clear the cooldown, since the next trigger is
            // accepted at once.
            Capture(LevelAPI.RaiseLevelCleanup);
            Assert.True(Birth(mother));
            Capture(LevelAPI.RaiseLevelCleanup);
            Wait(1.1f);
            Assert.Equal(1, Spawned(30));
            Assert.Equal(0, Spawned(31));
        });
    }

    [Fact]
    public void CanSpawn_RefusesAtMaxAliveLivingChildren_AndPastMaxBatches()
    {
        InLevel(120, () =>
        {
            EnemyAgent mother = Spawn(20);
            Birth(mother);
            // 5.1 s passes Mother's 5 s cooldown, so this refusal comes from the living children;
            // Skip(1) spares the mother, which was spawned first.
            Wait(5.1f);
            Assert.False(Birth(mother));
            foreach (EnemyAgent child in EnemyAllocator.Current.Spawned.Skip(1).ToList()) child.Kill();
            Assert.True(Birth(mother));
            Wait(5.1f);
            foreach (EnemyAgent child in EnemyAllocator.Current.Spawned.Skip(1).ToList()) child.Kill();
            // Children dead again, yet refused: the batch count has run past its limit.
            Assert.False(Birth(mother));
        });
    }

    [Fact]
    public void MatchesEnemy_TakesWholeNumbersAndTrimmedExactNames_AndIgnoresOtherEntries()
    {
        // Neither -20 nor 20.5 is expected to name enemy 20; "QUEEN " is expected to match Queen
        // but not Queen_Cocoon, and 23 matches by ID.
        var spec = JsonSerializer.Deserialize<BirthingSpec>("{ \"TargetEnemies\": [ -20, 20.5, true, { }, \"QUEEN \", 23 ] }");
        bool Matches(uint id) => Injector.MatchesEnemy(spec, EnemyDataBlock.GetBlock(id));
        Assert.True(Matches(21));
        Assert.True(Matches(23));
        Assert.False(Matches(20));
        Assert.False(Matches(24));
    }
}
