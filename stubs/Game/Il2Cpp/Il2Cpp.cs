/*
 * Stand-in for Il2CppInterop: the wrapper base with its native pointer, type injection (an
 * injected MonoBehaviour must be registered before AddComponent, as in the game), HideFromIl2Cpp,
 * and the
 * Il2CppSystem list the game's event API takes. Pointers are plain counters here.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long s_nextPointer;

        public IntPtr Pointer { get; }

        public Il2CppObjectBase() : this(NewPointer()) { }

        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        public static IntPtr NewPointer() => new IntPtr(Interlocked.Increment(ref s_nextPointer));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] m_items;

        public Il2CppStructArray(T[] items) { m_items = items; }

        public int Length => m_items.Length;

        public T this[int index] => m_items[index];
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Keeps a member out of the injected IL2CPP type; nothing to do here.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> s_registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (s_registered) s_registered.Add(typeof(T));
        }

        public static bool IsRegistered(Type type)
        {
            lock (s_registered) return s_registered.Contains(type);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
