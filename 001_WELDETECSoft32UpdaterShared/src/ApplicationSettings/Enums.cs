namespace WELDETEC.Soft32Updater.Shared.ApplicationSettings
{
    /// <summary>
    /// How often the periodic scan runs. Stored in the registry as its number.
    /// </summary>
    public enum Frequency
    {
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
        Never = 3
    }

    /// <summary>
    /// What happens when a new version of this program is found. Stored as its number. The
    /// settings code, the tray program and the Settings window each name the modes in their own
    /// words: the names that share a value are one mode.
    /// </summary>
    public enum UpdateMode
    {
        /// <summary>Checked daily; the user is asked before the update installs.</summary>
        PromptWhenAvailable = 0,
        NotifyMeAndSearchForUpdates = PromptWhenAvailable,
        UpdateOnScan = PromptWhenAvailable,
        /// <summary>Checked daily; the update downloads and installs without asking.</summary>
        AutomaticallyDownloadAndInstall = 1,
        DownloadUpdatesAutomatically = AutomaticallyDownloadAndInstall,
        UpdateNow = AutomaticallyDownloadAndInstall,
        /// <summary>No daily check; the update waits for the Settings window's button.</summary>
        UpdateTomorrow = 2
    }

    /// <summary>
    /// How the installer started the program; stored as its number.
    /// </summary>
    public enum InstallationType
    {
        NotDefined = 0,
        FirstInstall = 1,
        AutoUpdate = 2
    }

    public enum ApplicationState
    {
        Idle = 0,
        Scanning = 1,
        Updating = 2
    }
}
