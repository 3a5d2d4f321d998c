/*
 * A persistent component whose Update polls BigPickupWatcher every frame; Tick throttles itself,
 * so this and the player-update postfix polling in the same frame is harmless.
 */
using System;
using UnityEngine;

namespace CoordinateTriggerEvents;

public sealed class BigPickupTicker : MonoBehaviour
{
    public BigPickupTicker(IntPtr ptr) : base(ptr) { }

    private void Update() => BigPickupWatcher.Tick();
}
