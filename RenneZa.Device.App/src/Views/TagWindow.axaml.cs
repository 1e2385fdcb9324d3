/*
 * Code-behind for the tag window; its constructor only loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class TagWindow : Window
{
    public TagWindow()
    {
        InitializeComponent();
    }
}
