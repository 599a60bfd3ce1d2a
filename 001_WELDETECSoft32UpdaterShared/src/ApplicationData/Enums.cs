namespace WELDETEC.Soft32Updater.Shared.ApplicationData
{
    /// <summary>
    /// The icons UIResources.GetIcon names. The tray program's names share the values of the
    /// names GetIcon handles.
    /// </summary>
    public enum ApplicationIcon
    {
        Idle,
        AvailableUpdatesFound,
        Searching,
        SelfUpdateFound,
        Main,
        Default = Idle,
        UpdatesAvailable = AvailableUpdatesFound,
        Scanning = Searching
    }

    public enum ImageSize
    {
        S16X16,
        S32X32,
        S48X48,
        S64X64,
        S80X80,
        S96X96,
        S112X112,
        S128X128,
        /// <summary>The tray icon's size.</summary>
        Small = S16X16
    }
}
