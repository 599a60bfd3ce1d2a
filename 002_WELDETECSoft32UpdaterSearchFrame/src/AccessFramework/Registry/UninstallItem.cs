/*
 * Adapts the raw strings read from an Uninstall registry entry to IProductInfo, so a searcher can
 * report the entry like any found product. The setters keep the text as given. The getters convert
 * it on each read through Utils.ConvertVersion. File versions and the MD5, which such an entry
 * does not supply, come back as null or empty.
 */
using System.Globalization;
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util;
using Version = WELDETEC.Soft32Updater.Shared.Search.Version;

namespace WELDETEC.Soft32Updater.AccessFramework.Registry
{
    /// <summary>
    /// A program's Uninstall entry, read as the product it describes. DisplayVersion gives the
    /// product version; the packed Version value (major, minor and build in hex), or else
    /// VersionMajor and VersionMinor, give its by-components form.
    /// </summary>
    public class UninstallItem : IProductInfo
    {
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string VersionMajor { get; set; }
        public string VersionMinor { get; set; }
        public string InstallPath { get; set; }
        public bool ProgramIsX64 { get; set; }

        public ItemPriority Priority { get; set; }

        public string ProductName
        {
            get { return DisplayName; }
        }

        public string ProductManufacturer
        {
            get { return Publisher; }
        }

        public Version ProductVersion
        {
            get { return Utils.ConvertVersion(DisplayVersion); }
        }

        public Version ProductVersionByComponents
        {
            get
            {
                uint packed;
                // Version must be a plain decimal number: no sign, space or hex. It is rewritten
                // as eight hex digits before the HexToDec conversion, so 16908291 becomes
                // "01020003". A zero, missing or unparsable value falls back to VersionMajor.
                if (uint.TryParse(Version, NumberStyles.None, CultureInfo.InvariantCulture, out packed) && packed != 0)
                {
                    return Utils.ConvertVersion(Utils.ConvertVersion(packed.ToString("X8", CultureInfo.InvariantCulture), ConversionType.HexToDec));
                }
                // A minor without a major gives null. A major alone gets minor 0, so "5" gives
                // 5.0.
                if (string.IsNullOrEmpty(VersionMajor))
                {
                    return null;
                }
                return Utils.ConvertVersion(VersionMajor + Utils.DotSequence + (string.IsNullOrEmpty(VersionMinor) ? "0" : VersionMinor));
            }
        }

        public Version FileVersion
        {
            get { return null; }
        }

        public Version FileVersionByComponents
        {
            get { return null; }
        }

        public string FileMD5
        {
            get { return string.Empty; }
        }

        public string InstallLocation
        {
            get { return InstallPath; }
        }

        public bool? IsX64
        {
            // Never null here, because ProgramIsX64 is a plain bool.
            get { return ProgramIsX64; }
        }

        public bool Validate()
        {
            // Only the display name is required; entries without any version still pass.
            return !string.IsNullOrEmpty(DisplayName);
        }
    }
}
