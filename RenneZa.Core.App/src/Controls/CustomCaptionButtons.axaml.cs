/*
 * Handles three caption-button clicks by finding the nearest ancestor Window in the visual tree
 * and minimizing it, toggling maximize/restore, or closing it; outside any Window each handler
 * changes nothing but still marks the click handled.
 */
using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace RenneZa.Core.App.Controls;

public partial class CustomCaptionButtons : UserControl
{
    public CustomCaptionButtons()
    {
        InitializeComponent();
    }

    private void MinimizeWindow(object? sender, RoutedEventArgs e)
    {
        // The window is looked up at click time rather than cached in a field.
        Window? parentWindow = this.FindAncestorOfType<Window>();
        if (parentWindow is not null)
            parentWindow.WindowState = WindowState.Minimized;
        // Marking the event handled stops the click bubbling to ancestor handlers.
        e.Handled = true;
    }

    private void MaximizeOrRestoreWindow(object? sender, RoutedEventArgs e)
    {
        Window? parentWindow = this.FindAncestorOfType<Window>();
        // Only Maximized goes back to Normal; any other state, Minimized included, becomes
        // Maximized.
        if (parentWindow is not null)
            parentWindow.WindowState = parentWindow.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        e.Handled = true;
    }

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        Window? parentWindow = this.FindAncestorOfType<Window>();
        if (parentWindow is not null)
            parentWindow.Close();
        e.Handled = true;
    }
}
