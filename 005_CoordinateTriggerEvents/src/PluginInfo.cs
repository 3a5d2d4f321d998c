/*
 * The plugin's name and version, as Plugin's [BepInPlugin] gives them.
 */
namespace CoordinateTriggerEvents;

internal static class PluginInfo
{
    public const string PLUGIN_NAME = "BigPickupTriggers";
    public const string PLUGIN_VERSION = "3.2.0";
}
