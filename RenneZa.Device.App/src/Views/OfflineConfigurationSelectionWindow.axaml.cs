/*
 * Code-behind for the offline configuration selection window; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class OfflineConfigurationSelectionWindow : Window
{
    public OfflineConfigurationSelectionWindow()
    {
        InitializeComponent();
    }
}
