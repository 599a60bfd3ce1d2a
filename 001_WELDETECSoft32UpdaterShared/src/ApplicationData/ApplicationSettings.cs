/*
 * Holds the updater's user preferences and bookkeeping values, and persists them as string values
 * under a per-user registry key. Load builds an instance with change tracking switched off and
 * reads each value. For anything missing or unparsable it substitutes a default, and for most such
 * values it then writes the whole set back at once through Save. After loading, each property
 * setter stores only real changes and reports them through OnValueChanged, which sets the
 * ValueChanged flag and raises PropertyChanged. The start-up flag is not kept in the settings key;
 * both load and save take it from, or apply it to, the Windows start-up registration.
 */
#pragma warning disable 1591

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.IO;
using WELDETEC.Soft32Updater.Shared.ApplicationSettings;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;
using WELDETEC.Soft32Updater.Shared.Util.OS_API;
using WELDETEC.Soft32Updater.Shared.Util;

namespace WELDETEC.Soft32Updater.Shared.ApplicationData
{
    /// <summary>
    /// The debugger evaluates these properties to build its summary, so reading MainExeName here
    /// fills its cache as a side effect.
    /// </summary>
    [DebuggerDisplay("Settings: [MainExeName = {MainExeName}"
        + ", ClientId = {ClientId}"
        + ", ClientIdentifierVersion = {ClientIdentifierVersion}"
        + ", IncludeBetaUpdates = {IncludeBetaUpdates}"
        + ", InstallationType = {InstallationType}"
        + ", InstallationDetails = {InstallationDetails}"
        + ", InstallLocation = {InstallLocation}"
        + ", LastScan = {LastScan}"
        + ", LastCheckedForUpdates = {LastCheckedForUpdates}"
        + ", LanguageName = {SelectedLanguage}"
        + ", LoadApplicationAtStartUp = {LoadApplicationAtStartUp}"
        + ", NotifyWhenScanStarts = {NotifyWhenScanStarts}"
        + ", LaunchDownloadPageWhenUpdatesAreFound = {LaunchDownloadPageWhenUpdatesAreFound}"
        + ", ScanFrequency = {ScanFrequency}"
        + ", SelectedUpdateMode = {SelectedUpdateMode}]")]
    public class ApplicationSettings : INotifyPropertyChanged, ICloneable
    {

        #region Fields
        /// <summary>
        /// Set by OnValueChanged on the first real change made after Load finishes. Nothing in this
        /// class clears it, so it stays true for the life of the instance, and Clone copies it as
        /// it is.
        /// </summary>
        bool valueChanged = false;
        string installLocation = string.Empty;
        bool loadApplicationAtStartUp = false;
        bool launchDownloadPageWhenUpdatesAreFound = false;
        string language = string.Empty;
        Frequency scanFrequency = Frequency.Daily;
        bool notifyWhenScanStarts = false;
        UpdateMode updateMode = UpdateMode.PromptWhenAvailable;
        DateTime lastChecked = DateTime.MinValue;
        string mainExeName = string.Empty;
        DateTime lastScan = DateTime.MinValue;
        string clientId = string.Empty;
        bool includeBetaUpdates = false;
        InstallationType installationType = InstallationType.NotDefined;
        /// <summary>
        /// Starts as null, unlike the other strings. Load replaces it with the stored text, or with
        /// an empty string when the value is absent, and Save deletes the registry value when it is
        /// null or empty.
        /// </summary>
        string installationDetails = null;
        bool firstRun = false;
        string lusk = string.Empty;
        byte clientIdentifierVersion = 0;
        #endregion Fields

