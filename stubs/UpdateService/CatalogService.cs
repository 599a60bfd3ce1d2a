// Part of the update service stand-in (see Program.cs): the operations, answered from the catalog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using WELDETEC.Soft32Updater.Shared.Util;
using WELDETEC.Soft32Updater.Shared.Util.OS_API;
using WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData;
using WELDETEC.Soft32Updater.Shared.WCFData.MatchData;
using WELDETEC.Soft32Updater.WebFramework.Soft32WcfService;
using Version = WELDETEC.Soft32Updater.Shared.Search.Version;

namespace UpdateService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CatalogService : IService
    {
        private readonly XElement catalog;
        private readonly string catalogFolder;
        private readonly Dictionary<string, string> identifiers = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public CatalogService(string catalogPath)
        {
            catalog = XElement.Load(catalogPath);
            catalogFolder = Path.GetDirectoryName(Path.GetFullPath(catalogPath));
        }

        /// <summary>
        /// Each program with the catalog's match for the same name and manufacturer; programs the
        /// catalog does not hold come back without a match.
        /// </summary>
        public WCFSearchResult[] GetProgramInfo(UserInformation userInfo, WCFSearchResult[] searchResults)
        {
            RequireCredentials();
            foreach (WCFSearchResult result in searchResults)
            {
                XElement product = catalog.Elements("Product").FirstOrDefault(p =>
                    string.Equals((string)p.Attribute("Name"), result.ProductName, StringComparison.InvariantCultureIgnoreCase)
                    && string.Equals((string)p.Attribute("Manufacturer"), result.ProductManufacturer, StringComparison.InvariantCultureIgnoreCase));
                if (product != null)
                {
                    result.MatchResult = new WCFMatchResult
                    {
                        DBProductId = (long)product.Attribute("Id"),
                        DBProductName = (string)product.Attribute("Name"),
                        DBProductManufacturer = (string)product.Attribute("Manufacturer"),
                        DBProductVersion = Utils.ConvertVersion((string)product.Attribute("Version")),
                        DBBetaProductVersion = Utils.ConvertVersion((string)product.Attribute("BetaVersion"))
                    };
                    result.ComputeNeedsUpdate(userInfo != null && userInfo.IncludeBetaUpdates);
                }
            }
            Console.WriteLine("GetProgramInfo: {0} programs from {1}", searchResults.Length, userInfo == null ? null : userInfo.ClientId);
            return searchResults;
        }

        public void RefreshUserPrograms(UserInformation userInfo, WCFSearchResult[] searchResults)
        {
            RequireCredentials();
            Console.WriteLine("RefreshUserPrograms: {0} programs from {1}", searchResults == null ? 0 : searchResults.Length, userInfo.ClientId);
        }

        public void ReportApplicationError(UserInformation userInfo, WCFAppException exception)
        {
            RequireCredentials();
            Console.WriteLine("ReportApplicationError from {0}: {1}: {2}", userInfo.ClientId, exception.ExceptionType, exception.Message);
        }

        public WCFAppRelease GetLastAppRelease()
        {
            XElement release = catalog.Element("Release");
            Uri download = new Uri(Path.Combine(catalogFolder, (string)release.Attribute("DownloadURL")));
            return new WCFAppRelease
            {
                DisplayName = (string)release.Attribute("DisplayName"),
                Version = Utils.ConvertVersion((string)release.Attribute("Version")),
                DownloadURL = download.AbsoluteUri,
                Hash = download.IsFile ? Utils.GetMD5Hash(download.LocalPath) : null,
                ReleaseDate = File.GetLastWriteTime(download.LocalPath)
            };
        }

        public WCFAppRelease GetLastAppRelease2(UserInformation userInfo)
        {
            RequireCredentials();
            return GetLastAppRelease();
        }

        /// <summary>
        /// Keeps the new identifier for the old one and gives it back.
        /// </summary>
        public string UpdateClientIdentifier(string oldIdentifier, string newIdentifier)
        {
            RequireCredentials();
            lock (identifiers)
            {
                identifiers[oldIdentifier] = newIdentifier;
            }
            Console.WriteLine("UpdateClientIdentifier: {0} -> {1}", oldIdentifier, newIdentifier);
            return newIdentifier;
        }

        public WCFSearchResult[] ComputeSearchResults(WCFSearchResult[] searchResults)
        {
            throw new NotSupportedException();
        }

        public byte[] ComputeSearchResultsC(byte[] searchResults)
        {
            throw new NotSupportedException();
        }

        public string ReportDBMatch()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The client sends its credentials as SOAP headers named in WCFUtil.
        /// </summary>
        private static void RequireCredentials()
        {
            var headers = OperationContext.Current.IncomingMessageHeaders;
            if (headers.FindHeader(WCFUtil.UsernameHeaderName, WCFUtil.HeaderNamespace) < 0
                || headers.FindHeader(WCFUtil.PasswordHeaderName, WCFUtil.HeaderNamespace) < 0)
            {
                throw new FaultException("Credentials missing.");
            }
        }
    }
}
