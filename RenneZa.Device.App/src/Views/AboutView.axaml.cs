/*
 * Code-behind for the about view; its constructor only loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
