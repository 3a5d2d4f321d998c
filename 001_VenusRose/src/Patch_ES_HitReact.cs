/*
 * Hooks the enemy hit-reaction state so that each time an enemy enters it, an enemy with at least
 * one matching profile for the current level gets its Manager_VenusRose ensured and SyncTryClose
 * called on it. Inject must run once at plugin load with the shared Harmony instance. Failures in
 * patching and in the postfix are logged and swallowed.
 */
using Enemies;
using HarmonyLib;
using System;

namespace VenusRose
{
	internal static class Patch_ES_HitReact
	{
		public static void Inject(Harmony harmony)
		{
			try
			{
				// AccessTools.Method also finds non-public members. A null result skips patching
				// with an error log rather than throwing.
				System.Reflection.MethodInfo method = AccessTools.Method(typeof(ES_Hitreact), "Enter");
				if (method == null)
				{
					VenusRosePlugin.Log?.LogError("[VenusRose] ES_Hitreact.Enter not found");
					return;
				}
				harmony.Patch(method, postfix: new HarmonyMethod(AccessTools.Method(typeof(Patch_ES_HitReact), "Postfix")));
				VenusRosePlugin.Log?.LogInfo("[VenusRose] patched ES_Hitreact.Enter");
			}
			catch (Exception e)
			{
				VenusRosePlugin.Log?.LogError($"[VenusRose] patch hitreact failed: {e}");
			}
		}

		/// <summary>
		/// Harmony fills __instance by parameter name with the state object whose Enter just ran.
		/// The postfix runs after the game's own Enter.
		/// </summary>
		private static void Postfix(ES_Hitreact __instance)
		{
			try
			{
				EnemyAgent enemyAgent = __instance.m_enemyAgent;
				// ResolveAll builds a fresh list on every hit. An enemy with no enabled profile
				// for its ID and the active level stops here, before any component work.
				if (enemyAgent != null && RoseConfig.ResolveAll(enemyAgent.EnemyDataID).Count != 0)
				{
					Manager_VenusRose manager = Manager_VenusRose.EnsureFor(enemyAgent);
					if (manager != null)
					{
						manager.SyncTryClose();
					}
				}
			}
			catch (Exception e)
			{
				// Exceptions are caught here so a fault is logged, with only its message, rather
				// than propagating into the game's hit-reaction call.
				VenusRosePlugin.Log?.LogError($"[VenusRose] hitreact postfix: {e.Message}");
			}
		}
	}
}
