/*
 * Code-behind for the settings view; its constructor only loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
