#region using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using WELDETEC.Soft32Updater.AccessFramework.Registry;
using WELDETEC.Soft32Updater.Shared.Registry;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;
using WELDETEC.Soft32Updater.Shared.Search;

#endregion
namespace WELDETEC.Soft32Updater.SearchFramework.Registry
{
    /// <summary>
    ///     Этот класс выполняет поиск программ в системном реестре от Windows
    /// </summary>
    public class AppPathsSearcherR : ISearcherInterface, IDisposable
    {
        #region Поля

        /// <summary>
        ///     Приоритет данного поисковика
        /// </summary>
        public const ItemPriority Priority = ItemPriority.VeryHigh;

        /// <summary>
        ///     Прервано ли выполнение
        /// </summary>
        private bool isCanceled;

        /// <summary>
        /// Counts the runs started, so that the completion of a run that a later Start replaced
        /// does not report.
        /// </summary>
        private int searchNumber;


        /// <summary>
        ///     Метод обратного вызова
        /// </summary>
        private SearchResultsHandler callbackMethod;
        #endregion


        #region Коллекции с результатом поиска
        private readonly List<IProductInfo> _foundAppPaths = new List<IProductInfo>();


        /// <summary>
        ///     Фоновая задача получения информации о установленных приложениях
        /// </summary>
        private readonly BackgroundWorker _backgroundWorker = new BackgroundWorker();
        #endregion

        #region Методы

