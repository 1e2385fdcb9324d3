/*
 * Holds min, max, multiplier and unit as strings; nothing here parses them.
 */
namespace RenneZa.Device.Common;

public class IntOption
{
    public string Min { get; set; }
    public string Max { get; set; }
    public string Multiplier { get; set; }
    public string Unit { get; set; }
}
