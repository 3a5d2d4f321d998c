/*
 * Keeps one persistent runtime object that spawns fog spheres for the active level from per-level
 * configuration, animates each sphere every frame and adds infection to the local player while
 * they stand inside one. Rebuild removes all current spheres, reads the level's entries, skips
 * those whose event filter is disabled and allocates a sphere for each remaining entry. Entries
 * whose allocation fails go on a pending list that is retried every frame for up to ten seconds.
 * Update then runs retries, animation and infection in that order, all working on the same Placed
 * records. Event toggles are static, so they persist while no runtime exists, and every toggle
 * triggers a full Rebuild.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Player;
using UnityEngine;

namespace FogSphere
{
    public class FogSphereRuntime : MonoBehaviour
    {
        /// <summary>
        /// Assigned only by Ensure and cleared in OnDestroy.
        /// </summary>
        private static FogSphereRuntime s_instance;

        /// <summary>
        /// Every entry placed by the last Rebuild, allocated or not; animation and infection
        /// iterate this list.
        /// </summary>
        private readonly List<Placed> m_placed = new List<Placed>();
        /// <summary>
        /// Subset of m_placed whose allocation failed; the same Placed objects are shared, so a
        /// successful retry is visible through m_placed too.
        /// </summary>
        private readonly List<Placed> m_pending = new List<Placed>();
        /// <summary>
        /// Seconds left for retrying; each new pending entry resets it to 10, so it counts from the
        /// last entry queued.
        /// </summary>
        private float m_pendingTimeout;

        // Event Visibility: runtime visibility state for FogSphere events.
        private static readonly HashSet<string> s_disabledIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When true, Rebuild places nothing at all, whatever s_disabledIds holds.
        /// </summary>
        private static bool s_allDisabled = false;

        // Sets visibility for an event by its worldEventObjectFilter.
        // When filter is empty, it is treated as an "All" toggle.
        public static void SetEventEnabled(bool enabled, string filter)
        {
            try
            {
                // Filters are trimmed and compared case-insensitively, so " Foo" and "foo" toggle
                // the same id.
                filter = (filter ?? string.Empty).Trim();
                if (filter.Length == 0)
                {
                    s_allDisabled = !enabled;
                    // Any "All" toggle also clears the per-id disables, so switching All back on
                    // re-enables every filter.
                    s_disabledIds.Clear();
                }
                else if (enabled)
                {
                    s_disabledIds.Remove(filter);
                }
                else
                {
                    s_disabledIds.Add(filter);
                }

                var inst = Instance;
                if (inst != null)
                {
                    // With no runtime, a disable needs no work because nothing is placed, while an
                    // enable creates the runtime so spheres appear immediately.
                    inst.Rebuild();
                }
                else if (enabled)
                {
                    Ensure()?.Rebuild();
                }
            }
            catch (Exception ex)
            {
                FogSpherePlugin.Log?.LogWarning($"[FogSphere] SetEventEnabled failed: {ex.Message}");
            }
        }

        // Returns true when the given entry should be spawned (not in disabled set, not globally disabled)
        private static bool IsEntryEnabled(FogSphereEntry e)
        {
            if (s_allDisabled) return false;
            string id = e.WorldEventObjectFilter ?? string.Empty;
            // Entries without a filter can be hidden only by the global switch.
            return id.Length == 0 || !s_disabledIds.Contains(id);
        }

        /// <summary>
        /// Pointer constructor that Il2CppInterop uses to wrap the native component.
        /// </summary>
        public FogSphereRuntime(IntPtr ptr) : base(ptr) { }

        public static FogSphereRuntime Instance => s_instance;

        public static bool EventsEnabled => !s_allDisabled;

        /// <summary>
        /// Creates the runtime lazily on a GameObject kept across scene loads; returns null if
        /// creation throws.
        /// </summary>
        public static FogSphereRuntime Ensure()
        {
            if (s_instance != null)
            {
                return s_instance;
            }
            try
            {
                var go = new GameObject("FogSphere_Runtime");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_instance = go.AddComponent<FogSphereRuntime>();
            }
            catch (Exception ex)
            {
                FogSpherePlugin.Log?.LogError($"[FogSphere] runtime create failed: {ex.Message}");
            }
            return s_instance;
        }

        public void Rebuild()
        {
            // Cleanup runs first, so repeated calls never leave spheres from an earlier level or
            // toggle state allocated.
            Cleanup();
            if (!EventsEnabled)
            {
                return;
            }

            uint levelId = 0;
            try
            {
                levelId = RundownManager.ActiveExpedition != null
                    ? RundownManager.ActiveExpedition.LevelLayoutData
                    : 0u;
            }
            catch { }
            // No active expedition, or any exception while reading it, leaves levelId at 0, and
            // nothing is placed.
            if (levelId == 0) { return; }

            var placements = FogSphereConfig.ForLevel(levelId);
            if (placements == null || placements.Count == 0) { return; }

            for (int i = 0; i < placements.Count; i++)
            {
                var e = placements[i];
                if (e == null) continue;
                if (!IsEntryEnabled(e)) continue;
                var placed = new Placed
                {
                    Entry = e,
                    Center = new Vector3(e.Position.x, e.Position.y, e.Position.z)
                };
                SpawnSphere(placed);
                m_placed.Add(placed);
                // A failed entry stays in m_placed as well, but animation and infection skip it
                // until a retry sets Allocated.
                if (!placed.Allocated)
                {
                    m_pending.Add(placed);
                    m_pendingTimeout = 10f;
                }
                FogSpherePlugin.Log?.LogInfo(
                    $"[FogSphere] placed at {placed.Center} "
                    + $"radius={e.GetRadiusMin()}~{e.GetRadiusMax()} "
                    + $"density={e.GetDensityMin()}~{e.GetDensityMax()} "
                    + $"intensity={e.Intensity} noise=[{e.IntensityNoiseMin},{e.IntensityNoiseMax}] "
                    + $"duration={e.Duration} loop={e.Loop} infection={e.Infection} "
                    + $"sphere={placed.Allocated} (level {levelId})");
            }
        }

        private static void SpawnSphere(Placed placed)
        {
            FogSphereEntry e = placed.Entry;
            try
            {
                // Each sphere gets its own allocator; if TryAllocate fails nothing is stored and
                // Allocated stays false, which the callers use to queue or keep retrying.
                var allocator = new FogSphereAllocator();
                if (!allocator.TryAllocate())
                {
                    return;
                }

                // Applies the minimum radius and density before the record is marked allocated.
                ApplyState(placed, allocator, 0f);
                placed.Allocator = allocator;
                placed.Allocated = true;
                // Resetting Elapsed restarts the animation from the minimum after a late retry.
                placed.Elapsed = 0f;
                FogSpherePlugin.Log?.LogInfo(
                    $"[FogSphere] sphere allocated: pos={placed.Center} "
                    + $"radius={e.GetRadiusMin()}~{e.GetRadiusMax()} "
                    + $"density={e.GetDensityMin()}~{e.GetDensityMax()} intensity={e.Intensity}");
            }
            catch (Exception ex)
            {
                FogSpherePlugin.Log?.LogWarning($"[FogSphere] spawn sphere failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Progress from 0 to 1 interpolates between the entry's minimum and maximum; a radius of 2
        /// to 6 at progress 0.25 gives 3.
        /// </summary>
        private static void ApplyState(Placed placed, FogSphereAllocator allocator, float progress)
        {
            FogSphereEntry e = placed.Entry;

            float radius = Mathf.Lerp(e.GetRadiusMin(), e.GetRadiusMax(), progress);
            float density = Mathf.Lerp(e.GetDensityMin(), e.GetDensityMax(), progress);

            float intensity = Mathf.Max(0f, e.Intensity);
            // Noise is drawn again on every call, so intensity flickers each frame; intensity 2
            // with noise -0.1 to 0.3 gives values from 1.8 to 2.6. Reversed bounds are swapped
            // first.
            if (e.IntensityNoiseMin != 0f || e.IntensityNoiseMax != 0f)
            {
                float lo = Mathf.Min(e.IntensityNoiseMin, e.IntensityNoiseMax);
                float hi = Mathf.Max(e.IntensityNoiseMin, e.IntensityNoiseMax);
                intensity *= 1f + UnityEngine.Random.Range(lo, hi);
            }

            // Negative colour channels are clamped to zero, and alpha is always 1.
            Color color = new Color(
                Mathf.Max(0f, e.Color.r),
                Mathf.Max(0f, e.Color.g),
                Mathf.Max(0f, e.Color.b),
                1f);

            // The radius is floored at 0.01, and the same floored value is stored for the
            // infection distance test.
            float r = Mathf.Max(0.01f, radius);
            allocator.SetPositionRange(placed.Center, r);
            allocator.SetDensity(Mathf.Max(0f, density));
            allocator.SetRadiance(color, Mathf.Max(0f, intensity));

            placed.CurrentRadius = r;
        }

        private void Update()
        {
            // Retries run first, so a sphere allocated this frame is animated in the same frame.
            UpdatePending();
            UpdateAnimation();
            UpdateInfection();
        }

        private void UpdatePending()
        {
            if (m_pending.Count == 0)
            {
                return;
            }

            // The timer runs only while something is pending. When it expires, the remaining
            // entries are dropped from retry but stay unallocated in m_placed.
            m_pendingTimeout -= Time.deltaTime;
            if (m_pendingTimeout <= 0f)
            {
                FogSpherePlugin.Log?.LogWarning(
                    $"[FogSphere] giving up on {m_pending.Count} sphere(s): FogSphereAllocator not ready");
                m_pending.Clear();
                return;
            }

            // Iterating backwards keeps RemoveAt from skipping the next entry.
            for (int i = m_pending.Count - 1; i >= 0; i--)
            {
                Placed p = m_pending[i];
                SpawnSphere(p);
                if (p.Allocated)
                {
                    m_pending.RemoveAt(i);
                    FogSpherePlugin.Log?.LogInfo($"[FogSphere] sphere allocated on retry: {p.Center}");
                }
            }
        }

        private void UpdateAnimation()
        {
            for (int i = 0; i < m_placed.Count; i++)
            {
                Placed p = m_placed[i];
                FogSphereEntry e = p.Entry;
                if (!p.Allocated || p.Allocator == null)
                {
                    continue;
                }

                // A near-zero duration holds the sphere at its maximum state.
                if (e.Duration <= 0.001f)
                {
                    ApplyState(p, p.Allocator, 1f);
                    continue;
                }

                // With Duration 4, Elapsed 1 gives raw 0.25 and pingPong 0.5, Elapsed 2 peaks at
                // 1, and Elapsed 3 is back to 0.5. Without Loop, raw clamps to 1 after 4 s, so
                // pingPong is 0 and the sphere rests at its minimum. With Loop, Elapsed 5 wraps to
                // raw 0.25.
                p.Elapsed += Time.deltaTime;
                float raw = p.Elapsed / e.Duration;
                raw = e.Loop ? Mathf.Repeat(raw, 1f) : Mathf.Clamp01(raw);
                float pingPong = raw < 0.5f ? raw * 2f : (1f - raw) * 2f;
                ApplyState(p, p.Allocator, pingPong);
            }
        }

        private void UpdateInfection()
        {
            // This pre-scan skips all player lookups when no entry infects.
            bool any = false;
            for (int i = 0; i < m_placed.Count; i++)
            {
                if (m_placed[i].Entry.Infection > 0f)
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                return;
            }

            PlayerAgent p = PlayerManager.GetLocalPlayerAgent();
            if (p == null || !p.Alive)
            {
                return;
            }
            Dam_PlayerDamageBase d = p.Damage;
            if (d == null)
            {
                return;
            }
            // Players flagged immune receive no infection from any sphere.
            if (d.ToggleInfectionImmunity)
            {
                return;
            }

            Vector3 pos = p.Position;
            for (int i = 0; i < m_placed.Count; i++)
            {
                Placed pl = m_placed[i];
                float rate = pl.Entry.Infection;
                if (rate <= 0f || !pl.Allocated)
                {
                    continue;
                }
                float radius = pl.CurrentRadius;
                if (radius <= 0f)
                {
                    continue;
                }
                // Squared distances avoid a square root. The test uses the radius from the last
                // ApplyState, so a growing sphere reaches the player as it expands.
                Vector3 d2 = pos - pl.Center;
                if (d2.sqrMagnitude > radius * radius)
                {
                    continue;
                }

                float current = d.Infection;
                if (current >= 1f)
                {
                    // A player already at full infection stops the whole loop.
                    return;
                }

                // The amount is rate times frame time, capped at what current leaves below 1; a
                // rate of 0.05 at 0.02 s adds 0.001. Overlapping spheres each add their own share
                // in the same frame.
                float amount = Mathf.Min(rate * Time.deltaTime, 1f - current);
                if (amount <= 0f)
                {
                    continue;
                }

                var mod = default(pInfection);
                mod.amount = amount;
                mod.mode = pInfectionMode.Add;
                mod.effect = pInfectionEffect.None;
                d.ModifyInfection(mod, true, false);
            }
        }

        public void Cleanup()
        {
            // Deallocate errors are swallowed, so one failing sphere doesn't stop the rest.
            // Records are reset as well, since m_pending holds the same objects.
            for (int i = 0; i < m_placed.Count; i++)
            {
                Placed p = m_placed[i];
                if (p.Allocated && p.Allocator != null)
                {
                    try { p.Allocator.Deallocate(); } catch { }
                }
                p.Allocator = null;
                p.Allocated = false;
            }
            m_placed.Clear();
            m_pending.Clear();
        }

        private void OnDestroy()
        {
            // The static is cleared only when this is the registered instance, so destroying a
            // stray component can't drop the live one.
            if (s_instance == this)
            {
                s_instance = null;
            }
        }

        /// <summary>
        /// Mutable per-sphere record shared by m_placed and m_pending. CurrentRadius is the last
        /// radius applied, and Elapsed is the animation clock.
        /// </summary>
        private class Placed
        {
            public FogSphereEntry Entry;
            public Vector3 Center;
            public FogSphereAllocator Allocator;
            public bool Allocated;
            public float CurrentRadius;
            public float Elapsed;
        }
    }
}
