/*
 * Code-behind for the firmware upgrade list window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class UpgradeFirmwareListWindow : Window
{
    public UpgradeFirmwareListWindow()
    {
        InitializeComponent();
    }
}
