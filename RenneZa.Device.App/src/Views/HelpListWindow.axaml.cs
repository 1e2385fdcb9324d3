/*
 * Code-behind for the help list window; its constructor loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class HelpListWindow : Window
{
    public HelpListWindow()
    {
        InitializeComponent();
    }
}
