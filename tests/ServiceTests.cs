/*
 * Runs the update client against a local WCF service host opened from a catalog XML at the first
 * client endpoint address in the config. Each test calls the client with no host open, then opens
 * a host in a using block and checks the results, then calls again after the host closes. This
 * shows one client object both recovering from and returning to an unreachable service. Release
 * downloads and the certificate check installed in ServicePointManager are tested next to the
 * release lookup.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util;
using WELDETEC.Soft32Updater.Shared.Util.OS_API;
using WELDETEC.Soft32Updater.WebFramework;
using Xunit;
using Version = WELDETEC.Soft32Updater.Shared.Search.Version;

public class ServiceTests
{
    private static readonly string Exe = Assembly.GetEntryAssembly().Location;

    /// <summary>
    /// Starts the update service stand-in at the address of the client endpoint in App.config.
    /// </summary>
    private static ServiceHost StartService(string catalogXml)
    {
        var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
        // Fixed file name, so each call overwrites the previous catalog and two tests using it
        // must not run at the same time.
        string catalog = Path.Combine(Path.GetTempPath(), "updater-catalog.xml");
        File.WriteAllText(catalog, catalogXml);
        return UpdateService.Program.Open(client.Endpoints[0].Address, catalog);
    }

    private static UserInformation User()
    {
        var user = new UserInformation();
        user.Load(MatchResultsTests.V("1.0.2.0"), DateTime.Now, "client-1", false, "lusk");
        return user;
    }

    [Fact]
    public void ProgramsAreMatchedByTheService()
    {
        // Two programs: the test program, which the catalog lists, and certmgr.exe from the folder
        // holding mscorlib, which it does not.
        var found = new List<IProductInfo> { ExeVersionInfo.GetExeVersionInfo(Exe), ExeVersionInfo.GetExeVersionInfo(typeof(object).Assembly.Location.Replace("mscorlib.dll", "certmgr.exe")) };
        var client = new Soft32WCFClient();
        // No host is open yet, so the call reports ServiceNotFound instead of throwing.
        Assert.Equal(WcfOperationState.ServiceNotFound, client.ProcessMatches(found, User()));

        using (StartService("<Catalog><Product Id='7' Name='Updater Tests' Manufacturer='WELDETEC Tests' Version='3.0' BetaVersion='3.1' /></Catalog>"))
        {
            Assert.Equal(WcfOperationState.OperationSucceeded, client.ProcessMatches(found, User()));
            var results = client.GetWCFResults();
            var matched = results.Single(r => r.ProductName == "Updater Tests");
            Assert.Equal(7, matched.MatchResult.DBProductId);
            Assert.Equal("3.0", matched.MatchResult.DBProductVersion.ToString());
            Assert.Equal("3.1", matched.MatchResult.DBBetaProductVersion.ToString());
            Assert.True(matched.MatchResult.NeedsUpdate);
            Assert.Equal("2.5.1.7", matched.FileVersion.ToString());
            Assert.Null(results.Single(r => r != matched).MatchResult);

            Assert.Equal("new-id", client.UpdateClientIdentifier("old-id", "new-id"));
            Assert.Equal(WcfOperationState.OperationSucceeded, client.RefreshDbPrograms(User(), results));
            Assert.Equal(WcfOperationState.OperationSucceeded, Soft32WCFClient.ReportProgramException(User(), new InvalidOperationException("boom")));
        }
        // Once the host is disposed, the identifier call gives null instead of throwing.
        Assert.Null(client.UpdateClientIdentifier("old-id", "newer-id"));
    }

    [Fact]
    public void ReleaseIsDownloadedAndItsHashChecked()
    {
        string file = Path.Combine(Path.GetTempPath(), "updater-release.exe");
        // A fresh Guid makes the content, and so its MD5, differ on every run, so a copy left at
        // the target by an earlier run cannot pass the hash check.
        File.WriteAllText(file, "release " + Guid.NewGuid());
        using (StartService("<Catalog><Release DisplayName='Updater' Version='9.1' DownloadURL='" + file + "' /></Catalog>"))
        {
            var release = new Soft32WCFClient().GetLastAppRelease(User());
            Assert.Equal("9.1", release.Version.ToString());

            // As PerformSoftwareUpdate chains them.
            string target = Path.Combine(Path.GetTempPath(), release.DisplayName + release.Version + Utils.ExecutableExtension);
            Assert.True(new WebClientHelper(false).DownloadFile(release.DownloadURL, target));
            Assert.Equal(release.Hash, Utils.GetMD5Hash(target));
            File.Delete(target);
        }
        // With the host closed there is no release, and a failing download returns false instead
        // of throwing.
        Assert.Null(new Soft32WCFClient().GetLastAppRelease(User()));
        Assert.False(new WebClientHelper(false).DownloadFile("http://127.0.0.1:1/missing", file + ".copy"));

        // The service's certificate is pinned; a download from another host keeps the default check.
        var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
        var check = ServicePointManager.ServerCertificateValidationCallback;
        // A request to the service's own host is rejected even with no SSL errors, because the
        // null certificate does not match the pinned one; another host passes only when the errors
        // are None.
        Assert.False(check(WebRequest.Create("https://" + client.Endpoints[0].Address.Host + "/"), null, null, SslPolicyErrors.None));
        Assert.True(check(WebRequest.Create("https://downloads.example/setup.exe"), null, null, SslPolicyErrors.None));
        Assert.False(check(WebRequest.Create("https://downloads.example/setup.exe"), null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
    }
}
