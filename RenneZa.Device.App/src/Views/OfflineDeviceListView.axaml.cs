/*
 * Loads the offline device list markup and, on receiving a FocusCreateDeviceButtonMessage, gives
 * keyboard focus to CreateButton.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Messages;

namespace RenneZa.Device.App.Views;

public partial class OfflineDeviceListView : UserControl, IRecipient<FocusCreateDeviceButtonMessage>
{
    public OfflineDeviceListView()
    {
        InitializeComponent();
    }

    public void Receive(FocusCreateDeviceButtonMessage message) => CreateButton.Focus();
}
