// Stand-in for Windows Script Host's COM library (IWshRuntimeLibrary), which does not exist off
// Windows. It holds only the members Utils.ResolveShortcutLink calls. There is no shell here to
// resolve a shortcut, so CreateShortcut gives a shortcut with no target, and the caller returns
// an empty path; IOUtils.GetShortcutTargetFromShellLink reads the .lnk file before this is reached.
namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; }
    }

    public interface WshShell
    {
        object CreateShortcut(string pathLink);
    }

    public class WshShellClass : WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut();
        }

        private class Shortcut : IWshShortcut
        {
            public string TargetPath
            {
                get { return string.Empty; }
            }
        }
    }
}
