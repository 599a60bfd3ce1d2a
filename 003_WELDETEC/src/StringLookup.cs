/// <summary>
/// Stand-in for the program's hidden string table, whose texts are not part of this source. It
/// gives each id its own fixed token, so the code that reads the table runs.
/// </summary>
internal static class StringLookup
{
    internal static string cx(int id)
    {
        return "cx_" + unchecked((uint)id).ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
    }
}
