/// <summary>
/// Stand-in for the program's hidden string table, whose texts are not part of this source. It
/// gives each id its own fixed token, a valid XML name, so that the code that reads the table
/// runs: the SOAP header names in WCFUtil, and separators, messages and entity names in
/// WebUtility2 and WCFAppException come out as these tokens.
/// </summary>
internal static class n
{
    internal static string bm(int id)
    {
        return "n_" + unchecked((uint)id).ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
    }
}
