/*
 * Collects every shortcut file anywhere under the user's application data folder, resolves each
 * one to its target, and reports the validated programs with Medium2 priority. The life cycle
 * matches the other location searchers. Start needs a callback, stops and joins any earlier
 * worker, resets the shutdown flag and the result list, then runs StartProcessing on an STA thread
 * or on the caller. The found items go through ParseRawPrograms into _results, and
 * RaiseResultsReadyEvent passes that list to the callback unless Stop has set _shutDown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WELDETEC.Soft32Updater.AccessFramework.CommonLocations;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util;

namespace WELDETEC.Soft32Updater.SearchFramework.CommonLocations
{
    public class QuickLaunchSearcherW : ISearcherInterface
    {
        private readonly List<IProductInfo> _results = new List<IProductInfo>();
        private bool _shutDown;
        private Thread thread;
        private SearchResultsHandler handler;
        public const ItemPriority Priority = ItemPriority.Medium2;

        public QuickLaunchSearcherW()
        {

        }

        /// <summary>
        /// Throws if no callback is set; otherwise the results are delivered only through that
        /// callback, never returned.
        /// </summary>
        public void Start(bool multiThreaded)
        {
            if (handler == null)
            {
                throw new InvalidOperationException(Resources.ErrorCallbackProcedureNotSet);
            }
            Stop();

            // The aborted thread has to end before the flag is reset; otherwise its finally block
            // could still report, into this search's list.
            if (thread != null)
            {
                thread.Join();
            }
            _shutDown = false;
            _results.Clear();

            if (multiThreaded)
            {
                CreateThread();
                thread.Start();
            }
            else
            {
                // Synchronous mode: the callback has run by the time Start returns.
                StartProcessing();
            }
        }

        public void Stop()
        {
            if (thread != null && (thread.IsAlive || thread.ThreadState != ThreadState.Unstarted))
            {
                _shutDown = true;
                // Setting _shutDown before Abort lets the finally block in StartProcessing see it
                // and skip the report for the aborted run.
                thread.Abort();
            }
        }

        public void SetCallbackMethod(SearchResultsHandler resultsHandler)
        {
            handler = resultsHandler;
        }

        private void StartProcessing()
        {
            try
            {
                // If a listed I/O, access or argument error occurs, the finally still reports, but
                // with the empty list Start left, since _results is filled only at the end of
                // SearchProducts.
                SearchProducts();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (ArgumentException)
            {
            }
            finally
            {
                RaiseResultsReadyEvent();
            }
        }

        private void SearchProducts()
        {
            if (_shutDown)
                return;

            IEnumerable<QuickLaunchItem> itemsList = GetRawItems();
            if (_shutDown)
                return;

            IEnumerable<IProductInfo> productsList = ParseRawPrograms(itemsList);
            if (_shutDown)
                return;

            // Reached only when no stage saw _shutDown, so a stopped run leaves the list empty.
            _results.Clear();
            _results.AddRange(productsList);
        }

        private void RaiseResultsReadyEvent()
        {
            if (handler != null && !_shutDown)
            {
                handler(_results);
            }
        }

        private static IEnumerable<QuickLaunchItem> GetRawItems()
        {
            string appDataPath = SpecialLocationsHelper.GetPhysicalLocation(SpecialFolder.ApplicationData);
            // The search covers the whole application data tree, not one folder. Any folder that
            // cannot be read throws, and that exception ends the whole search with an empty
            // report.
            string[] extractedItems = Directory.GetFiles(appDataPath, "*" + Utils.LinkExtension, SearchOption.AllDirectories);
            var validQuickLaunchItems = new List<QuickLaunchItem>();

            foreach (string item in extractedItems)
            {
                string target = Utils.GetShortcutTarget(item);

                if (!String.IsNullOrEmpty(target))
                {
                    // Duplicate targets are dropped by a case-sensitive linear scan, so several
                    // shortcuts to one program give a single item.
                    bool exists = validQuickLaunchItems.Any(element => element.ExeLocation.Equals(target));
                    if (!exists)
                    {
                        var ql = new QuickLaunchItem(target);
                        validQuickLaunchItems.Add(ql);
                    }
                }
            }

            return validQuickLaunchItems;
        }

        private static IEnumerable<IProductInfo> ParseRawPrograms(IEnumerable<QuickLaunchItem> rawList)
        {
            var programs = new List<IProductInfo>();

            if (rawList != null)
            {
                IEnumerable<QuickLaunchItem> filteredList = rawList.Where(item => item.Validate());

                foreach (QuickLaunchItem element in filteredList)
                {
                    ExeVersionInfo product = ExeVersionInfo.GetExeVersionInfo(element.ExeLocation);
                    // Items whose version info is missing or invalid are dropped; the rest are
                    // tagged Medium2.
                    if (product != null && product.Validate())
                    {
                        product.Priority = Priority;
                        programs.Add(product);
                    }
                }
            }

            return programs;
        }

        private void CreateThread()
        {
            // create a multithreaded programs searcher 
            if (thread != null && (thread.IsAlive || thread.ThreadState != ThreadState.Unstarted))
            {
                thread.Abort();
            }

            thread = new Thread(StartProcessing);
            // The apartment is set before the thread starts, since Start calls CreateThread and
            // then thread.Start.
            thread.SetApartmentState(ApartmentState.STA);
        }
    }
}
