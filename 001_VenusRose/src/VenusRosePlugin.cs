/*
 * Wires the mod together at load: it reads the profile file, registers the controller type with
 * the IL2CPP runtime, installs the Harmony patches, registers the animation sync packet and
 * subscribes to asset-bundle and level-cleanup callbacks. When the asset bundles arrive, it
 * attaches Manager_VenusRose to the 'rose' child of the flower prefab, so every spawned copy
 * carries it. The manager's OnDead event is routed to the death events of that manager's profiles.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using GTFO.API;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using System;
using UnityEngine;

namespace VenusRose
{
	[BepInPlugin("VenusRose.Core", "Venus Rose", "2.1.0")]
	[BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
	[BepInDependency("com.dak.MTFO", BepInDependency.DependencyFlags.HardDependency)]
	public class VenusRosePlugin : BasePlugin
	{
		public const string GUID = "VenusRose.Core";

		public const string NAME = "Venus Rose";

		public const string VERSION = "2.1.0";

		internal const string FLOWER_PREFAB = "Assets/Bundle/Enemies/flower.prefab";

		/// <summary>
		/// Set first in Load. Other classes log through it with null-conditional calls in case it
		/// is still null.
		/// </summary>
		internal static ManualLogSource Log;

		public override void Load()
		{
			Log = ((BasePlugin)this).Log;
			// This may find no MTFO custom path yet. LoadedFrom then keeps its default marker, and
			// OnAssetBundlesLoaded retries.
			RoseConfig.Load();
			// Registration must come before any AddComponent<Manager_VenusRose>, which happens
			// later in OnAssetBundlesLoaded.
			ClassInjector.RegisterTypeInIl2Cpp<Manager_VenusRose>();
			CoroutineHandler.Init();
			// Every manager's death comes through here. RunDeath merges the DeathEvents of the
			// manager's profiles in order and fires them only on the host.
			Manager_VenusRose.OnDead += delegate(Manager_VenusRose m)
			{
				RoseConfig.RunDeath(m.Profiles);
			};
			Harmony val = new Harmony("VenusRose.Core");
			Patch_ES_HibernateWakeUp.Inject(val);
			Patch_ES_HitReact.Inject(val);
			Patch_EnemyAgent_Setup.Inject(val);
			// Packets are routed by this event name to ReceiveAnimPacket, so the name must be the
			// same on every player's machine.
			NetworkAPI.RegisterEvent<Manager_VenusRose.pAnimation>("VenusRoseSyncAnimationState", Manager_VenusRose.ReceiveAnimPacket);
			AssetAPI.OnAssetBundlesLoaded += OnAssetBundlesLoaded;
			// CleanupAll runs whenever the level is cleaned up.
			LevelAPI.OnLevelCleanup += Manager_VenusRose.CleanupAll;
			ManualLogSource log = Log;
			BepInEx.Core.Logging.Interpolation.BepInExInfoLogInterpolatedStringHandler val2 = new BepInEx.Core.Logging.Interpolation.BepInExInfoLogInterpolatedStringHandler(20, 3, out var flag);
			if (flag)
			{
				((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val2).AppendFormatted<string>("Venus Rose");
				((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val2).AppendLiteral(" v");
				((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val2).AppendFormatted<string>("2.1.0");
				((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val2).AppendLiteral(" loaded. profiles=");
				((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val2).AppendFormatted<int>(RoseConfig.Profiles.Count);
			}
			log.LogInfo(val2);
		}

		private static void OnAssetBundlesLoaded()
		{
			// Second chance for the config when MTFO's custom path was unavailable during Load. It
			// does nothing once a file has been loaded.
			RoseConfig.TryLoadIfPending();
			try
			{
				GameObject loadedAsset = AssetAPI.GetLoadedAsset<GameObject>("Assets/Bundle/Enemies/flower.prefab");
				if ((UnityEngine.Object)loadedAsset == (UnityEngine.Object)null)
				{
					ManualLogSource log = Log;
					BepInEx.Core.Logging.Interpolation.BepInExErrorLogInterpolatedStringHandler val = new BepInEx.Core.Logging.Interpolation.BepInExErrorLogInterpolatedStringHandler(30, 1, out var flag);
					if (flag)
					{
						((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val).AppendLiteral("[VenusRose] prefab not found: ");
						((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val).AppendFormatted<string>("Assets/Bundle/Enemies/flower.prefab");
					}
					log.LogError(val);
					return;
				}
				// Transform.Find with a plain name checks only direct children. A deeper 'rose' is
				// found by the scan below, which includes inactive objects and ignores case.
				Transform val2 = loadedAsset.transform.Find("rose");
				if ((UnityEngine.Object)val2 == (UnityEngine.Object)null)
				{
					var componentsInChildren = loadedAsset.GetComponentsInChildren<Transform>(true);
					foreach (Transform val3 in componentsInChildren)
					{
						if ((UnityEngine.Object)val3 != (UnityEngine.Object)null && string.Equals(((UnityEngine.Object)val3).name, "rose", StringComparison.OrdinalIgnoreCase))
						{
							val2 = val3;
							break;
						}
					}
				}
				if ((UnityEngine.Object)val2 == (UnityEngine.Object)null)
				{
					Log.LogError((object)"[VenusRose] child 'rose' not found under flower.prefab");
					return;
				}
				// The check stops the prefab gaining a second manager if this callback runs again.
				// Unity copies prefab components onto each instance, so every spawned flower gets
				// one.
				if ((UnityEngine.Object)((Component)val2).gameObject.GetComponent<Manager_VenusRose>() == (UnityEngine.Object)null)
				{
					((Component)val2).gameObject.AddComponent<Manager_VenusRose>();
				}
				Log.LogInfo((object)"[VenusRose] Manager attached to rose prefab.");
			}
			catch (Exception arg)
			{
				ManualLogSource log2 = Log;
				BepInEx.Core.Logging.Interpolation.BepInExErrorLogInterpolatedStringHandler val4 = new BepInEx.Core.Logging.Interpolation.BepInExErrorLogInterpolatedStringHandler(27, 1, out var flag2);
				if (flag2)
				{
					((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val4).AppendLiteral("[VenusRose] attach failed: ");
					((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val4).AppendFormatted<Exception>(arg);
				}
				log2.LogError(val4);
			}
		}
	}
}
