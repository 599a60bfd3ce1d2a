/*
 * Runs six child searchers over Windows shell and registry locations and merges what they report
 * into one product list. Each child reports once through OnSearchResultsHandler. Its list goes
 * into a bucket chosen by the first item's priority, and a shared counter guarded by
 * _iterationLock is raised. When the counter reaches the number of children, SendResults walks the
 * buckets from highest to lowest priority, drops Microsoft products unless their name is in the
 * system list, keeps the first product per composite key, sorts by product name and passes the
 * list to the callback. SetCallbackMethod must be called before Start, and a Stop before the last
 * report suppresses the final callback.
 */
#region using

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using WELDETEC.Soft32Updater.SearchFramework.CommonLocations;
using WELDETEC.Soft32Updater.SearchFramework.Registry;
using WELDETEC.Soft32Updater.Shared.Search;

#endregion
namespace WELDETEC.Soft32Updater.SearchFramework
{
    /// <summary>
    ///     Поисковик продуктов
    /// </summary>
    public class ProductSearcher : ISearcherInterface
    {
        #region Поля

        /// <summary>
        ///     Метод обратного вызова
        /// </summary>
        private SearchResultsHandler callbackMethod;

        /// <summary>
        ///     Фоновые потоки
        /// </summary>
        private BackgroundWorker _backgroundWorker;

        /// <summary>
        ///     Количество закончивших свою работу поисковиков
        /// </summary>
        private int _iterationNumber;

        /// <summary>
        ///     Guards the count of finished searchers
        /// </summary>
        private readonly object _iterationLock = new object();

        /// <summary>
        ///     Поиск был прерван
        /// </summary>
        private bool _bCanceled;

        /// <summary>
        ///     Список системных приложений для фильтрации
        /// </summary>
        private readonly List<string> _systemApplications = new List<string>
        {
            RuLocale.System,
            RuLocale.TecnologyWindowsUpdatePackage,
            RuLocale.LanguageInterfacePackMicrosoft,
            RuLocale.MicrosoftSecurityEssentials
        };

        /// <summary>
        ///     Подчиненные поисковики
        /// </summary>
        private readonly List<ISearcherInterface> _searchers = new List<ISearcherInterface>();

        /// <summary>
        ///     Итоговый результат поиска без повторов
        /// </summary>
        private Dictionary<string, IProductInfo> _mapResultStrings = new Dictionary<string, IProductInfo>();

        /// <summary>
        ///     Найденные продукты с очень высоким приоритетом
        /// </summary>
        private readonly List<IProductInfo> _veryHighItems = new List<IProductInfo>();

        /// <summary>
        ///     Найденные продукты с высоким приоритетом
        /// </summary>
        private readonly List<IProductInfo> _highItems = new List<IProductInfo>();

        /// <summary>
        ///     Найденные продукты с приоритетом выше среднего
        /// </summary>
        private readonly List<IProductInfo> _aboveNormalItems = new List<IProductInfo>();

        /// <summary>
        ///     Найденные продукты со средним приоритетом
        /// </summary>
        private readonly List<IProductInfo> _normalItems = new List<IProductInfo>();

        /// <summary>
        ///     Найденные продукты с приоритетом ниже среднего
        /// </summary>
        private readonly ArrayList _belowNormalItems = new ArrayList();

        #endregion Поля


        /// <summary>
        ///     Создает новый экземпляр поисковика
        /// </summary>
        public ProductSearcher()
        {
            // This bucket is wrapped in a synchronized ArrayList, so AddRange calls from children
            // reporting on different threads are serialized; since the field is readonly, this
            // reassignment is only allowed inside the constructor.
            _belowNormalItems = ArrayList.Synchronized(_belowNormalItems);

            StartMenuSearcherW objStartMenu = new StartMenuSearcherW();
            QuickLaunchSearcherW objQuickLaunch = new QuickLaunchSearcherW();
            DesktopSearcherW objDesktop = new DesktopSearcherW();
            UninstallSearcherR objUnInstall = new UninstallSearcherR();
            StartUpSearcherR objStartUp = new StartUpSearcherR();
            AppPathsSearcherR objAppPaths = new AppPathsSearcherR();


            // Every child reports into the same handler, so results are counted rather than tied
            // to a particular child.
            objStartMenu.SetCallbackMethod(OnSearchResultsHandler);
            objQuickLaunch.SetCallbackMethod(OnSearchResultsHandler);
            objDesktop.SetCallbackMethod(OnSearchResultsHandler);
            objUnInstall.SetCallbackMethod(OnSearchResultsHandler);
            objStartUp.SetCallbackMethod(OnSearchResultsHandler);
            objAppPaths.SetCallbackMethod(OnSearchResultsHandler);


            // The count of this list, six, is the number of reports that must arrive before
            // SendResults runs.
            _searchers.Add(objStartMenu);
            _searchers.Add(objQuickLaunch);
            _searchers.Add(objDesktop);
            _searchers.Add(objUnInstall);
            _searchers.Add(objStartUp);
            _searchers.Add(objAppPaths);
        }
        private int IterationNumber()
        {
            return _iterationNumber;
        }

