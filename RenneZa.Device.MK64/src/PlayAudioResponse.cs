/*
 * Byte result codes returned by PlayAudio on the communication service.
 */
namespace RenneZa.Device.MK64;

public enum PlayAudioResponse : byte
{
    Completed = 0xCC,
    NoFileUploaded = 0x33,
    UnitBusy = 0x66,
    FlashBusy = 0x99,
    Running = 0x55,
    Error = 0x56
}
