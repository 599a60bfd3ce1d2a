using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace WELDETEC.Soft32Updater.Shared.Util.OS_API
{
    /// <summary>
    /// What the client identifier is made from: the machine's name, processors and network
    /// cards. Reading the cards can be slow, so the program starts it in the background.
    /// </summary>
    public static class HardwareInformation
    {
        private static readonly object padlock = new object();
        private static Thread loader;
        private static string description;

        public static void BeginLoadHardwareInformation()
        {
            lock (padlock)
            {
                if (loader == null && description == null)
                {
                    loader = new Thread(() => GetHardwareDescription()) { IsBackground = true };
                    loader.Start();
                }
            }
        }

        /// <summary>
        /// Waits for a load already begun, or loads now.
        /// </summary>
        public static string GetHardwareDescription()
        {
            lock (padlock)
            {
                if (description == null)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append(Environment.MachineName).Append('|').Append(Environment.ProcessorCount).Append('|');
                    builder.Append(Environment.Is64BitOperatingSystem).Append('|');
                    string[] addresses = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(i => i.GetPhysicalAddress().ToString())
                        .Where(a => a.Length > 0)
                        .OrderBy(a => a, StringComparer.Ordinal)
                        .ToArray();
                    builder.Append(string.Join(",", addresses));
                    description = builder.ToString();
                }
                return description;
            }
        }
    }
}
