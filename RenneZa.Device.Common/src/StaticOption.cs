/*
 * Holds one fixed value in ASCII, binary-string and boolean forms.
 */
namespace RenneZa.Device.Common;

public class StaticOption
{
    public string AsciiValue { get; set; }
    public string BinValue { get; set; }
    public bool BoolValue { get; set; }
}
