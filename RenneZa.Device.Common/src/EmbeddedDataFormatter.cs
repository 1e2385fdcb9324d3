/*
 * Produces ASCII byte encodings: hex text for an integer, and six bytes that combine a security
 * code with the tail of a MAC address.
 */
using System.Text;

namespace RenneZa.Device.Common;
public static class EmbeddedDataFormatter
{
    /// <summary>
    /// Values up to 15 give one digit and larger ones at least two, e.g. 10 gives "A", 255 "FF" and
    /// 300 "12C". Negative values also take the X1 branch and give eight digits, e.g. -1 gives
    /// "FFFFFFFF".
    /// </summary>
    public static byte[] GetHexAsciiString(int value)
    {
        var returnValue = "";
        if(value <= 0x0F)
            returnValue = $"{value:X1}";
        else
            returnValue = $"{value:X2}";

        return Encoding.ASCII.GetBytes(returnValue);
    }
    /// <summary>
    /// Adds each of the first six code bytes to the matching byte of the last six MAC characters,
    /// after colons are removed and the MAC is lower-cased; sums wrap mod 256. For example, '1'
    /// (0x31) plus 'a' (0x61) gives 0x92. The code and the colon-free MAC each need at least six
    /// characters or an exception is thrown, and dashes are not removed.
    /// </summary>
    public static byte[] GetPayloadSecurityBytes(string securityCode, string macAddress)
    {
        byte[] answer = new byte[6];
        var securityCodeBytes = Encoding.ASCII.GetBytes(securityCode);
        
        var formattedMac = macAddress.Replace(":", "");

        formattedMac = formattedMac.ToLower();
        var macTail = formattedMac.Substring(formattedMac.Length - 6);
        var macTailBytes = Encoding.ASCII.GetBytes(macTail);

        for (var i=0;  i < 6; i++)
        {
            answer[i] = (byte)(securityCodeBytes[i] + macTailBytes[i]);
        }
        return answer;
    }
}
