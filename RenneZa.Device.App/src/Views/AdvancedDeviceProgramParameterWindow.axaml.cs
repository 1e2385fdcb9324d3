/*
 * Code-behind for the advanced program parameter window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class AdvancedDeviceProgramParameterWindow : Window
{
    public AdvancedDeviceProgramParameterWindow()
    {
        InitializeComponent();
    }
}
