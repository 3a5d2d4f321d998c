/*
 * Stand-in for the game's agents: the local player with its infection.
 */
using System;
using UnityEngine;

namespace Player
{
    public class PlayerAgent : MonoBehaviour
    {
        public bool Alive { get; set; } = true;
        public Dam_PlayerDamageBase Damage { get; } = new Dam_PlayerDamageBase();
        public Vector3 Position => transform.position;
    }

    public static class PlayerManager
    {
        private static PlayerAgent s_local;

        public static PlayerAgent GetLocalPlayerAgent()
        {
            if (s_local == null)
            {
                var go = new GameObject("LocalPlayer");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_local = go.AddComponent<PlayerAgent>();
            }
            return s_local;
        }
    }
}

public enum pInfectionMode { Add }

public enum pInfectionEffect { None }

public struct pInfection
{
    public float amount;
    public pInfectionMode mode;
    public pInfectionEffect effect;
}

public class Dam_PlayerDamageBase
{
    public float Infection { get; set; }
    public bool ToggleInfectionImmunity { get; set; }

    /// <summary>Adds to the infection, capped at 1.</summary>
    public void ModifyInfection(pInfection data, bool sync, bool updatePageMap)
    {
        Infection = Math.Min(1f, Infection + data.amount);
    }
}
