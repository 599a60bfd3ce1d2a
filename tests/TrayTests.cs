/*
 * Checks the tray icon's click detector, which tells a single click from a double click, and the
 * referral tags added to links.
 */
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class TrayTests
{
    private static readonly MouseEventArgs LeftClick = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);

    /// <summary>
    /// Runs one gesture against a detector built with 200 and records each event raised. After a
    /// 600 ms sleep it returns a copy of the list taken under the lock, since events may be raised
    /// on another thread.
    /// </summary>
    private static List<string> Clicks(System.Action<TrayClickDetector> user)
    {
        var raised = new List<string>();
        var detector = new TrayClickDetector(200);
        detector.Click((s, e) => { lock (raised) raised.Add("click"); });
        detector.DoubleClick((s, e) => { lock (raised) raised.Add("double"); });
        user(detector);
        Thread.Sleep(600);
        lock (raised) return new List<string>(raised);
    }

    [Fact]
    public void SingleClickRaisesOnlyTheClick()
    {
        Assert.Equal(new[] { "click" }, Clicks(d => d.IconMouseClickEventHandler(this, LeftClick)));
    }

    [Fact]
    public void DoubleClickRaisesOnlyTheDoubleClick()
    {
        Assert.Equal(new[] { "double" }, Clicks(d =>
        {
            d.IconMouseClickEventHandler(this, LeftClick);
            // The double click that follows must cancel the single click still pending from the
            // first call.
            d.IconMouseDoubleClickEventHandler(this, LeftClick);
        }));
    }

    [Fact]
    public void ReferralTags()
    {
        Assert.Equal(string.Empty, LinkTracking.GetQueryString(ReferralSource.None));
        Assert.Equal(string.Empty, LinkTracking.GetWebParameters(ReferralSource.None));
        // The query form prefixes ref= to the lowercase name, the web form is the bare name, and
        // None gives empty in both.
        Assert.Equal("ref=contextmenu_support", LinkTracking.GetQueryString(ReferralSource.ContextMenu_Support));
        Assert.Equal("applicationsettings_all", LinkTracking.GetWebParameters(ReferralSource.ApplicationSettings_All));
    }
}
