/*
 * Code-behind for the event log window; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class EventLogWindow : Window
{
    public EventLogWindow()
    {
        InitializeComponent();
    }
}
