/*
 * Reports whether the operating system is 64-bit, as Environment says.
 */
using System;

namespace WELDETEC.Soft32Updater.Shared.Util.OS_API
{
    public static class OsTargetPlatform
    {
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
