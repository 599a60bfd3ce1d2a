using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util.OS_API;
using WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData;
using WELDETEC.Soft32Updater.Shared.WCFData.MatchData;
using WELDETEC.Soft32Updater.WebFramework.Soft32WcfService;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Configuration;

namespace WELDETEC.Soft32Updater.WebFramework
{
	/// <summary>
	/// Client for WCF-operations
	/// </summary>
	public class Soft32WCFClient
	{
		/// <summary>
		/// Results from WCF; product metadata, versioning info and so on.
		/// </summary>
		WCFSearchResult[] matchResults;

		/// <summary>
		/// Static constructor.
		/// </summary>
		static Soft32WCFClient()
		{
			// The handler is added to the process-wide ServicePointManager, so it is asked about
			// every HTTPS connection in the AppDomain; it pins only this service's hosts and
			// leaves the others to the default check. It runs once per AppDomain because it sits
			// in the static constructor; moving it to the instance constructor would stack one
			// handler per client created.
			ServicePointManager.ServerCertificateValidationCallback +=
				new RemoteCertificateValidationCallback(ValidateServerCertificateCallback);
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public Soft32WCFClient()
		{
			this.matchResults = new WCFSearchResult[0];
		}

		/// <summary>
		/// Callback method for server certificate validation.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="certificate">Certificate provided by web service (if entire chain or partial).</param>
		/// <param name="chain">Certificate chain provided by service.</param>
		/// <param name="sslPolicyErrors">Certificate errors</param>
		/// <returns>True if certificate fingerprint matches a valid fingerprint.</returns>
		private static bool ValidateServerCertificateCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// A connection to any other host, such as a download, keeps the default check.
			HttpWebRequest request = sender as HttpWebRequest;
			if (request == null || !IsServiceHost(request.RequestUri.Host))
			{
				return sslPolicyErrors == SslPolicyErrors.None;
			}

			// If no certificate was provided, reject
			if (certificate == null)
			{
				// Without a certificate there is no hash to compare, so the connection is refused
				// rather than passed through.
				return false;
			}

			// Hash certificate and check if the hash string can be found.
			string hashString = certificate.GetCertHashString();
			// For the service the decision rests only on the certificate's hash string, so
			// sslPolicyErrors and the chain are not consulted. A certificate whose hash matches is
			// accepted even when name or chain checks fail, and any other certificate is rejected
			// even when it is otherwise valid.
			if (ServiceClient.ValidateCertificate(hashString))
			{
				// All OK.
				return true;
			}

			// Reject
			return false;
		}

