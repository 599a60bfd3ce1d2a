using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Tells a single click on the tray icon from a double click. The icon reports the first click
/// of a double click as a click too, so a click is held for the double-click time and raised only
/// when no double click follows; a double click raises only the double-click handler.
/// </summary>
internal sealed class TrayClickDetector
{
    private readonly int doubleClickTime;
    private readonly object padlock = new object();
    private MouseEventHandler clickHandler;
    private MouseEventHandler doubleClickHandler;
    private System.Threading.Timer pendingClick;

    public TrayClickDetector(int doubleClickTime)
    {
        this.doubleClickTime = doubleClickTime;
    }

    public void Click(MouseEventHandler handler)
    {
        this.clickHandler += handler;
    }

    public void DoubleClick(MouseEventHandler handler)
    {
        this.doubleClickHandler += handler;
    }

    /// <summary>
    /// For the icon's MouseClick event.
    /// </summary>
    public void IconMouseClickEventHandler(object sender, MouseEventArgs e)
    {
        SynchronizationContext context = SynchronizationContext.Current;
        lock (this.padlock)
        {
            CancelPendingClick();
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(state =>
            {
                lock (this.padlock)
                {
                    // A timer replaced or cancelled after its callback was queued stays silent.
                    if (this.pendingClick != timer)
                    {
                        return;
                    }
                    CancelPendingClick();
                }
                Raise(context, this.clickHandler, sender, e);
            }, null, Timeout.Infinite, Timeout.Infinite);
            this.pendingClick = timer;
            timer.Change(this.doubleClickTime, Timeout.Infinite);
        }
    }

    /// <summary>
    /// For the icon's MouseDoubleClick event.
    /// </summary>
    public void IconMouseDoubleClickEventHandler(object sender, MouseEventArgs e)
    {
        lock (this.padlock)
        {
            CancelPendingClick();
        }
        Raise(null, this.doubleClickHandler, sender, e);
    }

    private void CancelPendingClick()
    {
        if (this.pendingClick != null)
        {
            this.pendingClick.Dispose();
            this.pendingClick = null;
        }
    }

    private static void Raise(SynchronizationContext context, MouseEventHandler handler, object sender, MouseEventArgs e)
    {
        if (handler == null)
        {
            return;
        }
        if (context != null)
        {
            context.Post(state => handler(sender, e), null);
        }
        else
        {
            handler(sender, e);
        }
    }
}
