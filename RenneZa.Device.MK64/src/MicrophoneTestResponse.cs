/*
 * Result states returned by TestMicrophoneAndSpeaker, with explicit code values.
 */
namespace RenneZa.Device.MK64;

public enum MicrophoneTestResponse
{
    Running = 0x55,
    Passed = 0xCC,
    Failed = 0x33,
    Error = 0x34,
    NoMicrophone = 0x35
}
