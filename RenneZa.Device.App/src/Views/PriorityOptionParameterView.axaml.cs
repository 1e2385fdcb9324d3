/*
 * Code-behind for the priority option parameter view; loads markup only.
 */
using Avalonia.Controls;

namespace RenneZa.Device.App.Views;

public partial class PriorityOptionParameterView : UserControl
{
    public PriorityOptionParameterView()
    {
        InitializeComponent();
    }
}
