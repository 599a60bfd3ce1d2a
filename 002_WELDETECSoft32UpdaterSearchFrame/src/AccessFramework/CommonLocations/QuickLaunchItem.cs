namespace WELDETEC.Soft32Updater.AccessFramework.CommonLocations
{
    /// <summary>
    /// A program that a QuickLaunch shortcut points at.
    /// </summary>
    public class QuickLaunchItem
    {
        public QuickLaunchItem(string exeLocation)
        {
            ExeLocation = exeLocation;
        }

        public string ExeLocation { get; private set; }

        public bool Validate()
        {
            return ExecutableFile.Exists(ExeLocation);
        }
    }
}
