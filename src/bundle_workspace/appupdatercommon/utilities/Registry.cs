/*
 * Names the one hive callers may open, equal to RegistryHive.LocalMachine.
 */
namespace appupdatercommon.utilities
{
    public static class Registry
    {
        public enum Hive
        {
            LocalMachine = Microsoft.Win32.RegistryHive.LocalMachine
        }
    }
}
