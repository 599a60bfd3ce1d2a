/*
 * Code-behind for the WPF settings window, which edits a clone of the caller's application
 * settings rather than the settings themselves. The two-argument constructor keeps the original,
 * clones it, fills the About texts and links, starts a background query for the latest release,
 * and loads the General and Scan tabs from the clone. The checkbox, combo and radio handlers write
 * only to the clone. Accept copies the clone's values back to the original and saves them, but
 * only when the clone reports a change; Cancel just closes and drops the edits. The self-update
 * button raises SelfUpdateRequested to handlers added through AddSelfUpdateHandler. The release it
 * offers is stored by the worker thread and read on the UI thread through GetLatestRelease.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using WELDETEC.Soft32Updater.Shared.ApplicationData;
using WELDETEC.Soft32Updater.Shared.Util.OS_API;
using WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData;
using WELDETEC.Soft32Updater.WebFramework;
using Frequency = WELDETEC.Soft32Updater.Shared.ApplicationSettings.Frequency;
using UpdateMode = WELDETEC.Soft32Updater.Shared.ApplicationSettings.UpdateMode;

namespace WELDETEC.Soft32Updater {
    /// <summary>
    ///     Lógica de interacción para el formulario de Configuración.
    /// </summary>
    public sealed partial class Settings {
        // ----------------------------------------------------------
        #region definitions
        // ----------------------------------------------------------
        public enum SettingsPage {
            /// <summary>
            /// ShowPage maps each of these values to its tab item; any other value cast to this
            /// enum makes ShowPage throw.
            /// </summary>
            General = 0,
            Scan = 1,
            Update = 2,
            About = 3
        } // enum SettingsPage
        /// <summary>
        /// Raised when the self-update button is clicked; callers subscribe through
        /// AddSelfUpdateHandler and RemoveSelfUpdateHandler rather than a public event.
        /// </summary>
        private EventHandler SelfUpdateRequested;
        /// <summary>
        /// Working copy that the UI handlers change; only the two-argument constructor sets it, so
        /// after the parameterless constructor it stays null.
        /// </summary>
        private readonly WELDETEC.Soft32Updater.Shared.ApplicationData.ApplicationSettings userApplicationSettings;
        /// <summary>
        /// The caller's instance; it is written only in AceptarSettingsButtonClick, just before it
        /// is saved.
        /// </summary>
        private readonly WELDETEC.Soft32Updater.Shared.ApplicationData.ApplicationSettings applicationSettings;
        /// <summary>
        /// Passed unchanged to GetLastAppRelease when the background query runs.
        /// </summary>
        private readonly UserInformation userInformation;
        // ----------------------------------------------------------
        #endregion
        #region events handle
        // ----------------------------------------------------------
        private WCFAppRelease lastAppRelease;
        // ----------------------------------------------------------
        #endregion
        #region public members
        // ----------------------------------------------------------
        public Settings() {
            // Creates the named controls, so it must run before any Load method touches them; the
            // two-argument constructor chains here for that reason.
            InitializeComponent();
        } // Settings
        public Settings(WELDETEC.Soft32Updater.Shared.ApplicationData.ApplicationSettings applicationSettings, UserInformation userInformation) : this() {
            this.applicationSettings = applicationSettings;
            // Clone returns object, hence the cast; working on a copy means Cancel needs no undo
            // step.
            userApplicationSettings = (WELDETEC.Soft32Updater.Shared.ApplicationData.ApplicationSettings) applicationSettings.Clone();
            this.userInformation = userInformation;

            // ------------------------------------------------------
            // Propiedades ligadas con la lógica externa
            // ------------------------------------------------------
            LoadWindowProperties();
            // Starts the release query before the tabs are filled; it runs on a worker thread and
            // updates the button later through the dispatcher, so the constructor does not wait on
            // the network.
            searchForSoft32UpdaterUpdate();
            LoadTabGeneralValues();
            LoadTabScanValues();
        } // Settings
        /// <summary>
        /// Returns null before the background query finishes, or when the query returned no
        /// release.
        /// </summary>
        public WCFAppRelease GetLatestRelease() {
            return this.lastAppRelease;
        } // GetLatestRelease
        private void setLastAppRelease(WCFAppRelease item) {
            this.lastAppRelease = item;
        } // setLastAppRelease
        /// <summary>
        /// Adds a handler without a lock. It reads the current delegate and builds the combined
        /// list, and CompareExchange stores that list only if the field still holds the value that
        /// was read. If another thread changed the field in between, the loop retries from the
        /// value CompareExchange returned. For example, if B is added while A is being added, the
        /// second pass combines A into the list that already contains B, so neither handler is
        /// lost.
        /// </summary>
        public void AddSelfUpdateHandler(EventHandler e) {
            EventHandler handler = SelfUpdateRequested;
            EventHandler newHandler;

            do {
                newHandler = handler;                
                var value = (EventHandler) Delegate.Combine(newHandler, e);
                // CompareExchange returns the field's previous value; when that equals newHandler,
                // the swap took place and the loop ends.
                handler = Interlocked.CompareExchange(ref SelfUpdateRequested, value, newHandler);
            } while (handler != newHandler);
        } // AddSelfUpdateHandler
        /// <summary>
        /// Same retry loop as AddSelfUpdateHandler, using Delegate.Remove; removing a handler that
        /// was never added leaves the list unchanged.
        /// </summary>
        public void RemoveSelfUpdateHandler(EventHandler e) {
            EventHandler handler = SelfUpdateRequested;
            EventHandler newHandler;

            do {
                newHandler = handler;
                // Delegate.Remove drops the last occurrence of e; removing the only handler yields
                // null, which puts the field back to null.
                var value = (EventHandler) Delegate.Remove(newHandler, e);
                handler = Interlocked.CompareExchange(ref SelfUpdateRequested, value, newHandler);
            } while (handler != newHandler);
        } // RemoveSelfUpdateHandler
        /// <summary>
        /// Selects the tab, focuses the tab control and then the tab item, and finally calls Show,
        /// which does not block. For a value outside the four cases, it throws before Show, so the
        /// window does not appear.
        /// </summary>
        public void ShowPage(SettingsPage selectedTab) {
            switch (selectedTab) {
                case SettingsPage.General:
                    settingsTabs.SelectedItem = generalTab;
                    settingsTabs.Focus();
                    generalTab.Focus();
                    break;
                case SettingsPage.Scan:
                    settingsTabs.SelectedItem = scanTab;
                    settingsTabs.Focus();
                    scanTab.Focus();
                    break;
                case SettingsPage.Update:
                    settingsTabs.SelectedItem = updateTab;
                    settingsTabs.Focus();
                    updateTab.Focus();
                    break;
                case SettingsPage.About:
                    settingsTabs.SelectedItem = aboutTab;
                    settingsTabs.Focus();
                    aboutTab.Focus();
                    break;
                default:
                    throw new NotImplementedException("Tab " + selectedTab);
            } // switch
            Show();
        } // ShowPage
        // ----------------------------------------------------------
        #endregion
        #region helper members
        // ----------------------------------------------------------
        private void LoadWindowProperties() {
            // Uses the name of the Windows Forms default system font, so the WPF window takes the
            // same font family as standard dialogs.
            FontFamily = new FontFamily(System.Drawing.SystemFonts.DefaultFont.FontFamily.Name);
            Title = ApplicationData.UIMessages.SettingsWindowTitle;
            Background = SystemColors.ControlBrush;

            // When no application version is known, the About text falls back to a resource string
            // instead of a FileVersion.
            var version = ApplicationData.ApplicationVersion == null ? Properties.Resources.ApplicationSettings_LoadWindowProperties_0_2_0_0 : ApplicationData.ApplicationVersion.FileVersion.ToString();
            // The format receives three arguments: the application name, the version, and the
            // application name again.
            aboutTextBlock.Text = string.Format(Shared.ApplicationData.ApplicationData.UIMessages.AboutTabPageTextContent, Shared.ApplicationData.ApplicationData.ApplicationName, version, Shared.ApplicationData.ApplicationData.ApplicationName);
            homepageLink.NavigateUri = new Uri(Shared.ApplicationData.ApplicationData.WebAddresses.Soft32UpdaterHomepage);
            homepageTextBlock.Text = Shared.ApplicationData.ApplicationData.WebAddresses.Soft32UpdaterHomepage;
            supportLink.NavigateUri = new Uri(Shared.ApplicationData.ApplicationData.WebAddresses.Soft32UpdaterSupport);
            supportTextBlock.Text = Shared.ApplicationData.ApplicationData.WebAddresses.Soft32UpdaterSupport;
            copyrightLabel.Content = Shared.ApplicationData.ApplicationData.UIMessages.AboutTabPageCopyright;
            weldetecHomeLink.NavigateUri = new Uri(Shared.ApplicationData.ApplicationData.WebAddresses.WELDETECHome);
            weldetecHomeTextBlock.Text = Shared.ApplicationData.ApplicationData.WebAddresses.WELDETECHome;
        } // LoadWindowProperties
        private void LoadTabGeneralValues() {
            launchDownloadPageCheckBox.IsChecked = userApplicationSettings.LaunchDownloadPageWhenUpdatesAreFound;
            loadAtStartupCheckBox.IsChecked = userApplicationSettings.LoadApplicationAtStartUp;

            // The combo holds a single entry and is disabled, so the language cannot change here;
            // SelectedLanguage is still copied back on accept, with the value from the clone.
            languageComboBox.Items.Add(Shared.ApplicationData.ApplicationData.SupportedLanguages.ToString());
            languageComboBox.VerticalContentAlignment = VerticalAlignment.Center;
            languageComboBox.SelectedIndex = 0;
            languageComboBox.IsEnabled = false;
        } // LoadTabGeneralValues
        private void LoadTabScanValues() {
            // Lists every Frequency value. With no SelectedValuePath set, SelectedValue selects
            // the item equal to the stored frequency.
            frequencyComboBox.ItemsSource = Enum.GetValues(typeof (Frequency));
            frequencyComboBox.VerticalContentAlignment = VerticalAlignment.Center;
            frequencyComboBox.SelectedValue = userApplicationSettings.ScanFrequency;

            includeBetaCheckBox.IsChecked = userApplicationSettings.IncludeBetaUpdates;
            notifyScanCheckBox.IsChecked = userApplicationSettings.NotifyWhenScanStarts;

            // Any mode not matched below shows the UpdateOnScan radio as checked.
            switch (userApplicationSettings.SelectedUpdateMode) {
                case UpdateMode.UpdateOnScan:
                    updateOnScanRadio.IsChecked = true;
                    break;
                case UpdateMode.UpdateTomorrow:
                    updateTomorrowRadio.IsChecked = true;
                    break;
                case UpdateMode.UpdateNow:
                    updateNowRadio.IsChecked = true;
                    break;
                default:
                    updateOnScanRadio.IsChecked = true;
                    break;
            } // switch
        } // LoadTabScanValues
        private void searchForSoft32UpdaterUpdate() {
            // The worker gets only a DoWork handler and no completion handler, so it reports
            // nothing back beyond what DoWork itself posts to the UI.
            BackgroundWorker workerForSearchingForSoft32UpdaterUpdate = new BackgroundWorker();

            workerForSearchingForSoft32UpdaterUpdate.DoWork += workerForSearchingForSoft32UpdaterUpdate_DoWork;
            workerForSearchingForSoft32UpdaterUpdate.RunWorkerAsync();
        } // searchForSoft32UpdaterUpdate
        private void workerForSearchingForSoft32UpdaterUpdate_DoWork(object sender, DoWorkEventArgs e) {
            if (e.Cancel) {
                return;
            } // if

            // Runs on the worker thread, so the network call blocks here and not on the UI thread.
            var soft32WCFClient = new Soft32WCFClient();
            setLastAppRelease(soft32WCFClient.GetLastAppRelease(userInformation));

            // Controls can only be changed from the thread that owns them, so the button update is
            // marshalled through its Dispatcher; Invoke holds the worker until the update has run.
            selfUpdateButton.Dispatcher.Invoke(() => {
                if (GetLatestRelease() != null) {
                    // Enabled only when the server version is strictly newer than this file
                    // version; an equal version counts as up to date. With no known version (see
                    // LoadWindowProperties) any release is newer.
                    var fileVersion = ApplicationData.ApplicationVersion == null ? null : ApplicationData.ApplicationVersion.FileVersion;
                    if (GetLatestRelease().Version > fileVersion) {
                        // The Available text shows the server's version, while the up-to-date text
                        // below shows the local file version.
                        selfUpdateButton.Content = string.Format(ApplicationData.UIMessages.SettingsSelfApplicationUpdateAvailable, GetLatestRelease().Version);
                        selfUpdateButton.IsEnabled = true;
                    } else {
                        selfUpdateButton.Content = string.Format(ApplicationData.UIMessages.SettingsSelfApplicationUpdateUpToDate, fileVersion);
                        selfUpdateButton.IsEnabled = false;
                    } // if ... else
                } else {
                    // A null release is shown as a connection problem and the button stays
                    // disabled.
                    selfUpdateButton.Content = ApplicationData.UIMessages.SettingsConnectionProblems;
                    selfUpdateButton.IsEnabled = false;
                } // if ... else
            });
        } // workerForSearchingForSoft32UpdaterUpdate_DoWork
        // ----------------------------------------------------------
        #endregion
        #region miscellanesous
        // ----------------------------------------------------------
        private void CHK_LoadApplicationAtStartUp_Unchecked(object sender, RoutedEventArgs e) {
            // Like every handler down to RAD_UpdateNow_Checked, this changes only the clone;
            // applicationSettings is untouched until accept.
            userApplicationSettings.LoadApplicationAtStartUp = false;
        } // CHK_LoadApplicationAtStartUp_Unchecked
        private void CHK_LoadApplicationAtStartUp_Checked(object sender, RoutedEventArgs e) {
            userApplicationSettings.LoadApplicationAtStartUp = true;
        } // CHK_LoadApplicationAtStartUp_Checked
        private void CHK_LaunchDownloadPageWhenUpdatesAreFound_Checked(object sender, RoutedEventArgs e) {
            userApplicationSettings.LaunchDownloadPageWhenUpdatesAreFound = true;
        } // CHK_LaunchDownloadPageWhenUpdatesAreFound_Checked
        private void CHK_LaunchDownloadPageWhenUpdatesAreFound_Unchecked(object sender, RoutedEventArgs e) {
            userApplicationSettings.LaunchDownloadPageWhenUpdatesAreFound = false;
        } // CHK_LaunchDownloadPageWhenUpdatesAreFound_Unchecked
        private void COB_ScanFrequency_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // If the selection is ever cleared, SelectedItem is null and the unboxing cast to
            // Frequency throws.
            userApplicationSettings.ScanFrequency = (Frequency) frequencyComboBox.SelectedItem;
        } // COB_ScanFrequency_SelectionChanged
        private void CHK_NotifyWhenScanStarts_Checked(object sender, RoutedEventArgs e) {
            userApplicationSettings.NotifyWhenScanStarts = true;
        } // CHK_NotifyWhenScanStarts_Checked
        private void CHK_NotifyWhenScanStarts_Unchecked(object sender, RoutedEventArgs e) {
            userApplicationSettings.NotifyWhenScanStarts = false;
        } // CHK_NotifyWhenScanStarts_Unchecked
        private void CHK_IncludeBetaUpdates_Checked(object sender, RoutedEventArgs e) {
            userApplicationSettings.IncludeBetaUpdates = true;
        } // CHK_IncludeBetaUpdates_Checked
        private void CHK_IncludeBetaUpdates_Unchecked(object sender, RoutedEventArgs e) {
            userApplicationSettings.IncludeBetaUpdates = false;
        } // CHK_IncludeBetaUpdates_Unchecked
        /// <summary>
        /// Only Checked handlers exist for the radios, because checking one radio clears the others
        /// and the new choice alone decides the mode.
        /// </summary>
        private void RAD_UpdateOnScan_Checked(object sender, RoutedEventArgs e) {
            userApplicationSettings.SelectedUpdateMode = UpdateMode.UpdateOnScan;
        } // RAD_UpdateOnScan_Checked
        private void RAD_UpdateTomorrow_Checked(object sender, RoutedEventArgs e) {
            userApplicationSettings.SelectedUpdateMode = UpdateMode.UpdateTomorrow;
        } // RAD_UpdateTomorrow_Checked
        private void RAD_UpdateNow_Checked(object sender, RoutedEventArgs e) {
            userApplicationSettings.SelectedUpdateMode = UpdateMode.UpdateNow;
        } // RAD_UpdateNow_Checked
        private void RequestNavigateForHyperlink(object sender, RequestNavigateEventArgs e) {
            // Builds tracking parameters for the settings window as the referral source. When they
            // are empty, the link opens unchanged; otherwise they are added to AbsoluteUri after a
            // slash.
            var param = LinkTracking.GetWebParameters(ReferralSource.ApplicationSettings_All);
            var fullUri = String.IsNullOrEmpty(param) ? e.Uri.AbsoluteUri : e.Uri.AbsoluteUri + "/" + param;
            App.OpenInBrowser(fullUri);
        } // RequestNavigateForHyperlink
        private void CancelSettingsButtonClick(object sender, RoutedEventArgs e) {
            // Closes without copying anything, so all changes made to the clone are dropped.
            Close();
        } // CancelSettingsButtonClick
        private void AceptarSettingsButtonClick(object sender, RoutedEventArgs e) {
            // The wait cursor covers the copy, the save and the close, and is cleared only after
            // Close returns.
            Mouse.OverrideCursor = Cursors.Wait;
            // Copies seven properties one by one, then persists the original through the static
            // Save. Nothing is written when the clone reports no change.
            if (userApplicationSettings.ValueChanged) {
                applicationSettings.LaunchDownloadPageWhenUpdatesAreFound = userApplicationSettings.LaunchDownloadPageWhenUpdatesAreFound;
                applicationSettings.LoadApplicationAtStartUp = userApplicationSettings.LoadApplicationAtStartUp;
                applicationSettings.NotifyWhenScanStarts = userApplicationSettings.NotifyWhenScanStarts;
                applicationSettings.ScanFrequency = userApplicationSettings.ScanFrequency;
                applicationSettings.SelectedLanguage = userApplicationSettings.SelectedLanguage;
                applicationSettings.SelectedUpdateMode = userApplicationSettings.SelectedUpdateMode;
                applicationSettings.IncludeBetaUpdates = userApplicationSettings.IncludeBetaUpdates;
                WELDETEC.Soft32Updater.Shared.ApplicationData.ApplicationSettings.Save(applicationSettings);
            } // if
            Close();
            Mouse.OverrideCursor = null;
        } // AceptarSettingsButtonClick
        private void UpdateSelfApplication_Click(object sender, RoutedEventArgs e) {
            // Shows the waiting text first, because the event is raised synchronously and its
            // handlers run on the UI thread before this method returns.
            this.selfUpdateButton.Content = ApplicationData.UIMessages.WorkingPleaseWait;
            UpdateSelfApplicationAvailable();
        } // UpdateSelfApplication_Click
        private void UpdateSelfApplicationAvailable() {
            // With no handler added, the click changes only the button text.
            if (this.SelfUpdateRequested != null) {
                this.SelfUpdateRequested(this, System.EventArgs.Empty);
            } // if
        } // UpdateSelfApplicationAvailable
        // ----------------------------------------------------------
        #endregion
    } // class Settings
} // namespace WELDETEC.Soft32Updater
