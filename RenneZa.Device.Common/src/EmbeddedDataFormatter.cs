using System.Text;

namespace RenneZa.Device.Common;
public static class EmbeddedDataFormatter
{
    public static byte[] GetHexAsciiString(int value)
    {
        var returnValue = "";
        if(value <= 0x0F)
            returnValue = $"{value:X1}";
        else
            returnValue = $"{value:X2}";

        return Encoding.ASCII.GetBytes(returnValue);
    }
    public static byte[] GetPayloadSecurityBytes(string securityCode, string macAddress)
    {
        byte[] answer = new byte[6];
        var asciiArray = Encoding.ASCII.GetBytes(securityCode);
        
        var formattedMac = macAddress.Replace(":", "");

        formattedMac = formattedMac.ToLower();
        var answerTemp = formattedMac.Substring(formattedMac.Length - 6);
        var answerArray = Encoding.ASCII.GetBytes(answerTemp);

        for (var i=0;  i < 6; i++)
        {
            answer[i] = (byte)(asciiArray[i] + answerArray[i]);
        }
        return answer;
    }
}
