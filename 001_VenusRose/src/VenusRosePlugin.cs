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
			Log = base.Log;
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
			Harmony harmony = new Harmony(GUID);
			Patch_ES_HibernateWakeUp.Inject(harmony);
			Patch_ES_HitReact.Inject(harmony);
			Patch_EnemyAgent_Setup.Inject(harmony);
			// Packets are routed by this event name to ReceiveAnimPacket, so the name must be the
			// same on every player's machine.
			NetworkAPI.RegisterEvent<Manager_VenusRose.pAnimation>(Manager_VenusRose.SYNC_EVENT, Manager_VenusRose.ReceiveAnimPacket);
			AssetAPI.OnAssetBundlesLoaded += OnAssetBundlesLoaded;
			// CleanupAll runs whenever the level is cleaned up.
			LevelAPI.OnLevelCleanup += Manager_VenusRose.CleanupAll;
			Log.LogInfo($"{NAME} v{VERSION} loaded. profiles={RoseConfig.Profiles.Count}");
		}

		private static void OnAssetBundlesLoaded()
		{
			// Second chance for the config when MTFO's custom path was unavailable during Load. It
			// does nothing once a file has been loaded.
			RoseConfig.TryLoadIfPending();
			try
			{
				GameObject prefab = AssetAPI.GetLoadedAsset<GameObject>(FLOWER_PREFAB);
				if (prefab == null)
				{
					Log.LogError($"[VenusRose] prefab not found: {FLOWER_PREFAB}");
					return;
				}
				// Transform.Find with a plain name checks only direct children. A deeper 'rose' is
				// found by the scan below, which includes inactive objects and ignores case.
				Transform rose = prefab.transform.Find("rose");
				if (rose == null)
				{
					foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
					{
						if (t != null && string.Equals(t.name, "rose", StringComparison.OrdinalIgnoreCase))
						{
							rose = t;
							break;
						}
					}
				}
				if (rose == null)
				{
					Log.LogError("[VenusRose] child 'rose' not found under flower.prefab");
					return;
				}
				// The check stops the prefab gaining a second manager if this callback runs again.
				// Unity copies prefab components onto each instance, so every spawned flower gets
				// one.
				if (rose.gameObject.GetComponent<Manager_VenusRose>() == null)
				{
					rose.gameObject.AddComponent<Manager_VenusRose>();
				}
				Log.LogInfo("[VenusRose] Manager attached to rose prefab.");
			}
			catch (Exception e)
			{
				Log.LogError($"[VenusRose] attach failed: {e}");
			}
		}
	}
}
