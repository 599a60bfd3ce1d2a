namespace WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations
{
    /// <summary>
    /// Registry keys that SpecialLocationsHelper.GetRegistryLocation maps to a path. The searchers'
    /// HKLMUninstall and HKCUUninstall are the helper's Uninstall and UninstallCurrentUser.
    /// </summary>
    public enum RegistryLocations
    {
        AppPaths,
        Uninstall,
        StartUp,
        StartUpDisabled,
        ShellFolders,
        UninstallCurrentUser,
        ApplicationSettings,
        StartMenuInternetX64,
        StartMenuInternetX86,
        UninstallSoft32Updater,
        HKLMRun,
        HKLMRunOnce,
        HKLMUninstall = Uninstall,
        HKCUUninstall = UninstallCurrentUser
    }

    /// <summary>
    /// The values equal Environment.SpecialFolder's, which GetPhysicalLocation casts them to;
    /// QuickLaunch has none there and is resolved on its own.
    /// </summary>
    public enum SpecialFolder
    {
        CommonStartMenu = 22,
        CommonDesktopDirectory = 25,
        ApplicationData = 26,
        LocalApplicationData = 28,
        QuickLaunch = 1000
    }

    public enum ShellFolder
    {
        CommonAdministrativeTools,
        CommonAppData,
        CommonDesktop,
        CommonDocuments,
        CommonPrograms,
        CommonStartMenu,
        CommonStartup,
        CommonTemplates,
        CommonMusic,
        CommonPictures,
        CommonVideo,
        OEMLinks,
        Desktop,
        StartMenu
    }
}
