/// <summary>
/// Enumerates application events, from the NotDefined zero default to scan, update and error
/// outcomes.
/// </summary>
internal enum ApplicationEvent {
    NotDefined,
    InitialWelcomeMessage,
    ConnectionProblem,
    BrowserOpenProblem,
    ScanStarted,
    OutdatedProgramsFound,
    AllProgramsAreUpToDate,
    UnhandledException,
    AutoUpdateError,
    AutoUpdateSuccess
} // enum ApplicationEvent
