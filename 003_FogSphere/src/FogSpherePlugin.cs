/*
 * Wires the mod together at load: it reads the sphere files, registers the runtime component with
 * the IL2CPP runtime and installs the event patches. Each level build rebuilds the spheres for
 * that level and each level cleanup frees them. When the asset bundles arrive the files are read
 * again, in case MTFO's custom path was not ready at Load.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;

namespace FogSphere
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.dak.MTFO", BepInDependency.DependencyFlags.HardDependency)]
    public class FogSpherePlugin : BasePlugin
    {
        public const string GUID = "FogSphere.Core";

        public const string NAME = "Fog Sphere";

        public const string VERSION = "1.0.0";

        internal static new ManualLogSource Log;

        public override void Load()
        {
            Log = base.Log;
            FogSphereConfig.Load();
            // Registration must come before Ensure adds the runtime component.
            ClassInjector.RegisterTypeInIl2Cpp<FogSphereRuntime>();
            EventPatches.Inject(new Harmony(GUID));
            LevelAPI.OnBuildDone += () => FogSphereRuntime.Ensure()?.Rebuild();
            LevelAPI.OnLevelCleanup += () => FogSphereRuntime.Instance?.Cleanup();
            AssetAPI.OnAssetBundlesLoaded += FogSphereConfig.Load;
            Log.LogInfo($"{NAME} v{VERSION} loaded.");
        }
    }
}
