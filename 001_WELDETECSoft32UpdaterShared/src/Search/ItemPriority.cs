namespace WELDETEC.Soft32Updater.Shared.Search
{
    /// <summary>
    /// How much a searcher's finding is trusted; a higher value wins when two searchers find the
    /// same product. Medium and Medium2 share the values of the buckets ProductSearcher keeps.
    /// </summary>
    public enum ItemPriority
    {
        NotDefined = 0,
        Low = 1,
        BelowNormal = 2,
        Normal = 3,
        AboveNormal = 4,
        High = 5,
        VeryHigh = 6,
        Medium = AboveNormal,
        Medium2 = Normal
    }

    public enum VersionType
    {
        ProductVersion,
        FileVersion,
        ProductVersionByComponents,
        FileVersionByComponents,
        DbVersion,
        DbBetaVersion
    }
}
