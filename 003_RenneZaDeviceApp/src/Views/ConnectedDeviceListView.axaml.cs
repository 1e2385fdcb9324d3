using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Views;

public partial class ConnectedDeviceListView : UserControl {
    public ConnectedDeviceListView() {
        InitializeComponent();
    }

    private void InputElement_OnDoubleTapped(object sender, TappedEventArgs e) {
        if (DataContext is not ConnectedDeviceListViewModel viewModel) return;

        if (e.Source is not Avalonia.Visual source) return;

        // Walk up from the tapped element, so a tap on any content inside a row still counts as
        // that row.
        var row = source.FindAncestorOfType<DataGridRow>();
        if (row == null) {
            // Double tapped on empty area - do nothing
            return;
        }

        // Check CanExecute first, so a double tap while configuration is not allowed does nothing.
        if (viewModel.ConfigureDevicesCommand.CanExecute(null)) {
            viewModel.ConfigureDevicesCommand.Execute(null);
        }
    }
}
