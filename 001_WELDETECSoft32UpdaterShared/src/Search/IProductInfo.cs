namespace WELDETEC.Soft32Updater.Shared.Search
{
    /// <summary>
    /// A program found on this computer, as a searcher reports it.
    /// </summary>
    public interface IProductInfo
    {
        ItemPriority Priority { get; }
        string ProductName { get; }
        string ProductManufacturer { get; }
        Version FileVersion { get; }
        Version FileVersionByComponents { get; }
        Version ProductVersion { get; }
        Version ProductVersionByComponents { get; }
        string FileMD5 { get; }
        string InstallLocation { get; }
        bool? IsX64 { get; }
    }
}
