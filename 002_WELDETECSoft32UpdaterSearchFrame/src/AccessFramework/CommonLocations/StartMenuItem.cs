using WELDETEC.Soft32Updater.Shared.Util;

namespace WELDETEC.Soft32Updater.AccessFramework.CommonLocations
{
    /// <summary>
    /// A Start Menu shortcut and the program it points at.
    /// </summary>
    public class StartMenuItem
    {
        public StartMenuItem(string shortcutPath)
        {
            ShortcutPath = shortcutPath;
            ExeLocation = Utils.GetShortcutTarget(shortcutPath);
        }

        public string ShortcutPath { get; private set; }

        public string ExeLocation { get; private set; }

        public bool Validate()
        {
            return ExecutableFile.Exists(ExeLocation);
        }
    }
}
