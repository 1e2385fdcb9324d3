/*
 * Byte-backed codes for the BLE side of the device: commands to send and generic response codes to
 * interpret, each with a Description that can be shown to a user. Because both enums are
 * byte-backed, a code converts directly to and from a single wire byte.
 */
using System.ComponentModel;

namespace RenneZa.Device.MK64;

public enum BLEGenericResponse : byte
{
    /// <summary>
    /// Zero is not one of the numbered reply codes, but it is the enum default, so an unset value
    /// reads as unknown.
    /// </summary>
    [Description("Unknown Response Code")]
    UnknownResponseCode = 0,
    [Description("Command received and processed successfully")]
    Ok = 0x01,
    [Description("Unknown message received or unknown error occurred")]
    Unknown = 0x02,
    [Description("Checksum failed on BLE chip")]
    Checksum = 0x03,
    [Description("Timeout on interval between characters (SPI bus too slow)")]
    Timeout = 0x04,
    [Description("Message too long (max length of 80)")]
    Length = 0x05,
    [Description("PIC failed checksum from BLE chip. \nNote: try rebooting if this persists.")]
    PICFailedChecksum = 0x06,
    [Description("Command recognized, but data/format is invalid")]
    Format = 0x07,
    [Description("Command is already ongoing")]
    InProgress = 0x08,
    [Description("Data is being returned")]
    Data = 0x09,
    [Description("String response is being returned")]
    Text = 0x0A,
    [Description("The BLE radio is not enabled. \nNote: reboot the unit to enable it.")]
    nFwExRadioNotEnabled = 0x0B
}

/// <summary>
/// Codes run contiguously from 0x01 to 0x0d, and the BLE methods on IMk64CommunicationService name
/// matching operations.
/// </summary>
public enum BLECommand : byte
{
    [Description("Start pairing mode")]
    StartPairing = 0x01,
    [Description("Stop pairing mode")]
    StopPairing = 0x02,
    [Description("Read BLE version")]
    ReadVersion = 0x03,
    [Description("Reset BLE chip")]
    Reset = 0x04,
    [Description("Get pairing status")]
    GetPairingStatus = 0x05,
    [Description("Get bonded device MAC")]
    GetBondedDevice = 0x06,
    [Description("Get bonded devices count")]
    GetBondedDevicesCount = 0x07,
    [Description("Get check-in time")]
    GetCheckinTime = 0x08,
    [Description("Get battery voltage")]
    GetVoltage = 0x09,
    [Description("Get remote version")]
    GetRemoteVersion = 0x0a,
    [Description("Get last buttons")]
    GetLastButtons = 0x0b,
    [Description("Remove all bonds")]
    RemoveAllBonds = 0x0c,
    [Description("Remove bond")]
    RemoveBond = 0x0d
}
