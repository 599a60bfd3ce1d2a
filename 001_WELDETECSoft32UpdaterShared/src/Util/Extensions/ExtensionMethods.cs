/*
 * Small extension helpers: a string's UTF-8 bytes, a SecureString copied out to a plain string,
 * and a TimeSpan phrased as English "ago" text.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace WELDETEC.Soft32Updater.Shared.Util.Extensions
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// The string's UTF-8 bytes.
        /// </summary>
        public static byte[] GetBytes(this string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }

        public static string ConvertToUnsecureString(this SecureString secureString)
        {
            if (secureString == null)
            {
                throw new ArgumentNullException("secureString");
            }
            IntPtr unmanaged = IntPtr.Zero;
            try
            {
                // The secret is copied into unmanaged memory only long enough to read it. The
                // finally block zeroes and frees that copy even when the read throws.
                unmanaged = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(unmanaged);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }

        /// <summary>
        /// The span in words, such as "3 hours ago", in its largest whole unit.
        /// </summary>
        public static string TimeAgo(this TimeSpan span)
        {
            // Thresholds are checked from the smallest unit up, so a negative or sub-minute span
            // gives "just now".
            if (span.TotalMinutes < 1)
            {
                return "just now";
            }
            if (span.TotalHours < 1)
            {
                return Count((int)span.TotalMinutes, "minute");
            }
            if (span.TotalDays < 1)
            {
                return Count((int)span.TotalHours, "hour");
            }
            if (span.TotalDays < 30)
            {
                return Count((int)span.TotalDays, "day");
            }
            // Months are 30-day blocks and years are 365-day blocks, both truncated: 45 days gives
            // "1 month ago" and 364 days gives "12 months ago".
            if (span.TotalDays < 365)
            {
                return Count((int)(span.TotalDays / 30), "month");
            }
            return Count((int)(span.TotalDays / 365), "year");
        }

        private static string Count(int count, string unit)
        {
            // Only a count of exactly 1 drops the plural s, as in "1 hour ago" and "2 hours ago".
            return count + " " + unit + (count == 1 ? string.Empty : "s") + " ago";
        }
    }
}
