using Avalonia.Controls;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Views;

public partial class PhoneNumberDatabaseView : UserControl
{
    public PhoneNumberDatabaseView()
    {
        InitializeComponent();
        // Speed dials (the last column) belong to devices with custom dial codes only.
        DataContextChanged += (_, _) => DataGrid.Columns[^1].IsVisible = DataContext is PhoneNumberDatabaseViewModel { SupportsCustomDialCodes: true };
    }
}
