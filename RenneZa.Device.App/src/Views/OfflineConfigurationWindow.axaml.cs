/*
 * Code-behind for the offline configuration window; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class OfflineConfigurationWindow : Window
{
    public OfflineConfigurationWindow()
    {
        InitializeComponent();
    }
}
