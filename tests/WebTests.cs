/*
 * Tests HTML encoding and decoding, listing browsers registered under the machine's
 * StartMenuInternet key, and turning an exception into a report for the service.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using WELDETEC.Soft32Updater.Shared.Registry;
using WELDETEC.Soft32Updater.Shared.Util;
using WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData;
using Xunit;

public class WebTests
{
    [Fact]
    public void HtmlEncodeAndNumericDecode()
    {
        Assert.Equal("plain", WebUtility2.HtmlEncode("plain"));
        // Markup characters and the apostrophe become entities, and é becomes its numeric form
        // &#233;.
        Assert.Equal("&lt;a href=&quot;x&quot;&gt;&amp;&#233;&#39;", WebUtility2.HtmlEncode("<a href=\"x\">&é'"));
        Assert.Equal("éA<", WebUtility2.HtmlDecode("&#233;&#x41;&#60;"));
        // Only numeric entities, decimal or hex, are decoded; an unknown named entity and a bare
        // ampersand are left as they are.
        Assert.Equal("&unknown; & x", WebUtility2.HtmlDecode("&unknown; & x"));
    }

    [Fact]
    public void RegisteredBrowsersWithALaunchCommand()
    {
        const string x86 = @"SOFTWARE\Clients\StartMenuInternet";
        // The key is cleared first so only the two subkeys made here exist. Only the one with
        // shell\open\command is returned, named from its default value, with its command as the
        // install location.
        Registry.LocalMachine.DeleteSubKeyTree(x86, false);
        using (var key = Registry.LocalMachine.CreateSubKey(x86 + @"\TestBrowser"))
        {
            key.SetValue(null, "Test Browser");
            using (var command = key.CreateSubKey(@"shell\open\command"))
                command.SetValue(null, "/usr/bin/test-browser");
        }
        Registry.LocalMachine.CreateSubKey(x86 + @"\NoCommand").Close();

        var browser = InternetBrowsersEnumerator.GetRegisteredInternetBrowsers().Single();
        Assert.Equal("Test Browser", browser.Name);
        Assert.Equal("/usr/bin/test-browser", browser.InstallLocation);
        Registry.LocalMachine.DeleteSubKeyTree(x86);
    }

    [Fact]
    public void ExceptionIsReportedWithItsChainAndAssemblies()
    {
        Exception thrown;
        try { throw new InvalidOperationException("outer", new FormatException("inner")); }
        catch (Exception ex) { thrown = ex; }

        var report = WCFAppException.FromExceptionObject(thrown);
        Assert.Equal("System.InvalidOperationException", report.ExceptionType);
        Assert.Equal("outer", report.Message);
        // The inner exception shows up in the call stack text, not in Message.
        Assert.Contains("inner", report.CallStack);
        Assert.Contains("Shared, Version=1.0.3.3", report.LoadedAssemblies);
        Assert.Throws<ArgumentNullException>(() => WCFAppException.FromExceptionObject(null));
    }
}
