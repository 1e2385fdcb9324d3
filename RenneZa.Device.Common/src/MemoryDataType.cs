/*
 * Memory kinds; EE is 0 and the default, while Unknown is last, at 4.
 */
namespace RenneZa.Device.Common;

public enum MemoryDataType
{
    EE,
    EEFlag,
    RAM,
    FlashRAM,
    Unknown
}
