/*
 * Names two device families, E32 and MK64.
 */
namespace RenneZa.Device.App.Enums;

public enum DeviceFamilyType
{
    E32,
    MK64
}
