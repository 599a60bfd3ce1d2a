/*
 * Maps symbolic locations to concrete strings: registry subkey paths for each RegistryLocations
 * value, and file-system folders taken from environment variables, Environment.SpecialFolder, or
 * the machine Shell Folders key. The paths live in private static fields that the static
 * constructor fills once. GetRegistryLocation hands them out, and both the shell-folder lookup
 * here and the browser enumerator call it. The returned registry paths carry no hive. The trailing
 * comments in the constructor name the hive each one is meant for, and the caller chooses which
 * hive to open.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using WELDETEC.Soft32Updater.Shared.ApplicationData;

namespace WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations
{
    public static class SpecialLocationsHelper
    {
        /// <summary>
        /// Set in the static constructor by joining "SOFTWARE\" with the application name, so the
        /// settings key follows that name.
        /// </summary>
        private static readonly string ApplicationSettingsRegPath;
        private static readonly string AppPathsRegLocation;
        private static readonly string UninstallRegLocation;
        private static readonly string StartUpRegLocation;
        private static readonly string StartUpDisabledRegLocation;
        private static readonly string ShellFoldersRegLocation;
        private static readonly string UninstallCurrentUserRegLocation;
        private static readonly string StartMenuInternetX64;
        private static readonly string StartMenuInternetX86;
        private static readonly string UninstallSoft32Updater;
        private static readonly string HKLMRunRegLocation;
        private static readonly string HKLMRunOnceRegLocation;

        /// <summary>
        /// Several entries hold identical text: Uninstall and UninstallCurrentUser share one path,
        /// and so do StartUp and StartUpDisabled. Only the hive a caller opens, or the values it
        /// reads there, separates them.
        /// </summary>
        static SpecialLocationsHelper()
        {
            ApplicationSettingsRegPath = @"SOFTWARE\" + ApplicationData.ApplicationData.ApplicationName;
            AppPathsRegLocation = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
            UninstallRegLocation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            UninstallCurrentUserRegLocation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"; //HKEY_CURRENT_USER;
            StartUpRegLocation = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"; //HKEY_CURRENT_USER;
            StartUpDisabledRegLocation = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"; //HKEY_CURRENT_USER;
            ShellFoldersRegLocation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
            // The X64 entry points into the WOW6432Node subtree and the X86 entry into the plain
            // SOFTWARE subtree; InternetBrowsersEnumerator reads the X64 one first.
            StartMenuInternetX64 = @"SOFTWARE\WOW6432Node\Clients\StartMenuInternet"; //HKEY_LOCAL_MACHINE
            StartMenuInternetX86 = @"SOFTWARE\Clients\StartMenuInternet"; //HKEY_LOCAL_MACHINE
            // A single named uninstall entry under WOW6432Node, for reading one specific
            // installation directly instead of enumerating the Uninstall key.
            UninstallSoft32Updater = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Shared.Defaults_is1"; //HKEY_LOCAL_MACHINE
            HKLMRunRegLocation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"; //HKEY_LOCAL_MACHINE
            HKLMRunOnceRegLocation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"; //HKEY_LOCAL_MACHINE
        }

        public static string GetPhysicalLocation(string environmentRelativePath)
        {
            // Null or empty input returns an empty string instead of throwing.
            if (String.IsNullOrEmpty(environmentRelativePath))
                return string.Empty;

            // The whole string is upper-cased before expansion, so the literal parts of the result
            // come back upper-case: "%temp%\logs" becomes the TEMP directory followed by "\LOGS".
            // Windows matches environment variable names without regard to case, so expansion
            // still works. Unknown variables are left as written, now in upper case.
            environmentRelativePath = environmentRelativePath.ToUpper(CultureInfo.InvariantCulture);
            string physicalLocation = Environment.ExpandEnvironmentVariables(environmentRelativePath);
            return physicalLocation;
        }

        public static string GetPhysicalLocation(SpecialFolder specialFolder)
        {
            string physicalLocation;

            // QuickLaunch has no Environment.SpecialFolder counterpart, so it is built under the
            // roaming application data folder. Every other value is cast straight across, so the
            // two enums must share numeric values. Otherwise the wrong folder comes back, or
            // GetFolderPath rejects a value that is not a member.
            if (specialFolder == SpecialFolder.QuickLaunch)
            {
                //https://support.microsoft.com/en-us/help/3101737/file-locations-for-icons-on-the-quick-launch-bar-in-windows-7-or-windows-server-2008-r2
                //quick launch is here: %UserProfile%\AppData\Roaming\Microsoft\Internet Explorer\Quick Launch
                physicalLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch");
            }
            else
            {
                physicalLocation = Environment.GetFolderPath((Environment.SpecialFolder) specialFolder);
            }

            return physicalLocation;
        }

        /// <summary>
        /// Returns an empty string when the Shell Folders path is empty or the key cannot be
        /// opened, even for Desktop and StartMenu, which are not read from that key. A missing
        /// value becomes an empty string through Convert.ToString.
        /// </summary>
        public static string GetPhysicalLocation(ShellFolder shellFolder)
        {
            string physicalLocation = string.Empty;
            var regPath = GetRegistryLocation(RegistryLocations.ShellFolders);

            if (!String.IsNullOrEmpty(regPath))
            {
                // Opened read-only under HKEY_LOCAL_MACHINE, so this works without write access to
                // the machine hive.
                using (var shellSoftware = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath, false))
                {
                    if (shellSoftware != null)
                    {
                        switch (shellFolder)
                        {
                            case SpecialLocations.ShellFolder.CommonAdministrativeTools:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonAdministrativeTools));
                                break;
                            case SpecialLocations.ShellFolder.CommonAppData:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonAppData));
                                break;
                            case SpecialLocations.ShellFolder.CommonDesktop:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonDesktop));
                                break;
                            case SpecialLocations.ShellFolder.CommonDocuments:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonDocuments));
                                break;
                            case SpecialLocations.ShellFolder.CommonPrograms:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonPrograms));
                                break;
                            case SpecialLocations.ShellFolder.CommonStartMenu:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonStartMenu));
                                break;
                            case SpecialLocations.ShellFolder.CommonStartup:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonStartup));
                                break;
                            case SpecialLocations.ShellFolder.CommonTemplates:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonTemplates));
                                break;
                            case SpecialLocations.ShellFolder.CommonMusic:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonMusic));
                                break;
                            case SpecialLocations.ShellFolder.CommonPictures:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonPictures));
                                break;
                            case SpecialLocations.ShellFolder.CommonVideo:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.CommonVideo));
                                break;
                            case SpecialLocations.ShellFolder.OEMLinks:
                                physicalLocation = Convert.ToString(shellSoftware.GetValue(RegistryNames.ShellFolders.OEMLinks));
                                break;
                            // Desktop and StartMenu come from the current user's folders through
                            // Environment, unlike the Common entries, which come from the machine
                            // key.
                            case SpecialLocations.ShellFolder.Desktop:
                                physicalLocation = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                                break;
                            case SpecialLocations.ShellFolder.StartMenu:
                                physicalLocation = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                                break;
                            // A ShellFolder value with no case throws here, so adding an enum
                            // member needs a matching case, and a registry-backed member also
                            // needs its name in RegistryNames.ShellFolders.
                            default:
                                throw new NotImplementedException("ShellFolder " + shellFolder + " seems not to be implemented." );
                        }
                    }
                }
            }

            return physicalLocation;
        }

        /// <summary>
        /// A pure lookup of the strings cached by the static constructor. An unmapped
        /// RegistryLocations value throws NotImplementedException rather than returning null, so a
        /// new enum member fails loudly until it gets a case and a field.
        /// </summary>
        public static string GetRegistryLocation(RegistryLocations regLocation)
        {
            switch (regLocation)
            {
                case RegistryLocations.AppPaths:
                    return AppPathsRegLocation;

                case RegistryLocations.Uninstall:
                    return UninstallRegLocation;

                case RegistryLocations.StartUp:
                    return StartUpRegLocation;

                case RegistryLocations.StartUpDisabled:
                    return StartUpDisabledRegLocation;

                case RegistryLocations.ShellFolders:
                    return ShellFoldersRegLocation;

                case RegistryLocations.UninstallCurrentUser:
                    return UninstallCurrentUserRegLocation;

                case RegistryLocations.ApplicationSettings:
                    return ApplicationSettingsRegPath;

                case RegistryLocations.StartMenuInternetX64:
                    return StartMenuInternetX64;

                case RegistryLocations.StartMenuInternetX86:
                    return StartMenuInternetX86;

                case RegistryLocations.UninstallSoft32Updater:
                    return UninstallSoft32Updater;

                case RegistryLocations.HKLMRun:
                    return HKLMRunRegLocation;

                case RegistryLocations.HKLMRunOnce:
                    return HKLMRunOnceRegLocation;

                default:
                    throw new NotImplementedException("RegistryLocation " + regLocation + " seems not to be implemented.");
            }
        }
    }
}
