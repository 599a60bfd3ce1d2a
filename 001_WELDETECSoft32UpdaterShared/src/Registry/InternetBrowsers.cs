/*
 * Finds web browsers registered under the local machine registry and reads each browser's display
 * name and the launch command from its shell open command key. The public entry point reads the
 * StartMenuInternetX64 location first. It falls back to StartMenuInternetX86 only when the first
 * location yields no browser with a command, so results from the two locations are never merged.
 * The raw per-location arrays can hold null slots, and the validity filter drops them before
 * anything is returned.
 */
using System.Linq;
using System;
using Microsoft.Win32;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;

namespace WELDETEC.Soft32Updater.Shared.Registry
{
    /// <summary>
    /// Plain holder for one browser. InstallLocation carries the command text read from the
    /// registry, which is a command line and not necessarily a folder path.
    /// </summary>
    public class InternetBrowserItem
    {
        private string installLocation;
        private string name;

        public string InstallLocation
        {
            get { return installLocation; }
            set { installLocation = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }

    public static class InternetBrowsersEnumerator
    {
        /// <summary>
        /// Returns an empty array, never null, when neither location has a valid entry.
        /// </summary>
        public static InternetBrowserItem[] GetRegisteredInternetBrowsers()
        {
            var itemsX64 = GetRegisteredInternetBrowsersX64();
            var itemsX64Valid = GetValidInternetBrowsers(itemsX64);

            if (itemsX64Valid.Length > 0)
                return itemsX64Valid;

            var itemsX86 = GetRegisteredInternetBrowsersX86();
            var itemsX86Valid = GetValidInternetBrowsers(itemsX86);

            return itemsX86Valid;
        }

        /// <summary>
        /// Keeps items that are non-null and have a non-empty InstallLocation, in their original
        /// order; a null or empty input gives an empty array.
        /// </summary>
        private static InternetBrowserItem[] GetValidInternetBrowsers(InternetBrowserItem[] items)
        {
            if (items == null || items.Length == 0)
                return new InternetBrowserItem[0];

            return items
                .Select(item => new {obj = item, isValid = IsValidInternetBrowser(item)})
                .Where(i => i.isValid)
                .Select(i => i.obj)
                .ToArray();
        }

        private static bool IsValidInternetBrowser(InternetBrowserItem it)
        {
            if (it == null)
                return false;

            if (String.IsNullOrEmpty(it.InstallLocation))
                return false;

            return true;
        }

        private static InternetBrowserItem[] GetRegisteredInternetBrowsersX64()
        {
            return GetRegisteredInternetBrowsers(RegistryLocations.StartMenuInternetX64);
        }

        private static InternetBrowserItem[] GetRegisteredInternetBrowsersX86()
        {
            return GetRegisteredInternetBrowsers(RegistryLocations.StartMenuInternetX86);
        }

        /// <summary>
        /// Only the two browser locations are accepted; any other value throws before the registry
        /// is opened.
        /// </summary>
        private static InternetBrowserItem[] GetRegisteredInternetBrowsers(RegistryLocations regLocation)
        {
            if (regLocation != RegistryLocations.StartMenuInternetX86 && regLocation != RegistryLocations.StartMenuInternetX64)
                throw new ArgumentOutOfRangeException("regLocation", "Unknown regLocation '" + regLocation + "'.");

            var result = new InternetBrowserItem[0];
            var regPath = SpecialLocationsHelper.GetRegistryLocation(regLocation);
            using (RegistryKey rklmStartMenuInternet = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath, false))
            {
                if (rklmStartMenuInternet != null)
                {
                    var browserSoftwareVisibleNames = rklmStartMenuInternet.GetSubKeyNames();
                    // The array has one slot per subkey. A slot stays null when its subkey name is
                    // empty, the subkey cannot be opened, or it has no command subkey. With 3
                    // subkeys where the second lacks the command key, the result is item, null,
                    // item, and the filter later returns 2 items.
                    result = new InternetBrowserItem[browserSoftwareVisibleNames.Length];
                    if (browserSoftwareVisibleNames.Length > 0)
                    {
                        for (int i = 0; i < browserSoftwareVisibleNames.Length; i++)
                        {
                            if (!String.IsNullOrEmpty(browserSoftwareVisibleNames[i]))
                            {
                                using (var rklmBrowserSoftwareVisibleName = rklmStartMenuInternet.OpenSubKey(browserSoftwareVisibleNames[i], false))
                                {
                                    if (rklmBrowserSoftwareVisibleName != null)
                                    {
                                        // The browser key's unnamed default value is read as the
                                        // display name. `as string` yields null when that value is
                                        // missing or not a string, and the item can still be
                                        // created with a null Name.
                                        var name = rklmBrowserSoftwareVisibleName.GetValue(null) as string;
                                        using (var rklmShellOpeningCommand = rklmBrowserSoftwareVisibleName.OpenSubKey(RegistryNames.StartMenuInternet.OpenCommandFormat, false))
                                        {
                                            if (rklmShellOpeningCommand != null)
                                            {
                                                // The command key's default value is stored as
                                                // InstallLocation. If it is missing, the item is
                                                // still built here and is then rejected by
                                                // IsValidInternetBrowser.
                                                string launchCommand = rklmShellOpeningCommand.GetValue(null) as string;
                                                result[i] = new InternetBrowserItem{Name = name, InstallLocation = launchCommand};

                                                rklmShellOpeningCommand.Close();
                                            }
                                        }

                                        rklmBrowserSoftwareVisibleName.Close();
                                    }
                                }
                            }
                        }

                    }
                }
            }

            return result;
        }
    }
}
