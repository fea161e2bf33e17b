namespace ElvoNia.AgentCleanupTool.Helpers
{
    using System;

    using Microsoft.Win32;

    /// <summary>
    /// Reads and deletes keys and values in HKLM and HKCR through the 64-bit registry view.
    /// A key that does not exist reads as empty and deleting it does nothing.
    /// </summary>
    internal static class RegistryHelper
    {
        internal static bool CheckHKLMKeyExists(string path) => KeyExists(RegistryHive.LocalMachine, path);

        internal static bool CheckHKCRKeyExists(string path) => KeyExists(RegistryHive.ClassesRoot, path);

        internal static string[] EnumHKLMSubkeys(string path) => Read(RegistryHive.LocalMachine, path, key => key.GetSubKeyNames());

        internal static string[] EnumHKLMValues(string path) => Read(RegistryHive.LocalMachine, path, key => key.GetValueNames());

        internal static string[] EnumHKCRValues(string path) => Read(RegistryHive.ClassesRoot, path, key => key.GetValueNames());

        /// <summary>
        /// Gets a value as a string, or null when the key or the value is missing.
        /// </summary>
        internal static string GetHKLMValueString(string path, string name)
        {
            using (RegistryKey key = OpenKey(RegistryHive.LocalMachine, path, false))
            {
                return key?.GetValue(name)?.ToString();
            }
        }

        internal static void DeleteHKLMKey(string path) => DeleteKey(RegistryHive.LocalMachine, path);

        internal static void DeleteHKCRKey(string path) => DeleteKey(RegistryHive.ClassesRoot, path);

        /// <summary>
        /// Deletes a value.
        /// </summary>
        /// <param name="path">The key of the value.</param>
        /// <param name="name">The value name.</param>
        /// <param name="deleteEmptyKey">true to delete the key too when it holds nothing else.</param>
        internal static void DeleteHKLMValue(string path, string name, bool deleteEmptyKey)
        {
            bool isEmpty;
            using (RegistryKey key = OpenKey(RegistryHive.LocalMachine, path, true))
            {
                if (key == null)
                {
                    return;
                }

                Logging.TraceWriteLine($@"Deleting value HKLM\{path}\{name}");
                key.DeleteValue(name, false);
                isEmpty = key.ValueCount == 0 && key.SubKeyCount == 0;
            }

            if (deleteEmptyKey && isEmpty)
            {
                DeleteHKLMKey(path);
            }
        }

        private static RegistryKey OpenKey(RegistryHive hive, string path, bool writable)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                return baseKey.OpenSubKey(path, writable);
            }
        }

        private static bool KeyExists(RegistryHive hive, string path)
        {
            using (RegistryKey key = OpenKey(hive, path, false))
            {
                return key != null;
            }
        }

        private static string[] Read(RegistryHive hive, string path, Func<RegistryKey, string[]> read)
        {
            using (RegistryKey key = OpenKey(hive, path, false))
            {
                return key == null ? new string[0] : read(key);
            }
        }

        private static void DeleteKey(RegistryHive hive, string path)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                Logging.TraceWriteLine($@"Deleting key {hive}\{path}");
                baseKey.DeleteSubKeyTree(path, false);
            }
        }
    }
}
