/*
 * Outcome states are numbered from one, so zero matches no member.
 */
namespace WELDETEC.Soft32Updater.WebFramework {
    public enum WcfOperationState {
        OperationSucceeded = 1,
        TimeoutOccurred = 2,
        /// <summary>
        /// ServerTooBusy through ServerInternalError implicitly take the values 3 to 6.
        /// </summary>
        ServerTooBusy,
        ServiceNotFound,
        UnknownException,
        ServerInternalError
    }
}
