/*
 * Relay state from ReadRelayStatus: 0 for activated and 1 for relaxed.
 */
namespace RenneZa.Device.MK64;

public enum RelayStatusResponse
{
    Activated = 0x00,
    Relaxed = 0x01,
}
