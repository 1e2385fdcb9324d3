/*
 * Response codes the PIC sends back; PayloadResponse carries the same values except
 * FlashMFGDataID, 0x5B.
 */
namespace RenneZa.Device.MK64;

public enum PICCommandResponses
{
    Run = 0x54,
    OK = 0x55,
    RAMData = 0x56,
    StreamingLog = 0x57,
    BootloaderError = 0x58,
    IntEEData = 0x59,
    ExtEEData = 0x5A,
    FlashMFGDataID = 0x5B,
    ExtRelayCommand = 0x5C,
    BLEResponse = 0x5D
}
