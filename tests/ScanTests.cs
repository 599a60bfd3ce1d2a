/*
 * Builds a fake set of installed programs before each test and removes it afterwards, since xUnit
 * creates and disposes the class for every test. The set has Uninstall entries in both hives, an
 * App Paths entry and a Run entry for the test executable, and a Quick Launch shortcut to a Mono
 * tool. The tests then check what ProductSearcher and the single searchers report, and how Start,
 * Stop and a missing callback behave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using WELDETEC.Soft32Updater.SearchFramework;
using WELDETEC.Soft32Updater.SearchFramework.CommonLocations;
using WELDETEC.Soft32Updater.SearchFramework.Registry;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;
using WELDETEC.Soft32Updater.Shared.Search;
using Xunit;

public class ScanTests : IDisposable
{
    /// <summary>
    /// The trailing backslash lets entry names be appended directly.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string AppPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\Tests.exe";
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The tests expect the product found from this file to be named "Updater Tests".
    /// </summary>
    private static readonly string Exe = Assembly.GetEntryAssembly().Location;
    // Another real executable with a version resource: one of Mono's tools.
    private static readonly string Tool = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "certmgr.exe");
    /// <summary>
    /// The folder may not exist yet, so the constructor creates it before writing the shortcut.
    /// </summary>
    private static readonly string QuickLaunchLink = Path.Combine(SpecialLocationsHelper.GetPhysicalLocation(SpecialFolder.QuickLaunch), "tool.lnk");

    public ScanTests()
    {
        WriteUninstall(Registry.LocalMachine, "TestA", "TestProduct A", "Acme Ltd", "1.2.3", null);
        // Two Microsoft entries: by default the scan drops "Microsoft Foo" and keeps "Microsoft
        // Security Essentials".
        WriteUninstall(Registry.LocalMachine, "MsFoo", "Microsoft Foo", "Microsoft Corporation", "4.0", null);
        WriteUninstall(Registry.LocalMachine, "MsSE", "Microsoft Security Essentials", "Microsoft Corporation", "4.1", null);
        WriteUninstall(Registry.CurrentUser, "TestB", "TestProduct B", "Beta Inc", "2.0", 0x01020003);
        using (var key = Registry.LocalMachine.CreateSubKey(AppPath))
            key.SetValue(null, "\"" + Exe + "\"");
        using (var key = Registry.LocalMachine.CreateSubKey(Run))
            key.SetValue("UpdaterTests", "\"" + Exe + "\" /silent");
        Directory.CreateDirectory(Path.GetDirectoryName(QuickLaunchLink));
        VersionTests.WriteShortcut(QuickLaunchLink, Tool);
    }

    public void Dispose()
    {
        // Passing false makes the deletions quiet when a key is already gone, so cleanup also
        // works after a constructor that failed partway.
        foreach (var name in new[] { "TestA", "MsFoo", "MsSE" })
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + name, false);
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "TestB", false);
        Registry.LocalMachine.DeleteSubKeyTree(AppPath, false);
        using (var key = Registry.LocalMachine.CreateSubKey(Run))
            key.DeleteValue("UpdaterTests", false);
        File.Delete(QuickLaunchLink);
    }

    private static void WriteUninstall(RegistryKey hive, string key, string name, string publisher, string displayVersion, int? packedVersion)
    {
        using (var entry = hive.CreateSubKey(Uninstall + key))
        {
            entry.SetValue("DisplayName", name);
            entry.SetValue("Publisher", publisher);
            entry.SetValue("DisplayVersion", displayVersion);
            entry.SetValue("InstallLocation", "/opt/" + key);
            if (packedVersion.HasValue)
                entry.SetValue("Version", packedVersion.Value, RegistryValueKind.DWord);
        }
    }

    private static List<IProductInfo> Scan(ProductSearcher searcher)
    {
        List<IProductInfo> found = null;
        var done = new ManualResetEventSlim();
        // The callback may run on another thread; found is written before Set, so it can be read
        // once Wait returns.
        searcher.SetCallbackMethod(list => { found = list; done.Set(); });
        searcher.Start(true);
        // Fails the test if the scan does not report within 60 seconds.
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        return found;
    }

    [Fact]
    public void ScanFindsTheInstalledPrograms()
    {
        var found = Scan(new ProductSearcher());

        // The combined list comes back sorted by name, using ordinal order.
        Assert.Equal(found.Select(p => p.ProductName).OrderBy(n => n, StringComparer.Ordinal), found.Select(p => p.ProductName));
        var a = found.Single(p => p.ProductName == "TestProduct A");
        Assert.Equal("Acme Ltd", a.ProductManufacturer);
        Assert.Equal("1.2.3", a.ProductVersion.ToString());
        Assert.Equal("/opt/TestA", a.InstallLocation);
        var b = found.Single(p => p.ProductName == "TestProduct B");
        Assert.Equal("1.2.3.0", b.ProductVersionByComponents.ToString());
        Assert.Equal(ItemPriority.Low, b.Priority);
        Assert.DoesNotContain(found, p => p.ProductName == "Microsoft Foo");
        Assert.Single(found, p => p.ProductName == "Microsoft Security Essentials");
        var self = found.Single(p => p.ProductName == "Updater Tests");
        Assert.Equal(ItemPriority.VeryHigh, self.Priority);
        // The Mono tool is recognized by its folder, because it is found only through the Quick
        // Launch shortcut.
        var tool = found.Single(p => p.InstallLocation == Path.GetDirectoryName(Tool));
        Assert.Equal(ItemPriority.Medium2, tool.Priority);
    }

    [Fact]
    public void MicrosoftProductsAreKeptWhenAsked()
    {
        var found = Scan(new ProductSearcher { IgnoreMicrosoftProducts = false });
        Assert.Single(found, p => p.ProductName == "Microsoft Foo");
    }

    [Fact]
    public void RunEntryGivesTheExecutableOfItsCommandLine()
    {
        List<IProductInfo> found = null;
        var searcher = new StartUpSearcherR();
        // No waiting is needed: with Start(false) the Run searcher reports before Start returns.
        searcher.SetCallbackMethod(list => found = list);
        searcher.Start(false);
        var self = found.Single(p => p.ProductName == "Updater Tests");
        Assert.Equal(ItemPriority.Low, self.Priority);
    }

    [Fact]
    public void ASearchStartedAgainReportsOnceWithAllItFinds()
    {
        // Each searcher is started twice in a row. After the second Start it must report exactly
        // once, with a non-empty list.
        foreach (ISearcherInterface searcher in new ISearcherInterface[] { new UninstallSearcherR(), new AppPathsSearcherR(), new StartUpSearcherR(), new QuickLaunchSearcherW() })
        {
            // Reports of the first run that come before the second Start are its own.
            var reports = new List<int>();
            bool again = false;
            var reported = new ManualResetEventSlim();
            // The lock guards both the flag and the list, so a first-run report that arrives
            // before the flag is set is never counted.
            searcher.SetCallbackMethod(list => { lock (reports) if (again) { reports.Add(list.Count); reported.Set(); } });
            searcher.Start(true);
            lock (reports) again = true;
            searcher.Start(true);
            // The result of Wait is not checked, because the assertion below catches a missing
            // report. The half-second sleep gives a second, late report time to show.
            reported.Wait(TimeSpan.FromSeconds(20));
            Thread.Sleep(500);
            lock (reports)
                Assert.True(reports.Count == 1 && reports[0] > 0, searcher + ": " + string.Join(",", reports));
        }
    }

    [Fact]
    public void RegistrySearchersReportOnTheCallersThread()
    {
        // Started with false, the registry searchers have reported by the time Start returns.
        foreach (ISearcherInterface searcher in new ISearcherInterface[] { new UninstallSearcherR(), new AppPathsSearcherR() })
        {
            List<IProductInfo> found = null;
            searcher.SetCallbackMethod(list => found = list);
            searcher.Start(false);
            Assert.NotEmpty(found);
        }
    }

    [Fact]
    public void StoppedScanCallsBackNothing()
    {
        var searcher = new ProductSearcher();
        var called = new ManualResetEventSlim();
        searcher.SetCallbackMethod(list => called.Set());
        searcher.Start(true);
        // Stop comes right after Start(true); no callback may follow within five seconds, and the
        // searcher reports that it was canceled.
        searcher.Stop();
        Assert.False(called.Wait(TimeSpan.FromSeconds(5)));
        Assert.True(searcher.IsCanceled);
    }

    [Fact]
    public void StartWithoutCallbackThrows()
    {
        // The message must match the resource text, and the single searchers refuse to start
        // without a callback as well.
        var error = Assert.Throws<InvalidOperationException>(() => new ProductSearcher().Start(false));
        Assert.Equal(Resources.ErrorCallbackProcedureNotSet, error.Message);
        Assert.Throws<InvalidOperationException>(() => new DesktopSearcherW().Start(false));
        Assert.Throws<InvalidOperationException>(() => new UninstallSearcherR().Start(false));
    }
}
