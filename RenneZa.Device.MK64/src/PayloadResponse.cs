/*
 * Byte-backed response codes, used as PicCommand's expected response; 0x5B is absent here.
 */
namespace RenneZa.Device.MK64;

public enum PayloadResponse : byte
{
    Run = 0x54,
    Ok = 0x55,
    RamData = 0x56,
    StreamingLog = 0x57,
    BootloaderError = 0x58,
    IntEEData = 0x59,
    ExtEEData = 0x5A,

    ExtRelayCommand = 0x5C,
    BLEResponse = 0x5D
}
