/*
 * Extracts a shortcut's target by walking the shell link binary layout by hand. It reads the fixed
 * header, then the optional target ID list, link info and string data in that order, skipping each
 * by its own size field. ReadString decodes the NUL-terminated paths inside link info. A read past
 * the end of the data throws an ArgumentException and is caught, so a truncated file gives an
 * empty string instead of an exception.
 */
using System;
using System.IO;
using System.Text;

namespace WELDETEC.Soft32Updater.Shared.Util.IO
{
    public static class IOUtils
    {
        /// <summary>
        /// 0x4C is both the header's length and the value its first four bytes must hold. One
        /// constant therefore checks the signature and marks where the optional parts begin, with
        /// LinkFlags at offset 0x14.
        /// </summary>
        private const int HeaderSize = 0x4C;
        private const int HasLinkTargetIdList = 0x01;
        private const int HasLinkInfo = 0x02;
        private const int HasName = 0x04;
        private const int HasRelativePath = 0x08;
        private const int IsUnicode = 0x80;
        private const int VolumeIdAndLocalBasePath = 0x01;

        /// <summary>
        /// Reads the target path out of a Windows shortcut (.lnk, the shell link binary format):
        /// the local path of its link info, or else its relative path, taken from the shortcut's
        /// folder. Gives an empty string for a file that is no readable shortcut.
        /// </summary>
        public static string GetShortcutTargetFromShellLink(string lnkFile)
        {
            try
            {
                byte[] data = File.ReadAllBytes(lnkFile);
                if (data.Length < HeaderSize || BitConverter.ToInt32(data, 0) != HeaderSize)
                {
                    return string.Empty;
                }
                int flags = BitConverter.ToInt32(data, 0x14);
                int position = HeaderSize;
                if ((flags & HasLinkTargetIdList) != 0)
                {
                    // The ID list starts with a 2-byte size that does not count itself, hence the
                    // extra 2.
                    position += 2 + BitConverter.ToUInt16(data, position);
                }
                if ((flags & HasLinkInfo) != 0)
                {
                    int linkInfo = position;
                    // Link info starts with its total size. Position moves past it now, so the
                    // string-data branch below still runs when link info has no local path.
                    position += BitConverter.ToInt32(data, linkInfo);
                    int linkInfoHeaderSize = BitConverter.ToInt32(data, linkInfo + 4);
                    int linkInfoFlags = BitConverter.ToInt32(data, linkInfo + 8);
                    if ((linkInfoFlags & VolumeIdAndLocalBasePath) != 0)
                    {
                        // A link info header of at least 0x24 bytes carries Unicode offsets at
                        // 0x1C and 0x20. Smaller headers have only the ANSI offsets at 0x10 and
                        // 0x18. Either way, the result is the base path followed by the suffix.
                        if (linkInfoHeaderSize >= 0x24)
                        {
                            return ReadString(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 0x1C), true)
                                + ReadString(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 0x20), true);
                        }
                        return ReadString(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 0x10), false)
                            + ReadString(data, linkInfo + BitConverter.ToInt32(data, linkInfo + 0x18), false);
                    }
                }
                if ((flags & HasRelativePath) != 0)
                {
                    int charSize = (flags & IsUnicode) != 0 ? 2 : 1;
                    if ((flags & HasName) != 0)
                    {
                        // String-data lengths count characters, not bytes: a Unicode name of 5
                        // characters is skipped as 2 + 10 bytes, and the relative path follows it.
                        position += 2 + BitConverter.ToUInt16(data, position) * charSize;
                    }
                    int length = BitConverter.ToUInt16(data, position) * charSize;
                    Encoding encoding = charSize == 2 ? Encoding.Unicode : Encoding.Default;
                    string relativePath = encoding.GetString(data, position + 2, length);
                    // Resolved against the shortcut's folder, so C:\Links\a.lnk holding
                    // ..\Tools\x.exe gives C:\Tools\x.exe.
                    return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(lnkFile)), relativePath));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException || ex is NotSupportedException)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// A NUL-terminated string at offset, of 2-byte characters when unicode.
        /// </summary>
        private static string ReadString(byte[] data, int offset, bool unicode)
        {
            int end = offset;
            int charSize = unicode ? 2 : 1;
            // Stops at the terminator or the array's end. A Unicode terminator needs both bytes to
            // be zero, so "A" (41 00) does not end the string.
            while (end + charSize <= data.Length && (data[end] != 0 || (unicode && data[end + 1] != 0)))
            {
                end += charSize;
            }
            return (unicode ? Encoding.Unicode : Encoding.Default).GetString(data, offset, end - offset);
        }
    }
}
