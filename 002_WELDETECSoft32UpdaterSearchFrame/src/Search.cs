using System.Collections.Generic;
using WELDETEC.Soft32Updater.Shared.Search;

namespace WELDETEC.Soft32Updater.SearchFramework
{
    /// <summary>
    /// This function is called by a search module after it has finished.
    /// </summary>
    /// <param name="searchResults">A list of the results from the search module.</param>
    public delegate void SearchResultsHandler(List<IProductInfo> searchResults);

    /// <summary>
    /// Ensures signature conformity with search classes so they can be integrated by the manager.
    /// </summary>
    public interface ISearcherInterface
    {
        #region Public Methods

        /// <summary>
        /// Performs a search for installed software.
        /// </summary>
        /// <param name="multiThreaded">
        /// <c>True</c> if the search should be performed asynchronously in a 
        /// different thread, or <c>False</c> to perform it in the same thread.
        /// </param>
        void Start(bool multiThreaded);

        /// <summary>
        /// Stops the search.
        /// </summary>
        void Stop();

        /// <summary>
        /// Specifies the user procedure that will handle the results from the search.
        /// </summary>
        /// <param name="resultsHandler">The user procedure to call on search completion.</param>
        void SetCallbackMethod(SearchResultsHandler resultsHandler);

        #endregion Public Methods
    }
}
