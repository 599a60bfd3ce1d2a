using System;
using System.IO;
using WELDETEC.Soft32Updater.Shared.Util;

namespace WELDETEC.Soft32Updater.AccessFramework
{
    /// <summary>
    /// What the searchers' items check of the executable they point at.
    /// </summary>
    public static class ExecutableFile
    {
        /// <summary>
        /// True for an existing file with the .exe extension.
        /// </summary>
        public static bool Exists(string path)
        {
            return !string.IsNullOrEmpty(path)
                && string.Equals(Path.GetExtension(path), Utils.ExecutableExtension, StringComparison.InvariantCultureIgnoreCase)
                && File.Exists(path);
        }

        /// <summary>
        /// The executable's path at the start of a command line: the quoted part, or the text up
        /// to and with ".exe", or else the whole trimmed line.
        /// </summary>
        public static string FromCommandLine(string commandLine)
        {
            string line = (commandLine ?? string.Empty).Trim();
            if (line.StartsWith(Utils.DoubleQuotationSequence, StringComparison.Ordinal))
            {
                int end = line.IndexOf(Utils.DoubleQuotationSequence, 1, StringComparison.Ordinal);
                return end < 0 ? line.Substring(1) : line.Substring(1, end - 1);
            }
            int exe = line.IndexOf(Utils.ExecutableExtension, StringComparison.InvariantCultureIgnoreCase);
            return exe < 0 ? line : line.Substring(0, exe + Utils.ExecutableExtension.Length);
        }
    }
}
