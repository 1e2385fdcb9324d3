/*
 * Toggles debug mode, records whether it was ever on, and exposes an IsReadPic flag with a change
 * event.
 */
namespace RenneZa.Device.App.Services;

public interface IDebugService
{
    void DisableDebugMode();
    void EnableDebugMode();
    bool IsDebugModeEnabled { get; set; }
    bool WasDebugModeEverEnabled { get; set; }
    bool IsReadPic { get; set; }
    event Action<bool> OnReadPicChanged;
}
