using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WELDETEC.Soft32Updater.AccessFramework.Registry;
using WELDETEC.Soft32Updater.SearchFramework.Registry.Filters;
using WELDETEC.Soft32Updater.Shared.Registry;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;
using WELDETEC.Soft32Updater.Shared.Search;

namespace WELDETEC.Soft32Updater.SearchFramework.Registry
{
    /// <summary>
    /// Allows location and recognition of StartUp software on the computer, by reading
    /// the registry.
    /// </summary>
    public class StartUpSearcherR : ISearcherInterface, IDisposable
    {
        #region Constants and Fields

        /// <summary>
        /// Specifies the importance of the results returned by objects from this class.
        /// Higher values get the most importance.
        /// </summary>
        public const ItemPriority Priority = ItemPriority.Low;

        /// <summary>
        /// Stores whether the search has been asked to cancel or not.
        /// </summary>
        private bool cancellationPending;

        /// <summary>
        /// Counts the runs started, so that the completion of a run that a later Start replaced
        /// does not report.
        /// </summary>
        private int searchNumber;

        /// <summary>
        /// Stores a list with the search results.
        /// </summary>
        private readonly List<IProductInfo> results = new List<IProductInfo>();

        /// <summary>
        /// Allows running the search on a different thread.
        /// </summary>
        private readonly System.ComponentModel.BackgroundWorker searchWorker =
            new System.ComponentModel.BackgroundWorker();

        /// <summary>
        /// Stores the user procedure to call when the search has ended.
        /// </summary>
        private SearchResultsHandler showResultsMethod;

        #endregion Constants and Fields

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="StartUpSearcherR"/> class.
        /// </summary>
        public StartUpSearcherR()
        {
            this.searchWorker.WorkerSupportsCancellation = true;
            this.searchWorker.DoWork += (sender, e) =>
                                        {
                                            #region Method Implementation

                                            if (this.searchWorker.CancellationPending)
                                            {
                                                e.Cancel = true;
                                            }
                                            else
                                            {
                                                this.PerformSearch();
                                                e.Result = e.Argument;
                                            }

                                            #endregion Method Implementation
                                        };

            this.searchWorker.RunWorkerCompleted += this.SearchWorkerRunWorkerCompleted;
        }

        #endregion Constructors and Destructors

        #region Public Methods

        /// <summary>
        /// Performs a search for installed software.
        /// </summary>
        /// <param name="multiThreaded">
        /// <c>True</c> if the search should be performed asynchronously in a 
        /// different thread, or <c>False</c> to perform it in the same thread.
        /// </param>
        public void Start(bool multiThreaded)
        {
            // A callback must be set before starting; otherwise the results would have nowhere to
            // go.
            if (this.showResultsMethod == null)
            {
                throw new InvalidOperationException(Resources.ErrorCallbackProcedureNotSet);
            }

            // Any running search is asked to cancel, and ends, before state is reset. The flag is
            // then cleared again so that this new run can report its results.
            this.Stop();
            this.searchNumber++;
            while (this.searchWorker.IsBusy)
            {
                System.Threading.Thread.Sleep(10);
            }
            this.cancellationPending = false;
            this.results.Clear();

            if (multiThreaded)
            {
                // The previous worker has finished above, so a new run starts here.
                if (!this.searchWorker.IsBusy)
                {
                    this.searchWorker.RunWorkerAsync(this.searchNumber);
                }
            }
            else
            {
                // The synchronous path runs the search and calls back on the caller's thread, and
                // does not involve the worker's completion event.
                this.PerformSearch();
                this.ShowResults();
            }
        }

