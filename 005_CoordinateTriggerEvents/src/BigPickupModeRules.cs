/*
 * The event lists of one trigger mode of a spec, as ConfigManager.ParseSpec reads them: Events run
 * once, RepeatEvents on every entry into the mode, and LoopEvents every LoopTime seconds while the
 * mode lasts. Each event is kept as raw JSON until Runtime.ExecuteEventList turns it into game data.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace CoordinateTriggerEvents;

internal sealed class BigPickupModeRules
{
    public List<JsonElement> Events { get; set; } = new();
    public List<JsonElement> RepeatEvents { get; set; } = new();
    public List<JsonElement> LoopEvents { get; set; } = new();
    public float LoopTime { get; set; }
}
