namespace WELDETEC.Soft32Updater.WebFramework.ResultsPageBridge {
    public enum Soft32ResultsPageRequestType {
        /// <summary>
        /// The request is unknown.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Verifies whether the application is running.
        /// </summary>
        Ping = 1,
        /// <summary>
        /// Values are explicit so each request keeps its number if members move.
        /// </summary>
        Scan = 2,
        ShowSettingsWindow = 3,
        StartAutoUpdate = 4
    }
}