        /// <summary>
        /// Stops the search.
        /// </summary>
        public void Stop()
        {
            if ((this.searchWorker != null) && (this.searchWorker.WorkerSupportsCancellation))
            {
                // The flag lets ShowResults suppress the callback even when the search has already
                // finished and only the completion event is still pending.
                this.cancellationPending = true;
                this.searchWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Specifies the user procedure that will handle the results from the search.
        /// </summary>
        /// <param name="resultsHandler">The user procedure to call on search completion.</param>
        public void SetCallbackMethod(SearchResultsHandler resultsHandler)
        {
            this.showResultsMethod = resultsHandler;
        }

        /// <summary>
        /// Releases all resources used by the <see cref="StartUpSearcherR"/> class.
        /// </summary>
        public void Dispose()
        {
            if (this.searchWorker != null)
            {
                this.searchWorker.Dispose();
            }
        }

        #endregion Public Methods

        #region Methods

        /// <summary>
        /// Called after the search has ended.
        /// </summary>
        /// <param name="sender">The object requesting this function (worker).</param>
        /// <param name="e">Tell us whether the search was cancelled or not.</param>
        private void SearchWorkerRunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The completion event is raised on the thread that started the worker. The callback
            // is skipped when the worker ended because of cancellation, or when a later Start
            // replaced this run; a run that failed has no number and still reports.
            if (!e.Cancelled && (e.Error != null || (int)e.Result == this.searchNumber))
            {
                this.ShowResults();
            }
        }

        /// <summary>
        /// Searches the registry for StartUp entries, obtains their file path, 
        /// retrieves version information about that file, and stores that information
        /// in the global list.
        /// </summary>
        private void PerformSearch()
        {
            // Check whether user requested cancel.
            if (this.cancellationPending)
            {
                return;
            }

            // Perform search actions.
            IEnumerable<StartUpItem> items = GetRegistryEntries();

            // Check whether user requested cancel.
            if (this.cancellationPending)
            {
                return;
            }

            // Create a list to store the results of the filtered matches.
            var validResults = new List<IProductInfo>(FilterEntries(items));

            // Check whether user requested cancel.
            if (this.cancellationPending)
            {
                return;
            }

            // The shared list is replaced only after the last cancellation check, so a cancelled
            // search leaves it in the cleared state set by Start.
            this.results.Clear();
            this.results.AddRange(validResults);
        }

        /// <summary>
        /// Notifies user that search is complete and tells him the results.
        /// </summary>
        private void ShowResults()
        {
            if ((this.showResultsMethod != null) && (!this.cancellationPending))
            {
                // The callback receives this same list instance. A later Start clears it, which
                // also empties what the caller holds.
                this.showResultsMethod(this.results);
            }
        }

        /// <summary>
        /// Uses a family of classes to extract different codifications, methods and rule sets 
        /// for obtaining information from the registry.
        /// </summary>
        /// <returns>
        /// Returns a list of StartUp items found wil all families of filters.
        /// </returns>
        private static IEnumerable<StartUpItem> GetRegistryEntries()
        {
            // Store the results.
            var result = new List<StartUpItem>();

            var regEntries = new List<StartUpItem>();

            // Prepare registry location to fetch.
            string regPath = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.HKLMRun);

            using (Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath))
            {
                if (subKey != null)
                {
                    var regValues = from regEntry in subKey.GetValueNames()
                                    select new { RegEntry = regEntry, RegValue = subKey.GetValue(regEntry) };
                    regEntries = (from s in regValues
                                  select new StartUpItem()
                                        {
                                            // A missing or null registry value converts to an
                                            // empty string, so an item is always created. Unusable
                                            // paths are dropped later by Validate in
                                            // FilterEntries.
                                            ExeLocation = Convert.ToString(s.RegValue, CultureInfo.InvariantCulture)
                                        }).ToList();
                }
            }

            // Prepare registry location to fetch.
            regPath = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.HKLMRunOnce);

            using (Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath))
            {
                if (subKey != null)
                {
                    var runOnceEntries = (from regEntry in subKey.GetSubKeyNames()
                                      select
                                          new
                                              {
                                                  RegEntry = regEntry,
                                                  RegValue = subKey.OpenSubKey(regEntry)
                                              }).ToList();

                    // ReSharper disable AccessToDisposedClosure
                    regEntries.AddRange(from s in runOnceEntries
                                        select new StartUpItem()
                                                   {
                                                       ExeLocation = Convert.ToString(
                                                           s.RegValue.GetValue(RegistryNames.StartUpDisabled.Command),
                                                           CultureInfo.InvariantCulture)
                                                   });
                    foreach (var s in runOnceEntries)
                    {
                        s.RegValue.Dispose();
                    }
                    // ReSharper restore AccessToDisposedClosure
                }
            }

            result.AddRange(regEntries);
            return result;
        }

        /// <summary>
        /// Extract valid StartUp software entries from all families of filters.
        /// </summary>
        /// <param name="startUpItems">A list of installed software items (filtered).</param>
        /// <returns>Returns a list of IProductInfo objects describing the entries.</returns>
        private static IEnumerable<IProductInfo> FilterEntries(IEnumerable<StartUpItem> startUpItems)
        {
            // Store the results.
            var validResults = new List<IProductInfo>();

            if (startUpItems != null)
            {
                // Perform filtering actions.
                // We have to validate to prevent:
                // - inexistent or non-parseable application entries
                List<StartUpItem> filteredItems = startUpItems.Where(i => i.Validate()).ToList();

                // Extract valid export executable paths and their version information.
                foreach (var foundItem in filteredItems)
                {
                    var itemVersionInfo = ExeVersionInfo.GetExeVersionInfo(foundItem.ExeLocation);

                    // Entries with no version data, or with version data that fails its own
                    // validation, are left out of the results.
                    if ((itemVersionInfo != null) && (itemVersionInfo.Validate()))
                    {
                        // Set priority; the more important, the higher value
                        itemVersionInfo.Priority = ItemPriority.Low;

                        validResults.Add(itemVersionInfo);
                    }
                }
            }

            return validResults;
        }

        #endregion Methods
    }
}
