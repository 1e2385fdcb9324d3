using Avalonia.Media;

namespace RenneZa.Device.App.Helpers;

/// <summary>
/// Icon geometries the C#-built views use.
/// </summary>
public static partial class IconHelper
{
    /// <summary>
    /// A unit: a panel with a speaker grille and a keypad.
    /// </summary>
    public static Geometry DeviceIcon { get; } = Geometry.Parse(
        "F0 M7 2 H17 A2 2 0 0 1 19 4 V20 A2 2 0 0 1 17 22 H7 A2 2 0 0 1 5 20 V4 A2 2 0 0 1 7 2 Z " +
        "M8 5 V8 H16 V5 Z M8 11 V13 H10 V11 Z M11 11 V13 H13 V11 Z M14 11 V13 H16 V11 Z " +
        "M8 15 V17 H10 V15 Z M11 15 V17 H13 V15 Z M14 15 V17 H16 V15 Z");

    /// <summary>
    /// A cross, for the clear button of a search box.
    /// </summary>
    public static Geometry ClearIcon { get; } = Geometry.Parse(
        "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z");
}
