namespace WELDETEC.Soft32Updater.WebFramework.ResultsPageBridge {
    /// <summary>
    /// A request of the results page.
    /// </summary>
    public class Soft32ResultsPageRequest {
        public Soft32ResultsPageRequest(Soft32ResultsPageRequestType request) {
            this.Request = request;
        }

        public Soft32ResultsPageRequestType Request { get; private set; }
    }
}
