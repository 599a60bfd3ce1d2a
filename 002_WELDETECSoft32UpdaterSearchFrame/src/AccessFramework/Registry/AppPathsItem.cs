namespace WELDETEC.Soft32Updater.AccessFramework.Registry
{
    /// <summary>
    /// An App Paths entry: its default value names the executable, Path its folder.
    /// </summary>
    public class AppPathsItem
    {
        private string defaultExeLocation;

        public string DefaultExeLocation
        {
            get { return defaultExeLocation; }
            set { defaultExeLocation = ExecutableFile.FromCommandLine(value); }
        }

        public string Path { get; set; }

        public bool Validate()
        {
            return ExecutableFile.Exists(DefaultExeLocation);
        }
    }
}