        #region Properties
        [SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchMemberNames", MessageId = "value")]
        [Category("General"), Description("Path to the application on local disk")]
        public string InstallLocation
        {
            get
            {
                return this.installLocation;
            }
            set
            {
                // The comparison ignores case, so assigning the same path in a different case
                // keeps the stored casing and raises no notification. A null value differs from
                // the empty default and is stored.
                if (!string.Equals(this.installLocation, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.installLocation = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("InstallLocation"));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [load braronex downloader at start up].
        /// </summary>
        /// <value><c>true</c> if [load braronex downloader at start up]; otherwise, <c>false</c>.</value>
        [Category("General"), Description("Is the Braronex Downloader loaded at Windows start up")]
        public bool LoadApplicationAtStartUp
        {
            get
            {
                return this.loadApplicationAtStartUp;
            }
            set
            {
                // Each setter follows this pattern of compare, store, then notify, so assigning
                // the current value again is silent and does not set ValueChanged.
                if (this.loadApplicationAtStartUp != value)
                {
                    this.loadApplicationAtStartUp = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("LoadApplicationAtStartUp"));
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether we should launch the download page when we find any new updates
        /// </summary>
        /// <value>
        /// <c>true</c> if user is presented the download page when updates are found; otherwise, <c>false</c>.
        /// </value>
        [Category("General"), Description("Is the Download Page popup when updates are found")]
        public bool LaunchDownloadPageWhenUpdatesAreFound
        {
            get
            {
                return this.launchDownloadPageWhenUpdatesAreFound;
            }
            set
            {
                if (this.launchDownloadPageWhenUpdatesAreFound != value)
                {
                    this.launchDownloadPageWhenUpdatesAreFound = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("LaunchDownloadPageWhenUpdatesAreFound"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the language
        /// </summary>
        /// <value>The name of the language.</value>
        [Category("Appearance"), Description("Language used by the application")]
        public string SelectedLanguage
        {
            get
            {
                return this.language;
            }
            set
            {
                // Same case-insensitive rule as InstallLocation: a change of case only is ignored
                // and the old casing is kept.
                if (!string.Equals(this.language, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.language = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("SelectedLanguage"));
                }
            }
        }

        /// <summary>
        /// Gets or sets the periodic scan frequency.
        /// </summary>
        /// <value>The periodic scan frequency.</value>
        [Category("Scan"), Description("Defines how often the application will search for updates")]
        public Frequency ScanFrequency
        {
            get
            {
                return this.scanFrequency;
            }
            set
            {
                if (this.scanFrequency != value)
                {
                    this.scanFrequency = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("ScanFrequency"));
                }
            }
        }

        [Category("Scan"), Description("Inform user whenever we are starting \"What's New\" check")]
        public bool NotifyWhenScanStarts
        {
            get
            {
                return this.notifyWhenScanStarts;
            }
            set
            {
                if (this.notifyWhenScanStarts != value)
                {
                    this.notifyWhenScanStarts = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("NotifyWhenScanStarts"));
                }
            }
        }

        [Category("Updates"), Description("Behavior when a new update for client application is found")]
        public UpdateMode SelectedUpdateMode
        {
            get
            {
                return this.updateMode;
            }
            set
            {
                if (this.updateMode != value)
                {
                    this.updateMode = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("SelectedUpdateMode"));
                }
            }
        }

        /// <summary>
        /// Round-trips through the registry as invariant-culture text, which does not keep
        /// DateTimeKind; a date never stored stays DateTime.MinValue.
        /// </summary>
        [Category("History"), Description("When was last time checked for updates")]
        public DateTime LastCheckedForUpdates
        {
            get
            {
                return this.lastChecked;
            }
            set
            {
                if (this.lastChecked != value)
                {
                    this.lastChecked = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("LastCheckedForUpdates"));
                }
            }
        }

        [Category("History"), Description("When was last time we scanned for updates")]
        public DateTime LastScan
        {
            get
            {
                return this.lastScan;
            }
            set
            {
                if (this.lastScan != value)
                {
                    this.lastScan = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("LastScan"));
                }
            }
        }

        [Category("General"), Description("Braronex Downloader executable name")]
        public string MainExeName
        {
            get
            {
                // Filled lazily on the first read from the file name of the process's entry
                // assembly, so a path ending in \Updater.exe gives Updater.exe. The cached value
                // is reused afterwards, and there is no setter to change it from outside.
                if (string.IsNullOrEmpty(this.mainExeName))
                {
                    this.mainExeName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
                }
                return this.mainExeName;
            }
        }

        [Category("General"), Description("Application unique client identificator")]
        public string ClientId
        {
            get
            {
                return this.clientId;
            }
            set
            {
                // Ordinal, case-sensitive comparison, unlike the path and language properties, so
                // an identifier that differs only in case counts as a change.
                if (!string.Equals(this.clientId, value))
                {
                    this.clientId = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("ClientId"));
                }
            }
        }

        [Category("Updates"), Description("Are we going to check for beta updates")]
        public bool IncludeBetaUpdates
        {
            get
            {
                return this.includeBetaUpdates;
            }
            set
            {
                if (this.includeBetaUpdates != value)
                {
                    this.includeBetaUpdates = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("IncludeBetaUpdates"));
                }
            }
        }

        [Category("General"), Description("Installation type. User or Administrator")]
        public InstallationType InstallationType
        {
            get
            {
                return this.installationType;
            }
            set
            {
                if (this.installationType != value)
                {
                    this.installationType = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("InstallationType"));
                }
            }
        }

        [Category("General"), Description("Installation type. User or Administrator")]
        public string InstallationDetails
        {
            get
            {
                return this.installationDetails;
            }
            set
            {
                // string.Compare treats null as less than every string, so assigning an empty
                // string to the initial null counts as a change and is stored. Differences of case
                // only are ignored.
                if (string.Compare(this.installationDetails, value, StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    this.installationDetails = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("InstallationDetails"));
                }
            }
        }

        [Category("General"), Description("Is this is the first run of the application")]
        public bool FirstRun
        {
            get
            {
                return this.firstRun;
            }
            set
            {
                if (this.firstRun != value)
                {
                    this.firstRun = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("FirstRun"));
                }
            }
        }

        public string Lusk
        {
            get
            {
                return this.lusk;
            }
            set
            {
                // Compared case-insensitively, like InstallLocation.
                if (!string.Equals(this.lusk, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    this.lusk = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("Lusk"));
                }
            }
        }

        /// <summary>
        /// Round-trips as decimal text. On load, text outside 0 to 255 or text that is not a number
        /// resets it to 0.
        /// </summary>
        public byte ClientIdentifierVersion
        {
            get
            {
                return this.clientIdentifierVersion;
            }
            set
            {
                if (this.clientIdentifierVersion != value)
                {
                    this.clientIdentifierVersion = value;
                    this.OnValueChanged(new PropertyChangedEventArgs("ClientIdentifierVersion"));
                }
            }
        }

        /// <summary>
        /// True only inside Load, between creating the instance and returning it. While it is set,
        /// OnValueChanged neither flags the change nor raises PropertyChanged, so reading the
        /// registry does not look like user edits.
        /// </summary>
        bool initializing = false;
        public bool IsInitializing
        {
            get
            {
                return this.initializing;
            }
        }
        private void SetInitializing(bool value)
        {
            this.initializing = value;
        }
        public bool ValueChanged
        {
            get
            {
                return this.valueChanged;
            }
        }
        #endregion Properties

        #region Load and save
        /// <summary>
        /// Writes every value to the current user's settings key, creating the key if needed, and
        /// returns false if any step throws. Values written before the failure stay written. A null
        /// argument writes nothing and still returns true.
        /// </summary>
        public static bool Save(ApplicationSettings settings)
        {
            bool valuesSaved = true;
            if (settings != null)
            {
                string settingsKeyPath = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.ApplicationSettings);
                Microsoft.Win32.RegistryKey key = null;
                try
                {
                    // CreateSubKey returns the existing key when it is already there;
                    // ReadWriteSubTree opens it for writing.
                    key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(settingsKeyPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                    // An empty location is skipped rather than written, so any previously stored
                    // path stays in the registry.
                    if (!string.IsNullOrEmpty(settings.InstallLocation))
                    {
                        key.SetValue("InstallLocation", settings.InstallLocation, Microsoft.Win32.RegistryValueKind.String);
                    }
                    // Booleans are stored as bool.ToString text, "True" or "False", which
                    // bool.TryParse in Load accepts.
                    key.SetValue("LaunchDownloadPageWhenUpdatesAreFound", settings.LaunchDownloadPageWhenUpdatesAreFound.ToString(), Microsoft.Win32.RegistryValueKind.String);
                    // The start-up choice is applied to the Windows start-up registration, keyed
                    // by the executable name, instead of being stored in the settings key; Load
                    // reads it back from the same registration.
                    if (settings.LoadApplicationAtStartUp)
                    {
                        Utils.AddToWindowsStartUp(settings.MainExeName, Assembly.GetEntryAssembly().Location);
                    }
                    else
                    {
                        Utils.RemoveFromWindowsStartUp(settings.MainExeName);
                    }
                    key.SetValue("Language", settings.SelectedLanguage, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("NotifyWhenScanStarts", settings.NotifyWhenScanStarts.ToString(), Microsoft.Win32.RegistryValueKind.String);
                    // Enums are stored as the invariant decimal text of their numbers, so a member
                    // with the value 2 is written as "2". Load maps the number back to a member
                    // through Enum.GetName.
                    key.SetValue("UpdateMode", Convert.ToString((int)settings.SelectedUpdateMode, NumberFormatInfo.InvariantInfo), Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("PeriodicScanFrequency", Convert.ToString((int)settings.ScanFrequency, NumberFormatInfo.InvariantInfo), Microsoft.Win32.RegistryValueKind.String);
                    // Dates are written with the invariant culture's general format. Load parses
                    // them with the same culture, so they read back the same whatever the user's
                    // regional settings are.
                    key.SetValue("LastCheckedForUpdates", settings.LastCheckedForUpdates.ToString(DateTimeFormatInfo.InvariantInfo), Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("LastScan", settings.LastScan.ToString(DateTimeFormatInfo.InvariantInfo), Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("ClientIdentificator", settings.ClientId, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("IncludeBetaUpdates", settings.IncludeBetaUpdates.ToString(), Microsoft.Win32.RegistryValueKind.String);
                    // The enum is stored as the decimal text of its number; Load parses it with
                    // int.TryParse.
                    key.SetValue("InstallationType", ((int)settings.InstallationType).ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                    // DeleteValue with false does not throw when the value is already absent, so
                    // clearing the details on every save is harmless.
                    if (settings.InstallationDetails == null || settings.InstallationDetails == string.Empty)
                    {
                        key.DeleteValue("InstallationDetails", false);
                    }
                    else
                    {
                        key.SetValue("InstallationDetails", settings.InstallationDetails, Microsoft.Win32.RegistryValueKind.String);
                    }
                    // Written with the invariant culture; for a bool this gives the same "True" or
                    // "False" text as the plain ToString calls above.
                    key.SetValue("FirstRun", settings.FirstRun.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("Lusk", settings.Lusk, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("ClientIdVersion", settings.ClientIdentifierVersion.ToString(CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                }
                catch
                {
                    valuesSaved = false;
                }
                finally
                {
                    if (key != null)
                        key.Close();
                }
            }
            return valuesSaved;
        }

        /// <summary>
        /// Loads braronex downloader settings.
        /// To manually save settings call ApplicationSettings.Save method
        /// </summary>
        public static ApplicationSettings Load()
        {
            // Always returns an instance. If reading fails partway, the exception is swallowed and
            // the properties not yet reached keep their field initial values. Because tracking is
            // off for the whole read, the returned object reports ValueChanged as false.
            ApplicationSettings settings = new ApplicationSettings();
            // Must come before any property is set; otherwise each assignment below would set
            // ValueChanged and raise PropertyChanged.
            settings.SetInitializing(true);
            string settingsKeyPath = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.ApplicationSettings);
            Microsoft.Win32.RegistryKey key = null;
            // Set when a stored value is missing or unparsable and a default was used, so that the
            // corrected set is saved at the end.
            bool writeBack = false;
            try
            {
                //Creates new on necessary
                key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(settingsKeyPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                // Each value is read with a default and cast to string. If a value is stored with
                // a non-string registry kind, the cast throws and the read ends in the catch
                // below, with no write-back. A missing InstallLocation defaults to the folder that
                // holds the entry assembly.
                string settingsInstallLocation = (string)key.GetValue("InstallLocation", System.IO.Directory.GetParent(Assembly.GetEntryAssembly().Location).FullName);
                string settingsLaunchDownloadPageWhenUpdatesAreFound = (string)key.GetValue("LaunchDownloadPageWhenUpdatesAreFound", string.Empty);
                string settingsSelectedLanguage = (string)key.GetValue("Language", string.Empty);
                string settingsScanFrequency = (string)key.GetValue("PeriodicScanFrequency", string.Empty);
                string settingsNotifyWhenScanStarts = (string)key.GetValue("NotifyWhenScanStarts", string.Empty);
                string settingsUpdateMode = (string)key.GetValue("UpdateMode", string.Empty);
                string settingsTimeOfLastUpdate = (string)key.GetValue("LastCheckedForUpdates", string.Empty);
                string settingsTimeOfLastScan = (string)key.GetValue("LastScan", string.Empty);
                string settingsClientIdentificator = (string)key.GetValue("ClientIdentificator", string.Empty);
                string settingsIncludeBetaUpdates = (string)key.GetValue("IncludeBetaUpdates", string.Empty);
                string settingsInstallationType = (string)key.GetValue("InstallationType", string.Empty);
                string settingsInstallationDetails = (string)key.GetValue("InstallationDetails", string.Empty);
                string settingsFirstRun = (string)key.GetValue("FirstRun", string.Empty);
                string settingsLusk = (string)key.GetValue("Lusk", string.Empty);
                string settingsClientIdVersion = (string)key.GetValue("ClientIdVersion", string.Empty);
                // Setting other properties
                settings.InstallLocation = settingsInstallLocation;
                // Taken from the Windows start-up registration, not from this key, which matches
                // what Save does with it.
                settings.LoadApplicationAtStartUp = Utils.IsRegisteredForWindowsStartup(settings.MainExeName);
                bool tmpLaunchDownloadPageWhenUpdatesAreFound = false;
                // A missing value reads as empty text, which bool.TryParse rejects. So on the
                // first run the setting falls back to false and a write-back is requested.
                if (bool.TryParse(settingsLaunchDownloadPageWhenUpdatesAreFound, out tmpLaunchDownloadPageWhenUpdatesAreFound))
                {
                    settings.LaunchDownloadPageWhenUpdatesAreFound = tmpLaunchDownloadPageWhenUpdatesAreFound;
                }
                else
                {
                    settings.LaunchDownloadPageWhenUpdatesAreFound = false;
                    writeBack = true;
                }
                settings.SelectedLanguage = settingsSelectedLanguage;
                // Empty text, non-numeric text or a number the enum lookup rejects all fall back
                // to Daily and request a write-back; for example, "abc" fails int.TryParse and
                // gives Daily.
                if (!string.IsNullOrEmpty(settingsScanFrequency))
                {
                    int scanFrequency;
                    // NumberStyles.Any also accepts surrounding white space, signs and thousands
                    // separators, so " 1 " parses as 1.
                    if (int.TryParse(settingsScanFrequency, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out scanFrequency))
                    {
                        // Enum.GetName returns null for a number that no member has. The name,
                        // null or not, is then passed to Utils.EnumTryParse, and its failure leads
                        // to the Daily fallback.
                        string name = Enum.GetName(typeof(Frequency), scanFrequency);
                        Frequency tmpScanFrequency = Frequency.Daily;
                        if (Utils.EnumTryParse(name, out tmpScanFrequency))
                        {
                            settings.ScanFrequency = tmpScanFrequency;
                        }
                        else
                        {
                            settings.ScanFrequency = Frequency.Daily;
                            writeBack = true;
                        }
                    }
                    else
                    {
                        settings.ScanFrequency = Frequency.Daily;
                        writeBack = true;
                    }
                }
                else
                {
                    settings.ScanFrequency = Frequency.Daily;
                    writeBack = true;
                }
                bool tmpNotifyWhenScanStarts = false;
                if (bool.TryParse(settingsNotifyWhenScanStarts, out tmpNotifyWhenScanStarts))
                {
                    settings.NotifyWhenScanStarts = tmpNotifyWhenScanStarts;
                }
                else
                {
                    settings.NotifyWhenScanStarts = false;
                    writeBack = true;
                }
                // Same scheme as the scan frequency, but every fallback here is
                // AutomaticallyDownloadAndInstall rather than the field's initial
                // PromptWhenAvailable.
                if (!string.IsNullOrEmpty(settingsUpdateMode))
                {
                    int updateMode;
                    if (int.TryParse(settingsUpdateMode, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out updateMode))
                    {
                        string name = Enum.GetName(typeof(UpdateMode), updateMode);
                        UpdateMode tmpUpdateMode = UpdateMode.PromptWhenAvailable;
                        if (Utils.EnumTryParse(name, out tmpUpdateMode))
                        {
                            settings.SelectedUpdateMode = tmpUpdateMode;
                        }
                        else
                        {
                            settings.SelectedUpdateMode = UpdateMode.AutomaticallyDownloadAndInstall;
                            writeBack = true;
                        }
                    }
                    else
                    {
                        settings.SelectedUpdateMode = UpdateMode.AutomaticallyDownloadAndInstall;
                        writeBack = true;
                    }
                }
                else
                {
                    settings.SelectedUpdateMode = UpdateMode.AutomaticallyDownloadAndInstall;
                    writeBack = true;
                }
                // A missing or unparsable date leaves its field at DateTime.MinValue and does not
                // request a write-back.
                DateTime tmpDate;
                if (DateTime.TryParse(settingsTimeOfLastUpdate, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out tmpDate))
                {
                    settings.LastCheckedForUpdates = tmpDate;
                }
                if (DateTime.TryParse(settingsTimeOfLastScan, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out tmpDate))
                {
                    settings.LastScan = tmpDate;
                }
                // A missing identifier is generated once and then persisted through the
                // write-back, so later loads reuse it as long as that save succeeds.
                if (string.IsNullOrEmpty(settingsClientIdentificator))
                {
                    settingsClientIdentificator = UserInformation.CreateUserIdentifier();
                    writeBack = true;
                }
                settings.ClientId = settingsClientIdentificator;
                int tmpInstallationType;
                // Parsed with the current culture, unlike the other numbers. For a number no
                // member has, Enum.GetName returns null and Enum.Parse throws on it, so such text
                // lands in the catch and gives NotDefined with a write-back.
                if (int.TryParse(settingsInstallationType, out tmpInstallationType))
                {
                    try
                    {
                        string name = Enum.GetName(typeof(InstallationType), tmpInstallationType);
                        settings.InstallationType = (InstallationType)Enum.Parse(typeof(InstallationType), name);
                    }
                    catch
                    {
                        settings.InstallationType = InstallationType.NotDefined;
                        writeBack = true;
                    }
                }
                else
                {
                    settings.InstallationType = InstallationType.NotDefined;
                    writeBack = true;
                }
                bool tempBool;
                if (!bool.TryParse(settingsIncludeBetaUpdates, out tempBool))
                {
                    settings.IncludeBetaUpdates = false;
                    writeBack = true;
                }
                else
                {
                    settings.IncludeBetaUpdates = tempBool;
                }
                // An absent value arrives as an empty string, which differs from the initial null,
                // so the field ends up as empty text.
                settings.InstallationDetails = settingsInstallationDetails;
                // FirstRun falls back to false without requesting a write-back, so a missing value
                // stays missing until something else triggers Save.
                if (bool.TryParse(settingsFirstRun, out tempBool))
                {
                    settings.FirstRun = tempBool;
                }
                else
                {
                    settings.FirstRun = false;
                }
                settings.Lusk = settingsLusk;
                byte clientIdVersion;
                // A byte holds 0 to 255, so "300" or non-numeric text fails and resets the version
                // to 0 with a write-back.
                if (byte.TryParse(settingsClientIdVersion, NumberStyles.Any, CultureInfo.InvariantCulture, out clientIdVersion))
                {
                    settings.ClientIdentifierVersion = clientIdVersion;
                }
                else
                {
                    settings.ClientIdentifierVersion = 0;
                    writeBack = true;
                }
                // Runs while IsInitializing is still true, and the result of Save is ignored. Save
                // also re-applies the start-up registration that was read above.
                if (writeBack)
                {
                    ApplicationSettings.Save(settings);
                }
            }
            catch
            {
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
            // Placed after the try block so tracking is switched on even when the read failed;
            // from here on, setters flag their changes.
            settings.SetInitializing(false);
            return settings;
        }
        #endregion Load and save

        #region INotifyPropertyChanged Members
        /// <summary>
        /// Reached only from setters, and only after the stored value has actually changed;
        /// assigning an equal value never gets here.
        /// </summary>
        private void OnValueChanged(PropertyChangedEventArgs e)
        {
            if (!this.IsInitializing)
            {
                this.valueChanged = true;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, e);
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged = null;
        #endregion INotifyPropertyChanged Members

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone gives a shallow copy, and since every field is a value type or a string,
        /// the copy can be changed without affecting the original. The event is cleared so that the
        /// original's subscribers are not notified by changes to the copy. ValueChanged and
        /// IsInitializing are copied as they are.
        /// </summary>
        public object Clone()
        {
            ApplicationSettings clonedApplicationSettings = this.MemberwiseClone() as ApplicationSettings;
            clonedApplicationSettings.PropertyChanged = null;
            return clonedApplicationSettings;
        }

        #endregion ICloneable Members
    }
}

#pragma warning restore 1591
