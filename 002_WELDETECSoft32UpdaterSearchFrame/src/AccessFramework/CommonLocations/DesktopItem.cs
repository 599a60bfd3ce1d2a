namespace WELDETEC.Soft32Updater.AccessFramework.CommonLocations
{
    /// <summary>
    /// A program that a Desktop shortcut points at.
    /// </summary>
    public class DesktopItem
    {
        public DesktopItem(string exeLocation)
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
