/*
 * A persistent component whose Update runs a config reload the file watcher has handed over, then
 * polls BigPickupWatcher every frame; Tick throttles itself, so this and the player-update postfix
 * polling in the same frame is harmless.
 */
using System;
using UnityEngine;

namespace CoordinateTriggerEvents;

public sealed class BigPickupTicker : MonoBehaviour
{
    public BigPickupTicker(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        ConfigManager.RunPendingReload();
        BigPickupWatcher.Tick();
    }
}
