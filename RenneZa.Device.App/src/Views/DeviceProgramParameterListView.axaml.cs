/*
 * Code-behind for the device program parameter list view; loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class DeviceProgramParameterListView : UserControl
{
    public DeviceProgramParameterListView()
    {
        InitializeComponent();
    }
}