        private void IterationNumber(int value)
        {
            // Once the new count reaches the number of children, the results are sent and the
            // value is not stored. After a full run the counter therefore stays at five until
            // InternalInitializeVariables resets it. Example: the sixth report calls this with 6,
            // and 6 >= 6.
            if (value >= _searchers.Count)
            {
                SendResults();
                return;
            }

            this._iterationNumber = value;
        }

        #region Properties

        /// <summary>
        ///     Был ли прерван поиск
        /// </summary>
        public bool IsCanceled
        {
            get { return this._bCanceled; }
        }

        private void SetCanceled(bool value)
        {
            this._bCanceled = value;
        }
        #endregion

        #region Методы


        /// <summary>
        /// Defaults to true, so the Microsoft filter in InternalAddResult applies unless a caller
        /// turns it off.
        /// </summary>
        private bool _IgnoreMicrosoftProducts = true;

        /// <summary>
        ///     Не обрабатывать продукты Microsoft при поиске
        /// </summary>
        public bool IgnoreMicrosoftProducts
        {
            get { return _IgnoreMicrosoftProducts; }
            set { _IgnoreMicrosoftProducts = value; }
        }

        /// <summary>
        ///     Приоритет данного поисковика
        /// </summary>
        public ItemPriority Priority
        {
            get { return ItemPriority.VeryHigh; }
        }

        public void Start(bool multiThreaded)
        {
            // Throws if no callback is set. With multiThreaded the children are started from a new
            // BackgroundWorker and this returns at once; otherwise they are started one after
            // another on the calling thread.
            if (callbackMethod == null)
            {
                throw new InvalidOperationException("Не задан обработчик результата поиска");
            }

            // Buckets, the result map and the counter are cleared before any child can report, so
            // results of an earlier run are not mixed in.
            InternalInitializeVariables();

            if (multiThreaded)
            {
                // A new worker is created on each call. Its DoWork only starts the children, and
                // the merged results arrive later through OnSearchResultsHandler on the thread a
                // child reports from.
                _backgroundWorker = new BackgroundWorker {WorkerSupportsCancellation = true};
                _backgroundWorker.DoWork += BackgroundWorkerDoWork;

                _backgroundWorker.RunWorkerAsync();

                return;
            }

            // A child that reports synchronously, as AppPathsSearcherR does in this mode, calls
            // back before its Start returns, so SendResults can run inside this call.
            InternalStart(false);
        }


        private void BackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            InternalStart(true);
        }

        /// <summary>
        ///     Прерывает поиск
        /// </summary>
        public void Stop()
        {
            InternalStop();
        }

        /// <summary>
        ///     Устанавливает метод обратного вызова
        /// </summary>
        /// <param name="resultsHandler">Метод обратного вызова для возврата информации о найденном продукте</param>
        public void SetCallbackMethod(SearchResultsHandler resultsHandler)
        {
            callbackMethod = resultsHandler;
        }

        /// <summary>
        ///     Выполняет инициализацию переменных
        /// </summary>
        private void InternalInitializeVariables()
        {
            SetCanceled(false);

            _mapResultStrings.Clear();

            _veryHighItems.Clear();
            _highItems.Clear();
            _aboveNormalItems.Clear();
            _normalItems.Clear();
            _belowNormalItems.Clear();

            // With six children, 0 is below the count and is stored; it would trigger SendResults
            // only if the list were empty.
            IterationNumber(0);
        }

        private void InternalStart(bool multiThreaded)
        {
            foreach (ISearcherInterface searchInterface in _searchers)
            {
                // The flag is passed on, so children use their own workers when this searcher runs
                // multithreaded.
                searchInterface.Start(multiThreaded);
            }
        }

        private void InternalStop()
        {
            // The flag is set first, so SendResults, which checks IsCanceled, does not deliver
            // results even if the last report arrives during the loop below.
            SetCanceled(true);

            foreach (ISearcherInterface searchInterface in _searchers)
            {
                searchInterface.Stop();
            }
        }

        /// <summary>
        ///     Обработка результата поиска от подначальных классов
        /// </summary>
        /// <param name="foundProducts"></param>
        private void OnSearchResultsHandler(List<IProductInfo> foundProducts)
        {
            // A null or empty report adds nothing but still counts toward completion, so a child
            // that finds nothing does not hold up the run.
            if (foundProducts != null && foundProducts.Count > 0)
            {
                // The whole list goes to one bucket chosen by the first item's priority; the other
                // items' own priorities are not checked.
                InternalAdd(foundProducts, foundProducts[0].Priority);
            }

            // Read and write are one step under the lock, so two children reporting at the same
            // moment are both counted.
            lock (_iterationLock)
            {
                IterationNumber(IterationNumber() + 1);
            }
        }

