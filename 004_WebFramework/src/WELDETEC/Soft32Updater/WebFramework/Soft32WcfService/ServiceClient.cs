using WELDETEC.Soft32Updater.Shared.Util;
using WELDETEC.Soft32Updater.Shared.Util.Extensions;
using WELDETEC.Soft32Updater.Shared.WCFData.MatchData;
using WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData;
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Security;
using System.Security.Principal;
using System.ServiceModel.Channels;

namespace WELDETEC.Soft32Updater.WebFramework.Soft32WcfService {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ServiceClient : System.ServiceModel.ClientBase<IService>, IService {
        private static readonly SecureString Username, Password;

        /// <summary>
        /// The value should be hard-coded at compile time.
        /// </summary>
        private static readonly string CertHash, DebugCertHash;
        
        static ServiceClient() {
            string str = "USERNAME_PLACEHOLDER";
            Username = new SecureString();
            foreach (char c in str) {
                Username.AppendChar(c);
            }
            str = null;
            Username.MakeReadOnly();

            str = "PASSWORD_PLACEHOLDER";
            Password = new SecureString();
            foreach (char c in str) {
                Password.AppendChar(c);
            }
            str = null;
            Password.MakeReadOnly();

            CertHash = "6107EF0A3091FA8A0F0F68D16C7F3BF9F95752F7";
            DebugCertHash = "7D5EB0DBC0A6C508CCAC6296497652B4F8762E0A";
        }

        /// <summary>
        /// Appends the headers which are going to be used for authentication.
        /// </summary>
        /// <param name="headerType"></param>
        internal static void AppendHeaders(AuthHeaders headerType) {
            if(OperationContext.Current == null)
                throw new InvalidOperationException("The current operation's authentication header cannot be added because the operation's context was not found!");

            switch(headerType) {
                case AuthHeaders.IsInternalTest:
                    MessageHeader isInternalTestHeader = MessageHeader.CreateHeader(WCFUtil.IsInternalTestHeaderName, WCFUtil.HeaderNamespace, bool.TrueString);
                    OperationContext.Current.OutgoingMessageHeaders.Add(isInternalTestHeader);
                    break;

                case AuthHeaders.Authentication:
                    MessageHeader usernameHeader = MessageHeader.CreateHeader(WCFUtil.UsernameHeaderName, WCFUtil.HeaderNamespace, Username.ConvertToUnsecureString());
                    MessageHeader passwordHeader = MessageHeader.CreateHeader(WCFUtil.PasswordHeaderName, WCFUtil.HeaderNamespace, Password.ConvertToUnsecureString());

                    OperationContext.Current.OutgoingMessageHeaders.Add(usernameHeader);
                    OperationContext.Current.OutgoingMessageHeaders.Add(passwordHeader);
                    break;

                default:
                    throw new NotImplementedException("The required type of header operation '" + headerType + "' is not implemented!");
            }
        }

        internal static bool ValidateCertificate(string certHash) {
            if(string.IsNullOrEmpty(certHash))
                return false;

            if(CertHash.Equals(certHash, StringComparison.InvariantCultureIgnoreCase))
                return true;
            return false;
        }
        
        public WELDETEC.Soft32Updater.Shared.WCFData.MatchData.WCFSearchResult[] ComputeSearchResults(WELDETEC.Soft32Updater.Shared.WCFData.MatchData.WCFSearchResult[] searchResults) {
            return base.Channel.ComputeSearchResults(searchResults);
        }

        public byte[] ComputeSearchResultsC(byte[] searchResults) {
            return base.Channel.ComputeSearchResultsC(searchResults);
        }
        
        public string ReportDBMatch() {
            return base.Channel.ReportDBMatch();
        }
        
        public WELDETEC.Soft32Updater.Shared.WCFData.MatchData.WCFSearchResult[] GetProgramInfo(WELDETEC.Soft32Updater.Shared.Util.OS_API.UserInformation userInfo, WELDETEC.Soft32Updater.Shared.WCFData.MatchData.WCFSearchResult[] searchResults) {
            return base.Channel.GetProgramInfo(userInfo, searchResults);
        }
        
        public void RefreshUserPrograms(WELDETEC.Soft32Updater.Shared.Util.OS_API.UserInformation userInfo, WELDETEC.Soft32Updater.Shared.WCFData.MatchData.WCFSearchResult[] searchResults) {
            base.Channel.RefreshUserPrograms(userInfo, searchResults);
        }
        
        public void ReportApplicationError(WELDETEC.Soft32Updater.Shared.Util.OS_API.UserInformation userInfo, WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData.WCFAppException exception) {
            base.Channel.ReportApplicationError(userInfo, exception);
        }
        
        public WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData.WCFAppRelease GetLastAppRelease() {
            return base.Channel.GetLastAppRelease();
        }

        public WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData.WCFAppRelease GetLastAppRelease2(WELDETEC.Soft32Updater.Shared.Util.OS_API.UserInformation userInfo) {
            return base.Channel.GetLastAppRelease2(userInfo);
        }
        
        public string UpdateClientIdentifier(string oldIdentifier, string newIdentifier) {
            return base.Channel.UpdateClientIdentifier(oldIdentifier, newIdentifier);
        }
    }
}
