/*
 * Stand-in for MTFO's ConfigManager: the custom folder that the host sets from its argument.
 */
namespace MTFO.Managers
{
    public static class ConfigManager
    {
        public static string CustomPath;
    }
}
