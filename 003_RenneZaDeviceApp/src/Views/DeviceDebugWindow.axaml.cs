using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Messages;

namespace RenneZa.Device.App.Views;

public partial class DeviceDebugWindow : Window, IRecipient<DebugScrollMessage>
{
    public DeviceDebugWindow()
    {
        InitializeComponent();
    }
    
    public void Receive(DebugScrollMessage message)
    {
        // Null column scrolls only vertically to the row holding message.Value; the horizontal
        // position stays unchanged.
        DataGrid.ScrollIntoView(message.Value, null);
    }
}
