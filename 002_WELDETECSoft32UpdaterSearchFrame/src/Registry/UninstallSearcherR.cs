using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WELDETEC.Soft32Updater.AccessFramework.Registry;
using WELDETEC.Soft32Updater.SearchFramework.Registry.Filters;
using WELDETEC.Soft32Updater.Shared.Registry;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util.OS_API;

namespace WELDETEC.Soft32Updater.SearchFramework.Registry
{
    /// <summary>
    /// Allows location and recognition of software that has been detected to be installed 
    /// on the computer, by reading the registry.
    /// </summary>
    public class UninstallSearcherR : ISearcherInterface, IDisposable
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
        /// Initializes a new instance of the <see cref="UninstallSearcherR"/> class.
        /// </summary>
        public UninstallSearcherR()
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
                // The synchronous path runs the search and calls back on the caller's thread,
                // without the worker's completion event.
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
        /// Releases all resources used by the <see cref="UninstallSearcherR"/> class.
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
        /// Searches the registry for uninstaller entries, allowing multiple families of filters to 
        /// provide different rule sets that might apply or might not, so that Windows API itself 
        /// is taken into consideration.
        /// </summary>
        private void PerformSearch()
        {
            // Check whether user requested cancel.
            if (this.cancellationPending)
            {
                return;
            }

            // Perform search actions.
            IEnumerable<UninstallItem> items = GetRegistryEntries();

            // Check whether user requested cancel.
            if (this.cancellationPending)
            {
                return;
            }

            // Create a list to store the results of the filtered matches.
            var filteredResults = FilterEntries(items);

            // Check whether user requested cancel.
            if (this.cancellationPending)
            {
                return;
            }

            // The shared list is replaced only after the last cancellation check, so a cancelled
            // search leaves it in the cleared state set by Start.
            this.results.Clear();
            this.results.AddRange(filteredResults);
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
        /// Returns a list of uninstall items found wil all families of filters.
        /// </returns>
        private static IEnumerable<UninstallItem> GetRegistryEntries()
        {
            // Store the results.
            var result = new List<UninstallItem>();

            // Create and add normal, non-wow, result list.
            result.AddRange(GetUninstallRegLocalMachine());
            result.AddRange(GetUninstallRegCurrentUser());

            // Get larger Wow list; add it to the normal, non-wow, result list.
            bool is64Bitos = OsTargetPlatform.Is64BitOperatingSystem();

            // The program runs as a 32-bit process, so the reads above see the 32-bit view. The
            // 64-bit view is read only on a 64-bit system, and its items are the only ones marked
            // with ProgramIsX64 set to true.
            if (is64Bitos)
            {
                result.AddRange(GetUninstallRegLocalMachineWow()); // Wow 64 bit addition is mandatory
            }

            return result;
        }

        /// <summary>
        /// Gets a list of uninstall entries from the registry, but only supplies context (registry value) for non-Wow programs.
        /// </summary>
        /// <returns>Returns an enumerable list of normal uninstall items.</returns>
        private static IEnumerable<UninstallItem> GetUninstallRegLocalMachine()
        {
            // Prepare registry location to fetch.
            string regPath = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.HKLMUninstall);

            IEnumerable<UninstallItem> result = new List<UninstallItem>();

            using (Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regPath))
            {
                if (subKey != null)
                {
                    // Each subkey is opened here, inside the using block while subKey is open, and
                    // closed once its values are read.
                    var regValues = (from regEntry in subKey.GetSubKeyNames()
                                   select
                                       new { RegEntry = regEntry, RegValue = subKey.OpenSubKey(regEntry) }).ToList();
                    result = (from s in regValues
                              select new UninstallItem()
                                         {
                                             // Missing values convert to empty strings, so every
                                             // subkey yields an item. Entries without usable data
                                             // are removed in FilterEntries.
                                             DisplayName = Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.DisplayName), CultureInfo.InvariantCulture),
                                             DisplayVersion = Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.DisplayVersion), CultureInfo.InvariantCulture),
                                             Publisher = Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.Publisher), CultureInfo.InvariantCulture),
                                             Version =
                                                 Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.Version),
                                                                  CultureInfo.InvariantCulture),
                                             VersionMajor =
                                                 Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.VersionMajor),
                                                                  CultureInfo.InvariantCulture),
                                             VersionMinor =
                                                 Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.VersionMinor),
                                                                  CultureInfo.InvariantCulture),
                                             InstallPath = Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.InstallLocation), CultureInfo.InvariantCulture),
                                             ProgramIsX64 = false
                                         }).ToList();
                    foreach (var s in regValues)
                    {
                        s.RegValue.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a list of uninstall entries from the registry, but only supplies context (registry value) for non-Wow programs.
        /// </summary>
        /// <returns>Returns an enumerable list of normal uninstall items.</returns>
        private static IEnumerable<UninstallItem> GetUninstallRegCurrentUser()
        {
            // Prepare registry location to fetch.
            string regPath = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.HKCUUninstall);

            IEnumerable<UninstallItem> result = new List<UninstallItem>();

            using (Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath))
            {
                if (subKey != null)
                {
                    var regValues = (from regEntry in subKey.GetSubKeyNames()
                                    select
                                        new { RegEntry = regEntry, RegValue = subKey.OpenSubKey(regEntry) }).ToList();
                    // The query is enumerated by ToList inside the using block, so subKey is still
                    // open while each subkey is read.
                    result = (from s in regValues
                              select new UninstallItem()
                                         {
                                             DisplayName = Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.DisplayName), CultureInfo.InvariantCulture),
                                             DisplayVersion = Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.DisplayVersion), CultureInfo.InvariantCulture),
                                             Publisher = Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.Publisher), CultureInfo.InvariantCulture),
                                             Version =
                                                 Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.Version),
                                                                  CultureInfo.InvariantCulture),
                                             VersionMajor =
                                                 Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.VersionMajor),
                                                                  CultureInfo.InvariantCulture),
                                             VersionMinor =
                                                 Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.VersionMinor),
                                                                  CultureInfo.InvariantCulture),
                                             InstallPath = Convert.ToString(s.RegValue.GetValue(RegistryNames.Uninstall.InstallLocation), CultureInfo.InvariantCulture),
                                             ProgramIsX64 = false
                                         }).ToList();
                    foreach (var s in regValues)
                    {
                        s.RegValue.Dispose();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a larger list vs. GetUninstallRegLocalMachine() since it contains just about any other fake/out-of-place Registry value.
        /// </summary>
        /// <returns>Returns an enumerable list of Wow uninstall items.</returns>
        private static IEnumerable<UninstallItem> GetUninstallRegLocalMachineWow()
        {
            IEnumerable<UninstallItem> result;

            // Prepare registry location to fetch.
            string regPath = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.HKLMUninstall);

            // The entries come from a recursive helper as full registry value names instead of
            // open keys. Each field below is read back through GetValueFromFullRegValueName.
            ICollection<string> wowEntries = regPath.GetKeysRecursiveFromRegistryToValueName();

            // An empty collection yields an empty list, so callers never receive null.
            if (wowEntries.Count > 0)
            {
                result = (from regEntry in wowEntries
                          select new UninstallItem()
                                     {
                                         DisplayName = regEntry.GetValueFromFullRegValueName(RegistryNames.Uninstall.DisplayName),
                                         DisplayVersion = regEntry.GetValueFromFullRegValueName(RegistryNames.Uninstall.DisplayVersion),
                                         Publisher = regEntry.GetValueFromFullRegValueName(RegistryNames.Uninstall.Publisher),
                                         Version = regEntry.GetValueFromFullRegValueName(RegistryNames.Uninstall.Version),
                                         VersionMajor = regEntry.GetValueFromFullRegValueName(RegistryNames.Uninstall.VersionMajor),
                                         VersionMinor = regEntry.GetValueFromFullRegValueName(RegistryNames.Uninstall.VersionMinor),
                                         InstallPath = regEntry.GetValueFromFullRegValueName(RegistryNames.Uninstall.InstallLocation),
                                         ProgramIsX64 = true
                                     }).ToList();
            }
            else
            {
                result = new List<UninstallItem>();
            }

            return result;
        }

        /// <summary>
        /// Extract valid uninstall entries from all families of filters.
        /// </summary>
        /// <param name="uninstallItems">A list of installed software items (filtered).</param>
        /// <returns>Returns a list of IProductInfo objects describing the entries.</returns>
        private static IEnumerable<IProductInfo> FilterEntries(IEnumerable<UninstallItem> uninstallItems)
        {
            // Store the results.
            var validResults = new List<IProductInfo>();

            if (uninstallItems != null)
            {
                // Perform filtering actions.
                // We have to validate to prevent:
                // - inexistent or non-parseable application entries
                foreach (var foundItem in uninstallItems)
                {
                    // Cut out unwanted items.
                    if ((!foundItem.Validate()) || (Shared.Search.Version.VersionIsEmpty(foundItem.ProductVersion)))
                    {
                        continue;
                    }

                    // Set priority; the more important, the higher value
                    foundItem.Priority = ItemPriority.Low;

                    validResults.Add(foundItem);
                }
            }

            return validResults;
        }

        #endregion Methods
    }
}
