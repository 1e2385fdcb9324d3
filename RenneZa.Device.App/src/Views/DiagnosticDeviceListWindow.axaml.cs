/*
 * Code-behind for the diagnostic device list window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class DiagnosticDeviceListWindow : Window
{
    public DiagnosticDeviceListWindow()
    {
        InitializeComponent();
    }
}
