/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace RenneZa.Core.App.Views;

public partial class CollapsibleProgressView : UserControl
{
    public CollapsibleProgressView()
    {
        InitializeComponent();
    }
}
