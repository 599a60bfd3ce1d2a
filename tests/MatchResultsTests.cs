/*
 * Tests matched search results: saving them in ApplicationData and loading them back, counting
 * updates, the XML round trip, choosing distinct matches, and the beta rule of NeedsUpdate. Result
 * builds a matched result with manufacturer "Maker", an x64 install under /opt and a version id of
 * ten times the product id.
 */
using System.Linq;
using System.Xml.Linq;
using WELDETEC.Soft32Updater.Shared.Search;
using WELDETEC.Soft32Updater.Shared.Util;
using WELDETEC.Soft32Updater.Shared.WCFData.MatchData;
using Xunit;
using AppData = WELDETEC.Soft32Updater.Shared.ApplicationData.ApplicationData;
using Version = WELDETEC.Soft32Updater.Shared.Search.Version;

public class MatchResultsTests
{
    /// <summary>
    /// The success flag is ignored, so null or unparsable text gives whatever TryParse leaves in
    /// its out value.
    /// </summary>
    internal static Version V(string text)
    {
        Version.TryParse(text, out Version version);
        return version;
    }

    internal static WCFSearchResult Result(string name, string installed, long id, string db, string beta = null,
        ItemPriority priority = ItemPriority.Normal, bool inactive = false)
    {
        return new WCFSearchResult
        {
            ProductName = name,
            ProductManufacturer = "Maker",
            FileVersion = V(installed),
            FileMD5 = "ABC",
            InstallLocation = "/opt/" + name,
            IsX64 = true,
            ProductPriority = priority,
            MatchResult = new WCFMatchResult
            {
                DBProductId = id,
                DBProductName = name,
                DBProductManufacturer = "Maker",
                DBProductVersion = V(db),
                DBBetaProductVersion = V(beta),
                DBProductVersionId = id * 10,
                SetInactiveDueToDetectionAffinity = inactive
            }
        };
    }

    [Fact]
    public void SavedResultsLoadBackAndGiveTheUpdates()
    {
        // Matches are saved, then read back through a fresh Load, so the round trip goes through
        // stored data rather than the object in memory.
        var data = AppData.Load();
        data.SetMatchResults(new[]
        {
            Result("Old", "1.0", 1, "2.0"),
            Result("Current", "2.0", 2, "2.0", beta: "2.1"),
            Result("Newer", "3.0", 3, "2.5")
        });
        AppData.Save(data);

        var loaded = AppData.Load();
        var results = loaded.GetMatchResults();
        Assert.Equal(3, results.Length);
        var current = results.Single(r => r.ProductName == "Current");
        Assert.Equal("2.0", current.FileVersion.ToString());
        Assert.Equal("2.1", current.MatchResult.DBBetaProductVersion.ToString());
        Assert.Equal("/opt/Current", current.InstallLocation);
        Assert.True(current.IsX64);
        // Product id 2 becomes version id 20 through Result's id * 10.
        Assert.Equal(20, current.MatchResult.DBProductVersionId);

        // The count is 0 after loading and becomes 1 after GetUpdates, so it is filled in by
        // GetUpdates. Old (1.0 < 2.0) needs an update, Current (2.0 = 2.0) does not, and Newer
        // (3.0 > 2.5) does not.
        Assert.Equal(0, loaded.UpdatesCount);
        Assert.Equal(new[] { "Old" }, loaded.GetUpdates(false).Select(r => r.ProductName));
        Assert.Equal(1, loaded.UpdatesCount);
        loaded.ResetUpdates();
        // With betas counted, Current's 2.0 is below its beta 2.1, giving two updates. Sorting by
        // descending name puts "Old" before "Current".
        Assert.Equal(new[] { "Old", "Current" }, loaded.GetUpdates(true).Select(r => r.ProductName).OrderByDescending(n => n));
        Assert.Equal(2, loaded.UpdatesCount);

        // A document without a declaration, in a one-byte encoding, is written whole.
        var latin1 = System.Text.Encoding.GetEncoding(28591);
        // EndsWith leaves room for anything written before the element, and checks that the final
        // "é", one byte in ISO-8859-1 (code page 28591), is not cut off.
        byte[] written = Utils.GetXDocumentToByte(new XDocument(new XElement("a", "caf\u00e9")), latin1);
        Assert.EndsWith("<a>caf\u00e9</a>", latin1.GetString(written));
    }

    [Fact]
    public void InactiveAndInvalidMatchesAreKeptInTheirPlace()
    {
        // Only one child comes out: the inactive match is written, while the result with no
        // version and no match is left out.
        var element = WCFSearchResult.GetXElement(new[]
        {
            Result("Inactive", "1.0", 5, "2.0", inactive: true),
            new WCFSearchResult { ProductName = "No version", ProductManufacturer = "Maker" }
        });
        Assert.Single(element.Elements());

        // Reading back from reparsed text shows that the inactive flag, the default priority and
        // the version type survive serialization.
        var back = WCFSearchResult.FromXElementParrent(XElement.Parse(element.ToString())).Single();
        Assert.True(back.MatchResult.SetInactiveDueToDetectionAffinity);
        Assert.Equal(ItemPriority.Normal, back.ProductPriority);
        Assert.Equal(VersionType.DbVersion, back.MatchResult.DBVersionType);
    }

    [Fact]
    public void DistinctMatchesKeepTheActiveThenHighestPriorityThenHighestVersion()
    {
        // Results are grouped by product id. In group 1 the inactive result is dropped and
        // VeryHigh beats Low, even though its installed 1.0 is below 9.0. In group 2, 1.10 beats
        // 1.5, so versions are compared by component, not as text. The unmatched result is
        // dropped.
        var distinct = WCFSearchResult.GetDistinctMatches(new[]
        {
            Result("A low", "9.0", 1, "2.0", priority: ItemPriority.Low),
            Result("A high", "1.0", 1, "2.0", priority: ItemPriority.VeryHigh),
            Result("A inactive", "1.0", 1, "2.0", priority: ItemPriority.VeryHigh, inactive: true),
            Result("B older", "1.5", 2, "2.0"),
            Result("B newer", "1.10", 2, "2.0"),
            new WCFSearchResult { ProductName = "Unmatched" }
        });

        // The names are sorted first, because the order of the result is not under test.
        Assert.Equal(new[] { "A high", "B newer" }, distinct.Select(r => r.ProductName).OrderBy(n => n));
    }

    [Fact]
    public void NeedsUpdateComparesWithTheBetaOnlyWhenAsked()
    {
        // Installed 2.0, release 2.0 and beta 2.1: there is no update unless betas are included,
        // and then the beta becomes the compared version.
        var result = Result("P", "2.0", 1, "2.0", beta: "2.1");
        result.ComputeNeedsUpdate(false);
        Assert.False(result.MatchResult.NeedsUpdate);
        result.ComputeNeedsUpdate(true);
        Assert.True(result.MatchResult.NeedsUpdate);
        Assert.Equal(VersionType.DbBetaVersion, result.MatchResult.DBVersionType);
    }
}
