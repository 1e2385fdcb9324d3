using Avalonia.Controls;
using Avalonia.Layout;

namespace RenneZa.Device.App.Helpers;

public static class DataGridRowHelper
{
    /// <summary>
    /// The grid takes the height of its header and rows, from the top of its space and no more than it allows.
    /// </summary>
    public static void AutoSizeDataGrid(DataGrid dataGrid, int itemCount)
    {
        dataGrid.VerticalAlignment = VerticalAlignment.Top;
        dataGrid.MaxHeight = (itemCount + 1) * dataGrid.RowHeight + 16;
    }
}
