using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace RenneZa.Core.App.Controls;

public class CustomCaptionButtons : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    internal global::Avalonia.Controls.Shapes.Path? RestoreButtonPath;

    public CustomCaptionButtons()
    {
        InitializeComponent();
    }

    private void MinimizeWindow(object? sender, RoutedEventArgs e)
    {
        Window? parentWindow = this.FindAncestorOfType<Window>();
        if (parentWindow is not null)
            parentWindow.WindowState = WindowState.Minimized;
        e.Handled = true;
    }

    private void MaximizeOrRestoreWindow(object? sender, RoutedEventArgs e)
    {
        Window? parentWindow = this.FindAncestorOfType<Window>();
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

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.10.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        var nameScope = this.FindNameScope();
        RestoreButtonPath = nameScope?.Find<global::Avalonia.Controls.Shapes.Path>("RestoreButtonPath");
    }
}
