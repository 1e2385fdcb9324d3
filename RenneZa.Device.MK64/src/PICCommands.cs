/*
 * Command codes sent to the PIC, contiguous from 0x9E to 0xB1; PicCommand takes the command as a
 * raw byte, so callers cast these.
 */
namespace RenneZa.Device.MK64;

public enum PICCommands
{
    NonceRequest = 0x9E,
    TimeSend = 0x9F,
    NAK = 0xA0,
    HoldSocket = 0xA1,
    RelayStatus = 0xA2,
    RAMRead = 0xA3,
    RAMWrite = 0xA4,
    FirmwareBlockRead = 0xA5,
    IntEEDataRead = 0xA6,
    IntEEDataWrite = 0xA7,
    ExtFlashDataRead = 0xA8,
    ExtFlashDataWrite = 0xA9,
    ExtFlashEraseMsg = 0xAA,
    FlashInit = 0xAB,
    FlashMfg = 0xAC,
    FirmwareUpdateStart = 0xAD,
    FirmwareWriteBlock = 0xAE,
    FirmwareRestart = 0xAF,
    NonceCommand = 0xB0,
    BLEPassthrough = 0xB1,
}
