/*
 * Converts 0b-prefixed binary or 0x-prefixed hex text to a uint, e.g. "0b101" gives 5 and "0x1F"
 * gives 31; null, plain decimal or unparsable text gives null.
 */
using System.Globalization;

namespace RenneZa.Device.Common;

public static class NumberHelper
{
    public static uint? ConvertHexOrBinaryToInteger(string? intString)
    {
        if (intString == null)
        {
            return null;
        }

        string cleanedString = intString.ToUpper();

        // Binary is tried first; for hex text such as "0x0B", removing "0B" leaves "0X", which
        // fails, so the hex branch still yields 11.
        if (cleanedString.Contains("0B") && uint.TryParse(cleanedString.Replace("0B", ""),
                NumberStyles.BinaryNumber,
                CultureInfo.InvariantCulture, out uint result))
        {
            return result;
        }

        if (cleanedString.Contains("0X") && uint.TryParse(cleanedString.ToUpper().Replace("0X", ""),
                NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                out result))
        {
            return result;
        }

        return null;
    }
}
