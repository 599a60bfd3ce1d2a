/*
 * Runs a tray-only updater process: it refuses to start if another instance holds the named
 * mutexes, then loads persisted data and settings, builds the tray icon with its context menu and
 * balloon notices, and schedules reminder-driven scans and self-update checks. A scan goes from
 * the product searcher's callback to the server, and the server's match results then drive the
 * menu, the icon, the balloons and a browser page. ApplicationState (Idle, Scanning, Updating) is
 * the shared state that every entry point checks before it starts work. The tray menu, the
 * reminder alarms and requests from the results web page all lead into the same scan and update
 * methods. Closing persists data and settings, and an unhandled exception can report the error and
 * restart the process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using ApplicationData = WELDETEC.Soft32Updater.Shared.ApplicationData.ApplicationData;
using ApplicationSettings = WELDETEC.Soft32Updater.Shared.ApplicationData.ApplicationSettings;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

using WELDETEC.Soft32Updater.SearchFramework;
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.ApplicationReminder;
using WELDETEC.Soft32Updater.Shared.ApplicationData;
using WELDETEC.Soft32Updater.WebFramework;
using WELDETEC.Soft32Updater.Shared.Util;
using WELDETEC.Soft32Updater.Shared.Util.Extensions;
using WELDETEC.Soft32Updater.Shared.WCFData.MatchData;
using WELDETEC.Soft32Updater.Shared.Util.OS_API;
using System.IO;
using WELDETEC.Soft32Updater.WebFramework.ResultsPageBridge;

namespace WELDETEC.Soft32Updater
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public sealed partial class App : System.Windows.Application
  {
    /// <summary>
    /// WinForms draws a MenuItem whose text is a single hyphen as a separator line, so each item
    /// built with this text is a divider and not a clickable entry.
    /// </summary>
    private const string NotifyContextMenuSeparator = "-";

    /// <summary>
    /// Guards reads and writes of applicationState, which the search callback and the tray UI both
    /// touch through the ApplicationState property.
    /// </summary>
    private readonly object stateLock = new object();
    private Shared.ApplicationSettings.ApplicationState applicationState;

    private Reminder reminder;
    private Settings settings;
    private ProductSearcher pSearcher;

    /// <summary>
    /// Held with initial ownership for the life of the process so a second launch finds them taken;
    /// Main and SessionEnding release them.
    /// </summary>
    private static Mutex appMutex;
    private static Mutex appMutex2;

    private NotifyIcon notifyIcon;
    private TrayClickDetector mouseManager;

    private BalloonNotifier balloonNotifier;

    private ContextMenu notifyContextMenu;
    private MenuItem gotoPage, aboutItem, updatesAvailableItem, scanNowItem, scanInfo, exit, settingsItem, helpItem;

    /// <summary>
    /// Set only by the balloon handler for ApplicationEvent.UnhandledException;
    /// ApplicationUnhandledException polls it to decide whether to report and restart.
    /// </summary>
    private bool hasUnhandledExceptionOccured;

    /// <summary>
    /// -1 means no reminder entry is registered; ReregisterReminderEntries and the alarm handler
    /// use these IDs to add or remove entries once and to match an alarm to its job.
    /// </summary>
    private int appSettingsReminderEntryID = -1, scanReminderEntryID = -1;

    private ApplicationSettings appSettings;
    /// <summary>
    /// Static so GetAppData can hand the loaded data to code outside this instance; it stays null
    /// until LoadApplicationData runs.
    /// </summary>
    private static ApplicationData appData;

    public App()
    {
      ConstructApp();
    }

    private Shared.ApplicationSettings.ApplicationState ApplicationState
    {
      get
      {
        lock(stateLock)
        {
          return this.applicationState;
        }
      }
      set
      {
        // The change handler runs only when the value really differs, so setting Idle twice in a
        // row refreshes the menu and icon only once.
        if(ApplicationState != value)
        {
          Shared.ApplicationSettings.ApplicationState oldValue = ApplicationState;
          lock(stateLock)
          {
            this.applicationState = value;
          }

          // Raised outside the lock because the handler reads ApplicationState again and touches
          // the tray UI.
          OnApplicationStateChanged(oldValue, value);
        }
      }
    }

    private ApplicationSettings ApplicationSettings
    {
      get
      {
        return this.appSettings;
      }
    }

    private void SetApplicationSettings(ApplicationSettings value)
    {
      this.appSettings = value;
    }

    internal static ApplicationData GetAppData()
    {
      return appData;
    }

    private static void SetAppData(ApplicationData value)
    {
      appData = value;
    }

    /// <summary>
    /// WPF and the WinForms tray components need a single-threaded apartment on the main thread.
    /// </summary>
    [STAThread]
    public static void Main()
    {
      var commands = Environment.GetCommandLineArgs();
      // The DelayedStart argument comes from StartAutoRestart; the one-second pause gives the
      // exiting instance time to release its mutexes before this one tries to take them.
      if (commands.Any(c => c.Equals(ApplicationData.StartupParameters.DelayedStart, StringComparison.InvariantCultureIgnoreCase)))
        Thread.Sleep(1000);

      // ValidateSingleInstance returns true when this process got ownership, so isRunning is true
      // only when both mutex attempts found an existing holder.
      var isRunning = !ValidateSingleInstance(ApplicationData.AppMutexName);

      if(!isRunning)
      {
        var app = new App();
        app.InitializeComponent();
        app.Run();
      }
      else
      {
        System.Windows.Forms.MessageBox.Show(ApplicationData.UIMessages.ApplicationAlreadyRunningMessage, ApplicationData.UIMessages.ApplicationAlreadyRunningCaption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Exits right after the message so the second process never builds any tray or app state.
        Environment.Exit(0);
      }

      // Reached after Run returns on a graceful shutdown; paths that call Environment.Exit never
      // get here.
      ReleaseAllMutex();
    }

    /// <summary>
    /// Tries two mutex names built from the same base and returns true if either was newly created;
    /// a constructor that throws counts as not created. Example: if another instance owns both,
    /// createdFirst and createdSecond are both false and the result is false.
    /// </summary>
    private static bool ValidateSingleInstance(string appMutexName)
    {
      // Drops any ownership from an earlier call before the statics are overwritten with new Mutex
      // objects.
      ReleaseAllMutex();

      if(appMutexName.Length > 260)
        appMutexName = appMutexName.Substring(0, 260); //max length of a Mutex

      bool createdFirst;
      try
      {
        appMutex = new Mutex(true, "Global" + appMutexName, out createdFirst);
      }
      catch
      {
        createdFirst = false;
      }

      bool createdSecond;
      try
      {
        appMutex2 = new Mutex(true, @"Global\" + appMutexName, out createdSecond);
      }
      catch
      {
        createdSecond = false;
      }

      // Only when the first name already existed does the second attempt decide the result.
      if (!createdFirst)
        return createdSecond;

      return true;
    }

    private static void ReleaseAllMutex()
    {
      ReleaseMutex(appMutex);
      ReleaseMutex(appMutex2);
    }

    /// <summary>
    /// ReleaseMutex throws when the calling thread does not own the mutex, for example when this
    /// process did not create it; the empty catch turns that into a no-op.
    /// </summary>
    private static void ReleaseMutex(Mutex m)
    {
      if(m != null)
        try
        {
          m.ReleaseMutex();
        }
        catch { }
    }

    /// <summary>
    /// primele metode executate la App start
    /// </summary>
    private void ConstructApp()
    {
      // Handlers are hooked first so that failures in the later setup steps reach the global
      // exception path.
      SetupGlobalExceptionHandling();

      // The searcher and the reminder must exist before LoadApplicationData, because its
      // ReregisterReminderEntries call adds entries to the reminder.
      SetupAppSearcher();
      SetupReminder();

      LoadApplicationData();
      // The tray setup needs loaded data and settings for the menu and icon, and it creates
      // balloonNotifier, which HandleApplicationStartup uses next.
      SetupWinForms();
      HandleApplicationStartup();
    }

    /// <summary>
    /// handle loading
    /// </summary>
    private void LoadApplicationData()
    {
      //setup persisted application data
      SetAppData(ApplicationData.Load());

      //setup persisted ApplicationSettings
      SetApplicationSettings(ApplicationSettings.Load());

      //setup the results page bridge
      Soft32ResultsPageCommunicator.SocketError += Soft32ResultsPageCommunicator_SocketError;
      // The communicator gets the stored key and client ID before Initialize, so its first
      // exchange with the page already carries them.
      Soft32ResultsPageCommunicator.Lusk = ApplicationSettings.Lusk;
      Soft32ResultsPageCommunicator.ClientIdentifier = ApplicationSettings.ClientId;
      Soft32ResultsPageCommunicator.Initialize(PageMessageReceived);

      // Keeps the derived state in step whenever a setting changes: the reminder schedule, the
      // update list for the beta choice, and the scan reminder's last-run time.
      ApplicationSettings.PropertyChanged += (a, b) =>
      {
        switch (b.PropertyName)
        {
          case nameof(ApplicationSettings.ScanFrequency):
          case nameof(ApplicationSettings.SelectedUpdateMode):
            {
              // Switching the mode or setting the frequency to Never adds or removes the matching
              // reminder entries.
              ReregisterReminderEntries();
              break;
            }
          case nameof(ApplicationSettings.IncludeBetaUpdates):
            {
              // The beta choice changes which versions count as updates, so cached updates are
              // dropped, the menu and icon are rebuilt, and the server is asked to refresh the
              // match results.
              GetAppData().ResetUpdates();
              UpdateNotifyContextMenuPopulateUpdatesAvailableList();
              UpdateNotifyIcon();

              new Soft32WCFClient().RefreshDbPrograms(UserInformation, GetAppData().GetMatchResults());

              break;
            }
          case nameof(ApplicationSettings.LastScan):
            {
              // Copies a new LastScan into the scan reminder entry so the next scheduled scan is
              // timed from the latest scan, including a manual one.
              if (scanReminderEntryID >= 0)
              {
                var entry = reminder.GetEntry(scanReminderEntryID);
                if (entry != null)
                  entry.TimeStampOfLastOccurency = ApplicationSettings.LastScan;
              }
              break;
            }
        }
      };

      ReregisterReminderEntries();
    }

    /// <summary>
    /// Adds an entry only when its ID is -1 and removes one only when its ID is set, so repeated
    /// calls do not duplicate entries. The update-check entry is daily and exists only in the two
    /// modes that search for updates; the scan entry follows ScanFrequency unless it is Never.
    /// </summary>
    private void ReregisterReminderEntries()
    {
      if (ApplicationSettings.SelectedUpdateMode == Shared.ApplicationSettings.UpdateMode.NotifyMeAndSearchForUpdates ||
        ApplicationSettings.SelectedUpdateMode == Shared.ApplicationSettings.UpdateMode.DownloadUpdatesAutomatically)
      {
        if(appSettingsReminderEntryID < 0)
        {
          var entry = new ReminderEntry(ApplicationSettings.LastCheckedForUpdates, Shared.ApplicationSettings.Frequency.Daily);
          appSettingsReminderEntryID = reminder.AddEntry(entry);
        }
      }
      else if (appSettingsReminderEntryID >= 0)
      {
        reminder.RemoveEntry(appSettingsReminderEntryID);
        appSettingsReminderEntryID = -1;
      }

      if (ApplicationSettings.ScanFrequency == Shared.ApplicationSettings.Frequency.Never)
      {
        if (scanReminderEntryID >= 0)
        {
          reminder.RemoveEntry(scanReminderEntryID);
          scanReminderEntryID = -1;
        }
      }
      else if(scanReminderEntryID < 0)
      {
        var entry = new ReminderEntry(ApplicationSettings.LastScan, ApplicationSettings.ScanFrequency);
        scanReminderEntryID = reminder.AddEntry(entry);
      }
    }

    /// <summary>
    /// after we apply application settings, this method acts upon it (conditions)
    /// </summary>
    private void HandleApplicationStartup()
    {
      // FirstRun is cleared after the first-run branch, so welcome and post-update notices appear
      // once per install or auto-update.
      if (ApplicationSettings.FirstRun)
      {
        if (ApplicationSettings.InstallationType == Shared.ApplicationSettings.InstallationType.FirstInstall)
        {
          var commands = Environment.GetCommandLineArgs();
          // A Silent argument skips only the welcome balloon; the first scan still starts.
          if (!commands.Any(c => c.Equals(ApplicationData.StartupParameters.Silent, StringComparison.InvariantCultureIgnoreCase)))
            balloonNotifier.ShowNotification(ApplicationEvent.InitialWelcomeMessage);

          DoScan();
        }
        else if(ApplicationSettings.InstallationType == Shared.ApplicationSettings.InstallationType.AutoUpdate)
          balloonNotifier.ShowNotification(ApplicationEvent.AutoUpdateSuccess);

        ApplicationSettings.FirstRun = false;
      }

      //update client identifier
      if (ApplicationSettings.ClientIdentifierVersion < 1)
      {
        HandleClientIdentifierUpdate();
      }
    }

    /// <summary>
    /// replaces the persisted client identifier with the current one, registering the change at the server
    /// </summary>
    private void HandleClientIdentifierUpdate()
    {
      // Builds a fresh identifier and compares it with the stored one without regard to case; if
      // they match, only the version mark is set.
      var persistedId = ApplicationSettings.ClientId;
      var newId = UserInformation.CreateUserIdentifier();

      if(string.Equals(persistedId, newId, StringComparison.InvariantCultureIgnoreCase))
      {
        // This path does not save the settings here; the mark is written when Application_Closing
        // saves them.
        ApplicationSettings.ClientIdentifierVersion = 1;
        return;
      }

      var client = new Soft32WCFClient();
      var newClientId = client.UpdateClientIdentifier(persistedId, newId);

      // An empty or null reply from the server leaves the version below 1, so the migration is
      // tried again on the next start.
      if (!string.IsNullOrEmpty(newClientId))
      {
        ApplicationSettings.ClientId = newClientId;
        ApplicationSettings.ClientIdentifierVersion = 1;
        ApplicationSettings.Save(ApplicationSettings);
      }
    }

    #region Exception handling

    private void SetupGlobalExceptionHandling()
    {
      // Covers four sources: dispatcher exceptions, the WPF Exit event, session end (logoff or
      // shutdown), AppDomain exceptions that terminate the process, and WinForms thread
      // exceptions.
      System.Windows.Application.Current.DispatcherUnhandledException += ApplicationDispatcherUnhandledException;

      System.Windows.Application.Current.Exit += (a, b) => Application_Closing(a, b);
      System.Windows.Application.Current.SessionEnding += (a, b) =>
      {
        // SessionEnding supplies no ExitEventArgs; Application_Closing does not read its argument,
        // so passing null is harmless.
        Application_Closing(this, null); //in case the worst could happen (shut down or logged off), try to close app
        ReleaseAllMutex();
      };

      System.AppDomain.CurrentDomain.UnhandledException += (a, b) =>
      {
        // Only terminating exceptions are routed here; non-terminating ones reported on this event
        // are left alone.
        if (b.IsTerminating)
          ApplicationUnhandledException(a, (Exception)b.ExceptionObject);
      };

      System.Windows.Forms.Application.ThreadException += (a, e) =>
        ApplicationUnhandledException(a, e.Exception);
    }

    private void ApplicationDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      // An exception another handler has already marked handled is not treated as fatal.
      if (!e.Handled)
        ApplicationUnhandledException(sender, e.Exception);
    }

    /// <summary>
    /// lets the user decide on reporting the error and restarting, then closes the app
    /// </summary>
    private void ApplicationUnhandledException(object sender, Exception e)
    {
      // Shows the error balloon, then pumps WinForms messages so the balloon and any click on it
      // are processed on this thread.
      balloonNotifier.ShowNotification(ApplicationEvent.UnhandledException);
      System.Windows.Forms.Application.DoEvents();

      while (balloonNotifier.IsShowing())
      {
        System.Windows.Forms.Application.DoEvents();
        Thread.Sleep(500);
      }

      var start = DateTime.Now;
      // After the balloon closes, waits up to 3 seconds in 500 ms steps for the balloon handler to
      // set hasUnhandledExceptionOccured; a quick click ends the wait early.
      while (DateTime.Now - start < TimeSpan.FromSeconds(3) && !hasUnhandledExceptionOccured)
      {
        System.Windows.Forms.Application.DoEvents();
        Thread.Sleep(500);
      }

      if (hasUnhandledExceptionOccured)
      {
        // StartAutoRestart ends the process itself, so the ShutDownApp call below runs only when
        // no restart was chosen.
        OnApplicationUnhandledExceptionOccured(e);
        StartAutoRestart();
      }

      ShutDownApp(false);
    }

    private bool OnApplicationUnhandledExceptionOccured(Exception e)
    {
      // Returns true only if the server confirms it received the report;
      // ApplicationUnhandledException ignores the result.
      var result = Soft32WCFClient.ReportProgramException(UserInformation, e);

      return result == WcfOperationState.OperationSucceeded;
    }

    private void Application_Closing(object sender, ExitEventArgs e)
    {
      // Clears the reminder first so no alarm can start a scan or update while the app closes,
      // then stops any running scan before its state is saved.
      reminder.Clear();
      StopScan();

      ApplicationData.Save(GetAppData());
      ApplicationSettings.Save(ApplicationSettings);

      // Hiding the icon before disposing it removes it from the notification area right away.
      notifyIcon.Visible = false;
      notifyIcon.Dispose();

      Soft32ResultsPageCommunicator.DeInitialize();
    }

    #endregion Exception handling

    #region Winforms

    private void SetupWinForms()
    {
      // Passing the system double-click time lets the detector tell a single click from a double
      // click, so a double click does not also trigger the single-click action.
      mouseManager = new TrayClickDetector(System.Windows.Forms.SystemInformation.DoubleClickTime);
      mouseManager.DoubleClick(new MouseEventHandler((sender, e) =>
      {
        // When the detector reports a double click, NotifyIcon's non-public OnDoubleClick is
        // called through reflection on the dispatcher to raise the icon's own DoubleClick event.
        // If the method cannot be found, nothing happens.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Windows.Threading.DispatcherOperationCallback(arg =>
        {
          var t = notifyIcon.GetType();
          var doubleClickEvHandler = t.GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic);
          if (doubleClickEvHandler != null)
            doubleClickEvHandler.Invoke(notifyIcon, new object[] { EventArgs.Empty });

          return null;
        }), null);
      }));
      mouseManager.Click(OnNotifyIconClick);

      //create the NotifyIcon
      notifyIcon = new NotifyIcon();
      // Raw clicks go to the detector, which then calls the single- or double-click handlers
      // registered above.
      notifyIcon.MouseDoubleClick += mouseManager.IconMouseDoubleClickEventHandler;
      notifyIcon.MouseClick += mouseManager.IconMouseClickEventHandler;

      notifyContextMenu = new ContextMenu();

      // The scan-time text is recomputed each time the menu opens, so "time ago" is current.
      notifyContextMenu.Popup += NotifyContextMenu_Popup;

      //attach the context menu to NotifyIcon
      notifyIcon.ContextMenu = notifyContextMenu;

      //make the NotifyIcon visible
      notifyIcon.Visible = true;

      gotoPage = new MenuItem(ApplicationData.UIMessages.GoToMySoft32UpdaterPage_ContextMenu, (a, b) =>
      {
        DisplayLaunchResultsPageWindow(ReferralSource.ContextMenu_GoToMySoft32UpdaterPage);
      });
      gotoPage.Index = 0;
      // The default item is shown in bold.
      gotoPage.DefaultItem = true;
      notifyContextMenu.MenuItems.Add(gotoPage);

      notifyContextMenu.MenuItems.Add(new MenuItem(NotifyContextMenuSeparator) { Index = 1 });

      // The item starts with a count of 0; UpdateNotifyContextMenuPopulateUpdatesAvailableList at
      // the end of setup fills in the real list and count.
      var updateMessage = string.Format(ApplicationData.UIMessages.AvailableUpdatesMessage_ContextMenu, 0);
      updatesAvailableItem = new MenuItem(updateMessage);
      updatesAvailableItem.Index = 1;
      notifyContextMenu.MenuItems.Add(updatesAvailableItem);

      scanNowItem = new MenuItem(ApplicationData.UIMessages.StartScanMessage_ContextMenu, HandleScanNowItemClick);
      scanNowItem.Index = 2;
      notifyContextMenu.MenuItems.Add(scanNowItem);

      scanInfo = new MenuItem();
      scanInfo.Index = 3;
      // Disabled because it only shows information about the last scan.
      scanInfo.Enabled = false;
      UpdateNotifyContextMenuScanInformation();
      notifyContextMenu.MenuItems.Add(scanInfo);

      notifyContextMenu.MenuItems.Add(new MenuItem(NotifyContextMenuSeparator) { Index = 4 });

      settingsItem = new MenuItem(ApplicationData.UIMessages.SettingsMessage_ContextMenu, OnShowSettingsWindow);
      settingsItem.Index = 5;
      notifyContextMenu.MenuItems.Add(settingsItem);
      
      helpItem = new MenuItem(ApplicationData.UIMessages.SupportMessage_ContextMenu, (a, b) =>
      {
        SoftwareSupportRequestPage();
      });
      helpItem.Index = 6;
      notifyContextMenu.MenuItems.Add(helpItem);

      // About reuses the settings window, opening it if needed and switching to its About page.
      aboutItem = new MenuItem(ApplicationData.UIMessages.AboutMessage_ContextMenu, new EventHandler((a, b) =>
      {
        OpenSettingsWindow();
        settings.ShowPage(WELDETEC.Soft32Updater.Settings.SettingsPage.About);
        settings.Activate();
      }));
      aboutItem.Index = 7;
      notifyContextMenu.MenuItems.Add(aboutItem);

      notifyContextMenu.MenuItems.Add(new MenuItem(NotifyContextMenuSeparator) { Index = 8 });

      exit = new MenuItem(ApplicationData.UIMessages.ExitMessage_ContextMenu, OnExit);
      exit.Index = 9;
      notifyContextMenu.MenuItems.Add(exit);

      balloonNotifier = new BalloonNotifier(notifyIcon);
      // Maps each balloon event to an action; events it does not list, including NotDefined,
      // throw, so any new ApplicationEvent member needs its own case here.
      balloonNotifier.AddHandler(new Action<ApplicationEvent>(a =>
      {
        switch (a)
        {
          case ApplicationEvent.InitialWelcomeMessage:
            OpenWelcomeMessagePage();
            break;
          case ApplicationEvent.OutdatedProgramsFound:
            DisplayLaunchResultsPageWindow(ReferralSource.BalloonTip_ShowViewUpdatesList);
            break;
          case ApplicationEvent.AllProgramsAreUpToDate:
            DisplayLaunchResultsPageWindow(ReferralSource.BalloonTip_ShowViewUpdatesList);
            break;
          case ApplicationEvent.UnhandledException:
            // Lets the wait loop in ApplicationUnhandledException know that the report-and-restart
            // path was chosen.
            hasUnhandledExceptionOccured = true;
            break;
          case ApplicationEvent.AutoUpdateError:
            OpenOutdatedPage(false);
            break;
          case ApplicationEvent.AutoUpdateSuccess:
            OpenUpdateSuccessPage(); break;
          case ApplicationEvent.NotDefined:
          default:
            throw new NotImplementedException("State " + a + " is not handled.");
          case ApplicationEvent.ConnectionProblem: //ignore these states
          case ApplicationEvent.BrowserOpenProblem:
          case ApplicationEvent.ScanStarted:
            break;
        }
      }));

      // Sets the scan button, update list and icon to match the loaded state and data.
      UpdateNotifyContextMenuScanButton();
      UpdateNotifyContextMenuPopulateUpdatesAvailableList();
      UpdateNotifyIcon();
    }

    #region Context Menu

    private void OnNotifyIconClick(object sender, MouseEventArgs e)
    {
      // Only the left button acts; with updates pending it opens the personalised results page,
      // otherwise the site's home page.
      if (e.Button == MouseButtons.Left)
      {
        if (GetAppData().UpdatesCount > 0)
          this.RowBackgroundColoration(new long[0], ReferralSource.TrayIcon_DoubleClick);
        else
          this.OpenResultsPage(ReferralSource.TrayIcon_DoubleClick);
      }
    }

    private void HandleMenuItemClick(object sender, EventArgs e)
    {
      var menuItem = sender as MenuItem;
      if (menuItem != null)
      {
        // Items from GenerateMenuItemByProductsReleases carry the product ID in Tag; an item
        // without a Tag opens the results page with nothing highlighted.
        if (menuItem.Tag == null)
        {
          this.RowBackgroundColoration(new long[0], ReferralSource.ContextMenu_HighlightProgram);
          return;
        }

        var pid = (long)menuItem.Tag;
        this.RowBackgroundColoration(new[] { pid }, ReferralSource.ContextMenu_HighlightProgram);
      }
    }

    /// <summary>
    /// context menu: scan now/stop scan
    /// </summary>
    private void HandleScanNowItemClick(object sender, EventArgs e)
    {
      // Starts a scan when idle and stops it while scanning; in the Updating state the click does
      // nothing.
      switch (ApplicationState)
      {
        case Shared.ApplicationSettings.ApplicationState.Idle:
          this.DoScan();
          break;
        case Shared.ApplicationSettings.ApplicationState.Scanning:
          this.StopScan();
          break;
      }
    }

    private void OnShowSettingsWindow(object sender, EventArgs e)
    {
      OpenSettingsWindow();
      settings.ShowPage(WELDETEC.Soft32Updater.Settings.SettingsPage.General);
      settings.Activate();
    }

    private void OnSettingsWindowClosed(object sender, EventArgs e)
    {
      // Detaches the handlers and drops the reference so the next open creates a new window
      // instead of reusing a closed one.
      settings.RemoveSelfUpdateHandler(SettingsOnSelfUpdateRequested);
      settings.Closed -= OnSettingsWindowClosed;
      settings = null;
    }

    private void SettingsOnSelfUpdateRequested(object sender, EventArgs e)
    {
      // Runs the update only when the settings window holds a release.
      if(settings.GetLatestRelease() != null)
        PerformSoftwareUpdate(settings.GetLatestRelease());
    }

    private void OpenSettingsWindow()
    {
      // Keeps a single settings window; while it is open, further requests only switch its page
      // and activate it.
      if (settings == null)
      {
        //first step at opening app settings page
        settings = new Settings(ApplicationSettings, UserInformation);
        settings.AddSelfUpdateHandler(SettingsOnSelfUpdateRequested);
        settings.Closed += OnSettingsWindowClosed;
      }
    }

    /// <summary>
    /// shuts down the app (the gui part) when closing via the context menu exit option
    /// </summary>
    private void OnExit(object sender, EventArgs e)
    {
      ShutDownApp(true);
    }

    private void NotifyContextMenu_Popup(object sender, EventArgs e)
    {
      UpdateNotifyContextMenuScanInformation();
    }

    private void UpdateNotifyContextMenuScanInformation()
    {
      // Returns early if the menu item does not exist yet.
      if (scanInfo == null)
        return;

      string res;
      // A default DateTime LastScan means no scan has ever finished, so the "never scanned" text
      // is used.
      if (ApplicationSettings.LastScan == default(DateTime))
        res = ApplicationData.UIMessages.ScanInformationsMessageNeverScaned_ContextMenu;
      else
      {
        // Example: a LastScan three days back gives a three-day span, which TimeAgo turns into
        // text, shown next to the short date of that scan.
        var span = DateTime.Now - ApplicationSettings.LastScan;
        var timeAgo = span.TimeAgo();
        res = string.Format(ApplicationData.UIMessages.ScanInformationsMessage_ContextMenu, timeAgo, ApplicationSettings.LastScan.ToShortDateString());
      }

      scanInfo.Text = res;
    }

    private void UpdateNotifyContextMenuScanButton()
    {
      switch (ApplicationState)
      {
        case Shared.ApplicationSettings.ApplicationState.Idle:
          scanNowItem.Text = ApplicationData.UIMessages.StartScanMessage_ContextMenu;
          break;
        case Shared.ApplicationSettings.ApplicationState.Scanning:
          scanNowItem.Text = ApplicationData.UIMessages.StopScanMessage_ContextMenu;
          break;
      }
    }

    /// <summary>
    /// Picks icon and tooltip from the state: idle shows the updates icon when UpdatesCount is
    /// above 0 and puts the count in the tooltip, scanning shows the scanning icon, and updating
    /// keeps the default icon with its own tooltip.
    /// </summary>
    private void UpdateNotifyIcon()
    {
      string iconPath;
      switch (ApplicationState)
      {
        case Shared.ApplicationSettings.ApplicationState.Idle:
          if (GetAppData().UpdatesCount > 0)
            iconPath = ApplicationData.UIResources.GetIcon(ApplicationIcon.UpdatesAvailable, ImageSize.Small);
          else
            iconPath = ApplicationData.UIResources.GetIcon(ApplicationIcon.Default, ImageSize.Small);

          notifyIcon.Icon = LoadNotifyIcon(iconPath);
          // NotifyIcon rejects tooltip text over its length limit by throwing, so the formatted
          // idle tooltip must stay short for any count.
          notifyIcon.Text = string.Format(ApplicationData.UIMessages.NotifyIconIdleTooltip, GetAppData().UpdatesCount);
          break;
        case Shared.ApplicationSettings.ApplicationState.Scanning:
          iconPath = ApplicationData.UIResources.GetIcon(ApplicationIcon.Scanning, ImageSize.Small);
          notifyIcon.Icon = LoadNotifyIcon(iconPath);
          notifyIcon.Text = ApplicationData.UIMessages.NotifyIconSearchingTooltip;
          break;
        case Shared.ApplicationSettings.ApplicationState.Updating:
          iconPath = ApplicationData.UIResources.GetIcon(ApplicationIcon.Default, ImageSize.Small);
          notifyIcon.Icon = LoadNotifyIcon(iconPath);
          notifyIcon.Text = ApplicationData.UIMessages.NotifyIconAutoupdatingTooltip;
          break;
      }
    }

    private static System.Drawing.Icon LoadNotifyIcon(string resourceUri)
    {
      // The icon owns its handle, so an icon that is replaced releases it.
      using (var stream = typeof(App).Assembly.GetManifestResourceStream(resourceUri))
      {
        return new System.Drawing.Icon(stream);
      }
    }

    /// <summary>
    /// Every state change refreshes the scan button text and the tray icon together.
    /// </summary>
    private void OnApplicationStateChanged(Shared.ApplicationSettings.ApplicationState oldValue, Shared.ApplicationSettings.ApplicationState newValue)
    {
      UpdateNotifyContextMenuScanButton();
      UpdateNotifyIcon();
    }

    /// <summary>
    /// Builds one submenu item per updateable product; a null sequence gives an empty array.
    /// </summary>
    private MenuItem[] GenerateMenuItemByProductsReleases(IEnumerable<WELDETEC.Soft32Updater.Shared.WCFData.MatchData.WCFSearchResult> products)
    {
      var items = new List<MenuItem>();
      if (products != null)
      {
        foreach (var item in products)
        {
          Shared.Search.Version lastVer;
          // With beta updates on, the label shows the higher of the stable and beta versions.
          // Example: stable 2.0 and beta 2.1 give 2.1.
          if (ApplicationSettings.IncludeBetaUpdates)
            lastVer = Shared.Search.Version.GetHighestVersion(new[] { item.MatchResult.DBProductVersion, item.MatchResult.DBBetaProductVersion });
          else
            lastVer = item.MatchResult.DBProductVersion;

          var label = string.Format(ApplicationData.UIMessages.UpdateableProgramMenuItem, item.MatchResult.DBProductName, lastVer);

          var newMenuItem = new MenuItem(label, new EventHandler(HandleMenuItemClick));
          // The product ID in Tag is read back by HandleMenuItemClick to highlight that product on
          // the results page.
          newMenuItem.Tag = item.MatchResult.DBProductId;
          items.Add(newMenuItem);
        }
      }

      return items.ToArray();
    }

    private UserInformation UserInformation
    {
      get
      {
        // A new object is built on every read, so changes to it, such as the fresh key set in
        // SearchResultsHandler, stay out of the settings.
        var util = new UserInformation();
        util.Load(ApplicationData.ApplicationVersion.FileVersion, ApplicationSettings.LastScan, ApplicationSettings.ClientId, ApplicationSettings.IncludeBetaUpdates, ApplicationSettings.Lusk);

        return util;
      }
    }

    #endregion Context Menu

    #endregion Winforms

    #region App search

    private void SetupAppSearcher()
    {
      // The app has no main window, so WPF must not shut down when a window closes; only an
      // explicit Shutdown ends it.
      Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

      pSearcher = new ProductSearcher();
      pSearcher.SetCallbackMethod(new SearchResultsHandler(x =>
      {
        // Sorts results by product name and sends them to the server before checking state, so the
        // results are stored even for a scan that was stopped meanwhile.
        x = x.OrderBy(a => a.ProductName).ToList();
        var searchSuccessful = SearchResultsHandler(x);
        // An Idle state means StopScan already ran, so a stopped scan shows no balloon or page.
        if (ApplicationState == Shared.ApplicationSettings.ApplicationState.Idle)
          return;

        if (searchSuccessful)//search request was successful
        {
          UpdateNotifyContextMenuPopulateUpdatesAvailableList();
          // Opens the results page when updates are listed and the user asked for that page, or
          // when an install or auto-update is still pending (its type is not NotDefined).
          if ((ApplicationSettings.LaunchDownloadPageWhenUpdatesAreFound && updatesAvailableItem.MenuItems.Count > 1) || ApplicationSettings.InstallationType != Shared.ApplicationSettings.InstallationType.NotDefined)
          {
            DisplayLaunchResultsPageWindow(ReferralSource.None);
          }

          // Set to Idle before the balloon so the icon and tooltip already show the new update
          // count.
          ApplicationState = Shared.ApplicationSettings.ApplicationState.Idle;

          if (GetAppData().UpdatesCount > 0)
            balloonNotifier.ShowNotification(ApplicationEvent.OutdatedProgramsFound);
          else
            balloonNotifier.ShowNotification(ApplicationEvent.AllProgramsAreUpToDate);
        }
        else
        {
          // The balloon handler ignores ConnectionProblem, so this only shows the balloon.
          balloonNotifier.ShowNotification(ApplicationEvent.ConnectionProblem);
        }

        ApplicationState = Shared.ApplicationSettings.ApplicationState.Idle;
      }));
    }

    private void DoScan()
    {
      // Scanning is set before the searcher starts, so a fast callback already finds the scan
      // state and does not return early.
      ApplicationState = Shared.ApplicationSettings.ApplicationState.Scanning;
      pSearcher.Start(true);

      // The scan-start balloon is skipped while an install or auto-update is pending, so the
      // first-run messages are not covered.
      if (ApplicationSettings.NotifyWhenScanStarts && ApplicationSettings.InstallationType == Shared.ApplicationSettings.InstallationType.NotDefined)
        balloonNotifier.ShowNotification(ApplicationEvent.ScanStarted);
    }

    private void StopScan()
    {
      if (ApplicationState == Shared.ApplicationSettings.ApplicationState.Scanning)
      {
        // Idle is set before Stop, so a search callback that comes in afterwards returns without
        // UI notifications.
        ApplicationState = Shared.ApplicationSettings.ApplicationState.Idle;
        pSearcher.Stop();
      }
    }

    #region Search results

    #region Reminder

    private void SetupReminder()
    {
      reminder = new Reminder();
      // An alarm that comes while the app is busy is postponed instead of dropped; the update
      // check is also postponed when CheckForUpdates reports the server unreachable.
      reminder.ReminderAlarm += (r) =>
      {
        if (r.UniqueIdentificator == scanReminderEntryID)
        {
          if (ApplicationState == Shared.ApplicationSettings.ApplicationState.Idle)
            DoScan();
          else
            r.Postpone = true;
        }
        else if (r.UniqueIdentificator == appSettingsReminderEntryID)
        {
          if (ApplicationState == Shared.ApplicationSettings.ApplicationState.Idle)
          {
            var success = CheckForUpdates();

            if (!success)
              r.Postpone = true;
          }
          else
            r.Postpone = true;
        }
      };

      //setup reminders
      scanReminderEntryID = -1; appSettingsReminderEntryID = -1;

      HardwareInformation.BeginLoadHardwareInformation();
    }

    #endregion Reminder

    private void Soft32ResultsPageCommunicator_SocketError(SocketException obj)
    {
      // Unsubscribes first, so only the first socket error is reported to the server.
      Soft32ResultsPageCommunicator.SocketError -= Soft32ResultsPageCommunicator_SocketError;
      OnApplicationUnhandledExceptionOccured(obj);
    }

    /// <summary>
    /// desenatorul de mesaje trimise de catre pagina in WebBrowser
    /// </summary>
    private Soft32UpdaterResponseBaseClass PageMessageReceived(Soft32ResultsPageRequest request)
    {
      Soft32UpdaterResponseBaseClass response = null;

      switch (request.Request)
      {
        // The state is sent as its numeric value in invariant culture so the page gets a plain
        // integer.
        case Soft32ResultsPageRequestType.Ping:
          response = new PingResponse
          {
            ApplicationState = Convert.ToString((int)ApplicationState, CultureInfo.InvariantCulture),
            ProtocolVersion = "1.0",
            Soft32UpdaterVersion = ApplicationData.ApplicationVersion.FileVersion.ToString()
          };
          break;
        case Soft32ResultsPageRequestType.Scan:
          if (ApplicationState == Shared.ApplicationSettings.ApplicationState.Idle)
            this.DoScan();

          // Replies "True" if a scan is running after the request, whether this request or an
          // earlier one started it; during Updating no scan starts and the reply is "False".
          response = new ScanResponse { ScanStarted = (ApplicationState == Shared.ApplicationSettings.ApplicationState.Scanning) ? bool.TrueString : bool.FalseString };
          break;
        case Soft32ResultsPageRequestType.ShowSettingsWindow:

          Action switchSettingsOpennes = () => OnShowSettingsWindow(this.notifyIcon, EventArgs.Empty);
          // Invoke waits until the window has been opened on the dispatcher thread, so the
          // visibility in the reply reflects the result.
          Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, switchSettingsOpennes);

          var resp = new ShowSettingsWindowResponse();
          resp.SettingsWindowShowed = (settings != null) && (settings.Visibility == Visibility.Visible) ? bool.TrueString : bool.FalseString;
          response = resp;
          break;
        case Soft32ResultsPageRequestType.StartAutoUpdate:

          // Runs the update check on the dispatcher because it may show a message box; the reply
          // for this request, like any request type not listed, stays null.
          Action doUpdateCheck = () => this.CheckForUpdates();
          Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, doUpdateCheck);
          
          break;
      }

      return response;
    }

    /// <summary>
    /// method executed when an async request to the server returned SUCCESSFULLY
    /// <br />this method must be responsible fo what happens after the scan results have been received and when certain measures must be taken (rise balloontips, etc)
    /// </summary>
    private bool SearchResultsHandler(List<IProductInfo> apps)
    {
      var client = new Soft32WCFClient();
      var userInfo = UserInformation;

      // Each scan sends a new random key: a Guid without its dashes, 32 hex characters. Only after
      // success is an MD5 hash of it stored and passed to the communicator.
      userInfo.LUSK = Guid.NewGuid().ToString().Replace("-", string.Empty);
      userInfo.LastScan = DateTime.Now;
      var result = client.ProcessMatches(apps, userInfo);

      if (result == WcfOperationState.OperationSucceeded)
      {
        var data = client.GetWCFResults();
        GetAppData().SetMatchResults(data);

        // Setting LastScan also raises PropertyChanged, which moves the scan reminder's last-run
        // time to now.
        ApplicationSettings.LastScan = DateTime.Now;

        ApplicationSettings.Lusk = Utils.GetMD5HashFromString(userInfo.LUSK);
        Soft32ResultsPageCommunicator.Lusk = ApplicationSettings.Lusk;

        return true;
      }

      // On failure nothing is stored, so the earlier results, LastScan and key stay as they were.
      return false;
    }

    /// <summary>
    /// called each time an operation must be atempted in order to display our list of updates
    /// <br />the method fills in the contextmenu list with updateable products
    /// </summary>
    private void UpdateNotifyContextMenuPopulateUpdatesAvailableList()
    {
      // Invoke puts the menu changes on the dispatcher thread even when this is called from the
      // search callback.
      Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)delegate
      {
        var updates = GetAppData().GetUpdates(ApplicationSettings.IncludeBetaUpdates);
        var items = GenerateMenuItemByProductsReleases(updates);
        updatesAvailableItem.MenuItems.Clear();
        updatesAvailableItem.MenuItems.AddRange(items);
        updatesAvailableItem.Text = string.Format(ApplicationData.UIMessages.AvailableUpdatesMessage_ContextMenu, updates.Length);
      });
    }

    #endregion Search Results

    #region App update

    /// <summary>
    /// Checks application learned updates and based on user settings eventualy performs the actions
    /// <br />returns false if server is unavailable!
    /// </summary>
    private bool CheckForUpdates()
    {
      var wcfClient = new Soft32WCFClient();

      // A null release means the server gave no answer, and false makes the reminder try again
      // later; any answer counts as a completed check.
      var release = wcfClient.GetLastAppRelease(this.UserInformation);
      if (release != null)
      {
        ApplicationSettings.LastCheckedForUpdates = DateTime.Now;
        
        var assemblyVersion = ApplicationData.ApplicationVersion;
        if(assemblyVersion != null)
        {
          // Only a strictly newer server version triggers an update; the automatic mode skips the
          // Yes/No prompt.
          if (assemblyVersion.FileVersion < release.Version)
          {
            bool updateApp;
            if (ApplicationSettings.SelectedUpdateMode == Shared.ApplicationSettings.UpdateMode.DownloadUpdatesAutomatically)
              updateApp = true;
            else
            {
              var updateMsg = string.Format(ApplicationData.UIMessages.ApplicationUpdateAvailable_MessageText, release.Version);

              var result = System.Windows.Forms.MessageBox.Show(updateMsg, ApplicationData.UIMessages.ApplicationUpdateAvailable_MessageTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
              updateApp = (result == DialogResult.Yes);
            }

            if (updateApp)
            {
              PerformSoftwareUpdate(release);
            }
          }
        }
        return true;
      }

      return false;
    }

    private bool PerformSoftwareUpdate(WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData.WCFAppRelease release)
    {
      // Updating changes the tray icon and tooltip and blocks scans; the finally block sets Idle
      // again unless the process exits first.
      ApplicationState = Shared.ApplicationSettings.ApplicationState.Updating;
      try
      {
        try
        {
          // Up to three download attempts go to one temp file named from the release's display
          // name and version. A failed download or a hash mismatch moves on to the next attempt.
          // Example: two failed downloads and a third with a matching hash start the installer.
          for (int i = 0; i < 3; i++)//incearca recursiv de 3 ori
          {
            var client = new WebClientHelper(false);
            var targetFilePath = Path.Combine(Path.GetTempPath(), release.DisplayName + release.Version + Utils.ExecutableExtension);

            var success = client.DownloadFile(release.DownloadURL, targetFilePath);
            if (success)
            {
              var md5 = Utils.GetMD5Hash(targetFilePath);
              // The MD5 of the downloaded file must match the release hash, ignoring case, before
              // the installer is run.
              if(md5.Equals(release.Hash, StringComparison.InvariantCultureIgnoreCase))
              {
                Process.Start(targetFilePath, ApplicationData.StartupParameters.SetupSilent);

                // The installer is started with the silent-setup argument, and this process exits
                // at once, so the loop and the finally block do not continue.
                ShutDownApp(false);
              }
            }
          }
        }
        catch
        {
          // Any exception during an attempt ends all attempts; the balloon handler maps
          // AutoUpdateError to opening the outdated page without redirect.
          balloonNotifier.ShowNotification(ApplicationEvent.AutoUpdateError);
        }
      }
      finally
      {
        ApplicationState = Shared.ApplicationSettings.ApplicationState.Idle;
      }

      return false;
    }

    #endregion App update

    /// <summary>
    /// opens the results page in the browser
    /// </summary>
    private void DisplayLaunchResultsPageWindow(ReferralSource origin)
    {
      RowBackgroundColoration(new long[0], origin);
    }

    private void OpenResultsPage(ReferralSource origin)
    {
      try
      {
        var url = ApplicationData.WebAddresses.Soft32Home;
        OpenInBrowser(url);
      }
      catch
      {
        balloonNotifier.ShowNotification(ApplicationEvent.BrowserOpenProblem);
      }
    }

    private void OpenUpdateSuccessPage()
    {
      try
      {
        var url = ApplicationData.WebAddresses.Soft32UpdaterReleases;
        OpenInBrowser(url);
      }
      catch
      {
        balloonNotifier.ShowNotification(ApplicationEvent.BrowserOpenProblem);
      }
    }

    /// <summary>
    /// opens Braronex updater support page
    /// </summary>
    private void SoftwareSupportRequestPage()
    {
      // The support link gets the referral query string only when LinkTracking gives a non-empty
      // one; otherwise the bare address is used.
      var referralQueryString = LinkTracking.GetQueryString(ReferralSource.ContextMenu_Support);
      string url;

      if (string.IsNullOrEmpty(referralQueryString))
        url = ApplicationData.WebAddresses.Soft32UpdaterSupport;
      else
        url = ApplicationData.WebAddresses.Soft32UpdaterSupport + "?" + referralQueryString;

      try
      {
        OpenInBrowser(url);
      }
      catch
      {
        balloonNotifier.ShowNotification(ApplicationEvent.BrowserOpenProblem);
      }
    }

    private void OpenWelcomeMessagePage()
    {
      try
      {
        var url = ApplicationData.WebAddresses.Soft32UpdaterHomepageNewInstall;
        OpenInBrowser(url);
      }
      catch
      {
        balloonNotifier.ShowNotification(ApplicationEvent.BrowserOpenProblem);
      }
    }

    /// <summary>
    /// opens the application homepage when the application is outdated
    /// </summary>
    /// <param name="installRedirect">true - the homepage with redirect; false - the homepage without redirect</param>
    private void OpenOutdatedPage(bool installRedirect)
    {
      string url;
      if (installRedirect)
        url = ApplicationData.WebAddresses.Soft32UpdaterHomepage;
      else
        url = ApplicationData.WebAddresses.Soft32UpdaterHompageNoRedirect;

      try
      {
        OpenInBrowser(url);
      }
      catch
      {
        balloonNotifier.ShowNotification(ApplicationEvent.BrowserOpenProblem);
      }
    }

    /// <summary>
    /// Builds the personalised results URL and opens it. The configured template gets the client
    /// ID, then optional highlight and installation-type parameters. Then come either the stored
    /// installation details or the referral string, joined with "&amp;" when parameters were added
    /// and "?" otherwise. Only the first ID is used for highlighting.
    /// </summary>
    private void RowBackgroundColoration(long[] ids, ReferralSource origin)
    {
      var url = string.Empty;

      try
      {
        url = System.Configuration.ConfigurationManager.AppSettings[ApplicationData.WebAddresses.Soft32QueryURL_ConfigName];
        // A missing config key gives a null template, and string.Format then throws; the catch
        // below turns that into the browser-problem balloon.
        url = string.Format(url, ApplicationSettings.ClientId);

        var queryStringCollection = new System.Collections.Specialized.NameValueCollection();
        if (ids.Length > 0)
        {
          queryStringCollection[ApplicationData.WebAddresses.Soft32QueryURL_HighlightedProgramQueryString] = Convert.ToString(ids[0], CultureInfo.InvariantCulture);
        }
        if (ApplicationSettings.InstallationType != Shared.ApplicationSettings.InstallationType.NotDefined)
        {
          queryStringCollection[ApplicationData.WebAddresses.Soft32QueryURL_InstallationTypeQueryString] = Convert.ToString((int)ApplicationSettings.InstallationType, CultureInfo.InvariantCulture);
        }

        if (queryStringCollection.Count > 0)
        {
          url = WebUtility2.AppendQueryStringToURL(url, queryStringCollection);
        }

        // Stored installation details take the place of the referral string, so a page opened
        // after an install reports the install, not the click source.
        if (string.IsNullOrEmpty(ApplicationSettings.InstallationDetails))
        {
          if (origin != ReferralSource.None)
          {
            var valOrigin = LinkTracking.GetQueryString(origin);
            if (!string.IsNullOrEmpty(valOrigin))
            {
              if (queryStringCollection.Count > 0)
              {
                url = url + "&" + valOrigin;
              }
              else
              {
                url = url + "?" + valOrigin;
              }
            }
          }
        }
        else
        {
          if (queryStringCollection.Count > 0)
          {
            url = url + "&" + ApplicationSettings.InstallationDetails;
          }
          else
          {
            url = url + "?" + ApplicationSettings.InstallationDetails;
          }
        }

        OpenInBrowser(url);

        // These are cleared only after the browser started, so a failed open keeps them for the
        // next try.
        ApplicationSettings.InstallationDetails = null;
        ApplicationSettings.InstallationType = Shared.ApplicationSettings.InstallationType.NotDefined;
      }
      catch
      {
        balloonNotifier.ShowNotification(ApplicationEvent.BrowserOpenProblem);
      }
    }

    internal static void OpenInBrowser(string url)
    {
      try
      {
        // Process.Start with a URL uses the shell's default handler and throws Win32Exception when
        // none is registered.
        Process.Start(url);
      }
      catch (Win32Exception)//ok, no default handler configured..
      {
        var browsers = WELDETEC.Soft32Updater.Shared.Registry.InternetBrowsersEnumerator.GetRegisteredInternetBrowsers();
        if(browsers != null && browsers.Length>0)
        {
          // Tries each registered browser in turn, passing the URL as its argument, and stops at
          // the first that starts; if the last one fails too, its exception is rethrown.
          for (int i = 0; i < browsers.Length; i++)
            try
            {
              Process.Start(browsers[i].InstallLocation, url);
              break;
            }
            catch (Win32Exception)
            {
              if (i == browsers.Length - 1)
                throw;
            }
        }
        else
        {
          // With no registered browsers, the original exception goes to the caller; every caller
          // in this class catches it and shows the browser-problem balloon.
          throw;
        }
      }
    }

    /// <summary>
    /// shut down the entire app (win form and wpf)
    /// <para/>
    /// true - the wpf application is shut down through its dispatcher; false - the process exits at once
    /// </summary>
    private void ShutDownApp(bool gracefully)
    {
      // The graceful path queues Shutdown on the dispatcher, which raises Exit so
      // Application_Closing saves data and settings.
      if (gracefully)
      {
        Action closeApp = () => System.Windows.Application.Current.Shutdown();
        Dispatcher.BeginInvoke(closeApp, new object[0]);
      }
      else
      {
        // The other path ends the process right away, without Application_Closing and so without
        // saving; the tray icon is disposed first so it does not stay in the notification area.
        if (notifyIcon != null)
          notifyIcon.Dispose();

        System.Environment.Exit(0);
      }
    }

    #region Exit-Auto Restart

    /// <summary>
    /// starts a new delayed instance of the application, then closes this one
    /// </summary>
    private void StartAutoRestart()
    {
      // The executable path comes from the stored install location and executable name.
      var exePath = Path.Combine(ApplicationSettings.InstallLocation, ApplicationSettings.MainExeName);

      try
      {
        // DelayedStart makes the new process wait in Main until this one has exited and released
        // its mutexes; if the launch fails, the process still shuts down.
        Process.Start(exePath, ApplicationData.StartupParameters.DelayedStart);
      }
      catch { }

      ShutDownApp(false);
    }

    #endregion Exit-Auto Restart

    #endregion App search
  }
}
