/*
 * Builds a product record for one executable from its version resource, its MD5 hash, its folder
 * and its PE header. GetExeVersionInfo is the only way to fill one from outside, because every
 * property except Priority has a private setter; the searcher then sets Priority and calls
 * Validate to decide whether to report the program. Versions are kept twice: parsed from the
 * resource's version strings and built from its numeric fields.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using WELDETEC.Soft32Updater.Shared.Util;

namespace WELDETEC.Soft32Updater.Shared.Search
{
    /// <summary>
    /// A program read from the version resource of its executable.
    /// </summary>
    public class ExeVersionInfo : IProductInfo
    {
        /// <summary>
        /// Stands for a version component the source does not give.
        /// </summary>
        public static readonly string EmptyVersionComponentReplacement = "0";

        /// <summary>
        /// The COFF machine values for x64 and ARM64 in the PE standard; any other machine type,
        /// such as x86, makes ReadIsX64 return false.
        /// </summary>
        private const ushort MachineAmd64 = 0x8664;
        private const ushort MachineArm64 = 0xAA64;

        public ItemPriority Priority { get; set; }
        public string ProductName { get; private set; }
        public string ProductManufacturer { get; private set; }
        /// <summary>
        /// The string-based versions come from the resource's text fields and can differ from the
        /// ByComponents ones built from the numeric fields, so both are kept.
        /// </summary>
        public Version FileVersion { get; private set; }
        public Version FileVersionByComponents { get; private set; }
        public Version ProductVersion { get; private set; }
        public Version ProductVersionByComponents { get; private set; }
        public string FileMD5 { get; private set; }
        public string InstallLocation { get; private set; }
        public bool? IsX64 { get; private set; }

        /// <summary>
        /// Reads the executable's version resource; null when there is no such file.
        /// </summary>
        public static ExeVersionInfo GetExeVersionInfo(string exePath)
        {
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                return null;
            }
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(exePath);
            ExeVersionInfo result = new ExeVersionInfo();
            result.ProductName = info.ProductName;
            result.ProductManufacturer = info.CompanyName;
            result.FileVersion = Utils.ConvertVersion(info.FileVersion);
            result.ProductVersion = Utils.ConvertVersion(info.ProductVersion);
            result.FileVersionByComponents = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            result.ProductVersionByComponents = new Version(info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart, info.ProductPrivatePart);
            result.FileMD5 = Utils.GetMD5Hash(exePath);
            result.InstallLocation = Path.GetDirectoryName(exePath);
            result.IsX64 = ReadIsX64(exePath);
            return result;
        }

        /// <summary>
        /// A program is worth reporting when it has a name and a version.
        /// </summary>
        public bool Validate()
        {
            // Any one non-empty version of the four is enough. For example, a product named "Foo"
            // whose only non-empty version is ProductVersionByComponents still passes.
            return !string.IsNullOrEmpty(ProductName)
                && !(Version.VersionIsEmpty(FileVersion) && Version.VersionIsEmpty(FileVersionByComponents)
                     && Version.VersionIsEmpty(ProductVersion) && Version.VersionIsEmpty(ProductVersionByComponents));
        }

        /// <summary>
        /// Reads the machine type from the PE header; null when the file is no PE image.
        /// </summary>
        private static bool? ReadIsX64(string exePath)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(exePath)))
                {
                    // The PE format stores the offset of the PE header as a 32-bit value at 0x3C.
                    reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                    reader.BaseStream.Seek(reader.ReadInt32(), SeekOrigin.Begin);
                    // 0x00004550 is the "PE\0\0" signature read as a little-endian integer; a file
                    // without it is not a PE image.
                    if (reader.ReadUInt32() != 0x00004550)
                    {
                        return null;
                    }
                    // The machine field directly follows the signature in the COFF header.
                    ushort machine = reader.ReadUInt16();
                    return machine == MachineAmd64 || machine == MachineArm64;
                }
            }
            catch (IOException)
            {
                return null;
            }
        }

        public override string ToString()
        {
            // The invariant culture keeps the text the same on every locale; null parts print as
            // empty.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", ProductManufacturer, ProductName, FileVersion);
        }
    }
}
