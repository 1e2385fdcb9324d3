/*
 * The four severities take the same title, message and optional click action, and only warnings
 * accept a timeout. A window has to be registered before toasts can appear on it.
 */
using Avalonia.Controls;

namespace RenneZa.Core.App.Services;

/// <summary>
/// Shows toasts on the active registered window.
/// </summary>
public interface INotificationService
{
    void NotifyError(string title, string message, Action? onClick = null);
    void NotifyWarning(string title, string message, Action? onClick = null, TimeSpan? timeout = null);
    void NotifySuccess(string title, string message, Action? onClick = null);
    void NotifyInformational(string title, string message, Action? onClick = null);
    void RegisterWindow(Window window);
    void UnregisterWindow(Window window);
}
