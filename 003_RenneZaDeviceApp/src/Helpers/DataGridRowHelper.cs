using Avalonia.Controls;

namespace RenneZa.Device.App.Helpers;

public static class DataGridRowHelper
{
    /// <summary>
    /// The grid takes the height of its header and rows, and no more than its space allows.
    /// </summary>
    public static void AutoSizeDataGrid(DataGrid dataGrid, int itemCount)
    {
        dataGrid.MaxHeight = (itemCount + 1) * dataGrid.RowHeight + 2;
    }
}
