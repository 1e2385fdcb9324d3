/*
 * Code-behind for the tag list view; its constructor only loads markup.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class TagListView : UserControl
{
    public TagListView()
    {
        InitializeComponent();
    }
}
