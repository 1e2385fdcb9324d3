/*
 * Code-behind for the application log window; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class ApplicationLogWindow : Window
{
    public ApplicationLogWindow()
    {
        InitializeComponent();
    }
}
