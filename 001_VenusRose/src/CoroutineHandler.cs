/*
 * Runs IEnumerator routines one step per frame from the Update of a persistent injected component.
 * Init must register the component type before Add lazily creates it. Each routine keeps a stack,
 * so a yielded IEnumerator runs to its end before its parent resumes. A yielded WaitForSeconds
 * becomes a wait that polls Time.time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace VenusRose;

/// <summary>
/// Tiny coroutine driver, run by a dedicated component whose type is registered in Init().
/// </summary>
public static class CoroutineHandler
{
    public static void Init()
    {
        try { ClassInjector.RegisterTypeInIl2Cpp<Handler>(); }
        catch (Exception e) { VenusRosePlugin.Log?.LogError($"[VenusRose] CoroutineHandler init failed: {e.Message}"); }
    }

    /// <summary>Queue an IEnumerator routine; returns it so callers can Stop() it.</summary>
    public static IRoutine Add(IEnumerator enumerator)
    {
        // A null enumerator returns null without creating the handler.
        if (enumerator == null) return null;
        EnsureHandler();
        var r = new Routine(enumerator);
        // Awake runs inside AddComponent, so Current is already set when creation succeeded; if it
        // failed, the routine is returned but never ticked.
        Handler.Current?.Add(r);
        return r;
    }

    private static void EnsureHandler()
    {
        if (Handler.Current != null) return;
        try
        {
            var go = new GameObject("VenusRose Coroutine Handler");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Handler>();
        }
        catch (Exception e) { VenusRosePlugin.Log?.LogError($"[VenusRose] CoroutineHandler create failed: {e.Message}"); }
    }

    /// <summary>MonoBehaviour that owns the managed coroutines. Native ptr ctor required.</summary>
    private sealed class Handler : MonoBehaviour
    {
        public static Handler Current { get; private set; }
        private readonly List<IRoutine> m_Routines = new();

        public Handler(IntPtr ptr) : base(ptr) { }

        public void Awake() => Current = this;

        [HideFromIl2Cpp]
        public void Add(IRoutine routine) { if (routine != null) m_Routines.Add(routine); }

        public void Update()
        {
            // Decrementing i after RemoveAt revisits the routine that shifted into this slot.
            for (int i = 0; i < m_Routines.Count; i++)
                if (!m_Routines[i].Tick()) { m_Routines.RemoveAt(i); i--; }
        }
    }

    private sealed class Routine : IRoutine
    {
        private readonly Stack<IEnumerator> m_Stack = new();

        public Routine(IEnumerator enumerator) { m_Stack.Push(enumerator); }
        /// <summary>
        /// An emptied stack makes the next Tick return false, so Update drops the routine.
        /// </summary>
        public void Stop() { m_Stack.Clear(); }

        /// <returns>false when finished</returns>
        public bool Tick()
        {
            if (m_Stack.Count == 0) return false;
            var enumerator = m_Stack.Peek();
            // A finished nested routine is popped and reports true, so its parent resumes next
            // frame; only the outermost one finishing reports false.
            if (!enumerator.MoveNext()) { m_Stack.Pop(); return m_Stack.Count > 0; }

            // For example, yielding new WaitForSeconds(2) pushes a routine that yields null every
            // frame until Time.time has advanced 2 seconds.
            if (enumerator.Current is WaitForSeconds wfs)       push(WaitRoutine(wfs.m_Seconds));
            else if (enumerator.Current is IEnumerator ie)      push(ie);
            return true;

            void push(IEnumerator e) => m_Stack.Push(e);
        }

        private static IEnumerator WaitRoutine(float seconds)
        {
            float start = Time.time;
            while (Time.time - start < seconds) yield return null;
        }
    }

    public interface IRoutine
    {
        bool Tick();
        void Stop();
    }
}
