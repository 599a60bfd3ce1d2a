/*
 * Scans the shared and the per-user desktop folders for shortcut files and reports the programs
 * they point to as product entries with Medium priority. Start needs a callback from
 * SetCallbackMethod first. It stops any earlier run, then runs StartProcessing on an STA worker
 * thread or on the caller. GetRawItems merges the two desktops by shortcut name and resolves each
 * shortcut to a target, ParseRawPrograms turns the targets into validated ExeVersionInfo entries,
 * and the finished list goes to the callback. The _shutDown flag, set by Stop, tells every stage
 * to stop and stops the report.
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
    public class DesktopSearcherW : ISearcherInterface
    {
        private readonly List<IProductInfo> _results = new List<IProductInfo>();
        /// <summary>
        /// Stop sets this before aborting the worker and Start clears it; SearchProducts checks it
        /// between stages, and RaiseResultsReadyEvent skips the callback while it is set.
        /// </summary>
        private bool _shutDown;
        private Thread thread;
        private SearchResultsHandler handler;
        public const ItemPriority Priority = ItemPriority.Medium;

        public DesktopSearcherW()
        {
        }

        public void Start(bool multiThreaded)
        {
            // The callback is a precondition, so calling Start before SetCallbackMethod throws
            // before any search work begins.
            if (handler == null)
            {
                throw new InvalidOperationException(Resources.ErrorCallbackProcedureNotSet);
            }

            // Stop sets _shutDown for any thread that was ever started, a finished one included,
            // which is why the flag is reset only after the join below.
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
                // In single-threaded mode the search runs on the caller, so the callback fires
                // before Start returns.
                StartProcessing();
            }
        }

        public void Stop()
        {
            if (thread != null && (thread.IsAlive || thread.ThreadState != ThreadState.Unstarted))
            {
                _shutDown = true;
                // The flag is set before Abort, so the finally block in StartProcessing sees it
                // during the abort and does not call the handler.
                thread.Abort();
            }
        }

        public void SetCallbackMethod(SearchResultsHandler resultsHandler)
        {
            handler = resultsHandler;
        }

        private void StartProcessing()
        {
            // Only I/O, access and argument errors are swallowed. Any of them still ends in the
            // finally report, which then holds the empty list Start left. For example, a missing
            // desktop folder throws DirectoryNotFoundException, an IOException, and the callback
            // gets zero products.
            try
            {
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

            IEnumerable<DesktopItem> itemsList = GetRawItems();
            if (_shutDown)
                return;

            IEnumerable<IProductInfo> productsList = ParseRawPrograms(itemsList);
            if (_shutDown)
                return;

            // _results is filled only after every stage has finished, so a run that fails or is
            // stopped never reports a partial list.
            _results.Clear();
            _results.AddRange(productsList);
        }

        private void RaiseResultsReadyEvent()
        {
            if (handler != null && !_shutDown)
            {
                // The handler gets the _results list itself, the same instance that the next Start
                // clears and refills.
                handler(_results);
            }
        }

        private static IEnumerable<DesktopItem> GetRawItems()
        {
            var desktopItemsList = new List<DesktopItem>();

            string commonDesktopPath = SpecialLocationsHelper.GetPhysicalLocation(SpecialFolder.CommonDesktopDirectory);
            string userDesktopPath = SpecialLocationsHelper.GetPhysicalLocation(ShellFolder.Desktop);

            Dictionary<string, string> commonDesktopDictionary = SearchDesktop(commonDesktopPath);
            Dictionary<string, string> userDesktopDictionary = SearchDesktop(userDesktopPath);

            // Shared-desktop entries win when both desktops have a shortcut with the same name.
            // For example, "Editor" on both keeps only the shared desktop's shortcut path.
            foreach (KeyValuePair<string, string> item in userDesktopDictionary)
            {
                if (!commonDesktopDictionary.Keys.Contains(item.Key))
                {
                    commonDesktopDictionary.Add(item.Key, item.Value);
                }
            }

            ProcessDesktopItems(commonDesktopDictionary.Values.ToArray(), desktopItemsList);

            return desktopItemsList;
        }

        private static Dictionary<string, string> SearchDesktop(string desktopPath)
        {
            var desktopDictionary = new Dictionary<string, string>();

            var allPaths = new List<string>();

            // 2. Find all the shortcuts in the desktop
            string[] directories = Directory.GetDirectories(desktopPath, "*", SearchOption.TopDirectoryOnly);
            // Only the desktop folder and its immediate subfolders are scanned; shortcuts nested
            // deeper are not found.
            allPaths.Add(desktopPath);
            allPaths.AddRange(directories);

            foreach (string path in allPaths)
            {
                string[] shortcutInformation = Directory.GetFiles(path, "*" + Utils.LinkExtension, SearchOption.TopDirectoryOnly);

                foreach (string fileName in shortcutInformation)
                {
                    string shortCutFileName = Path.GetFileNameWithoutExtension(fileName);
                    // Keys use the dictionary's default case-sensitive comparison, and the first
                    // path met for a name is kept.
                    if (!String.IsNullOrEmpty(shortCutFileName) && !desktopDictionary.Keys.Contains(shortCutFileName))
                    {
                        desktopDictionary.Add(shortCutFileName, fileName);
                    }
                }
            }

            return desktopDictionary;
        }

        private static void ProcessDesktopItems(IEnumerable<string> rawDesktopItems, ICollection<DesktopItem> destinationList)
        {
            foreach (string rawDesktopItem in rawDesktopItems)
            {
                string target;
                string extension = Path.GetExtension(rawDesktopItem);
                // Paths without an extension are skipped. The link-extension check ignores case,
                // and any other file is used as its own target.
                if (!String.IsNullOrEmpty(extension))
                {
                    if (extension.Equals(Utils.LinkExtension, StringComparison.InvariantCultureIgnoreCase))
                    {
                        target = Utils.GetShortcutTarget(rawDesktopItem);
                    }
                    else
                    {
                        target = rawDesktopItem;
                    }

                    if (!String.IsNullOrEmpty(target))
                    {
                        // Two shortcuts with different names but the same target yield one item.
                        // The check is a case-sensitive linear scan of the items found so far.
                        bool exists = destinationList.Any(item => item.ExeLocation.Equals(target));
                        if (!exists)
                        {
                            var itemFound = new DesktopItem(target);
                            destinationList.Add(itemFound);
                        }
                    }
                }
            }
        }

        private static IEnumerable<IProductInfo> ParseRawPrograms(IEnumerable<DesktopItem> rawList)
        {
            var programs = new List<IProductInfo>();

            if (rawList != null)
            {
                // Where is lazy, so Validate runs for each item while the foreach walks the list.
                IEnumerable<DesktopItem> filteredList = rawList.Where(desktopItem => desktopItem.Validate());

                foreach (DesktopItem element in filteredList)
                {
                    ExeVersionInfo product = ExeVersionInfo.GetExeVersionInfo(element.ExeLocation);
                    // Only items with readable, valid version info are kept, each tagged with this
                    // searcher's Priority.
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
            // The apartment state must be set before the thread starts, which Start does right
            // after CreateThread.
            thread.SetApartmentState(ApartmentState.STA);
        }
    }
}
