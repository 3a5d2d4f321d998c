/*
 * Suppresses vanilla group spawns while a custom birth is pending. Inject must be called with a
 * Harmony instance because the class carries no patch attribute. It adds the same prefix to every
 * static method named Spawn declared on EnemyGroup, so all overloads are covered.
 */
using Enemies;
using GameData;
using HarmonyLib;
using UnityEngine;

namespace EABBirthing;

/// <summary>
/// 拦截原版的敌怪刷怪逻辑：<c>EnemyGroup</c> 的所有静态 <c>Spawn</c> 方法。
///
/// 若当前存在待处理的自定义孵化（<c>CustomSpawn.TryInterceptVanillaSpawn</c>），
/// 则直接跳过原版生成，改为由 CustomSpawn 按配置生成。
/// </summary>
internal static class Patch_EnemyGroupSpawn
{
    internal static void Inject(Harmony harmony)
    {
        int patched = 0;
        try
        {
            var methods = AccessTools.GetDeclaredMethods(typeof(EnemyGroup));
            for (int i = 0; i < methods.Count; i++)
            {
                var m = methods[i];
                // Instance methods and other names are skipped; each static Spawn overload gets
                // the prefix.
                if (m == null || m.Name != "Spawn" || !m.IsStatic) continue;
                try
                {
                    // A method that fails to patch is skipped silently; the logged count shows how
                    // many were patched.
                    harmony.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(Patch_EnemyGroupSpawn), nameof(Prefix))));
                    patched++;
                }
                catch { }
            }
        }
        catch { }
        Plugin.Log?.LogInfo($"[EAB] 替换原版刷怪补丁：{patched} 个方法");
    }

    private static bool Prefix()
    {
        // Returning false skips the original Spawn, so a successful intercept replaces the vanilla
        // group with the configured enemies; errors let the original run.
        try { return !CustomSpawn.TryInterceptVanillaSpawn(); }
        catch { return true; }
    }
}
