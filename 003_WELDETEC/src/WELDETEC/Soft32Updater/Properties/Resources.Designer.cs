namespace WELDETEC.Soft32Updater.Properties {
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resources {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    resourceMan = new ResourceManager("WELDETEC.Soft32Updater.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// The version shown when the program's own version can't be read: 0.2.0.0.
        /// </summary>
        internal static string ApplicationSettings_LoadWindowProperties_0_2_0_0 {
            get {
                return ResourceManager.GetString("ApplicationSettings_LoadWindowProperties_0_2_0_0", Culture);
            }
        }
    }
}
