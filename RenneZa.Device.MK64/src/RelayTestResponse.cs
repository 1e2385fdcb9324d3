/*
 * Byte result codes returned by TestRelay for either relay.
 */
namespace RenneZa.Device.MK64;

public enum RelayTestResponse : byte
{
    Activated = 0xCC,
    Disabled = 0x33,
    Running = 0x55,
    Failed = 0x56,
    NotSupported = 0x57
}
