/*
 * Enumerates three auto-start choices: discovery, manual input or disabled.
 */
namespace RenneZa.Device.App.Models;

public enum AutoStartMode
{
    Discovery,
    ManualInput,
    Disabled
}
