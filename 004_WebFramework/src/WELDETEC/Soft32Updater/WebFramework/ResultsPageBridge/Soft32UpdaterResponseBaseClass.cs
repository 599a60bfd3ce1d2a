namespace WELDETEC.Soft32Updater.WebFramework.ResultsPageBridge {
    /// <summary>
    /// An answer to the results page; its public properties are what the page receives, as JSON.
    /// </summary>
    [System.SerializableAttribute()]
    public abstract class Soft32UpdaterResponseBaseClass {
    }
}
