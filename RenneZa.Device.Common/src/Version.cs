/*
 * Holds optional Min and Max version strings; the two subclasses only tell firmware limits from
 * middleware limits.
 */
namespace RenneZa.Device.Common;

public class Version
{
    public string? Min { get; set; }

    public string? Max { get; set; }
}

public class FirmwareVersion : Version
{
}

public class MiddlewareVersion : Version
{
}
