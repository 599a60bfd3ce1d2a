/*
 * Serves the results web page over plain HTTP on the loopback address. Initialize reads the port,
 * stops any earlier listener under the lock and starts a background thread that accepts
 * connections. Each connection is handed to the thread pool, where Serve reads the request line,
 * ParseQuery splits the query and Answer checks clientId and lusk against ClientIdentifier and
 * Lusk. Answer then calls the handler given to Initialize, and its result is written back as JSON.
 * ClientIdentifier and Lusk are read on every request, so setting them before the page asks
 * decides which page gets answers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WELDETEC.Soft32Updater.WebFramework.ResultsPageBridge {
    /// <summary>
    /// The local bridge the results web page talks to. It listens on the loopback address, on the
    /// port of the appSettings key "ResultsPageBridgePort", for plain HTTP GET requests such as
    /// <c>/?request=1&amp;clientId=...&amp;lusk=...</c>: request is the number of a
    /// Soft32ResultsPageRequestType, clientId and lusk say which client's page asks. Only the
    /// page of this client (ClientIdentifier) and of its last scan (Lusk, once one is known) is
    /// answered; the handler's response goes back as JSON, and no response as 204 No Content.
    /// </summary>
    public static class Soft32ResultsPageCommunicator {
        /// <summary>
        /// Public so that tests and callers read the same appSettings key the bridge uses.
        /// </summary>
        public const string PortSettingName = "ResultsPageBridgePort";
        /// <summary>
        /// Used when the setting is missing or is not plain decimal digits.
        /// </summary>
        private const int DefaultPort = 52132;
        /// <summary>
        /// Serializes Initialize and DeInitialize so that stopping one listener and starting the
        /// next cannot interleave.
        /// </summary>
        private static readonly object padlock = new object();
        /// <summary>
        /// The listener that is meant to be running; AcceptLoop compares its own listener with this
        /// to tell a deliberate stop from a failure.
        /// </summary>
        private static TcpListener listener;
        /// <summary>
        /// Set by Initialize and called by Answer on thread-pool threads.
        /// </summary>
        private static ResultsPageMessageReceived messageHandler;

        /// <summary>
        /// Raised on the caller's thread when the port can't be bound, and on the accept thread
        /// when accepting fails on the current listener.
        /// </summary>
        public static event Action<SocketException> SocketError;

        /// <summary>
        /// When this is null or empty, any lusk from the page is accepted and only the client is
        /// checked.
        /// </summary>
        public static string Lusk { get; set; }

        /// <summary>
        /// Compared case-insensitively with the page's clientId; if both are null, string.Equals
        /// counts them as equal.
        /// </summary>
        public static string ClientIdentifier { get; set; }

        public static void Initialize(ResultsPageMessageReceived handler) {
            if (handler == null) {
                throw new ArgumentNullException("handler");
            }
            int port;
            // NumberStyles.None accepts digits only, so a missing key (null), " 8080" or "-1" all
            // give DefaultPort.
            if (!int.TryParse(ConfigurationManager.AppSettings[PortSettingName], NumberStyles.None, CultureInfo.InvariantCulture, out port)) {
                port = DefaultPort;
            }
            lock (padlock) {
                // The lock is re-entrant, so calling DeInitialize here is allowed. Once the old
                // listener is stopped and replaced, its accept loop no longer matches listener and
                // ends without raising SocketError.
                DeInitialize();
                messageHandler = handler;
                listener = new TcpListener(IPAddress.Loopback, port);
                try {
                    listener.Start();
                } catch (SocketException ex) {
                    // Cleared so that a later DeInitialize does not stop a listener that never
                    // started. The failure goes to SocketError and Initialize returns normally,
                    // which the bridge test relies on.
                    listener = null;
                    OnSocketError(ex);
                    return;
                }
                // The listener is passed as state so the loop keeps its own reference after a
                // restart. A background thread does not keep the process alive.
                new Thread(AcceptLoop) { IsBackground = true }.Start(listener);
            }
        }

        public static void DeInitialize() {
            lock (padlock) {
                if (listener != null) {
                    listener.Stop();
                    listener = null;
                }
            }
        }

        /// <summary>
        /// Runs until the listener is stopped, which makes AcceptTcpClient throw.
        /// </summary>
        private static void AcceptLoop(object state) {
            TcpListener current = (TcpListener)state;
            try {
                while (true) {
                    TcpClient client = current.AcceptTcpClient();
                    // Each connection is served on the pool, so a slow page does not hold up the
                    // next accept.
                    ThreadPool.QueueUserWorkItem(Serve, client);
                }
            } catch (SocketException ex) {
                // A loop whose listener was stopped or replaced ended on purpose and reports
                // nothing.
                if (current == listener) {
                    OnSocketError(ex);
                }
            } catch (ObjectDisposedException) {
            }
        }

        private static void OnSocketError(SocketException ex) {
            // Copied to a local so that an unsubscribe between the check and the call cannot leave
            // a null delegate.
            Action<SocketException> handler = SocketError;
            if (handler != null) {
                handler(ex);
            }
        }

        /// <summary>
        /// Answers one request per connection with Connection: close. Any request body is never
        /// read, and an IOException from a client that went away ends the exchange silently.
        /// </summary>
        private static void Serve(object state) {
            using (TcpClient client = (TcpClient)state)
            using (NetworkStream stream = client.GetStream()) {
                try {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    // ReadLine returns null when the client closes before sending anything; the
                    // empty line that results then gets 405.
                    string requestLine = reader.ReadLine() ?? string.Empty;
                    // Skips the header lines up to the blank line that ends them, or up to the end
                    // of the stream.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) {
                    }
                    // For example, "GET /?request=1&clientId=a HTTP/1.1" gives parts[1] =
                    // "/?request=1&clientId=a".
                    string[] parts = requestLine.Split(' ');
                    string status;
                    string body = string.Empty;
                    // Anything but GET, including a CORS preflight OPTIONS, gets 405 with an empty
                    // body.
                    if (parts.Length < 2 || parts[0] != "GET") {
                        status = "405 Method Not Allowed";
                    } else {
                        Soft32UpdaterResponseBaseClass response = Answer(ParseQuery(parts[1]));
                        status = response == null ? "204 No Content" : "200 OK";
                        body = response == null ? string.Empty : new JavaScriptSerializer().Serialize(response);
                    }
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    // Content-Length counts UTF-8 bytes, not characters ("é" counts as 2), and the
                    // CORS header lets a page from any origin read the answer.
                    string head = "HTTP/1.1 " + status + "\r\nContent-Type: application/json; charset=utf-8\r\n"
                        + "Access-Control-Allow-Origin: *\r\nConnection: close\r\nContent-Length: "
                        + content.Length.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(content, 0, content.Length);
                } catch (IOException) {
                }
            }
        }

        /// <summary>
        /// Calls the handler for this client's page; another page gets an error instead.
        /// </summary>
        private static Soft32UpdaterResponseBaseClass Answer(IDictionary<string, string> query) {
            string clientId, lusk, request;
            query.TryGetValue("clientId", out clientId);
            query.TryGetValue("lusk", out lusk);
            // For example, with Lusk "LUSK1", a page that sends lusk "OLD" gets the error object
            // as a 200 JSON answer, not the handler's response.
            if (!string.Equals(clientId, ClientIdentifier, StringComparison.InvariantCultureIgnoreCase)
                || (!string.IsNullOrEmpty(Lusk) && !string.Equals(lusk, Lusk, StringComparison.InvariantCultureIgnoreCase))) {
                return new ErrorOccurred { Error = true, Message = "The page belongs to another client or scan." };
            }
            int type;
            query.TryGetValue("request", out request);
            // A request that is missing, not made of digits, or not a defined value still reaches
            // the handler, as Unknown.
            if (!int.TryParse(request, NumberStyles.None, CultureInfo.InvariantCulture, out type)
                || !Enum.IsDefined(typeof(Soft32ResultsPageRequestType), type)) {
                type = (int)Soft32ResultsPageRequestType.Unknown;
            }
            return messageHandler(new Soft32ResultsPageRequest((Soft32ResultsPageRequestType)type));
        }

        /// <summary>
        /// Takes everything after the first '?' and splits it on '&amp;'. A pair without '=' gets
        /// an empty value, a repeated key keeps its last value, and keys ignore case. For example,
        /// "?a=1&amp;b&amp;A=x+y" gives a = "x y" and b = "".
        /// </summary>
        private static IDictionary<string, string> ParseQuery(string target) {
            Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int start = target.IndexOf('?');
            if (start >= 0) {
                foreach (string pair in target.Substring(start + 1).Split('&')) {
                    int equals = pair.IndexOf('=');
                    string key = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                    query[key] = equals < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                }
            }
            return query;
        }
    }
}
