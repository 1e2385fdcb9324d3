/*
 * Selects among online, offline and offline-cache modes for the advanced program display.
 */
namespace RenneZa.Device.App.ViewModels;

public enum AdvancedProgramDisplayMode
{
    OnlineMode,
    OfflineMode,
    OfflineCacheMode
}
