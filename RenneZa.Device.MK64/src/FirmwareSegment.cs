namespace RenneZa.Device.MK64;

/// <summary>
/// One block of a firmware image: where it goes and its bytes (a bootloader block is 2 address bytes
/// and 64 data bytes, see BootloaderUtilities).
/// </summary>
public record FirmwareSegment(uint Address, byte[] Data);
