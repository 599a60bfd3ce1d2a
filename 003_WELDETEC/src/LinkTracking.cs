using System.Globalization;

/// <summary>
/// The referral tag added to page addresses, which tells the site what part of the program
/// opened the page; empty for ReferralSource.None.
/// </summary>
internal static class LinkTracking
{
    private const string ReferralKey = "ref";

    /// <summary>
    /// The tag as a query-string pair, such as ref=contextmenu_support.
    /// </summary>
    public static string GetQueryString(ReferralSource source)
    {
        string tag = GetWebParameters(source);
        return tag.Length == 0 ? string.Empty : ReferralKey + "=" + tag;
    }

    /// <summary>
    /// The tag alone, as the path segment the Settings window's links add.
    /// </summary>
    public static string GetWebParameters(ReferralSource source)
    {
        return source == ReferralSource.None ? string.Empty : source.ToString().ToLower(CultureInfo.InvariantCulture);
    }
}
