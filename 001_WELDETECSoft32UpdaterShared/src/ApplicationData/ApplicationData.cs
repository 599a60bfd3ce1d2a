/*
 * Holds the updater's process-wide constants and the scan results that are saved between runs. The
 * constants cover the entry assembly's name and version, a named mutex name, web addresses,
 * startup switch names, embedded icon resource names and user-facing text. Load makes an instance
 * with an empty result set and, when the settings file exists, reads it as an XDocument and hands
 * the root's search-results group to SetMatchResults. Save writes the same shape back.
 * SetMatchResults stores the raw results and clears two lazily built caches, distinct matches and
 * updates, which GetUpdates rebuilds on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Reflection;
using System.IO;
using System.Xml.Linq;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util;
using WELDETEC.Soft32Updater.Shared.WCFData.MatchData;
using Version = WELDETEC.Soft32Updater.Shared.Search.Version;

namespace WELDETEC.Soft32Updater.Shared.ApplicationData
{
    /// <summary>
    /// The constructor is private, so code outside this class gets instances only through Load; the
    /// nested classes hold static values only and share no state with an instance.
    /// </summary>
    [Serializable]
    public class ApplicationData
    {
        #region Internal use constants

        /// <summary>
        /// The entry assembly's file name without its extension, so a path ending in "Updater.exe"
        /// gives "Updater". Many message strings below embed this value.
        /// </summary>
        public static readonly string ApplicationName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        /// <summary>
        /// The version is read from the entry assembly's file once, at type initialization, and its
        /// FileVersion is reused by the welcome and update-success messages.
        /// </summary>
        public static readonly ExeVersionInfo ApplicationVersion = ExeVersionInfo.GetExeVersionInfo(Assembly.GetEntryAssembly().Location);

        /// <summary>
        /// The "Global\" prefix puts the named object in the machine-wide kernel namespace, so the
        /// same name is seen from every user session and not only the current one.
        /// </summary>
        public static readonly string AppMutexName = "Global\\Soft32Updater_3C6FCEBEDBF84670A536FA7D110F99D9";

        #endregion
        #region Match results

        /// <summary>
        /// Raw results as stored by SetMatchResults or loaded from the settings file; the two
        /// fields below are derived from it.
        /// </summary>
        private WCFSearchResult[] _matchResults;
        /// <summary>
        /// Cache of the distinct matches built from _matchResults; null means it has not been built
        /// since the last SetMatchResults.
        /// </summary>
        private WCFSearchResult[] _distinctMatchResults;
        /// <summary>
        /// Cache of the results that have a newer version available; null means it is not built,
        /// while an empty array means it was built and found nothing.
        /// </summary>
        private WCFSearchResult[] _updates;

        #endregion
        #region Persistant data

        /// <summary>
        /// Built from the local application data folder, a fixed vendor subfolder and the entry
        /// assembly's simple name; the first part is joined by string concatenation, and
        /// Path.Combine adds the last part.
        /// </summary>
        private static readonly string SettingsDirectoryPath = Path.Combine(SpecialLocationsHelper.GetPhysicalLocation(SpecialFolder.LocalApplicationData) + @"\WELDETEC Software", Assembly.GetEntryAssembly().GetName().Name);
        /// <summary>
        /// The file name is ApplicationName plus ".config". This works only because ApplicationName
        /// is declared earlier: static field initializers run in textual order, so a later
        /// declaration would still be null here.
        /// </summary>
        private static readonly string SettingsFilePath = SettingsDirectoryPath + @"\" + ApplicationName + ".config";

        /// <summary>
        /// Save writes this name for the root element, but Load reads doc.Root whatever its name
        /// is.
        /// </summary>
        private static readonly string SettingsRootElementName = "ApplicationData";

        #endregion

        private ApplicationData()
        {
            // Starting with an empty array rather than null means a fresh instance returns a
            // non-null array from GetMatchResults, and GetUpdates gives an empty result when
            // nothing has been loaded.
            this._matchResults = new WCFSearchResult[0];
        }

        #region External use constants

        /// <summary>
        /// The languages the user interface is written in.
        /// </summary>
        public static readonly string SupportedLanguages = "English";

        /// <summary>
        /// Static address constants; the last three are a configuration entry name and two
        /// query-string keys rather than full addresses.
        /// </summary>
        public class WebAddresses
        {
            public static readonly string Soft32Home = "http://www.updates-portal.example";
            public static readonly string Soft32UpdaterSupport = "http://www.updates-portal.example/software/support/updater.html";
            public static readonly string Soft32UpdaterHomepageNewInstall = "http://www.updates-portal.example/install/updater.htm?bundlein=1";
            public static readonly string Soft32UpdaterHomepage = "http://www.updates-portal.example/updater.htm";
            public static readonly string Soft32UpdaterHompageNoRedirect = "http://www.updates-portal.example/install/updater.htm?i=1";
            public static readonly string Soft32UpdaterReleases = "http://www.updates-portal.example/updater/releases.htm";
            public static readonly string WELDETECHome = "http://www.developer.example/";

            public static readonly string Soft32QueryURL_ConfigName = "Soft32Updater";
            public static readonly string Soft32QueryURL_HighlightedProgramQueryString = "highlighted";
            public static readonly string Soft32QueryURL_InstallationTypeQueryString = "p";
        }

        /// <summary>
        /// Names of the startup switches, all lower-case words.
        /// </summary>
        public class StartupParameters
        {
            public static readonly string Silent = "silent";
            public static readonly string SetupSilent = "setupsilent";
            public static readonly string DelayedStart = "delayedstart";
        }

        public class UIResources
        {
            #region Internal use constants

            /// <summary>
            /// Each template below takes the size text from GetIconSizeString as {0}. This one
            /// already sits under a fixed 16x16 folder, so for it only the file-name suffix changes
            /// with size.
            /// </summary>
            private static readonly string ToolTipIcon = @"WELDETEC.Soft32Updater.Resources.res.16x16.softupdater_wintray_{0}.ico";
            private static readonly string Icon = @"WELDETEC.Soft32Updater.Resources.res.icons.{0}.ico";
            private static readonly string IconSearch = @"WELDETEC.Soft32Updater.Resources.res.application_{0}_search.ico";
            private static readonly string IconSelfUpdate = @"WELDETEC.Soft32Updater.Resources.res.application_{0}_updater_update.ico";
            private static readonly string IconMain = @"WELDETEC.Soft32Updater.Resources.res.application_{0}.ico";

            #endregion

            /// <summary>
            /// Gets the name of the icon file as embeded resource
            /// </summary>
            /// <param name="iconType">Type of the icon.</param>
            /// <param name="size">The size.</param>
            /// <returns></returns>
            public static string GetIcon(ApplicationIcon iconType, ImageSize size)
            {
                // Stays null when iconType matches no case, so an unlisted icon type gives a null
                // resource name.
                string file = null;
                // May be null for an unlisted size; string.Format treats a null argument as empty,
                // so the main icon template would then end in "application_.ico".
                string sizeString = GetIconSizeString(size);

                switch (iconType)
                {
                    case ApplicationIcon.Idle:
                        // For Idle with S32X32 this gives the tray template ending
                        // "softupdater_wintray_32x32.ico", still inside the 16x16 folder.
                        file = string.Format(CultureInfo.InvariantCulture, ToolTipIcon, sizeString);
                        break;
                    case ApplicationIcon.AvailableUpdatesFound:
                        file = string.Format(CultureInfo.InvariantCulture, Icon, sizeString);
                        break;
                    case ApplicationIcon.Searching:
                        file = string.Format(CultureInfo.InvariantCulture, IconSearch, sizeString);
                        break;
                    case ApplicationIcon.SelfUpdateFound:
                        file = string.Format(CultureInfo.InvariantCulture, IconSelfUpdate, sizeString);
                        break;
                    case ApplicationIcon.Main:
                        file = string.Format(CultureInfo.InvariantCulture, IconMain, sizeString);
                        break;
                }

                return file;
            }

            /// <summary>
            /// Maps a size value to "WxH" text, for example S48X48 to "48x48"; values with no case
            /// give null.
            /// </summary>
            private static string GetIconSizeString(ImageSize size)
            {
                string result = null;

                switch (size)
                {
                    case ImageSize.S16X16:
                        result = "16x16";
                        break;
                    case ImageSize.S32X32:
                        result = "32x32";
                        break;
                    case ImageSize.S48X48:
                        result = "48x48";
                        break;
                    case ImageSize.S64X64:
                        result = "64x64";
                        break;
                    case ImageSize.S80X80:
                        result = "80x80";
                        break;
                    case ImageSize.S96X96:
                        result = "96x96";
                        break;
                    case ImageSize.S112X112:
                        result = "112x112";
                        break;

                    case ImageSize.S128X128:
                        result = "128x128";
                        break;
                }

                return result;
            }
        }

        /// <summary>
        /// All messages that will be interpreted to end-user
        /// </summary>
        public class UIMessages
        {
            #region Default Common Messages

            public static readonly string ApplicationAlreadyRunningMessage = "Another instance of this application is already running. Only one instance of this application can run a time.";
            /// <summary>
            /// The dialog caption is simply the application name.
            /// </summary>
            public static readonly string ApplicationAlreadyRunningCaption = ApplicationName;

            /// <summary>
            /// Two line breaks separate the request from the "Message from system:" label, which
            /// ends the string with nothing after it.
            /// </summary>
            public static readonly string ApplicationUnhandledExceptionMessage = string.Format("A problem has occured in the application. Please report this incident. {0}Message from system:", Environment.NewLine + Environment.NewLine);
            public static readonly string ApplicationUnhandledExceptionTitle = string.Format("{0} unhandled exception", ApplicationName);

            #endregion
            #region Balloon Messages

            /// <summary>
            /// Built once when this nested class is initialized. With the name "Updater" and file
            /// version 1.2 it reads "Updater version 1.2." followed by two line breaks and the
            /// click hint.
            /// </summary>
            public static readonly string ApplicationInitialWelcome_BalloonMessage
                = string.Format("{0} version {1}. {2}Click on icon to open.", ApplicationName, ApplicationVersion.FileVersion.ToString(), (Environment.NewLine + Environment.NewLine));
            public static readonly string ApplicationInitialWelcome_BalloonTitle
                = string.Format("Welcome to {0}", ApplicationName);


            public static readonly string ConnectionProblems_BalloonMessage
                = "There was a problem connecting to the update sever. Please check your internet connection and try again later!";
            public static readonly string ConnectionProblems_BalloonTitle
                = string.Format("{0} connection problems", ApplicationName);


            public static readonly string BrowserLaunchProblems_BalloonMessage
                = "A problem occured when trying to launch the web browser. Please ensure your browser is working properly.";
            public static readonly string BrowserLaunchProblems_BalloonTitle
                = string.Format("{0} - problems with launching browser", ApplicationName);

            #endregion
            #region ContextMenu messages
            #region Top part

            /// <summary>
            /// Go to My{application} page
            /// </summary>
            public static readonly string GoToMySoft32UpdaterPage_ContextMenu = "Go to My" + ApplicationName + " page";

            #endregion
            #region Middle part

            /// <summary>
            /// Start scanning now
            /// </summary>
            public static readonly string StartScanMessage_ContextMenu = "Start scanning";
            /// <summary>
            /// Stop scanning
            /// </summary>
            public static readonly string StopScanMessage_ContextMenu = "Stop scanning";
            /// <summary>
            /// Available updates
            /// </summary>
            public static readonly string AvailableUpdatesMessage_ContextMenu = "Available updates";
            /// <summary>
            /// Last scan {0} on {1}
            /// </summary>
            public static readonly string ScanInformationsMessage_ContextMenu = "Last scan {0} on {1}";
            /// <summary>
            /// You haven't scaned your computer yet
            /// </summary>
            public static readonly string ScanInformationsMessageNeverScaned_ContextMenu = "You haven't scaned your computer yet";
            #endregion
            #region Bottom part
            /// <summary>
            /// Settings
            /// </summary>
            public static readonly string SettingsMessage_ContextMenu = "Settings";
            /// <summary>
            /// Support
            /// </summary>
            public static readonly string SupportMessage_ContextMenu = "Support";
            /// <summary>
            /// About
            /// </summary>
            public static readonly string AboutMessage_ContextMenu = "About";
            /// <summary>
            /// Exit
            /// </summary>
            public static readonly string ExitMessage_ContextMenu = "Exit";
            #endregion
            #endregion
            #region Balloon messages

            public static readonly string AvailableUpdatesMessage_BalloonMessage = "Click to show updates" + Environment.NewLine + Environment.NewLine + "Please be aware that some program versions may not be compatible with your operating system.";
            public static readonly string AvailableUpdatesMessage_BalloonTitle = ApplicationName + " found updates for your software";
            public static readonly string AllProgramsUpToDate_BalloonMessage = string.Format("Compared to other software release the programs installed on your computer are updated.{0}The absence of available updates does not necessary mean that all programs are updated. Not all programs on your computer are supported by updates-portal.example.", Environment.NewLine + Environment.NewLine);
            public static readonly string AllProgramsUpToDate_BalloonTitle = string.Format("{0} results", ApplicationName);
            public static readonly string ScanStarted_BalloonMessage = string.Format("{0} started scanning for updates", ApplicationName);
            public static readonly string ScanStarted_BalloonTitle = string.Format("{0} is scanning for programs updates.", ApplicationName);

            public static readonly string ApplicationUpdateAvailable_MessageTitle = string.Format("New version of {0} is available!", ApplicationName);
            public static readonly string ApplicationUpdateAvailable_MessageText = string.Format("A new version of {0} is available! {1} Do you want to install update?", ApplicationName, Environment.NewLine);
            public static readonly string ApplicationUpdateFailed_BalloonMessage = string.Format("Operation canceled by user or an error occured.{0}Please contact Braronex support!", Environment.NewLine + Environment.NewLine);
            public static readonly string ApplicationUpdateFailed_BalloonTitle = string.Format("Updating {0} failed", ApplicationName);
            /// <summary>
            /// {0} appears twice, once at the start and once before "will now restart"; {1} is the
            /// file version of the running entry assembly, read at type initialization.
            /// </summary>
            public static readonly string ApplicationUpdateSuccess_MessageText = string.Format("{0} was updated to new version {1} !. {2} {0} will now restart", ApplicationName, ApplicationVersion.FileVersion.ToString(), Environment.NewLine + Environment.NewLine);
            public static readonly string ApplicationUpdateSuccess_MessageTitle = string.Format("{0} was successfully updated!", ApplicationName);



            #endregion
            #region Other UI text

            public static readonly string UpdateableProgramMenuItem = "Appicable products";
            public static readonly string NotifyIconIdleTooltip = "updates-portal.example " + ApplicationName;
            public static readonly string NotifyIconSearchingTooltip = string.Format("{0} - Searching for downloads...", ApplicationName);
            public static readonly string NotifyIconAutoupdatingTooltip = string.Format("{0} is updating software...", ApplicationName);

            public static readonly string SettingsWindowTitle = string.Format("{0} Settings", ApplicationName);

            public static readonly string SettingsSelfApplicationUpdateAvailable = ApplicationName + " needs to be updated";
            public static readonly string SettingsSelfApplicationUpdateUpToDate = ApplicationName + " is up-to-date";
            public static readonly string SettingsConnectionProblems = "Can't check for last version";
            public static readonly string WorkingPleaseWait = "Working, please wait...";


            #region About

            public static readonly string AboutTabPageTextContent = "Braronex Updater helps you keep all of your software up-to-date. The program checks your computer for updates, and tries to install them for you. You can choose if you want ot update now or later. Braronex Updater will run from now and will keep on checking for updates and installing it for you.\r\n\r\n\r\nBraronex Updater may analyze usage data and other information determined by the end user and adapt to recommendations, offers and promotions from www.updates-portal.example which may be of interest to the user based on such analysis.";
            public static readonly string AboutTabPageCopyright = "Copyright (c) WELDETEC Software S.A.";

            #endregion

            #endregion
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Reads only the cached _updates and never builds it, so the count reflects the last
        /// GetUpdates call and is 0 before the first call or after SetMatchResults or ResetUpdates.
        /// </summary>
        public int UpdatesCount
        {
            get
            {
                if (_updates == null) return 0;
                else return _updates.Length;
            }
        }

        /// <summary>
        /// Loads this instance.
        /// </summary>
        /// <returns></returns>
        public static ApplicationData Load()
        {
            // This empty instance is what the caller gets when the file is missing or any step
            // below throws.
            ApplicationData result = new ApplicationData();

            // load as plain text document (not as xml; due to presisted serialization indicator
            if (File.Exists(SettingsFilePath))
            {
                try
                {
                    // The reader decodes as UTF-8, while the declaration written by Save carries
                    // no encoding name, so the text is read without relying on that declaration.
                    using (StreamReader stream = new StreamReader(SettingsFilePath, Encoding.UTF8))
                    {

                        // Loading from a TextReader takes characters the reader has already
                        // decoded, so any encoding named in the XML declaration plays no part.
                        XDocument doc = XDocument.Load(stream);
                        // SetMatchResults is the last step of population, so an exception while
                        // parsing leaves the instance with its empty starting results. The catch
                        // below discards every exception.
                        result.PopulateApplicationDataFromDoc(doc);
                    }
                }
                catch
                {

                }
            }

            // Never null: either the loaded data or the empty starting instance.
            return result;
        }
        /// <summary>
        /// Saves the specified application data to persisted (config) xml document.
        /// </summary>
        /// <param name="appData">The application data.</param>
        public static void Save(ApplicationData appData)
        {
            // A null argument writes nothing and raises no error.
            if (appData == null)
                return;
            // The document holds the current _matchResults only; the cached distinct and update
            // arrays are not saved, and Load rebuilds them on demand.
            XDocument doc = appData.GetXDocument();

            // to do not set UTF-8 attribute; read as plain text, not as UTF-8 and save the config
            doc.Declaration = new XDeclaration("1.0", "", "yes");

            // Creating the directory and writing the file share one try, so any I/O failure in
            // either is discarded and Save returns normally.
            try
            {
                // CreateDirectory also creates missing parent folders, such as the vendor
                // subfolder under local application data.
                if (!Directory.Exists(SettingsDirectoryPath))
                    Directory.CreateDirectory(SettingsDirectoryPath);

                byte[] text = Utils.GetXDocumentToByte(doc, Encoding.UTF8);
                // WriteAllBytes replaces the whole file each time, so one save holds exactly the
                // current results.
                File.WriteAllBytes(SettingsFilePath, text);
            }
            catch
            {

            }
        }

        public WCFSearchResult[] GetMatchResults()
        {
            // Returns the stored array itself, the same reference kept in the field.
            return this._matchResults;
        }
        public void SetMatchResults(WCFSearchResult[] matchResults)
        {
            // Setting new results clears both caches, so the next GetUpdates rebuilds from these
            // results. Without the clearing, stale distinct matches and updates would be returned.
            this._matchResults = matchResults;
            this._distinctMatchResults = null;
            this._updates = null;
        }

        /// <summary>
        /// The flag affects only the call that builds the cache. A later call with a different flag
        /// returns the same cached array until SetMatchResults or ResetUpdates clears it.
        /// </summary>
        public WCFSearchResult[] GetUpdates(bool includeBetaUpdates)
        {
            if (this._updates == null)
            {
                List<WCFSearchResult> results = new List<WCFSearchResult>();
                // Filters the distinct matches, not the raw results, so each distinct entry is
                // tested once.
                WCFSearchResult[] distinctMatchResults = GetDistinctMatchResults();

                for (int i = 0; i < distinctMatchResults.Length; i++)
                {
                    Version dbProductVersion;
                    if (includeBetaUpdates)
                    {
                        // With betas, the target is the higher of the release and beta versions.
                        // For example, with release 1.0 and beta 1.1, the target is 1.1.
                        dbProductVersion = Version.GetHighestVersion(new Version[] { distinctMatchResults[i].MatchResult.DBProductVersion, distinctMatchResults[i].MatchResult.DBBetaProductVersion });
                    }
                    else
                    {
                        dbProductVersion = distinctMatchResults[i].MatchResult.DBProductVersion;
                    }
                    // Strict less-than: an installed version equal to the target is not an update.
                    // In the example above, installed 1.0 counts only when betas are included.
                    if (distinctMatchResults[i].GetValidVersion < dbProductVersion)
                    {
                        results.Add(distinctMatchResults[i]);
                    }
                }

                // An empty array is cached when nothing qualifies; since it is not null, later
                // calls skip rebuilding.
                this._updates = results.ToArray();
            }

            return this._updates;
        }

        /// <summary>
        /// Reset updates table
        /// </summary>
        public void ResetUpdates()
        {
            // Clears only the updates cache and keeps the distinct matches, so the next GetUpdates
            // recomputes, possibly with a different beta flag, without redoing the distinct pass.
            this._updates = null;
        }



        #endregion
        #region Private methods

        /// <summary>
        /// GetDistinctMatchResults
        /// </summary>
        /// <returns></returns>
        private WCFSearchResult[] GetDistinctMatchResults()
        {
            // Built once from _matchResults and kept until SetMatchResults clears it.
            if (this._distinctMatchResults == null)
            {
                this._distinctMatchResults = WCFSearchResult.GetDistinctMatches(this._matchResults);
            }

            return this._distinctMatchResults;
        }

        /// <summary>
        /// Gets the XDocument from this instance.
        /// </summary>
        /// <returns></returns>
        private XDocument GetXDocument()
        {
            // create xml document and load root node
            XDocument doc = new XDocument();

            // The root name matches SettingsRootElementName, and the root holds only the
            // search-results group added below.
            XElement elmRoot = new XElement(SettingsRootElementName);

            // Writes the match results as one child of the root element, which Load looks up by the
            // same name, WCFSearchResult.SearchResultsGroupElementName.
            XElement elmMatchResults = WCFSearchResult.GetXElement(this._matchResults);
            elmRoot.Add(elmMatchResults);

            // The declaration is set afterwards by Save, not here.
            doc.Add(elmRoot);

            return doc;
        }
        /// <summary>
        /// Populates this instance from doc.
        /// </summary>
        /// <param name="doc">The doc.</param>
        private void PopulateApplicationDataFromDoc(XDocument doc)
        {
            // Looks up the results group directly under the root by the name GetXDocument writes
            // through WCFSearchResult.GetXElement; the root's own name is not checked.
            WCFSearchResult[] matchResults = WCFSearchResult.FromXElementParrent(doc.Root.Element(WCFSearchResult.SearchResultsGroupElementName));

            // Goes through SetMatchResults rather than assigning the field, so the caches are
            // cleared as on any other update.
            this.SetMatchResults(matchResults);
        }

        #endregion
    }
}
