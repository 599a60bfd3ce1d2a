/*
 * Lists the shortcut files in the shared and the per-user Start Menu trees and reports the
 * programs behind them as High-priority product entries. Start checks that a callback is set, ends
 * any earlier worker, resets _shutDown and _results, and then runs StartProcessing on an STA
 * thread or on the caller. GetRawItems merges the two trees by shortcut name and builds a
 * StartMenuItem from each shortcut path. ParseRawPrograms keeps the items that validate and have
 * valid ExeVersionInfo. The callback gets _results unless Stop set _shutDown.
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
    public class StartMenuSearcherW : ISearcherInterface
    {
        private readonly List<IProductInfo> _results = new List<IProductInfo>();
        /// <summary>
        /// This flag is written by Stop and Start and read by SearchProducts between stages and by
        /// RaiseResultsReadyEvent before it reports.
        /// </summary>
        private bool _shutDown;
        private Thread thread;
        private SearchResultsHandler handler;
        public const ItemPriority Priority = ItemPriority.High;

        public StartMenuSearcherW()
        {
        }

        /// <summary>
        /// A missing callback makes Start throw InvalidOperationException before any earlier run is
        /// stopped.
        /// </summary>
        public void Start(bool multiThreaded)
        {
            if (handler == null)
            {
                throw new InvalidOperationException(Resources.ErrorCallbackProcedureNotSet);
            }

            // For a thread that was ever started, Stop aborts it and leaves _shutDown set; the
            // flag is cleared only after the join.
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
                // Runs on the caller, so the callback is invoked before Start returns.
                StartProcessing();
            }
        }

        public void Stop()
        {
            if (thread != null && (thread.IsAlive || thread.ThreadState != ThreadState.Unstarted))
            {
                _shutDown = true;
                // The flag comes first so that the finally block of the aborted run does not hand
                // its list to the handler.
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
                // This runs on success, on a swallowed I/O, access or argument error, and on
                // abort. Only the shutdown check decides whether the handler is called, and after
                // an error the list is still empty.
                RaiseResultsReadyEvent();
            }
        }

        private void SearchProducts()
        {
            if (_shutDown)
                return;

            IEnumerable<StartMenuItem> itemsList = GetRawItems();
            if (_shutDown)
                return;

            IEnumerable<IProductInfo> productsList = ParseRawPrograms(itemsList);
            if (_shutDown)
                return;

            // The result list is replaced in one step after all stages finish, never filled
            // partway.
            _results.Clear();
            _results.AddRange(productsList);
        }

        private void RaiseResultsReadyEvent()
        {
            if (handler != null && !_shutDown)
            {
                // The handler receives the live _results instance, which a later Start clears.
                handler(_results);
            }
        }

        private static IEnumerable<StartMenuItem> GetRawItems()
        {
            string commonMenuPath = SpecialLocationsHelper.GetPhysicalLocation(SpecialFolder.CommonStartMenu);
            string userMenuPath = SpecialLocationsHelper.GetPhysicalLocation(ShellFolder.StartMenu);

            Dictionary<string, string> commonMenuDictionary = SearchStartMenu(commonMenuPath);
            Dictionary<string, string> userMenuDictionary = SearchStartMenu(userMenuPath);

            // On a name clash the shared Start Menu wins. For example, "Setup" in both trees keeps
            // the shared tree's shortcut path.
            foreach (KeyValuePair<string, string> item in userMenuDictionary)
            {
                if (!commonMenuDictionary.Keys.Contains(item.Key))
                {
                    commonMenuDictionary.Add(item.Key, item.Value);
                }
            }

            // Each item is built from the shortcut file path itself; unlike the desktop searcher,
            // no target is resolved and targets are not deduplicated here.
            return commonMenuDictionary.Select(element => new StartMenuItem(element.Value)).ToList();
        }

        private static Dictionary<string, string> SearchStartMenu(string startMenuPath)
        {
            // this is a little tricky: we want to avoid duplicates
            // we use a dictionary in order to do that
            var shortCutDictionary = new Dictionary<string, string>();

            var allPaths = new List<string>();

            // 2. Find all the shortcuts, recursively since the start menu can contain multiple folders
            string[] directories = Directory.GetDirectories(startMenuPath, "*", SearchOption.AllDirectories);
            // The root comes first, then every nested folder at any depth, each scanned only at
            // its own level, so no file is counted twice by the scan itself.
            allPaths.Add(startMenuPath);
            allPaths.AddRange(directories);

            foreach (string path in allPaths)
            {
                string[] shortcutInformation = Directory.GetFiles(path, "*" + Utils.LinkExtension, SearchOption.TopDirectoryOnly);

                foreach (string fileName in shortcutInformation)
                {
                    string shortCutFileName = Path.GetFileNameWithoutExtension(fileName);
                    // Deduplication is by file name without extension and is case-sensitive.
                    // Across subfolders the first path found for a name is kept, so "Tools\App"
                    // and "Games\App" give a single entry.
                    if (!String.IsNullOrEmpty(shortCutFileName) && !shortCutDictionary.Keys.Contains(shortCutFileName))
                    {
                        shortCutDictionary.Add(shortCutFileName, fileName);
                    }
                }
            }

            return shortCutDictionary;
        }

        private static IEnumerable<IProductInfo> ParseRawPrograms(IEnumerable<StartMenuItem> rawList)
        {
            var programs = new List<IProductInfo>();

            if (rawList != null)
            {
                // The projection is lazy: Validate runs once per item while the foreach below
                // walks finalList.
                var pairsList = rawList.Select(element => new
                    {
                        Item = element, IsValid = element.Validate()
                    }
                );

                var finalList = pairsList.Where(element => element.IsValid)
                                         .Select(element => element.Item);

                foreach (var element in finalList)
                {
                    ExeVersionInfo product = ExeVersionInfo.GetExeVersionInfo(element.ExeLocation);
                    // Only non-null, valid version info is kept and tagged High.
                    if (product != null)
                    {
                        if (product.Validate())
                        {
                            product.Priority = Priority;
                            programs.Add(product);
                        }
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
            // STA must be set before the thread is started; Start starts it right after
            // CreateThread returns.
            thread.SetApartmentState(ApartmentState.STA);
        }
    }
}
