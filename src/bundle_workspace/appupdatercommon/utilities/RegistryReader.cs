/*
 * Opens a subkey under a base key in the default registry view and reads typed values from it.
 * Open returns null when the subkey is missing, so callers must check before calling Read.
 */
using Microsoft.Win32;

namespace appupdatercommon.utilities
{
    public class RegistryReader
    {
        private readonly RegistryKey key;

        private RegistryReader(RegistryKey key)
        {
            this.key = key;
        }

        public static RegistryReader Open(Registry.Hive hive, string path)
        {
            var key = RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Default).OpenSubKey(path);
            return key == null ? null : new RegistryReader(key);
        }

        public T Read<T>(string name, T defaultValue)
        {
            // A missing value and a value of another type both yield defaultValue.
            return key.GetValue(name) is T value ? value : defaultValue;
        }
    }
}
