/*
 * Two firmware kinds, PIC and MK64, valued 0 and 1 by declaration order.
 */
namespace RenneZa.Device.MK64;

public enum FirmwareType
{
    PIC,
    MK64
}
