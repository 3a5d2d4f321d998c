/*
 * Stand-in for what the plugins call of HarmonyX that Lib.Harmony lacks: PatchAll for one patch
 * class, and [HarmonyWrapSafe]. A wrap-safe patch is applied through a
 * generated wrapper (Harmony takes it from a factory) that calls it inside try/catch: what it
 * throws is logged and swallowed, and a prefix that threw lets the original run. The extensions
 * stand in for HarmonyX's own Harmony members, so they sit in the global namespace, in scope
 * wherever Harmony is named.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace HarmonyLib
{
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute { }
}

public static class HarmonyXExtensions
{
    private static readonly Dictionary<(MethodBase, string), MethodInfo> s_wrapSafe = new Dictionary<(MethodBase, string), MethodInfo>();

    /// <summary>Applies the prefixes and postfixes of one class to the method its [HarmonyPatch] names.</summary>
    public static void PatchAll(this Harmony harmony, Type type)
    {
        HarmonyMethod target = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
        MethodBase original = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes)
            ?? throw new ArgumentException($"{type.Name}: no method {target.declaringType?.Name}.{target.methodName} to patch");
        foreach (MethodInfo patch in AccessTools.GetDeclaredMethods(type))
        {
            string kind = patch.IsDefined(typeof(HarmonyPrefix)) || patch.Name == "Prefix" ? "Prefix"
                : patch.IsDefined(typeof(HarmonyPostfix)) || patch.Name == "Postfix" ? "Postfix" : null;
            if (kind == null) continue;
            var method = new HarmonyMethod(patch);
            if (patch.IsDefined(typeof(HarmonyWrapSafe)))
            {
                lock (s_wrapSafe) s_wrapSafe[(original, kind)] = patch;
                method = new HarmonyMethod(typeof(HarmonyXExtensions).GetMethod(kind + "Factory", BindingFlags.NonPublic | BindingFlags.Static));
            }
            if (kind == "Prefix") harmony.Patch(original, prefix: method);
            else harmony.Patch(original, postfix: method);
        }
    }

    private static DynamicMethod PrefixFactory(MethodBase original) => WrapSafe(original, "Prefix");

    private static DynamicMethod PostfixFactory(MethodBase original) => WrapSafe(original, "Postfix");

    private static DynamicMethod WrapSafe(MethodBase original, string kind)
    {
        MethodInfo patch;
        lock (s_wrapSafe) patch = s_wrapSafe[(original, kind)];
        ParameterInfo[] ps = patch.GetParameters();
        var wrapper = new DynamicMethod(patch.Name + "_WrapSafe", patch.ReturnType, Array.ConvertAll(ps, p => p.ParameterType), patch.DeclaringType, true);
        for (int i = 0; i < ps.Length; i++) wrapper.DefineParameter(i + 1, ps[i].Attributes, ps[i].Name);
        ILGenerator il = wrapper.GetILGenerator();
        LocalBuilder result = patch.ReturnType == typeof(void) ? null : il.DeclareLocal(patch.ReturnType);
        if (patch.ReturnType == typeof(bool)) { il.Emit(OpCodes.Ldc_I4_1); il.Emit(OpCodes.Stloc, result); }
        il.BeginExceptionBlock();
        for (int i = 0; i < ps.Length; i++) il.Emit(OpCodes.Ldarg, i);
        il.Emit(OpCodes.Call, patch);
        if (result != null) il.Emit(OpCodes.Stloc, result);
        il.BeginCatchBlock(typeof(Exception));
        il.Emit(OpCodes.Ldstr, $"{patch.DeclaringType.Name}.{patch.Name}");
        il.Emit(OpCodes.Call, typeof(HarmonyXExtensions).GetMethod(nameof(LogSwallowed), BindingFlags.NonPublic | BindingFlags.Static));
        il.EndExceptionBlock();
        if (result != null) il.Emit(OpCodes.Ldloc, result);
        il.Emit(OpCodes.Ret);
        return wrapper;
    }

    private static void LogSwallowed(Exception e, string patch) => Console.WriteLine($"[Warning:HarmonyX] exception in wrap-safe patch {patch}: {e}");
}
