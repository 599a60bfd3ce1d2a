namespace WELDETEC.Soft32Updater.SearchFramework
{
    /// <summary>
    /// The manufacturer whose products the scan leaves out, and the names of its system
    /// applications that the scan keeps.
    /// </summary>
    public static class RuLocale
    {
        public static readonly string Microsoft = "Microsoft";
        public static readonly string System = "System";
        public static readonly string TecnologyWindowsUpdatePackage = "Windows Update Package";
        public static readonly string LanguageInterfacePackMicrosoft = "Microsoft Language Interface Pack";
        public static readonly string MicrosoftSecurityEssentials = "Microsoft Security Essentials";
    }
}
