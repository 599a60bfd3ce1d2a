/*
 * Holds static helpers for the updater: converting version strings between dotted decimal and
 * packed hex, cleaning manufacturer, product and version text with regex passes and lookup tables,
 * BinaryFormatter serialization with GZip compression, MD5 hashing, and registering a program to
 * run at Windows startup. The static constructor fills the lookup tables, and the name normalizers
 * depend on those entries. Adding or removing a startup entry also rewrites the selected and
 * deselected task lists under the updater's uninstall key. Shortcut targets come from the
 * shell-link helper first, with the Windows Script Host as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using WELDETEC.Soft32Updater.Shared.Registry;
using WELDETEC.Soft32Updater.Shared.Registry.SpecialLocations;
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util.Extensions;
using IWshRuntimeLibrary;
using RegKey = Microsoft.Win32.RegistryKey;

namespace WELDETEC.Soft32Updater.Shared.Util
{
  public static class Utils
  {
    /// <summary>
    /// The only delimiter used to split words in the installer-name and normalization methods; it
    /// is also an entry in both removal tables.
    /// </summary>
    public static readonly char SpaceSequence = ' ';
    public static readonly string SpaceSequenceStr = SpaceSequence.ToString();
    public static readonly string DoubleQuotationSequence = "\"";
    public static readonly string DotSequence = ".";
    public static readonly string ExecutableExtension = ".exe";
    public static readonly string LinkExtension = ".lnk";
    private const string SepparatorSequence = "";
    /// <summary>
    /// Fixed-width "00" and "0000" placeholders that ConvertDecVersionToHexString puts in place of
    /// missing minor and build parts, so every hex field keeps its width.
    /// </summary>
    private static readonly string ZeroSequence2 = string.Empty.PadLeft(2, '0');
    private static readonly string ZeroSequence4 = string.Empty.PadLeft(4, '0');
    /// <summary>
    /// ExpWhiteSpaLeftQuot matches optional whitespace and then a double quote. ExpQuotRightPhrase
    /// matches a double quote and then optional whitespace. The normalizers remove only the first
    /// match of each.
    /// </summary>
    private static readonly string ExpWhiteSpaLeftQuot = @"(\s*)""";
    private static readonly string ExpQuotRightPhrase = @"""\s*";
    private static readonly string ExpVersionSequence = "";
    private static readonly string ExpProgramInstallDirSequence = "";
    private static readonly string ExpVersion = "";
    private static readonly string ExpOneComponentVersion = "";
    private static readonly string ExpVersionBuildSequence = "";
    private static readonly string ExpVersionBuildSequencePart = "";
    private static readonly string ExpTrailingCopyrightSequence = "";
    private static readonly string ExpWordWithDot = "";
    private static readonly string ExpIpPort = "";
    public static readonly string WordSepparatorRegExpression = "[ ]{1,1}";
    /// <summary>
    /// Four-part dotted template. The hex/dec converters always fill the fourth part with
    /// ExeVersionInfo.EmptyVersionComponentReplacement.
    /// </summary>
    public static readonly string VersionFormat = "{0}.{1}.{2}.{3}";
    /// <summary>
    /// These dictionaries serve only as case-insensitive sets. Every value added is null, and only
    /// ContainsKey is ever used on them.
    /// </summary>
    private static readonly Dictionary<string, object> InstallersNames = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
    private static readonly Dictionary<string, object> InstallerNameSubstrings = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
    private static readonly string ExprVsToolsCopyright = "";
    private static readonly string ExpTrailingYearSequence = "";
    private static readonly string ExpTrailingYearSequenceMaybeParenthesized = "";
    private static readonly string ExpTrailingYearCommaSequence = "";
    private static readonly string ExpTrailingYearTrailingCommaSequence = "";
    private static readonly Dictionary<string, object> WordsToRemoveFromManufacturer = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
    private static readonly Dictionary<char, object> ManufacturerTrailingCharactersToRemove = new Dictionary<char, object>();
    /// <summary>
    /// Characters that NormalizeVersionDelimiters replaces with '.', applied in list order.
    /// </summary>
    private static readonly List<char> VersionDelimitersToNormalize = new List<char>();

    /// <summary>
    /// Dictionary.Add throws on a duplicate key, and keys compare case-insensitively. An entry that
    /// differs from an existing one only by case would therefore fail the type initializer and make
    /// every Utils member unusable.
    /// </summary>
    static Utils()
    {
      InstallersNames.Add("setup", null);
      InstallersNames.Add("setu", null);
      InstallersNames.Add("set_up", null);
      InstallersNames.Add("set-up", null);
      InstallersNames.Add("set-u", null);
      InstallersNames.Add("inst", null);
      InstallersNames.Add("install", null);
      InstallerNameSubstrings.Add("uninst", null);
      InstallerNameSubstrings.Add("directx", null);
      WordsToRemoveFromManufacturer.Add("incorporated", null);
      WordsToRemoveFromManufacturer.Add("incoporated", null);
      WordsToRemoveFromManufacturer.Add("incporated", null);
      WordsToRemoveFromManufacturer.Add("incorpated", null);
      WordsToRemoveFromManufacturer.Add("corporation", null);
      WordsToRemoveFromManufacturer.Add("corporaton", null);
      WordsToRemoveFromManufacturer.Add("incorp", null);
      WordsToRemoveFromManufacturer.Add("inc", null);
      WordsToRemoveFromManufacturer.Add("corp", null);
      WordsToRemoveFromManufacturer.Add("limited", null);
      WordsToRemoveFromManufacturer.Add("ltd", null);
      WordsToRemoveFromManufacturer.Add("ltdsoftware", null);
      WordsToRemoveFromManufacturer.Add("ltdsoft", null);
      WordsToRemoveFromManufacturer.Add("software", null);
      WordsToRemoveFromManufacturer.Add("soft", null);
      WordsToRemoveFromManufacturer.Add("sftwr", null);
      WordsToRemoveFromManufacturer.Add("kft", null);
      WordsToRemoveFromManufacturer.Add("zrt", null);
      WordsToRemoveFromManufacturer.Add("labs", null);
      WordsToRemoveFromManufacturer.Add("assoc", null);
      WordsToRemoveFromManufacturer.Add("www", null);
      WordsToRemoveFromManufacturer.Add("com", null);
      WordsToRemoveFromManufacturer.Add("net", null);
      WordsToRemoveFromManufacturer.Add("dot", null);
      WordsToRemoveFromManufacturer.Add("webstore", null);
      WordsToRemoveFromManufacturer.Add("files", null);
      WordsToRemoveFromManufacturer.Add(SpaceSequenceStr, null);
      ManufacturerTrailingCharactersToRemove.Add('.', null);
      ManufacturerTrailingCharactersToRemove.Add(',', null);
      ManufacturerTrailingCharactersToRemove.Add('(', null);
      ManufacturerTrailingCharactersToRemove.Add(';', null);
      ManufacturerTrailingCharactersToRemove.Add('{', null);
      ManufacturerTrailingCharactersToRemove.Add('-', null);
      ManufacturerTrailingCharactersToRemove.Add('_', null);
      ManufacturerTrailingCharactersToRemove.Add('\\', null);
      ManufacturerTrailingCharactersToRemove.Add('/', null);
      ManufacturerTrailingCharactersToRemove.Add(SpaceSequence, null);
      VersionDelimitersToNormalize.Add(',');
      VersionDelimitersToNormalize.Add('_');
    }

    /// <summary>
    /// Returns null for null or empty input. Otherwise commas and underscores become dots before
    /// parsing. The boolean from TryParse is not checked, so the result is whatever TryParse leaves
    /// in its out parameter.
    /// </summary>
    public static Search.Version ConvertVersion(string value)
    {
      if (string.IsNullOrEmpty(value))
      {
        return null;
      }
      value = ConvertVersion(value, ConversionType.NormalizeVersionDelimiters);
      Search.Version version;
      Search.Version.TryParse(value, out version);
      return version;
    }

    /// <summary>
    /// Empty input returns string.Empty before the switch, so even an unhandled conversion type
    /// throws NotImplementedException only for non-empty values.
    /// </summary>
    public static string ConvertVersion(string value, ConversionType conversionType)
    {
      if (string.IsNullOrEmpty(value))
      {
        return string.Empty;
      }
      switch (conversionType)
      {
        case ConversionType.HexToDec:
        {
          return ConvertHexVersionToDecString(value);
        }
        case ConversionType.DecToHex:
        {
          return ConvertDecVersionToHexString(value);
        }
        case ConversionType.NormalizeVersionDelimiters:
        {
          // Each delimiter is replaced in turn. For "2_0,1", the ',' pass gives "2_0.1" and the
          // '_' pass then gives "2.0.1".
          return VersionDelimitersToNormalize.Aggregate(value, (s, c) => s.Replace(c, '.'));
        }
      }
      throw new NotImplementedException(string.Format("ConversionType '{0}' not implemented.", conversionType));
    }

    /// <summary>
    /// Uses the shell-link helper first. If it returns null or empty, falls back to the Script
    /// Host, which returns only targets ending in ".exe"; otherwise the fallback yields an empty
    /// string.
    /// </summary>
    public static string GetShortcutTarget(string lnkFile)
    {
      string targetPath = IO.IOUtils.GetShortcutTargetFromShellLink(lnkFile);
      if (!string.IsNullOrEmpty(targetPath))
      {
        return targetPath;
      }
      return ResolveShortcutLink(lnkFile);
    }

    /// <summary>
    /// Compares the whole name as an exact, case-insensitive key. "Uninst" gives true, while
    /// "uninst.exe" or "Uninstall" gives false.
    /// </summary>
    public static bool StringMatchesCommonUninstallerName(string name)
    {
      if (string.IsNullOrEmpty(name))
      {
        return false;
      }
      return InstallerNameSubstrings.ContainsKey(name);
    }

    /// <summary>
    /// Splits on single spaces and returns true if any token exactly matches a table key, ignoring
    /// case. "Program Setup" gives true; "setup.exe" gives false because the token is "setup.exe".
    /// Empty tokens from double spaces never match.
    /// </summary>
    public static bool StringMatchesCommonInstallerName(string name)
    {
      if (!string.IsNullOrEmpty(name))
      {
        return name.Split(new char[] { SpaceSequence }).Any(s => InstallersNames.ContainsKey(s));
      }
      return false;
    }

    /// <summary>
    /// Writes one line per public property of classType, with each value converted by
    /// Convert.ToString in the invariant culture; a null property value becomes an empty string.
    /// Returns empty when either argument is null or the object is not an instance of classType.
    /// </summary>
    public static string GetClassToString(Type classType, object classObject)
    {
      if (classType == null || classObject == null)
      {
        return string.Empty;
      }
      if (!classType.IsAssignableFrom(classObject.GetType()))
      {
        return string.Empty;
      }
      StringBuilder builder = new StringBuilder();
      foreach (PropertyInfo property in classType.GetProperties())
      {
        string value = Convert.ToString(property.GetValue(classObject, null), CultureInfo.InvariantCulture);
        builder.Append(property.Name).Append(SepparatorSequence).Append(value).Append(Environment.NewLine);
      }
      return builder.ToString();
    }

    public static string GetManufacturerFromCopyright(string copyright)
    {
      if (!string.IsNullOrEmpty(copyright))
      {
        copyright = Regex.Replace(copyright, ExprVsToolsCopyright, string.Empty);
        copyright = Regex.Replace(copyright, ExpTrailingYearSequence, string.Empty);
        copyright = Regex.Replace(copyright, ExpTrailingYearSequenceMaybeParenthesized, string.Empty);
        copyright = Regex.Replace(copyright, ExpTrailingYearCommaSequence, string.Empty);
        copyright = Regex.Replace(copyright, ExpTrailingYearTrailingCommaSequence, string.Empty);
        bool found = false;
        int start = -1;
        int end = -1;
        // start records the first alphanumeric position. end moves forward only on later
        // alphanumerics, so it stays -1 when there is just one.
        for (int i = 0; i < copyright.Length; i++)
        {
          if (char.IsNumber(copyright[i]) || char.IsLetter(copyright[i]))
          {
            if (!found)
            {
              found = true;
              start = i;
            }
            else
            {
              end = i;
            }
          }
        }
        // A string with exactly one letter or digit, such as "(c)", leaves end at -1 and becomes
        // empty instead of returning that single character.
        if ((start > -1) && (end > -1))
        {
          copyright = copyright.Substring(start, end - start + 1);
          copyright = copyright.Trim();
        }
        else
        {
          copyright = string.Empty;
        }
      }
      return copyright;
    }

    /// <summary>
    /// Removes the first quote-with-whitespace on each side, drops words whose letters-only form is
    /// in WordsToRemoveFromManufacturer, and then cuts trailing punctuation and spaces. For "Acme
    /// Software Ltd.", the word filter keeps only "Acme ", and the trailing cut gives "Acme".
    /// </summary>
    public static string NormalizeManufacturer(string manufacturer)
    {
      if (!string.IsNullOrEmpty(manufacturer))
      {
        Match quote = Regex.Match(manufacturer, ExpWhiteSpaLeftQuot);
        if (quote.Success)
        {
          manufacturer = manufacturer.Remove(quote.Index, quote.Length);
        }
        quote = Regex.Match(manufacturer, ExpQuotRightPhrase);
        if (quote.Success)
        {
          manufacturer = manufacturer.Remove(quote.Index, quote.Length);
        }
        manufacturer = Regex.Replace(manufacturer, ExpTrailingCopyrightSequence, string.Empty);
        string[] words = manufacturer.Split(new char[] { SpaceSequence }, StringSplitOptions.RemoveEmptyEntries);
        StringBuilder builder = new StringBuilder();
        foreach (string word in words)
        {
          // Only letters are compared. "Corp.," checks as "Corp" and is removed. A digits-only
          // word checks as the empty string, which is not in the table, so that word is kept.
          string wordToCheck = string.Empty;
          foreach (char c in word)
          {
            if (char.IsLetter(c))
            {
              wordToCheck += c;
            }
          }
          if (!WordsToRemoveFromManufacturer.ContainsKey(wordToCheck))
          {
            // Each kept word gets a trailing space. The trailing-character loop below removes the
            // last one, because a space is in ManufacturerTrailingCharactersToRemove.
            builder.Append(word).Append(SpaceSequence);
          }
        }
        manufacturer = builder.ToString();
        manufacturer = Regex.Replace(manufacturer, ExpWordWithDot, string.Empty);
        // Scans backwards while characters are in the trailing set. For "Acme, ", end stops just
        // after 'e', and the substring is "Acme".
        int end = manufacturer.Length;
        for (int i = manufacturer.Length - 1; i >= 0; i--)
        {
          if (!ManufacturerTrailingCharactersToRemove.ContainsKey(manufacturer[i]))
          {
            break;
          }
          end = i;
        }
        if (end < manufacturer.Length)
        {
          manufacturer = manufacturer.Substring(0, end);
        }
        // Only leading spaces are trimmed here; any other leading punctuation stays.
        return manufacturer.TrimStart(new char[] { SpaceSequence });
      }
      // Unlike GetManufacturerFromCopyright, a null input returns string.Empty here rather than
      // null.
      return string.Empty;
    }

    /// <summary>
    /// Applies the same quote removal, runs the regex removals, cuts trailing characters from the
    /// manufacturer set, and finally collapses runs of spaces. No words are dropped. For "My  App -
    /// ", the trailing cut gives "My  App" and the collapse gives "My App".
    /// </summary>
    public static string NormalizeProgramName(string productName)
    {
      if (!string.IsNullOrEmpty(productName))
      {
        Match quote = Regex.Match(productName, ExpWhiteSpaLeftQuot);
        if (quote.Success)
        {
          productName = productName.Remove(quote.Index, quote.Length);
        }
        quote = Regex.Match(productName, ExpQuotRightPhrase);
        if (quote.Success)
        {
          productName = productName.Remove(quote.Index, quote.Length);
        }
        productName = Regex.Replace(productName, ExpVersionSequence, string.Empty);
        productName = Regex.Replace(productName, ExpProgramInstallDirSequence, string.Empty);
        productName = Regex.Replace(productName, ExpVersionBuildSequence, string.Empty);
        productName = Regex.Replace(productName, ExpTrailingCopyrightSequence, string.Empty);
        productName = Regex.Replace(productName, ExpWordWithDot, string.Empty);
        int end = productName.Length;
        for (int i = productName.Length - 1; i >= 0; i--)
        {
          if (!ManufacturerTrailingCharactersToRemove.ContainsKey(productName[i]))
          {
            break;
          }
          end = i;
        }
        if (end < productName.Length)
        {
          productName = productName.Substring(0, end);
        }
        // Splitting with RemoveEmptyEntries and rejoining with one space collapses internal runs
        // of spaces and removes any leading spaces.
        string[] words = productName.Split(new char[] { SpaceSequence }, StringSplitOptions.RemoveEmptyEntries);
        productName = string.Join(SpaceSequenceStr, words);
        return productName;
      }
      return string.Empty;
    }

    /// <summary>
    /// Extracts and removes the build part first, so it cannot be taken for the main version. It
    /// then takes the first full version match, falling back to a one-component match only when
    /// allowed. Search.Version.MergeVersionWithBuild combines the two, even when either is empty.
    /// Null or empty input is returned unchanged.
    /// </summary>
    public static string NormalizeVersion(string productVersion, bool allowOneComponentVersion)
    {
      if (!string.IsNullOrEmpty(productVersion))
      {
        string buildNumber = Regex.Match(productVersion, ExpVersionBuildSequence).Value;
        if (!string.IsNullOrEmpty(buildNumber))
        {
          buildNumber = Regex.Match(buildNumber, ExpVersionBuildSequencePart).Value;
        }
        productVersion = Regex.Replace(productVersion, ExpVersionBuildSequence, string.Empty);
        string version = Regex.Match(productVersion, ExpVersion).Value;
        if (string.IsNullOrEmpty(version))
        {
          if (allowOneComponentVersion)
          {
            version = Regex.Match(productVersion, ExpOneComponentVersion).Value;
          }
        }
        productVersion = version;
        productVersion = Search.Version.MergeVersionWithBuild(productVersion, buildNumber);
      }
      return productVersion;
    }

    /// <summary>
    /// Exceptions from the formatter, such as for a non-serializable type, propagate to the caller.
    /// The memory stream is released in the finally block either way.
    /// </summary>
    public static byte[] Serialize<T>(T dataToSerialize)
    {
      byte[] result;
      MemoryStream stream = new MemoryStream();
      BinaryFormatter formatter = new BinaryFormatter();
      try
      {
        formatter.Serialize(stream, dataToSerialize);
        result = stream.ToArray();
      }
      finally
      {
        stream.Close();
        stream.Dispose();
      }
      return result;
    }

    /// <summary>
    /// The cast to T throws InvalidCastException when the stored object is of another type. A null
    /// array makes the MemoryStream constructor throw before the try block.
    /// </summary>
    public static T Deserialize<T>(byte[] dataToDeserialize)
    {
      MemoryStream stream = new MemoryStream(dataToDeserialize);
      BinaryFormatter formatter = new BinaryFormatter();
      try
      {
        object result = formatter.Deserialize(stream);
        return (T)result;
      }
      finally
      {
        stream.Close();
        stream.Dispose();
      }
    }

    /// <summary>
    /// Null or empty input returns a zero-length array. Any failure is caught and also returns a
    /// zero-length array, so callers cannot tell a failure from empty input.
    /// </summary>
    public static byte[] Compress(byte[] dataToCompress)
    {
      byte[] result = new byte[0];
      if ((dataToCompress != null) && (dataToCompress.Length > 0))
      {
        MemoryStream compStream = new MemoryStream();
        GZipStream zipStream = new GZipStream(compStream, CompressionMode.Compress, false);
        try
        {
          zipStream.Write(dataToCompress, 0, dataToCompress.Length);
          // The GZip stream must be closed before ToArray so that its final block and footer reach
          // compStream; reading earlier would give truncated data. Because leaveOpen is false,
          // this also closes compStream, and MemoryStream.ToArray still works after close.
          zipStream.Close();
          result = compStream.ToArray();
        }
        catch
        {
          result = new byte[0];
        }
        finally
        {
          compStream.Close();
        }
      }
      return result;
    }

    /// <summary>
    /// Reads one byte at a time until ReadByte returns -1. There is no catch, so corrupt or
    /// non-GZip data surfaces as an exception from the read.
    /// </summary>
    public static byte[] Decompress(byte[] dataToDecompress)
    {
      MemoryStream compStream = new MemoryStream(dataToDecompress);
      GZipStream zipStream = new GZipStream(compStream, CompressionMode.Decompress, false);
      try
      {
        List<byte> result = new List<byte>();
        while (true)
        {
          int val = zipStream.ReadByte();
          if (val < 0)
          {
            break;
          }
          result.Add((byte)val);
        }
        return result.ToArray();
      }
      finally
      {
        zipStream.Dispose();
        compStream.Close();
        compStream.Dispose();
      }
    }

    /// <summary>
    /// Overwrites the passed document's declaration encoding with encoding.WebName so that the
    /// header matches the bytes written. The writer is flushed before rewinding because
    /// XmlTextWriter buffers its output; without the flush, the reader could see an incomplete
    /// stream.
    /// </summary>
    public static string GetXDocumentToString(XDocument document, Encoding encoding)
    {
      if (document.Declaration != null)
      {
        document.Declaration.Encoding = encoding.WebName;
      }
      using (MemoryStream ms = new MemoryStream())
      {
        using (XmlWriter xw = new XmlTextWriter(ms, encoding))
        {
          document.Save(xw);
          xw.Flush();
          using (StreamReader sr = new StreamReader(ms, encoding))
          {
            ms.Seek(0, SeekOrigin.Begin);
            return sr.ReadToEnd();
          }
        }
      }
    }

    /// <summary>
    /// A null document gives an empty array. A null encoding falls back to Encoding.Default both
    /// for the declaration and for GetBytes, so the header and the bytes agree.
    /// </summary>
    public static byte[] GetXDocumentToByte(XDocument document, Encoding encoding)
    {
      byte[] result = new byte[0];
      if (document != null)
      {
        string content = GetXDocumentToString(document, encoding ?? Encoding.Default);
        if (encoding == null)
        {
          result = Encoding.Default.GetBytes(content);
        }
        else
        {
          result = encoding.GetBytes(content);
        }
      }
      return result;
    }

    /// <summary>
    /// ex.ToString() already includes inner exceptions, so with this loop a nested exception is
    /// printed once in its parent's text and again on its own. A null exception returns "Null
    /// reference" without the assembly list.
    /// </summary>
    public static string ExceptionToString(Exception ex)
    {
      StringBuilder builder = new StringBuilder();
      if (ex != null)
      {
        while (ex != null)
        {
          builder.AppendLine(ex.ToString());
          ex = ex.InnerException;
        }
      }
      else
      {
        builder.Append("Null reference");
        return builder.ToString();
      }
      builder.Append(Environment.NewLine).Append("Running instance's assemblies: ").Append(Environment.NewLine);
      try
      {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
          // AppendLine followed by Environment.NewLine leaves a blank line between assembly
          // entries.
          builder.AppendLine(assembly.ToString()).Append(Environment.NewLine);
        }
      }
      catch (Exception exc)
      {
        builder.Append("Error ");
        builder.Append(exc);
      }
      return builder.ToString();
    }

    /// <summary>
    /// A missing file gives an empty array. The FileStream opened here is disposed by
    /// GetMD5HashByteFromStream's using block, so it needs no separate close.
    /// </summary>
    public static byte[] GetMD5HashByte(string fileName)
    {
      byte[] result = new byte[0];
      if (System.IO.File.Exists(fileName))
      {
        FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
        result = GetMD5HashByteFromStream(fileStream);
      }
      return result;
    }

    /// <summary>
    /// MD5 produces 16 bytes, which HashToString renders as 32 uppercase hex characters. A missing
    /// file gives an empty string.
    /// </summary>
    public static string GetMD5Hash(string fileName)
    {
      return HashToString(GetMD5HashByte(fileName));
    }

    /// <summary>
    /// "X2" gives two uppercase hex digits per byte, so 0x0A becomes "0A". The capacity of 32 fits
    /// one MD5 hash exactly.
    /// </summary>
    private static string HashToString(byte[] hash)
    {
      string result = string.Empty;
      if (hash.Length > 0)
      {
        StringBuilder builder = new StringBuilder(32);
        for (int i = 0; i < hash.Length; i++)
        {
          builder.Append(hash[i].ToString(@"X2", CultureInfo.InvariantCulture));
        }
        result = builder.ToString();
      }
      return result;
    }

    /// <summary>
    /// Takes ownership of the stream: the using block disposes the caller's stream after hashing.
    /// ComputeHash reads from the current position to the end.
    /// </summary>
    public static byte[] GetMD5HashByteFromStream(Stream stream)
    {
      if (stream == null)
      {
        throw new ArgumentNullException("The stream should not be null.");
      }
      byte[] result;
      using (stream)
      {
        MD5 md5 = new MD5CryptoServiceProvider();
        result = md5.ComputeHash(stream);
      }
      return result;
    }

    public static string GetMD5HashFromString(string data)
    {
      if (data == null)
      {
        throw new ArgumentNullException("The string should not be null.");
      }
      // The byte encoding comes from the GetBytes extension. data.Length is only the initial
      // capacity; the MemoryStream grows if the encoded bytes are longer.
      byte[] bytes = data.GetBytes();
      MemoryStream stream = new MemoryStream(data.Length);
      stream.Write(bytes, 0, bytes.Length);
      // Rewinding is required because ComputeHash starts at the current position. Without it, the
      // hash would cover zero bytes.
      stream.Seek(0, SeekOrigin.Begin);
      return HashToString(GetMD5HashByteFromStream(stream));
    }

    /// <summary>
    /// After the regex check, splits on ':', takes the first piece as ip and parses the second as
    /// the port, defaulting to 0. If the pattern accepts "host:8080", the result is ip "host" and
    /// port 8080. A non-numeric second piece makes Convert.ToInt32 throw, and null input makes
    /// Regex.IsMatch throw.
    /// </summary>
    public static bool ParseIP_Port(string input, out string ip, out int port)
    {
      bool success = Regex.IsMatch(input, ExpIpPort);
      if (!success)
      {
        ip = null;
        port = 0;
        return false;
      }
      string[] strings = input.Split(new char[] { ':' });
      ip = strings[0];
      if (strings.Length > 1)
      {
        port = Convert.ToInt32(strings[1], NumberFormatInfo.InvariantInfo);
      }
      else
      {
        port = 0;
      }
      return true;
    }

    public static bool EmailIsValid(string emailAddress)
    {
      return false;
    }

    /// <summary>
    /// Spaces become underscores, so "Not Found" looks for "Not_Found". An exact, case-sensitive
    /// name check comes first, then a case-insensitive scan of all names. Enum.IsDefined with a
    /// string checks names only, so a numeric string like "1" returns false, with result left as
    /// default(T).
    /// </summary>
    public static bool EnumTryParse<T>(string strType, out T result)
    {
      result = default(T);
      if (!string.IsNullOrEmpty(strType))
      {
        strType = strType.Replace(' ', '_');
        if (Enum.IsDefined(typeof(T), strType))
        {
          result = (T)Enum.Parse(typeof(T), strType, true);
          return true;
        }
        foreach (string value in Enum.GetNames(typeof(T)))
        {
          if (value.Equals(strType, StringComparison.InvariantCultureIgnoreCase))
          {
            result = (T)Enum.Parse(typeof(T), value);
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Does nothing when the name is already registered, so an existing entry keeps its old path
    /// and the task lists are left untouched. A null or empty name throws through
    /// IsRegisteredForWindowsStartup.
    /// </summary>
    public static void AddToWindowsStartUp(string name, string path)
    {
      if (string.IsNullOrEmpty(path))
      {
        throw new ArgumentNullException("path");
      }
      if (IsRegisteredForWindowsStartup(name))
      {
        return;
      }
      string startUpKeyLocation = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.StartUp);
      // CreateSubKey opens the key for writing, or creates it if it is absent.
      using (RegKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(startUpKeyLocation))
      {
        key.SetValue(name, path);
      }
      string uninstallKeyLocation = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.UninstallSoft32Updater);
      using (RegKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(uninstallKeyLocation))
      {
        // A missing registry value comes back as null, and Convert.ToString turns it into an empty
        // string, so an absent list is handled as empty. The startup task moves from the
        // deselected list to the selected one.
        string wasntSelected = Convert.ToString(key.GetValue(RegistryNames.Uninstall.InnoDeselectedTasks));
        wasntSelected = RemoveFromTasksList(wasntSelected, RegistryNames.Uninstall.InnoStartupTask);
        string wasSelected = Convert.ToString(key.GetValue(RegistryNames.Uninstall.InnoSelectedTasks));
        wasSelected = AddToTasksList(wasSelected, RegistryNames.Uninstall.InnoStartupTask, false);
        key.SetValue(RegistryNames.Uninstall.InnoDeselectedTasks, wasntSelected);
        key.SetValue(RegistryNames.Uninstall.InnoSelectedTasks, wasSelected);
      }
    }

    /// <summary>
    /// DeleteValue with throwOnMissingValue false ignores an absent entry. The task lists are still
    /// updated, moving the startup task back to the deselected list.
    /// </summary>
    public static void RemoveFromWindowsStartUp(string name)
    {
      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentNullException("name");
      }
      string startUpKeyLocation = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.StartUp);
      using (RegKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(startUpKeyLocation))
      {
        key.DeleteValue(name, false);
      }
      string uninstallKeyLocation = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.UninstallSoft32Updater);
      using (RegKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(uninstallKeyLocation))
      {
        string wasntSelected = Convert.ToString(key.GetValue(RegistryNames.Uninstall.InnoDeselectedTasks));
        wasntSelected = AddToTasksList(wasntSelected, RegistryNames.Uninstall.InnoStartupTask, false);
        string wasSelected = Convert.ToString(key.GetValue(RegistryNames.Uninstall.InnoSelectedTasks));
        wasSelected = RemoveFromTasksList(wasSelected, RegistryNames.Uninstall.InnoStartupTask);
        key.SetValue(RegistryNames.Uninstall.InnoDeselectedTasks, wasntSelected);
        key.SetValue(RegistryNames.Uninstall.InnoSelectedTasks, wasSelected);
      }
    }

    public static bool IsRegisteredForWindowsStartup(string name)
    {
      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentNullException("name");
      }
      bool isRegistered = false;
      string startUpKeyLocation = SpecialLocationsHelper.GetRegistryLocation(RegistryLocations.StartUp);
      // Uses CreateSubKey even for this read, so checking creates the startup key if it does not
      // exist yet.
      using (RegKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(startUpKeyLocation))
      {
        object startUpValue = key.GetValue(name);
        isRegistered = (startUpValue != null);
      }
      return isRegistered;
    }

    /// <summary>
    /// Lists are comma-separated. An empty src returns value alone. The duplicate check is a
    /// case-insensitive substring search, so a value contained in a longer task name counts as
    /// present. For example, "a,b" plus "c" gives "a,b,c".
    /// </summary>
    private static string AddToTasksList(string src, string value, bool allowDuplicateValues)
    {
      if (string.IsNullOrEmpty(src))
      {
        return value;
      }
      if (string.IsNullOrEmpty(value))
      {
        return src;
      }
      if (allowDuplicateValues)
      {
        src = src + "," + value;
      }
      else
      {
        int index = src.IndexOf(value, StringComparison.InvariantCultureIgnoreCase);
        if (index < 0)
        {
          src = src + "," + value;
        }
      }
      return src;
    }

    /// <summary>
    /// Removes the first case-insensitive occurrence together with one adjacent comma. For
    /// "desktopicon,startup" minus "startup", the index is 12, and Remove(11, 8) drops ",startup".
    /// For "startup,desktopicon", Remove(0, 8) drops "startup,". When src is exactly the value, the
    /// result is empty.
    /// </summary>
    private static string RemoveFromTasksList(string src, string value)
    {
      if (string.IsNullOrEmpty(src))
      {
        return string.Empty;
      }
      if (string.IsNullOrEmpty(value))
      {
        return src;
      }
      int index = src.IndexOf(value, StringComparison.InvariantCultureIgnoreCase);
      if (index >= 0)
      {
        if (index == 0)
        {
          if (value.Length < src.Length)
          {
            src = src.Remove(0, value.Length + 1);
          }
          else
          {
            src = string.Empty;
          }
        }
        else
        {
          src = src.Remove(index - 1, value.Length + 1);
        }
      }
      return src;
    }

    /// <summary>
    /// Left-pads to 8 hex digits and splits them 2/2/4 into major, minor and build. For "1020003",
    /// the padding gives "01020003", which becomes 1, 2 and 3. Characters beyond the eighth are
    /// ignored. Non-hex text is caught and returns an empty string.
    /// </summary>
    private static string ConvertHexVersionToDecString(string s)
    {
      if (string.IsNullOrEmpty(s))
      {
        return string.Empty;
      }
      if (s.Length < 8)
      {
        s = s.PadLeft(8, '0');
      }
      string hex1 = s.Substring(0, 2);
      string hex2 = s.Substring(2, 2);
      string hex3 = s.Substring(4, 4);
      try
      {
        int dec1 = Convert.ToInt32(hex1, 16);
        int dec2 = Convert.ToInt32(hex2, 16);
        int dec3 = Convert.ToInt32(hex3, 16);
        return string.Format(VersionFormat, dec1.ToString(NumberFormatInfo.InvariantInfo), dec2.ToString(NumberFormatInfo.InvariantInfo), dec3.ToString(NumberFormatInfo.InvariantInfo), ExeVersionInfo.EmptyVersionComponentReplacement);
      }
      catch
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// Splits on dots and parses each part with Convert.ToUInt32, which throws for non-numeric
    /// text. The major and minor limits of 255 and the build limit of 65535 match the X2 and X4
    /// widths. For "1.2.3", the output is "01.02.0003." followed by the fourth component. Parts
    /// after the third are ignored.
    /// </summary>
    private static string ConvertDecVersionToHexString(string s)
    {
      if (string.IsNullOrEmpty(s))
      {
        return string.Empty;
      }
      string[] strings = s.Split(new char[] { '.' });
      List<uint> bcVersion = strings.Select(c => Convert.ToUInt32(c)).ToList();
      string result;
      switch (bcVersion.Count)
      {
        case 1:
        {
          if (bcVersion[0] > 255)
          {
            throw new ArgumentException("Major version cannot be bigger than 255");
          }
          uint majorVersion = bcVersion[0];
          string majorVersionHex = majorVersion.ToString("X2");
          // A single part such as "10" gives "0A.00.0000." followed by the fourth component.
          result = string.Format(VersionFormat, majorVersionHex, ZeroSequence2, ZeroSequence4, ExeVersionInfo.EmptyVersionComponentReplacement);
          break;
        }
        case 2:
        {
          if (bcVersion[0] > 255)
          {
            throw new ArgumentException("Major version cannot be bigger than 255");
          }
          if (bcVersion[1] > 255)
          {
            throw new ArgumentException("Minor version cannot be bigger than 255");
          }
          uint majorVersion = bcVersion[0];
          string majorVersionHex = majorVersion.ToString("X2");
          uint minorVersion = bcVersion[1];
          string minorVersionHex = minorVersion.ToString("X2");
          result = string.Format(VersionFormat, majorVersionHex, minorVersionHex, ZeroSequence4, ExeVersionInfo.EmptyVersionComponentReplacement);
          break;
        }
        default:
        {
          if (bcVersion[0] > 255)
          {
            throw new ArgumentException("Major version cannot be bigger than 255");
          }
          if (bcVersion[1] > 255)
          {
            throw new ArgumentException("Minor version cannot be bigger than 255");
          }
          if (bcVersion[2] > 65535)
          {
            throw new ArgumentException("Buildnumber cannot be bigger than 65535");
          }
          uint majorVersion = bcVersion[0];
          string majorVersionHex = majorVersion.ToString("X2");
          uint minorVersion = bcVersion[1];
          string minorVersionHex = minorVersion.ToString("X2");
          uint buildNumber = bcVersion[2];
          string buildNumberHex = buildNumber.ToString("X4");
          result = string.Format(VersionFormat, majorVersionHex, minorVersionHex, buildNumberHex, ExeVersionInfo.EmptyVersionComponentReplacement);
          break;
        }
      }
      return result;
    }

    /// <summary>
    /// CreateShortcut loads the existing .lnk so its TargetPath can be read. Only targets with an
    /// ".exe" extension (case-insensitive) are returned. Any other target, and any COM or path
    /// exception, gives an empty string.
    /// </summary>
    private static string ResolveShortcutLink(string linkPath)
    {
      try
      {
        WshShell shell = new WshShellClass();
        IWshShortcut link = (IWshShortcut)shell.CreateShortcut(linkPath);
        string result = link.TargetPath;
        string extension = Path.GetExtension(result);
        if (extension.Equals(ExecutableExtension, StringComparison.InvariantCultureIgnoreCase))
        {
          return result;
        }
      }
      catch
      {
      }
      return string.Empty;
    }
  }
}
