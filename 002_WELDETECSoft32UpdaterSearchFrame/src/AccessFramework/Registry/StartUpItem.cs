namespace WELDETEC.Soft32Updater.AccessFramework.Registry
{
    /// <summary>
    /// A Run or RunOnce entry. The entry holds a command line; ExeLocation keeps the executable's
    /// path from it.
    /// </summary>
    public class StartUpItem
    {
        private string exeLocation;

        public string ExeLocation
        {
            get { return exeLocation; }
            set { exeLocation = ExecutableFile.FromCommandLine(value); }
        }

        public bool Validate()
        {
            return ExecutableFile.Exists(ExeLocation);
        }
    }
}
