/*
 * Delegate signature that maps a results-page request to a response object.
 */
namespace WELDETEC.Soft32Updater.WebFramework.ResultsPageBridge {
    public delegate Soft32UpdaterResponseBaseClass ResultsPageMessageReceived(Soft32ResultsPageRequest pageRequest);
}
