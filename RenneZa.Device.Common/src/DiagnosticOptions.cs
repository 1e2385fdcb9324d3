/*
 * Lists two diagnostic choices: a mic-speaker test and a relay test.
 */
namespace RenneZa.Device.Common;

public enum DiagnosticOptions
{
    MicSpeakerTest,
    RelayTest
}
