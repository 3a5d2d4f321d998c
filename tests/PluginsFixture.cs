using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Enemies;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Loads every plugin once, as the host does, with MTFO's custom folder set to a fresh copy of
/// the tests' config files (data/). LoadLog holds what the plugins printed while loading.
/// </summary>
public sealed class PluginsFixture
{
    public PluginsFixture()
    {
        CustomPath = Path.Combine(Path.GetTempPath(), "mods-tests-" + Guid.NewGuid().ToString("N"));
        string data = Path.Combine(AppContext.BaseDirectory, "data");
        foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(CustomPath, Path.GetRelativePath(data, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        MTFO.Managers.ConfigManager.CustomPath = CustomPath;
        Paths.BepInExRootPath = Path.Combine(CustomPath, "BepInEx");
        LoadLog = Capture(() => IL2CPPChainloader.LoadPlugins(AppContext.BaseDirectory));
    }

    public string CustomPath { get; }

    public string LoadLog { get; }

    /// <summary>What was printed to standard output while the action ran.</summary>
    public static string Capture(Action action)
    {
        TextWriter old = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(writer));
        try { action(); }
        finally { Console.SetOut(old); }
        return writer.ToString();
    }

    /// <summary>Builds that level, runs the action, and always cleans the level up.</summary>
    public static string InLevel(uint layoutId, Action action) => Capture(() =>
    {
        RundownManager.StartLevel(layoutId);
        try { action(); }
        finally { RundownManager.CleanupLevel(); }
    });

    public static void Wait(float seconds) => EngineLoop.Run(seconds);

    public static EnemyAgent Spawn(uint id, float x = 0f) =>
        EnemyAllocator.Current.SpawnEnemy(id, null, Agents.AgentMode.Agressive, new Vector3(x, 0, 0), Quaternion.identity, null, -1);

    /// <summary>
    /// VenusRose and EABBirthing both watch DLXCustom/EnemyAbilities, EABBirthing with an 800 ms
    /// debounce: a test that writes there waits this out, so no reload reaches the next test.
    /// </summary>
    public static void SettleWatchers() => Thread.Sleep(1500);
}

[CollectionDefinition("plugins")]
public sealed class PluginsCollection : ICollectionFixture<PluginsFixture> { }
