/*
 * Holds four read-only strings, set once from n.bm when the class is first used; the field names
 * mark them as header names and a header namespace.
 */
namespace WELDETEC.Soft32Updater.Shared.WCFData.ApplicationData
{
    public static class WCFUtil
    {
        public static readonly string UsernameHeaderName;
        public static readonly string PasswordHeaderName;
        public static readonly string IsInternalTestHeaderName;
        public static readonly string HeaderNamespace;

        /// <summary>
        /// static readonly, not const, so callers read the values at run time after this
        /// constructor has run.
        /// </summary>
        static WCFUtil()
        {
            UsernameHeaderName = n.bm(-1505848694);
            PasswordHeaderName = n.bm(-1505848681);
            IsInternalTestHeaderName = n.bm(-1505848644);
            HeaderNamespace = n.bm(-1505848631);
        }
    }
}