		/// <summary>
		/// Whether host is the host of a service endpoint in the config file.
		/// </summary>
		private static bool IsServiceHost(string host)
		{
			ClientSection clientSection = ConfigurationManager.GetSection("system.serviceModel/client") as ClientSection;
			if (clientSection != null)
			{
				foreach (ChannelEndpointElement endpoint in clientSection.Endpoints)
				{
					if (endpoint.Address != null && string.Equals(endpoint.Address.Host, host, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Writes matches to database and returns download links and configurations currently available.
		/// Stores the results in the client itself.
		/// </summary>
		/// <param name="searcherResults">Result from search.</param>
		/// <param name="userInfo">UserInformation for the current client.</param>
		/// <returns>State of operation.</returns>
		public WcfOperationState ProcessMatches(List<IProductInfo> searcherResults, UserInformation userInfo)
		{
			// Create return value.
			WcfOperationState wcfState = WcfOperationState.OperationSucceeded;

			// Get an array from the results.
			WCFSearchResult[] searchResults = Soft32WCFClient.GetWCFSearchResultsFromList(searcherResults);

			// Save this later.
			this.matchResults = searchResults;

			// Don't use WCF if no products are available.
			if (searchResults.Length > 0)
			{
				// The local conversion is stored in matchResults first, so if the service call
				// throws, GetWCFResults still returns the local matches without server data. It is
				// replaced only when the call succeeds. An empty or null input skips the call and
				// reports OperationSucceeded with an empty array.
				try
				{
					// Send the matches to the server together with user info.
					this.matchResults = Soft32WCFClient.GetWCFSearchAndMatchResults(userInfo, searchResults);
				}
				catch (TimeoutException)
				{
					wcfState = WcfOperationState.TimeoutOccurred;
				}
				catch (EndpointNotFoundException)
				{
					wcfState = WcfOperationState.ServiceNotFound;
				}
				catch (ServerTooBusyException)
				{
					wcfState = WcfOperationState.ServerTooBusy;
				}
				catch (ServiceActivationException)
				{
					wcfState = WcfOperationState.ServerInternalError;
				}
				catch (Exception)
				{
					// The specific WCF exception types are caught first because catch clauses are
					// tried in order; this general clause must stay last or it would take them
					// all.
					wcfState = WcfOperationState.UnknownException;
				}
			}

			// Return the state
			return wcfState;
		}
		/// <summary>
		/// Gets the newest application release. Returns null if anything goes wrong.
		/// </summary>
		/// <param name="userInfo">User information.</param>
		/// <returns>Last release; null on error.</returns>
		public WCFAppRelease GetLastAppRelease(UserInformation userInfo)
		{
			// A bare catch turns every failure, including certificate rejection and service
			// faults, into null, so callers cannot tell why no release was returned.
			try
			{
				return Soft32WCFClient.FetchLastAppRelease(userInfo);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Gets the last match results.
		/// </summary>
		/// <returns>The results stored by the last match operation.</returns>
		public WCFSearchResult[] GetWCFResults()
		{
			// Return the results that WCF returned
			return this.matchResults;
		}

		/// <summary>
		/// Reports an exception to the server from the application.
		/// </summary>
		/// <param name="userInfo">Information about the current user.</param>
		/// <param name="exception">The exception that occurred.</param>
		/// <returns>State of operation.</returns>
		/// <exception cref="ArgumentNullException">If exception or userInfo are null.</exception>
		public static WcfOperationState ReportProgramException(UserInformation userInfo, Exception exception)
		{
			// Arguments are checked before any network work, so these two exceptions reach the
			// caller, while failures during the send are turned into a state value.
			if (userInfo == null)
			{
				throw new ArgumentNullException("userInfo", "userInfo cannot be null.");
			}

			if (exception == null)
			{
				throw new ArgumentNullException("exception", "exception cannot be null.");
			}

			// Create ApplicationError object from exception
			WCFAppException appException = WCFAppException.FromExceptionObject(exception);

			// WCF status.
			WcfOperationState wcfState = WcfOperationState.OperationSucceeded;

			// Send it to the server.
			try
			{
				// SendException rethrows after aborting its channel, so the state mapping below
				// sees the original exception type.
				Soft32WCFClient.SendException(userInfo, appException);
			}
			catch (TimeoutException)
			{
				wcfState = WcfOperationState.TimeoutOccurred;
			}
			catch (EndpointNotFoundException)
			{
				wcfState = WcfOperationState.ServiceNotFound;
			}
			catch (ServerTooBusyException)
			{
				wcfState = WcfOperationState.ServerTooBusy;
			}
			catch (ServiceActivationException)
			{
				wcfState = WcfOperationState.ServerInternalError;
			}
			catch (Exception)
			{
				wcfState = WcfOperationState.UnknownException;
			}
			return wcfState;
		}

		/// <summary>
		/// Attempts to update programs in Braronex Updater DB. Instead of SearchAndMatch and similiar operations, it only updates user's library on the server..
		/// </summary>
		/// <param name="userInfo">Information about the current user</param>
		/// <param name="searchAndMatchResults">Previous results from (Search Matches x Import XML).</param>
		/// <returns>State of operation.</returns>
		public WcfOperationState RefreshDbPrograms(UserInformation userInfo, WCFSearchResult[] searchAndMatchResults)
		{
			// WCF state
			WcfOperationState wcfState = WcfOperationState.OperationSucceeded;

			// Closing inside the try and aborting afterwards is the WCF disposal pattern: Dispose
			// calls Close, which throws on a faulted channel. Abort on a channel that is not
			// Closed keeps that throw from escaping the using block and hiding the original error.
			using (ServiceClient client = new ServiceClient())
			{
				try
				{
					// Add authentication token to operation context
					using (OperationContextScope scope = new OperationContextScope(client.InnerChannel))
					{
						// Add headers
						ServiceClient.AppendHeaders(AuthHeaders.Authentication);

						// Send to server
						client.RefreshUserPrograms(userInfo, searchAndMatchResults);

						// Close the client.
						client.Close();
					}
				}
				catch (TimeoutException)
				{
					wcfState = WcfOperationState.TimeoutOccurred;
				}
				catch (EndpointNotFoundException)
				{
					wcfState = WcfOperationState.ServiceNotFound;
				}
				catch (ServerTooBusyException)
				{
					wcfState = WcfOperationState.ServerTooBusy;
				}
				catch (ServiceActivationException)
				{
					wcfState = WcfOperationState.ServerInternalError;
				}
				catch (Exception)
				{
					wcfState = WcfOperationState.UnknownException;
				}

				// If the client wasn't closed, abort
				if (client.State != CommunicationState.Closed)
				{
					client.Abort();
				}
			}

			return wcfState;
		}

		/// <summary>
		/// Updates the client identifier on the webservice.
		/// </summary>
		/// <param name="oldIdentifier">Old client identifier.</param>
		/// <param name="newIdentifier">Identifier given newly to this client.</param>
		/// <returns>The identifier returned by the service; null on error.</returns>
		public String UpdateClientIdentifier(string oldIdentifier, string newIdentifier)
		{
			// Returned identifier
			String returnIdentifier = null;

			// Validate identifiers
			if (string.IsNullOrEmpty(oldIdentifier))
			{
				// This overload of ArgumentNullException takes a parameter name, so the text
				// passed here ends up as ParamName, not Message. Empty strings are also rejected
				// with this type.
				throw new ArgumentNullException("oldIdentifier cannot be null or empty");
			}

			if (string.IsNullOrEmpty(newIdentifier))
			{
				throw new ArgumentNullException("newIdentifier cannot be null or empty");
			}

			// If both identifires are identical, do not re-create the client identifier
			if (String.Equals(oldIdentifier, newIdentifier, StringComparison.InvariantCultureIgnoreCase))
			{
				// The comparison ignores case, so identifiers that differ only in letter case
				// never reach the service, and the caller's new identifier is returned unchanged.
				return newIdentifier;
			}
				
			// Any failure, including a fault from the service, is swallowed here, and the method
			// returns null. Callers must treat null as "identifier not updated".
			using (ServiceClient client = new ServiceClient())
			{
				try
				{
					// Add authentication token to operation context
					using (OperationContextScope scope = new OperationContextScope(client.InnerChannel))
					{
						// Add headers
						ServiceClient.AppendHeaders(AuthHeaders.Authentication);

						// Send the identifier to the server and check the response
						returnIdentifier = client.UpdateClientIdentifier(oldIdentifier, newIdentifier);

						// Close the client.
						client.Close();
					}
				}
				catch
				{
					// Something went wrong; make sure to safetly abort service.
					if (client.State != CommunicationState.Closed)
					{
						client.Abort();
					}
				}
			}

			// Return the received identifier
			return returnIdentifier;
		}

		/// <summary>
		/// Matches WCF results against web service to determine download links, configurations.
		/// </summary>
		/// <param name="userInfo">User information.</param>
		/// <param name="list">Results from ProductSearcher.</param>
		/// <returns>Results returned by the web service.</returns>
		private static WCFSearchResult[] GetWCFSearchAndMatchResults(UserInformation userInfo, WCFSearchResult[] list)
		{
			// Store results here to return later
			WCFSearchResult[] searchAndMatchResults;

			// Exceptions are deliberately not caught here; the finally block only aborts the
			// channel, and the caller maps the exception to a WcfOperationState.
			using (ServiceClient client = new ServiceClient())
			{
				try
				{
					// Add authentication token to operation context
					using (OperationContextScope scope = new OperationContextScope(client.InnerChannel))
					{
						// Add headers
						ServiceClient.AppendHeaders(AuthHeaders.Authentication);

						// Send the matches to the server
						searchAndMatchResults = client.GetProgramInfo(userInfo, list);

						// Close the client.
						client.Close();
					}
				}
				finally
				{
					// If the client wasn't closed, abort
					if (client.State != CommunicationState.Closed)
					{
						client.Abort();
					}
				}
			}

			// Definite assignment holds because any exception before this assignment leaves the
			// method before this line is reached.
			return searchAndMatchResults;
		}

		/// <summary>
		/// Converts IList of IProductInfo objects to WCFSearchResult array.
		/// </summary>
		/// <param name="matches">Search results to convert.</param>
		/// <returns>The converted results; an empty array if there are none.</returns>
		private static WCFSearchResult[] GetWCFSearchResultsFromList(IList<IProductInfo> matches)
		{
			// A null or empty input yields a zero-length array, never null, so callers can test
			// Length without a null check.
			if (matches != null && matches.Count > 0)
			{
				// Create array
				WCFSearchResult[] searchResults = new WCFSearchResult[matches.Count];

				// Convert all search results to WCF search results
				for (int i = 0; i < matches.Count; i++)
				{
					// Temporary container for value
					WCFSearchResult tempResult = new WCFSearchResult();

					// Convert basic string values
					tempResult.ProductName = matches[i].ProductName;
					// Fields are copied one by one into a new WCFSearchResult, so any property
					// added to IProductInfo must also be mapped here or it never reaches the
					// server.
					tempResult.ProductManufacturer = matches[i].ProductManufacturer;
					tempResult.ProductVersion = matches[i].ProductVersion;
					tempResult.ProductVersionByComponents = matches[i].ProductVersionByComponents;
					tempResult.FileVersion = matches[i].FileVersion;
					tempResult.FileVersionByComponents = matches[i].FileVersionByComponents;
					// The source member is Priority, which maps to ProductPriority on the wire
					// object.
					tempResult.ProductPriority = matches[i].Priority;
					tempResult.FileMD5 = matches[i].FileMD5;
					tempResult.InstallLocation = matches[i].InstallLocation;

					// Set the platform
					tempResult.IsX64 = matches[i].IsX64;

					// Set in main array
					searchResults[i] = tempResult;
				}

				// Return the resulting WCF array
				return searchResults;
			}

			// Return empty array
			return new WCFSearchResult[0];
		}

		/// <summary>
		/// Connects to the webservice and tries to get the data about the last application release.
		/// </summary>
		/// <param name="userInfo">User information</param>
		/// <returns>The last application release.</returns>
		private static WCFAppRelease FetchLastAppRelease(UserInformation userInfo)
		{
			// Store results here to return later
			WCFAppRelease latestRelease;

			// The scope attaches the authentication headers only to calls made while it is open,
			// so the operation call must stay inside it.
			using (ServiceClient client = new ServiceClient())
			{
				try
				{
					// Add authentication token to operation context
					using (OperationContextScope scope = new OperationContextScope(client.InnerChannel))
					{
						// Add headers
						ServiceClient.AppendHeaders(AuthHeaders.Authentication);

						// Request the last release from the server
						latestRelease = client.GetLastAppRelease2(userInfo);

						// Close the client.
						client.Close();
					}
				}
				finally
				{
					// If the client wasn't closed, abort
					if (client.State != CommunicationState.Closed)
					{
						client.Abort();
					}
				}
			}

			return latestRelease;
		}

		/// <summary>
		/// Sends an WCFAppError object to the server using the applicable Web Service method.
		/// </summary>
		/// <param name="userInfo">User information about the current user.</param>
		/// <param name="error">The object that should be sent.</param>
		private static void SendException(UserInformation userInfo, WCFAppException error)
		{
			// Same open, send, close and abort-on-failure sequence as the other service calls;
			// exceptions propagate to ReportProgramException.
			using (ServiceClient client = new ServiceClient())
			{
				try
				{
					// Add authentication token to operation context
					using (OperationContextScope scope = new OperationContextScope(client.InnerChannel))
					{
						// Add headers
						ServiceClient.AppendHeaders(AuthHeaders.Authentication);

						// Send error
						client.ReportApplicationError(userInfo, error);

						// Close the client.
						client.Close();
					}
				}
				finally
				{
					// If the client wasn't closed, abort
					if (client.State != CommunicationState.Closed)
					{
						client.Abort();
					}
				}
			}
		}
	}
}
