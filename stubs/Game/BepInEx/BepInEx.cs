/*
 * Stand-in for BepInEx 6 (IL2CPP): the plugin attributes, BasePlugin with a log named after its
 * BepInPlugin, ManualLogSource printing "[Level  :Source] text" to standard output, Paths, and the
 * chainloader step that finds every BasePlugin with a BepInPlugin attribute in the plugin
 * assemblies of a folder, creates it and calls Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { GUID = guid; Flags = flags; }
        public string GUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = "BepInEx";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to standard output, whereas the BepInEx ManualLogSource raises a log
        /// event that its registered listeners (console, disk log) receive.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public ManualLogSource Log { get; }

        public abstract void Load();
    }

    public static class IL2CPPChainloader
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");

        /// <summary>Loads the plugins of every assembly in the folder that references this one.</summary>
        public static List<BasePlugin> LoadPlugins(string directory)
        {
            var plugins = new List<BasePlugin>();
            string self = typeof(BasePlugin).Assembly.GetName().Name;
            // Plugins load in ordinal file-name order and BepInDependency is never read, whereas
            // the BepInEx chainloader orders plugins by their dependencies and skips any whose
            // hard dependency is missing.
            foreach (string file in Directory.GetFiles(directory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly asm;
                try { asm = Assembly.Load(AssemblyName.GetAssemblyName(file)); }
                catch { continue; }
                if (!asm.GetReferencedAssemblies().Any(r => r.Name == self)) continue;
                foreach (Type type in asm.GetTypes())
                {
                    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                    if (info == null || type.IsAbstract || !typeof(BasePlugin).IsAssignableFrom(type)) continue;
                    s_log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    try
                    {
                        var plugin = (BasePlugin)Activator.CreateInstance(type);
                        plugin.Load();
                        plugins.Add(plugin);
                    }
                    catch (Exception e) { s_log.LogError($"Error loading [{info.Name}]: {e}"); }
                }
            }
            return plugins;
        }
    }
}
