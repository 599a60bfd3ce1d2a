/*
 * Tests version parsing and comparison, the hex and decimal version conversions, installer name
 * matching, reading version data from the test program's own file, and reading a shortcut's target
 * from a link file built by WriteShortcut.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util;
using Xunit;
using Version = WELDETEC.Soft32Updater.Shared.Search.Version;

public class VersionTests
{
    private static Version V(string text) => MatchResultsTests.V(text);

    [Fact]
    public void ParseCompareAndHighest()
    {
        Assert.Equal("1.2.10", V(" 1.2.10 ").ToString());
        Assert.False(Version.TryParse("1.a", out _));
        Assert.False(Version.TryParse("", out _));
        // Components compare as numbers, so 2 is below 10, and a missing component counts as zero,
        // so 1.2 is neither below nor above 1.2.0.
        Assert.True(V("1.2") < V("1.10"));
        Assert.False(V("1.2") < V("1.2.0"));
        Assert.False(V("1.2") > V("1.2.0"));
        // null sorts below any version and two nulls are unordered; GetHighestVersion skips nulls
        // and gives null when every entry is null.
        Assert.True(null < V("0.1"));
        Assert.True(V("0.1") > null);
        Assert.False((Version)null > null);
        Assert.Equal("3.1", Version.GetHighestVersion(new[] { null, V("3.1"), V("2.9.9") }).ToString());
        Assert.Null(Version.GetHighestVersion(new Version[] { null, null }));
        Assert.True(Version.VersionIsEmpty(V("0.0.0")));
        Assert.Equal(string.Empty, Version.GetStringValue(null));
    }

    [Fact]
    public void ConvertVersionForms()
    {
        Assert.Equal("1.2.3", Utils.ConvertVersion("1,2_3").ToString());
        Assert.Equal("1.2.3.0", Utils.ConvertVersion("01020003", ConversionType.HexToDec));
        Assert.Equal("0.0.255.0", Utils.ConvertVersion("ff", ConversionType.HexToDec));
        // The reverse writes the parts as two, two and four hex digits plus a 0, filling missing
        // parts with zeros; 256 needs three hex digits and throws.
        Assert.Equal("0A.02.0003.0", Utils.ConvertVersion("10.2.3", ConversionType.DecToHex));
        Assert.Equal("0A.00.0000.0", Utils.ConvertVersion("10", ConversionType.DecToHex));
        Assert.Throws<ArgumentException>(() => Utils.ConvertVersion("256.1", ConversionType.DecToHex));
    }

    [Fact]
    public void InstallerAndUninstallerNames()
    {
        Assert.True(Utils.StringMatchesCommonInstallerName("Setup"));
        Assert.False(Utils.StringMatchesCommonUninstallerName("Setup"));
        Assert.True(Utils.StringMatchesCommonUninstallerName("uninst"));
        Assert.False(Utils.StringMatchesCommonInstallerName("uninst"));
    }

    [Fact]
    public void ExeVersionInfoReadsARealExecutable()
    {
        string exe = Assembly.GetEntryAssembly().Location;
        var info = ExeVersionInfo.GetExeVersionInfo(exe);

        Assert.Equal("Updater Tests", info.ProductName);
        Assert.Equal("WELDETEC Tests", info.ProductManufacturer);
        Assert.Equal("2.5.1.7", info.FileVersion.ToString());
        Assert.Equal("2.5.1.7", info.FileVersionByComponents.ToString());
        Assert.Equal("2.5.1.7", info.ProductVersion.ToString());
        Assert.Equal(Path.GetDirectoryName(exe), info.InstallLocation);
        Assert.False(info.IsX64);
        using (var md5 = MD5.Create())
            Assert.Equal(string.Concat(md5.ComputeHash(File.ReadAllBytes(exe)).Select(b => b.ToString("X2"))), info.FileMD5);
        Assert.True(info.Validate());
        Assert.Null(ExeVersionInfo.GetExeVersionInfo(exe + ".missing"));
    }

    /// <summary>
    /// A shell link with a header and a link info whose local base path is the target.
    /// </summary>
    internal static void WriteShortcut(string lnkPath, string target)
    {
        // Two trailing NULs end the base path, and the suffix offset below points at the second
        // one, so the path suffix is empty.
        byte[] path = Encoding.Default.GetBytes(target + "\0\0");
        var link = new BinaryWriter(File.Create(lnkPath));
        // Each int takes four little-endian bytes, so this size, the 16 zero bytes and the flags
        // take 24 bytes, and the padding fills the header to 76, which is 0x4C.
        link.Write(0x4C);
        link.Write(new byte[16]);
        link.Write(0x02);
        link.Write(new byte[76 - 24]);
        const int linkInfoHeader = 0x1C, volumeId = 0x10;
        // The seven ints from this size field to the suffix offset take 28 bytes, which is
        // linkInfoHeader. The four ints of the volume block take 16, which is volumeId, and the
        // path follows at their sum.
        link.Write(linkInfoHeader + volumeId + path.Length);
        link.Write(linkInfoHeader);
        link.Write(0x01);
        link.Write(linkInfoHeader);
        link.Write(linkInfoHeader + volumeId);
        link.Write(0);
        link.Write(linkInfoHeader + volumeId + path.Length - 1);
        link.Write(volumeId);
        link.Write(3);
        link.Write(0);
        link.Write(volumeId);
        link.Write(path);
        link.Write((ushort)0);
        link.Close();
    }

    [Fact]
    public void ShortcutTargetIsReadFromTheLinkFile()
    {
        string lnk = Path.Combine(Path.GetTempPath(), "updater-test.lnk");
        string exe = Assembly.GetEntryAssembly().Location;
        WriteShortcut(lnk, exe);
        Assert.Equal(exe, Utils.GetShortcutTarget(lnk));

        File.WriteAllText(lnk, "not a shortcut");
        // A file that is not a shell link gives an empty string instead of an exception.
        Assert.Equal(string.Empty, Utils.GetShortcutTarget(lnk));
        File.Delete(lnk);
    }
}
