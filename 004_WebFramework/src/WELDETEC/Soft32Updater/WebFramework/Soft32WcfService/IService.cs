using WELDETEC.Soft32Updater.Shared.Util.OS_API;
using System.CodeDom.Compiler;
using System.ServiceModel;
using WELDETEC.Soft32Updater.Shared.WCFData.MatchData;
using WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData;

namespace WELDETEC.Soft32Updater.WebFramework.Soft32WcfService {
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName="Soft32WcfService.IService")]
    public interface IService {
        
        [OperationContractAttribute(Action="http://tempuri.org/IService/ComputeSearchResults", ReplyAction="http://tempuri.org/IService/ComputeSearchResultsResponse")]
        WCFSearchResult[] ComputeSearchResults(WCFSearchResult[] searchResults);
        
        [OperationContractAttribute(Action = "http://tempuri.org/IService/ComputeSearchResultsC", ReplyAction = "http://tempuri.org/IService/ComputeSearchResultsCResponse")]
        byte[] ComputeSearchResultsC(byte[] searchResults);

        [OperationContractAttribute(Action="http://tempuri.org/IService/ReportDBMatch", ReplyAction="http://tempuri.org/IService/ReportDBMatchResponse")]
        string ReportDBMatch();
        
        [OperationContractAttribute(Action="http://tempuri.org/IService/GetProgramInfo", ReplyAction="http://tempuri.org/IService/GetProgramInfoResponse")]
        WCFSearchResult[] GetProgramInfo(UserInformation userInfo, WCFSearchResult[] searchResults);
        
        [OperationContractAttribute(IsOneWay=true, Action = "http://tempuri.org/IService/RefreshUserPrograms")]
        void RefreshUserPrograms(UserInformation userInfo, WCFSearchResult[] searchResults);
        
        [OperationContractAttribute(IsOneWay = true, Action = "http://tempuri.org/IService/ReportApplicationError")]
        void ReportApplicationError(UserInformation userInfo, WCFAppException exception);
        
        [OperationContractAttribute(Action="http://tempuri.org/IService/GetLastAppRelease", ReplyAction="http://tempuri.org/IService/GetLastAppReleaseResponse")]
        WCFAppRelease GetLastAppRelease();

        [OperationContractAttribute(Action = "http://tempuri.org/IService/GetLastAppRelease2", ReplyAction = "http://tempuri.org/IService/GetLastAppRelease2Response")]
        WCFAppRelease GetLastAppRelease2(UserInformation userInfo);
        
        [OperationContractAttribute(Action="http://tempuri.org/IService/UpdateClientIdentifier", ReplyAction="http://tempuri.org/IService/UpdateClientIdentifierResponse")]
        string UpdateClientIdentifier(string oldIdentifier, string newIdentifier);
    }
}
