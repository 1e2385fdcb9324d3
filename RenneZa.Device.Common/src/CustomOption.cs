/*
 * Plain holder pairing a view name with a parameter string, with no logic of its own.
 */
namespace RenneZa.Device.Common;

public class CustomOption
{
    public string ViewName { get; set; }
    public string Parameter { get; set; }
}
