using WELDETEC.Soft32Updater.Shared;
using WELDETEC.Soft32Updater.Shared.ApplicationData;
using WELDETEC.Soft32Updater.Shared.Response.Management;
using WELDETEC.Soft32Updater.Shared.Resource;
using WELDETEC.Soft32Updater.Shared.Util;
using WELDETEC.Soft32Updater.Shared.Util.CustomizedEventArgs;
using WELDETEC.Soft32Updater.Shared.Util.OS_API;
using WELDETEC.Soft32Updater.Shared.Util.OS_API.Windows.Library;
using WELDETEC.Soft32Updater.Shared.WCFData.MatchData;
using WELDETEC.Soft32Updater.WebFramework.Soft32WcfService;
using WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData;
using WELDETEC.Soft32Updater.Shared.Util.OS_API.Windows;

namespace WELDETEC.Soft32Updater.WebFramework {
    /// <summary>
    /// Values start at 1, so a zeroed field matches no member. Members after TimeoutOccurred take 3
    /// to 6 in declaration order.
    /// </summary>
    public enum WcfOperationState {
        OperationSucceeded = 1,
        TimeoutOccurred = 2,
        ServerTooBusy,
        ServiceNotFound,
        UnknownException,
        ServerInternalError
    }
}
