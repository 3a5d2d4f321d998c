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
				if (method == (System.Reflection.MethodInfo)null)
				{
					VenusRosePlugin.Log?.LogError((object)"[VenusRose] ES_Hitreact.Enter not found");
					return;
				}
				harmony.Patch((System.Reflection.MethodBase)method, (HarmonyMethod)null, new HarmonyMethod(AccessTools.Method(typeof(Patch_ES_HitReact), "Postfix", (Type[])null, (Type[])null)), (HarmonyMethod)null, (HarmonyMethod)null, (HarmonyMethod)null);
				VenusRosePlugin.Log?.LogInfo((object)"[VenusRose] patched ES_Hitreact.Enter");
			}
			catch (Exception arg)
			{
				BepInEx.Logging.ManualLogSource log = VenusRosePlugin.Log;
				if (log != null)
				{
					// The handler takes the literal length (35 characters) and the number of
					// formatted values. Its flag is false when error logging is filtered out, so
					// the appends are skipped.
					BepInEx.Core.Logging.Interpolation.BepInExErrorLogInterpolatedStringHandler val = new BepInEx.Core.Logging.Interpolation.BepInExErrorLogInterpolatedStringHandler(35, 1, out var flag);
					if (flag)
					{
						((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val).AppendLiteral("[VenusRose] patch hitreact failed: ");
						((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val).AppendFormatted<Exception>(arg);
					}
					log.LogError(val);
				}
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
				EnemyAgent enemyAgent = ((ES_Base)__instance).m_enemyAgent;
				// ResolveAll builds a fresh list on every hit. An enemy with no enabled profile
				// for its ID and the active level stops here, before any component work.
				if (!((UnityEngine.Object)enemyAgent == (UnityEngine.Object)null) && RoseConfig.ResolveAll(enemyAgent.EnemyDataID).Count != 0)
				{
					Manager_VenusRose manager_VenusRose = Manager_VenusRose.EnsureFor(enemyAgent);
					if (!((UnityEngine.Object)manager_VenusRose == (UnityEngine.Object)null))
					{
						manager_VenusRose.SyncTryClose();
					}
				}
			}
			catch (Exception arg)
			{
				// Exceptions are caught here so a fault is logged, with only its message, rather
				// than propagating into the game's hit-reaction call.
				BepInEx.Logging.ManualLogSource log = VenusRosePlugin.Log;
				if (log != null)
				{
					BepInEx.Core.Logging.Interpolation.BepInExErrorLogInterpolatedStringHandler val = new BepInEx.Core.Logging.Interpolation.BepInExErrorLogInterpolatedStringHandler(30, 1, out var flag);
					if (flag)
					{
						((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val).AppendLiteral("[VenusRose] hitreact postfix: ");
						((BepInEx.Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler)val).AppendFormatted<string>(arg.Message);
					}
					log.LogError(val);
				}
			}
		}
	}
}
