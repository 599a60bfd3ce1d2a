using System.Collections.Generic;
using Microsoft.Win32;

namespace WELDETEC.Soft32Updater.SearchFramework.Registry.Filters
{
    /// <summary>
    /// Reads HKEY_LOCAL_MACHINE keys through its 64-bit view, by path.
    /// </summary>
    public static class RegistryPathExtensions
    {
        private const string LocalMachine = "HKEY_LOCAL_MACHINE\\";

        /// <summary>
        /// The full names (HKEY_LOCAL_MACHINE\...) of the keys below regPath, at any depth, that
        /// hold values.
        /// </summary>
        public static ICollection<string> GetKeysRecursiveFromRegistryToValueName(this string regPath)
        {
            var result = new List<string>();
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(regPath))
            {
                if (key != null)
                {
                    AddKeysWithValues(key, regPath, result);
                }
            }
            return result;
        }

        /// <summary>
        /// The value valueName of the key whose full name this is, as text; null when it is
        /// missing.
        /// </summary>
        public static string GetValueFromFullRegValueName(this string fullRegValueName, string valueName)
        {
            string path = fullRegValueName.StartsWith(LocalMachine) ? fullRegValueName.Substring(LocalMachine.Length) : fullRegValueName;
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(path))
            {
                object value = key == null ? null : key.GetValue(valueName);
                return value == null ? null : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private static void AddKeysWithValues(RegistryKey key, string path, ICollection<string> result)
        {
            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    if (subKey == null)
                    {
                        continue;
                    }
                    string subPath = path + "\\" + name;
                    if (subKey.ValueCount > 0)
                    {
                        result.Add(LocalMachine + subPath);
                    }
                    AddKeysWithValues(subKey, subPath, result);
                }
            }
        }
    }
}
