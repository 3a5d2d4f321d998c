/*
 * Stand-in for what the plugins call of HarmonyX that Lib.Harmony lacks: Patch with an
 * ILManipulator argument (HarmonyX-only; none is given here, and one that is given is refused).
 */
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null) throw new NotSupportedException("ILManipulator patches need HarmonyX");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
