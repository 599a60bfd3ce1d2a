/*
 * Holds registry value names and relative subkey paths, grouped into nested static classes by the
 * key they belong to. Most groups use static readonly fields filled in static constructors, so
 * their values are fixed at run time the first time the group is touched. ApplicationSettings uses
 * const instead, and the compiler copies const values into every assembly that uses them, so
 * changing one requires rebuilding those callers. Every string must match the registry spelling
 * exactly, because registry lookups by name simply find nothing on a mismatch.
 */
namespace WELDETEC.Soft32Updater.Shared.Registry
{
    public static class RegistryNames
    {
        /// <summary>
        /// Value names for entries under the App Paths registry location.
        /// </summary>
        public static class AppPaths
        {
            public static readonly string Default;
            public static readonly string Path;

            static AppPaths()
            {
                Default = string.Empty;
                Path = "Path";
            }
        }

        /// <summary>
        /// Value names read from the machine Shell Folders key by
        /// SpecialLocationsHelper.GetPhysicalLocation(ShellFolder). Three of them have no space
        /// while the others do, and each must keep that exact spelling for the lookup to succeed.
        /// </summary>
        public static class ShellFolders
        {
            public static readonly string CommonAdministrativeTools;
            public static readonly string CommonAppData;
            public static readonly string CommonDesktop;
            public static readonly string CommonDocuments;
            public static readonly string CommonPrograms;
            public static readonly string CommonStartMenu;
            public static readonly string CommonStartup;
            public static readonly string CommonTemplates;
            public static readonly string CommonMusic;
            public static readonly string CommonPictures;
            public static readonly string CommonVideo;
            public static readonly string OEMLinks;

            static ShellFolders()
            {
                CommonAdministrativeTools = "Common Administrative Tools";
                CommonAppData = "Common AppData";
                CommonDesktop = "Common Desktop";
                CommonDocuments = "Common Documents";
                CommonPrograms = "Common Programs";
                CommonStartMenu = "Common Start Menu";
                CommonStartup = "Common Startup";
                CommonTemplates = "Common Templates";
                CommonMusic = "CommonMusic";
                CommonPictures = "CommonPictures";
                CommonVideo = "CommonVideo";
                OEMLinks = "OEM Links";
            }
        }

        /// <summary>
        /// A path relative to each browser's own subkey, which InternetBrowsersEnumerator opens to
        /// read the launch command; the verbatim string keeps the backslashes literal.
        /// </summary>
        public static class StartMenuInternet
        {
            public static readonly string OpenCommandFormat;

            static StartMenuInternet()
            {
                OpenCommandFormat = @"shell\open\command";
            }
        }

        public static class StartUpDisabled
        {
            public static readonly string Command;

            static StartUpDisabled()
            {
                Command = "Command";
            }
        }

        /// <summary>
        /// Value names found in an uninstall entry. The first groups cover display, publisher,
        /// location and version values, and the last three are the installer's own names for its
        /// startup icon group and for the tasks the user selected or deselected.
        /// </summary>
        public static class Uninstall
        {
            //from Inno Setup:
            public static readonly string DisplayName;
            public static readonly string DisplayVersion;
            public static readonly string Publisher;
            public static readonly string InstallLocation;

            public static readonly string Version;
            public static readonly string VersionMajor;
            public static readonly string VersionMinor;

            public static readonly string InnoStartupTask;
            public static readonly string InnoDeselectedTasks;
            public static readonly string InnoSelectedTasks;

            static Uninstall()
            {
                DisplayName = "DisplayName";
                DisplayVersion = "DisplayVersion";
                Publisher = "Publisher";
                InstallLocation = "InstallLocation";
                Version = "Version";
                VersionMajor = "VersionMajor";
                VersionMinor = "VersionMinor";
                InnoStartupTask = "Inno Setup: Icon Group: Startup";
                InnoDeselectedTasks = "Inno Setup: Deselected Tasks";
                InnoSelectedTasks = "Inno Setup: Selected Tasks";
            }
        }

        /// <summary>
        /// Unlike the other groups these are const, so they can be used in switch cases and
        /// attribute arguments, and their text is compiled into each caller.
        /// </summary>
        public static class ApplicationSettings
        {
            public const string InstallLocation = "InstallLocation";
            public const string LoadApplicationAtStartUp = "LoadApplicationAtStartUp";
            public const string LaunchDownloadPageWhenUpdatesAreFound = "LaunchDownloadPageWhenUpdatesAreFound"; //LDPWUAF
            public const string Language = "Language";
            public const string ScanFrequency = "ScanFrequency";
            public const string NotifyWhenScanStarts = "NotifyWhenScanStarts";
            public const string UpdateMode = "UpdateMode";
            public const string LastCheckedForUpdates = "LastCheckedForUpdates";
            public const string LastScan = "LastScan";
            public const string ClientId = "ClientId";
            public const string IncludeBetaUpdates = "IncludeBetaUpdates";
            public const string InstallationType = "InstallationType";
            public const string InstallationDetails = "InstallationDetails";
            public const string FirstRun = "FirstRun";
            public const string LUSK = "Lusk";
            public const string ClientIdentifierVersion = "ClientIdentifierVersion";
        }
    }
}
