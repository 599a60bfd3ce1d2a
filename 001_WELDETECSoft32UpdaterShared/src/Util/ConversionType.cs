/*
 * Selects which text conversion Utils.ConvertVersion applies to a version string.
 */
namespace WELDETEC.Soft32Updater.Shared.Util
{
    public enum ConversionType
    {
        HexToDec,
        DecToHex,
        NormalizeVersionDelimiters
    }
}
