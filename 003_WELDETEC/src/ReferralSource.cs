/// <summary>
/// Lists where a referral can come from, with None as the default zero value.
/// </summary>
internal enum ReferralSource {
    None,
    ContextMenu_GoToMySoft32UpdaterPage,
    ContextMenu_HighlightProgram,
    ContextMenu_Support,
    BalloonTip_ShowViewUpdatesList,
    TrayIcon_DoubleClick,
    ApplicationSettings_All
} // enum ReferralSource
