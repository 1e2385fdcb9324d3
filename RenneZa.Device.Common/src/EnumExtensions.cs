/*
 * Converts an enum value to its underlying number as a byte.
 */
namespace RenneZa.Device.Common;

public static class EnumExtensions
{
    public static byte ToByte(this Enum t)
    {
        // Convert.ToByte throws OverflowException when the underlying value is below 0 or above
        // 255.
        return Convert.ToByte(t);
    }
}