        private void InternalAdd(List<IProductInfo> foundProducts, ItemPriority priority)
        {
            switch (priority)
            {
                case ItemPriority.VeryHigh:
                    _veryHighItems.AddRange(foundProducts);
                    break;
                case ItemPriority.High:
                    _highItems.AddRange(foundProducts);
                    break;
                case ItemPriority.AboveNormal:
                    _aboveNormalItems.AddRange(foundProducts);
                    break;
                case ItemPriority.Normal:
                    _normalItems.AddRange(foundProducts);
                    break;
                case ItemPriority.BelowNormal:
                // Low shares the below-normal bucket, which is why SendResults never asks
                // InternalAddResult for Low.
                case ItemPriority.Low:
                    _belowNormalItems.AddRange(foundProducts);
                    break;
                default:
                    // Any other priority throws, on the thread of the child that reported.
                    throw new NotImplementedException("Unexpacted priority: " + priority + ".");
            }
        }

        /// <summary>
        ///     Обновляет результат поиска
        /// </summary>
        private void SendResults()
        {
            // Buckets are merged highest priority first. InternalAddItem keeps the first product
            // for a key, so a duplicate from a VeryHigh bucket wins over the same key from a
            // Normal one.
            InternalAddResult(ItemPriority.VeryHigh);
            InternalAddResult(ItemPriority.High);
            InternalAddResult(ItemPriority.AboveNormal);
            InternalAddResult(ItemPriority.Normal);
            InternalAddResult(ItemPriority.BelowNormal);

            // Ordering uses ProductName only. LINQ ordering is stable, so products with the same
            // name keep the order in which the map enumerates them.
            IEnumerable<KeyValuePair<string, IProductInfo>> query = from value in _mapResultStrings
                                                                    orderby value.Value.ProductName ascending
                                                                    select value;

            List<IProductInfo> mapResults = query.Select(item => item.Value).ToList();

            // A Stop that came before this point leaves the merged list unsent.
            if (callbackMethod != null && !IsCanceled)
            {
                callbackMethod(mapResults);
            }
        }

        private void InternalAddResult(ItemPriority itemPriority)
        {
            List<IProductInfo> inputProducts;

            switch (itemPriority)
            {
                case ItemPriority.BelowNormal:
                    // The synchronized ArrayList is untyped, so its items are filtered back to
                    // IProductInfo; the copy holds both BelowNormal and Low products.
                    inputProducts = _belowNormalItems.OfType<IProductInfo>().ToList();
                    break;
                case ItemPriority.Normal:
                    inputProducts = _normalItems;
                    break;
                case ItemPriority.AboveNormal:
                    inputProducts = _aboveNormalItems;
                    break;
                case ItemPriority.High:
                    inputProducts = _highItems;
                    break;
                case ItemPriority.VeryHigh:
                    inputProducts = _veryHighItems;
                    break;
                // Low is never requested by SendResults because its items sit in the BelowNormal
                // bucket.
                case ItemPriority.Low:
                default:
                    throw new NotImplementedException("Ошибка приложения. Неизвестное значение приоритета: " +
                                                      itemPriority + ".");
            }

            foreach (IProductInfo productInfo in inputProducts)
            {
                if (IgnoreMicrosoftProducts)
                {
                    // A product is skipped when its manufacturer contains RuLocale.Microsoft in
                    // any letter case and its name is not in _systemApplications. A null
                    // manufacturer is never skipped, and nothing is skipped when
                    // IgnoreMicrosoftProducts is false.
                    if (productInfo.ProductManufacturer != null &&
                        productInfo.ProductManufacturer.IndexOf(RuLocale.Microsoft,
                                                                StringComparison.InvariantCultureIgnoreCase) >= 0 &&
                        !_systemApplications.Contains(productInfo.ProductName, StringComparer.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                }

                InternalAddItem(productInfo);
            }
        }

        private void InternalAddItem(IProductInfo productInfo)
        {
            string key = GetKeyByProductInfo(productInfo);

            // Later products with an existing key are dropped silently, and the first one inserted
            // stays.
            if (!_mapResultStrings.ContainsKey(key))
            {
                _mapResultStrings.Add(key, productInfo);
            }
        }

        private static string GetKeyByProductInfo(IProductInfo productInfo)
        {
            // The key joins name, manufacturer, file and product versions in both forms, and the
            // MD5, without separators. Products that differ only in version or hash therefore stay
            // as separate entries. Example: name "Foo", manufacturer "Acme", MD5 "ab12" and no
            // versions gives "FooAcmeab12".
            string key = productInfo.ProductName;

            if (!string.IsNullOrEmpty(productInfo.ProductManufacturer))
            {
                key += productInfo.ProductManufacturer;
            }

            if (productInfo.FileVersion != null)
            {
                // Appending an empty string turns the version value into its ToString form before
                // it is concatenated.
                key += productInfo.FileVersion + "";
            }

            if (productInfo.FileVersionByComponents != null)
            {
                key += productInfo.FileVersionByComponents + "";
            }

            if (productInfo.ProductVersion != null)
            {
                key += productInfo.ProductVersion + "";
            }

            if (productInfo.ProductVersionByComponents != null)
            {
                key += productInfo.ProductVersionByComponents + "";
            }

            if (!string.IsNullOrEmpty(productInfo.FileMD5))
            {
                key += productInfo.FileMD5;
            }

            return key;
        }
        #endregion Методы
    }
}
