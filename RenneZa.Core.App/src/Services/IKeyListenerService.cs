using Avalonia.Input;

namespace RenneZa.Core.App.Services;

/// <summary>
/// Handles the key presses of every window opened through WindowExtensions.
/// </summary>
public interface IKeyListenerService
{
    Task HandleKeyDown(object? source, Key key, KeyModifiers keyModifiers);
}
