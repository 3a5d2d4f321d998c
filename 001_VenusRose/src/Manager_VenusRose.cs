/*
 * The flower controller of one enemy, its owner. A manager is bound to its owner either on a
 * separate flower copy attached to the enemy or on a 'rose' child of the enemy's own model. Once
 * bound it holds the owner's matching profiles, shows the flower's tentacles only when one of them
 * asks for it, plays the open and close states and sends each change to the other players, and
 * raises OnDead once when the owner dies, from a routine that CoroutineHandler drives. Bound
 * managers are kept in one static list, which level cleanup empties after stopping their routines
 * and destroying the separate flowers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Enemies;
using GTFO.API;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace VenusRose;

public class Manager_VenusRose : MonoBehaviour
{
    /// <summary>Which enemy's flower (its GlobalID) and which state: 1 open, 0 closed.</summary>
    public struct pAnimation
    {
        public ushort EnemyID;
        public byte State;
    }

    /// <summary>The event name VenusRosePlugin registers ReceiveAnimPacket under.</summary>
    internal const string SYNC_EVENT = "VenusRoseSyncAnimationState";

    private static readonly int OpenState = Animator.StringToHash("Open");
    private static readonly int CloseState = Animator.StringToHash("Close");

    private static readonly List<Manager_VenusRose> s_managers = new();

    /// <summary>Raised once for a manager whose owner has died.</summary>
    public static event Action<Manager_VenusRose> OnDead;

    /// <summary>The owner's matching profiles, resolved when the manager is bound.</summary>
    public List<RoseConfigFile> Profiles = new();

    private EnemyAgent m_owner;
    private Animator m_animator;
    /// <summary>Set only on a copy made by TryAttachSeparateFlower; CleanupAll destroys it.</summary>
    private GameObject m_separateFlower;
    private bool m_open;
    private bool m_deadRaised;
    private CoroutineHandler.IRoutine m_deathWatch;

    public Manager_VenusRose(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// The manager already on that enemy, in its model or in a flower attached to it; one that came
    /// with the model and has no owner yet is bound to the enemy.
    /// </summary>
    public static Manager_VenusRose FindFor(EnemyAgent enemy)
    {
        if (enemy == null) return null;
        Manager_VenusRose m = enemy.GetComponentInChildren<Manager_VenusRose>(true);
        if (m != null && m.m_owner == null) m.Bind(enemy);
        return m;
    }

    public static Manager_VenusRose EnsureFor(EnemyAgent enemy)
    {
        Manager_VenusRose m = FindFor(enemy);
        if (m == null) m = TryAttachSeparateFlower(enemy);
        if (m == null) m = TryAttachToRose(enemy);
        return m;
    }

    /// <summary>
    /// Attaches a copy of the flower prefab to the enemy at its position and binds the copy's
    /// manager; null when the prefab is not loaded or its copy carries no manager.
    /// </summary>
    public static Manager_VenusRose TryAttachSeparateFlower(EnemyAgent enemy)
    {
        if (enemy == null) return null;
        GameObject prefab = AssetAPI.GetLoadedAsset<GameObject>(VenusRosePlugin.FLOWER_PREFAB);
        if (prefab == null) return null;
        GameObject flower = UnityEngine.Object.Instantiate(prefab);
        flower.transform.position = enemy.transform.position;
        flower.transform.SetParent(enemy.transform);
        Manager_VenusRose m = flower.GetComponentInChildren<Manager_VenusRose>(true);
        if (m == null)
        {
            VenusRosePlugin.Log?.LogError("[VenusRose] flower copy has no manager on 'rose'");
            UnityEngine.Object.Destroy(flower);
            return null;
        }
        m.m_separateFlower = flower;
        m.Bind(enemy);
        return m;
    }

    /// <summary>Binds a manager on a 'rose' child (any depth) of the enemy's model; null when none.</summary>
    public static Manager_VenusRose TryAttachToRose(EnemyAgent enemy)
    {
        if (enemy == null) return null;
        foreach (Transform t in enemy.GetComponentsInChildren<Transform>(true))
        {
            if (!string.Equals(t.name, "rose", StringComparison.OrdinalIgnoreCase)) continue;
            Manager_VenusRose m = t.gameObject.GetComponent<Manager_VenusRose>();
            if (m == null) m = t.gameObject.AddComponent<Manager_VenusRose>();
            m.Bind(enemy);
            return m;
        }
        return null;
    }

    private void Bind(EnemyAgent enemy)
    {
        m_owner = enemy;
        Profiles = RoseConfig.ResolveAll(enemy.EnemyDataID);
        if (!s_managers.Contains(this)) s_managers.Add(this);
        m_deathWatch?.Stop();
        m_deathWatch = CoroutineHandler.Add(WaitForOwnerDeath());
        // The flower is the object holding its Animator, found from the rose upwards; without
        // one, the rose itself.
        m_animator = GetComponentInParent<Animator>();
        GameObject flower = m_animator != null ? m_animator.gameObject : gameObject;
        bool show = Profiles.Exists(p => p.ShowTentacles);
        foreach (Transform t in flower.GetComponentsInChildren<Transform>(true))
        {
            if (t.name.IndexOf("tentacle", StringComparison.OrdinalIgnoreCase) >= 0)
                t.gameObject.SetActive(show);
        }
        VenusRosePlugin.Log?.LogInfo($"[VenusRose] manager bound to {enemy.name} ({enemy.GlobalID}) profiles={Profiles.Count} tentacles={show}");
    }

    public void SyncTryOpen() => SyncTry(true);

    public void SyncTryClose() => SyncTry(false);

    private void SyncTry(bool open)
    {
        // Only a change of state plays and is sent.
        if (m_open == open) return;
        Play(open);
        if (m_owner != null)
            NetworkAPI.InvokeEvent(SYNC_EVENT, new pAnimation { EnemyID = m_owner.GlobalID, State = (byte)(open ? 1 : 0) });
    }

    private void Play(bool open)
    {
        m_open = open;
        if (m_animator != null) m_animator.Play(open ? OpenState : CloseState, 0, 0f);
    }

    /// <summary>Another player's flower changed state: the manager of that enemy follows, without sending.</summary>
    [HideFromIl2Cpp]
    public static void ReceiveAnimPacket(ulong sender, pAnimation packet)
    {
        foreach (Manager_VenusRose m in s_managers)
        {
            if (m == null || m.m_owner == null || m.m_owner.GlobalID != packet.EnemyID) continue;
            m.Play(packet.State != 0);
            VenusRosePlugin.Log?.LogInfo($"[VenusRose] enemy {packet.EnemyID} flower {(packet.State != 0 ? "opened" : "closed")} by player {sender}");
        }
    }

    [HideFromIl2Cpp]
    private IEnumerator WaitForOwnerDeath()
    {
        while (m_owner != null && m_owner.Alive) yield return null;
        if (m_deadRaised || m_owner == null) yield break;
        m_deadRaised = true;
        OnDead?.Invoke(this);
    }

    /// <summary>At level cleanup: stops the death routines, destroys the separate flowers and forgets every manager.</summary>
    public static void CleanupAll()
    {
        foreach (Manager_VenusRose m in s_managers)
        {
            m.m_deathWatch?.Stop();
            if (m != null && m.m_separateFlower != null) UnityEngine.Object.Destroy(m.m_separateFlower);
        }
        s_managers.Clear();
    }
}