        /// <summary>
        /// Создает новый экземпляр поисковика
        /// </summary>
        public AppPathsSearcherR()
        {
            //Включаем поддержку требования отменить поиск
            _backgroundWorker.WorkerSupportsCancellation = true;
            //Включаем событие поиска программ
            _backgroundWorker.DoWork += (sender, e) =>
            {
                // A cancel issued before the work began stops it here, and RunWorkerCompleted then
                // skips reporting.
                if (_backgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                GetAppPathsFileNames();
                e.Result = e.Argument;
            };

            //Включаем событие окончания поиска программ
            _backgroundWorker.RunWorkerCompleted += (sender, e) =>
            {
                // When cancelled, the callback is never called, so the parent never counts this
                // searcher as finished and never sends results.
                if (e.Cancelled)
                {
                    return;
                }
                // Nor is it called for a run that a later Start replaced; a run that failed has no
                // number and still reports.
                if (e.Error == null && (int)e.Result != searchNumber)
                {
                    return;
                }
                // Runs on the completion event, which raises the callback after the worker thread
                // has finished filling the list.
                ShowResults();
            };
        }

        /// <summary>
        ///     Начинает поиск программ
        /// </summary>
        public void Start(bool multiThreaded)
        {
            if (callbackMethod == null)
            {
                throw new InvalidOperationException("Не задан обработчик результата поиска");
            }

            // Any earlier run is cancelled, and ends, first. That sets isCanceled, which is then
            // cleared so this run can report.
            Stop();
            searchNumber++;
            while (_backgroundWorker.IsBusy)
            {
                System.Threading.Thread.Sleep(10);
            }

            isCanceled = false;

            _foundAppPaths.Clear();

            if (multiThreaded)
            {
                // The previous worker has finished above, so a new run starts here.
                if (!_backgroundWorker.IsBusy)
                {
                    _backgroundWorker.RunWorkerAsync(searchNumber);
                }
            }
            else
            {
                GetAppPathsFileNames();
                ShowResults();
            }
            
        }

        /// <summary>
        ///     Прерывает поиск
        /// </summary>
        public void Stop()
        {
            // Always passes for this class since the constructor enables cancellation; the field
            // is never null.
            if (_backgroundWorker == null || !_backgroundWorker.WorkerSupportsCancellation) return;

            isCanceled = true;
            _backgroundWorker.CancelAsync();
        }

        /// <summary>
        ///     Устанавливает метод обратного вызова
        /// </summary>
        /// <param name="resultsHandler">Метод обратного вызова для возврата информации о найденном продукте</param>
        public void SetCallbackMethod(SearchResultsHandler resultsHandler)
        {
            this.callbackMethod = resultsHandler;
        }

        /// <summary>
        ///     Освобождает все ресурсы класса
        /// </summary>
        public void Dispose()
        {
            if (_backgroundWorker != null)
            {
                _backgroundWorker.Dispose();
            }
        }


        /// <summary>
        ///     Выполняет поиск местоположения программ в реестре из ветви "App Paths"
        /// </summary>
        private void GetAppPathsFileNames()
        {
            // Cancellation is checked between the slow steps: registry read, file inspection, and
            // the final list update.
            if (isCanceled) return;


            List<AppPathsItem> appPathsItems =
                new List<AppPathsItem>(GetLocationFileNames());


            if (isCanceled) return;


            IEnumerable<IProductInfo> appsPathsProductInfos = FilterEntries(appPathsItems);


            if (isCanceled) return;


            // The list is filled only at the end, so a cancelled run leaves it empty rather than
            // half-filled.
            _foundAppPaths.Clear();
            _foundAppPaths.AddRange(appsPathsProductInfos);
        }


        private void ShowResults()
        {
            if (callbackMethod != null && !isCanceled)
            {
                // The callback receives the internal list itself, not a copy; a later Start clears
                // it.
                callbackMethod(_foundAppPaths);
            }
        }


        private static IEnumerable<AppPathsItem> GetLocationFileNames()
        {
            IEnumerable<AppPathsItem> appsPathsItems = new List<AppPathsItem>();

            string subKeyName = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.AppPaths);
            // Opened read-only; if the key is missing an empty list is returned.
            using (Microsoft.Win32.RegistryKey localMachineKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKeyName, false))
            {
                if (localMachineKey != null)
                {
                    // Each subkey is opened here, while the parent key is still open, and closed
                    // once its values are read.
                    IEnumerable<Tuple<string, Microsoft.Win32.RegistryKey>> appsPathsKeys =
                        localMachineKey.GetSubKeyNames().Select(s => new Tuple<string, Microsoft.Win32.RegistryKey>(s, localMachineKey.OpenSubKey(s))).ToList();


                    // Missing Default or Path values become empty strings through
                    // Convert.ToString.
                    appsPathsItems = appsPathsKeys.Select(k => new AppPathsItem
                                                                   {
                                                                       DefaultExeLocation =
                                                                           Convert.ToString(
                                                                               k.Item2.GetValue(RegistryNames.AppPaths.Default),
                                                                               CultureInfo.InvariantCulture),
                                                                       Path = Convert.ToString
                                                                       (k.Item2.GetValue(RegistryNames.AppPaths.Path),
                                                                        CultureInfo.InvariantCulture)
                                                                   }
                                                              ).ToList();
                    foreach (Tuple<string, Microsoft.Win32.RegistryKey> k in appsPathsKeys)
                    {
                        k.Item2.Dispose();
                    }
                }
            }
            return appsPathsItems;
        }


        private static IEnumerable<IProductInfo> FilterEntries(IEnumerable<AppPathsItem> appPathsItems)
        {
            ICollection<IProductInfo> exeVersionInfoCollection = new List<IProductInfo>();

            if (appPathsItems != null)
            {
                // Entries failing Validate are dropped before any file is inspected.
                IEnumerable<AppPathsItem> query = from value in appPathsItems
                                                  where value.Validate()
                                                  select value;

                foreach (AppPathsItem productInfo in query)
                {
                    ExeVersionInfo exeVersionInfo = ExeVersionInfo.GetExeVersionInfo(productInfo.DefaultExeLocation);

                    // Items are tagged VeryHigh so the parent files them in its first bucket and
                    // they win duplicate resolution.
                    if (exeVersionInfo != null && exeVersionInfo.Validate())
                    {
                        exeVersionInfo.Priority = ItemPriority.VeryHigh;
                        exeVersionInfoCollection.Add(exeVersionInfo);
                    }
                }

            }

            return exeVersionInfoCollection;
        }

        #endregion Методы
    }
}
