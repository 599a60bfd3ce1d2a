/*
 * Shows tray balloons for application events and reports a click on one back to registered
 * callbacks. ShowBalloon sets the tray icon's title, text and icon for the event, shows the
 * balloon, and records both that event and that a balloon is up. The icon's clicked and closed
 * events then clear that flag, and a click first passes the recorded event to every added handler.
 * Handlers are added and removed without locks.
 */
using System;
using System.Threading;
using WELDETEC.Soft32Updater;
using WELDETEC.Soft32Updater.Shared.ApplicationData;

internal sealed class BalloonNotifier
{
    /// <summary>
    /// Event of the most recently shown balloon. A click is always reported with this value, so a
    /// newer balloon replaces the kind an older one would have reported.
    /// </summary>
    private ApplicationEvent _LastBalloonKind;
    private Action<ApplicationEvent> _BalloonInteraction;
    private System.Windows.Forms.NotifyIcon _TrayIcon;
    /// <summary>
    /// True from showing a balloon until the icon reports it closed or clicked; read through
    /// IsShowing.
    /// </summary>
    private bool _WaitingBalloonClick;

    /// <summary>
    /// Shows balloons on trayIcon. A click on one reaches the handlers; IsShowing turns false
    /// when the balloon is gone, whether clicked or closed.
    /// </summary>
    public BalloonNotifier(System.Windows.Forms.NotifyIcon trayIcon)
    {
        this.SetTrayIcon(trayIcon);
        // These handlers stay attached to the icon given here, even if SetTrayIcon later replaces
        // the stored icon.
        trayIcon.BalloonTipClicked += this.NotifyIcon_BalloonTipClicked;
        trayIcon.BalloonTipClosed += this.NotifyIcon_BalloonTipClosed;
    }

    public System.Windows.Forms.NotifyIcon GetTrayIcon()
    {
        return this._TrayIcon;
    }

    public void SetTrayIcon(System.Windows.Forms.NotifyIcon TrayIcon)
    {
        this._TrayIcon = TrayIcon;
    }

    public bool IsShowing()
    {
        return this._WaitingBalloonClick;
    }

    private void SetWaitingBalloonClick(bool value)
    {
        this._WaitingBalloonClick = value;
    }

    public void AddHandler(Action<ApplicationEvent> handler)
    {
        // Lock-free add: the handler is combined onto a snapshot, and the result is published only
        // if the field still holds that snapshot. Otherwise CompareExchange returns the newer
        // value and the loop retries on it. For example, if another thread adds B between the read
        // and the swap, the swap fails, the loop combines onto the list containing B, and neither
        // handler is lost.
        Action<ApplicationEvent> balloonInteraction = this._BalloonInteraction;
        while (true)
        {
            Action<ApplicationEvent> original = balloonInteraction;
            Action<ApplicationEvent> combined = (Action<ApplicationEvent>) Delegate.Combine(original, handler);
            balloonInteraction = Interlocked.CompareExchange(ref this._BalloonInteraction, combined, original);
            if (balloonInteraction == original)
            {
                return;
            }
        }
    }

    public void RemoveHandler(Action<ApplicationEvent> handler)
    {
        Action<ApplicationEvent> balloonInteraction = this._BalloonInteraction;
        while (true)
        {
            Action<ApplicationEvent> original = balloonInteraction;
            // Same retry loop as AddHandler. Removing a handler that was never added leaves the
            // list unchanged, and removing the last one makes the field null.
            Action<ApplicationEvent> remaining = (Action<ApplicationEvent>) Delegate.Remove(original, handler);
            balloonInteraction = Interlocked.CompareExchange(ref this._BalloonInteraction, remaining, original);
            if (balloonInteraction == original)
            {
                return;
            }
        }
    }

    public void ShowNotification(ApplicationEvent kind)
    {
        // Default display time of 5000 ms.
        this.ShowBalloon(kind, 5000);
    }

