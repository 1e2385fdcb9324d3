using RenneZa.Device.Common;

namespace RenneZa.Device.App.Extensions;

public static class VersionExtensions
{
    /// <summary>
    /// True when version lies within [Min, Max]; a missing bound does not limit. Versions compare
    /// by their numbers ("2.9" is below "2.15"); text that is no version is never compatible with a
    /// bound.
    /// </summary>
    public static bool IsVersionCompatible(this Common.Version range, string? version)
    {
        if (range.Min is null && range.Max is null)
            return true;
        if (!System.Version.TryParse(version, out var value))
            return false;
        return (range.Min is null || (System.Version.TryParse(range.Min, out var min) && value >= min))
               && (range.Max is null || (System.Version.TryParse(range.Max, out var max) && value <= max));
    }
}
