/*
 * Tests the bridge over real HTTP on the configured port. WithBridge sets client "client-1" and
 * lusk "LUSK1", installs a handler that answers only Ping, and always calls DeInitialize
 * afterwards so the next test can bind the port again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using WELDETEC.Soft32Updater.WebFramework.ResultsPageBridge;
using Xunit;

public class BridgeTests
{
    /// <summary>
    /// int.Parse throws when the setting is missing, so the test configuration must set the port;
    /// the bridge itself would fall back to its default.
    /// </summary>
    private static readonly int Port = int.Parse(ConfigurationManager.AppSettings[Soft32ResultsPageCommunicator.PortSettingName]);

    private static string Ask(string query)
    {
        // WebClient throws on error statuses; a 204 answer comes back as an empty string.
        using (var web = new WebClient())
            return web.DownloadString("http://127.0.0.1:" + Port + "/?" + query);
    }

    private static void WithBridge(Action test)
    {
        Soft32ResultsPageCommunicator.ClientIdentifier = "client-1";
        Soft32ResultsPageCommunicator.Lusk = "LUSK1";
        Soft32ResultsPageCommunicator.Initialize(request => request.Request == Soft32ResultsPageRequestType.Ping
            ? new PingResponse { ProtocolVersion = "1.0", ApplicationState = "0", Soft32UpdaterVersion = "1.0.2.0" }
            : null);
        try { test(); }
        finally { Soft32ResultsPageCommunicator.DeInitialize(); }
    }

    [Fact]
    public void PingFromThePageComesBackAsTheHandlersResponse()
    {
        WithBridge(() =>
        {
            var ping = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Ask("request=1&clientId=client-1&lusk=LUSK1"));
            Assert.Equal("1.0", ping["ProtocolVersion"]);
            Assert.Equal("0", ping["ApplicationState"]);
            Assert.Equal("1.0.2.0", ping["Soft32UpdaterVersion"]);
        });
    }

    [Fact]
    public void OnlyThisClientsLastScanIsAnsweredAndNoResponseIsEmpty()
    {
        WithBridge(() =>
        {
            // A different client, or an older lusk for the right client, gets the serialized error
            // object with "Error":true.
            Assert.Contains("\"Error\":true", Ask("request=1&clientId=client-2&lusk=LUSK1"));
            Assert.Contains("\"Error\":true", Ask("request=1&clientId=client-1&lusk=OLD"));
            // Request 4 is not Ping, so the handler returns null and the bridge answers 204 with
            // no body.
            Assert.Equal(string.Empty, Ask("request=4&clientId=client-1&lusk=LUSK1"));
        });
    }

    [Fact]
    public void PortInUseRaisesSocketError()
    {
        // Holding the port makes listener.Start fail inside Initialize. SocketError is raised
        // before Initialize returns, so the assertion can come straight after it.
        var taken = new TcpListener(IPAddress.Loopback, Port);
        taken.Start();
        SocketException raised = null;
        Action<SocketException> handler = ex => raised = ex;
        Soft32ResultsPageCommunicator.SocketError += handler;
        try
        {
            Soft32ResultsPageCommunicator.Initialize(request => null);
            Assert.NotNull(raised);
        }
        finally
        {
            // Unsubscribed so that later tests do not write into this test's variable.
            Soft32ResultsPageCommunicator.SocketError -= handler;
            taken.Stop();
        }
    }
}