    /// <summary>
    /// Shows a tray balloon whose title, text and icon depend on the given event.
    /// </summary>
    public void ShowBalloon(ApplicationEvent balloonClickKind, int balloonTimeoutInMilliSeconds)
    {
        // Only the title, text and icon differ per event; the display steps after the switch are
        // shared by every handled case.
        switch (balloonClickKind)
        {
            case ApplicationEvent.InitialWelcomeMessage:
                this.GetTrayIcon().BalloonTipTitle = ApplicationData.UIMessages.ApplicationInitialWelcome_BalloonTitle;
                this.GetTrayIcon().BalloonTipText = ApplicationData.UIMessages.ApplicationInitialWelcome_BalloonMessage;
                this.GetTrayIcon().BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                break;
            case ApplicationEvent.ConnectionProblem:
                this.GetTrayIcon().BalloonTipTitle = ApplicationData.UIMessages.ConnectionProblems_BalloonTitle;
                this.GetTrayIcon().BalloonTipText = ApplicationData.UIMessages.ConnectionProblems_BalloonMessage;
                this.GetTrayIcon().BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
                break;
            case ApplicationEvent.BrowserOpenProblem:
                this.GetTrayIcon().BalloonTipTitle = ApplicationData.UIMessages.BrowserLaunchProblems_BalloonTitle;
                this.GetTrayIcon().BalloonTipText = ApplicationData.UIMessages.BrowserLaunchProblems_BalloonMessage;
                this.GetTrayIcon().BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
                break;
            case ApplicationEvent.ScanStarted:
                this.GetTrayIcon().BalloonTipTitle = ApplicationData.UIMessages.ScanStarted_BalloonTitle;
                this.GetTrayIcon().BalloonTipText = ApplicationData.UIMessages.ScanStarted_BalloonMessage;
                this.GetTrayIcon().BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                break;
            case ApplicationEvent.OutdatedProgramsFound:
                // UpdatesCount fills the placeholder in both the title and the message, so with 3
                // updates both strings show 3.
                this.GetTrayIcon().BalloonTipTitle = string.Format(ApplicationData.UIMessages.AvailableUpdatesMessage_BalloonTitle, App.GetAppData().UpdatesCount);
                this.GetTrayIcon().BalloonTipText = string.Format(ApplicationData.UIMessages.AvailableUpdatesMessage_BalloonMessage, App.GetAppData().UpdatesCount);
                this.GetTrayIcon().BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Warning;
                break;
            case ApplicationEvent.AllProgramsAreUpToDate:
                this.GetTrayIcon().BalloonTipTitle = ApplicationData.UIMessages.AllProgramsUpToDate_BalloonTitle;
                this.GetTrayIcon().BalloonTipText = ApplicationData.UIMessages.AllProgramsUpToDate_BalloonMessage;
                this.GetTrayIcon().BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                break;
            case ApplicationEvent.UnhandledException:
                this.GetTrayIcon().BalloonTipTitle = ApplicationData.UIMessages.ApplicationUnhandledExceptionTitle;
                this.GetTrayIcon().BalloonTipText = ApplicationData.UIMessages.ApplicationUnhandledExceptionMessage;
                this.GetTrayIcon().BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Error;
                break;
            case ApplicationEvent.AutoUpdateError:
                this.GetTrayIcon().BalloonTipTitle = ApplicationData.UIMessages.ApplicationUpdateFailed_BalloonTitle;
                this.GetTrayIcon().BalloonTipText = ApplicationData.UIMessages.ApplicationUpdateFailed_BalloonMessage;
                this.GetTrayIcon().BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Error;
                break;
            case ApplicationEvent.AutoUpdateSuccess:
                this.GetTrayIcon().BalloonTipTitle = ApplicationData.UIMessages.ApplicationUpdateSuccess_MessageTitle;
                this.GetTrayIcon().BalloonTipText = ApplicationData.UIMessages.ApplicationUpdateSuccess_MessageText;
                this.GetTrayIcon().BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                break;
            case ApplicationEvent.NotDefined:
            default:
                // Throws before anything is shown, so an unhandled kind leaves the flag and the
                // recorded event unchanged.
                throw new NotImplementedException("The following BalloonClickKind is not handled: " + balloonClickKind + ".");
        }
        // The timeout is passed straight to the tray icon.
        this.GetTrayIcon().ShowBalloonTip(balloonTimeoutInMilliSeconds);
        // Processes pending window messages on this thread before the flag is set.
        System.Windows.Forms.Application.DoEvents();
        this.SetWaitingBalloonClick(true);
        this._LastBalloonKind = balloonClickKind;
    }

    private void NotifyIcon_BalloonTipClosed(object sender, EventArgs e)
    {
        // Runs when the icon reports the balloon closed, and also from the click handler after the
        // handlers have run.
        this.SetWaitingBalloonClick(false);
    }

    private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
    {
        // Handlers run before the flag is cleared, so IsShowing still returns true while a handler
        // runs.
        this.CallBalloonInteraction(this._LastBalloonKind);
        this.NotifyIcon_BalloonTipClosed(sender, e);
    }

    private void CallBalloonInteraction(ApplicationEvent kind)
    {
        // With no handlers added, the click is dropped.
        if (this._BalloonInteraction != null)
        {
            this._BalloonInteraction(kind);
        }
    }
}
