/*
 * Exception type that only passes its message to the base Exception.
 */
namespace RenneZa.Device.MK64;

public class LegacyMK60Exception : Exception
{
    public LegacyMK60Exception(string message) : base(message)
    {
        
    }
}
