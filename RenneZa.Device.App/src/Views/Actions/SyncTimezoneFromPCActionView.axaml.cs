/*
 * Code-behind for the PC timezone sync action view; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views.Actions;

public partial class SyncTimezoneFromPCActionView : UserControl
{
    public SyncTimezoneFromPCActionView()
    {
        InitializeComponent();
    }
}
