using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Views;

public partial class NewSettingsWindow : Window, IRecipient<ScrollToSettingsParameterMessage>
{
    public NewSettingsWindow()
    {
        InitializeComponent();

        // MasterViewModel must be set before this window is built; the null-forgiving operator
        // only silences the compiler.
        ContextViewModel viewModel = Shared.MasterViewModel!.DeviceFlasher_ViewModel.Context_ViewModel;
        DataContext = viewModel;

        // Position is restored only when the "LastWindowEdge" setting has been stored; otherwise
        // the window keeps its default placement.
        if (Properties.Settings.Default["LastWindowEdge"] is not null)
        {
            Position = Properties.Settings.Default.LastWindowPosition;
        }

        // From this point the missing-connection view model raises its notice when the device
        // disappears.
        Shared.MasterViewModel!.MissingConnection_View_Model.NotifyOnDeviceMissing = true;

        // The default messenger holds this window weakly, so registration alone does not keep it
        // alive.
        WeakReferenceMessenger.Default.Register<ScrollToSettingsParameterMessage>(this);
    }

    public void Receive(ScrollToSettingsParameterMessage message)
    {
    }

    private static ColumnDefinitions CreateReviewColumns()
    {
        ColumnDefinitions columns = new ColumnDefinitions("*,16,Auto,16");
        // Column 2 shares its width with every grid in the "ReviewValue" group inside a
        // shared-size scope, so values line up across rows; columns 1 and 3 are fixed 16-pixel
        // gaps.
        columns[2].SharedSizeGroup = "ReviewValue";
        return columns;
    }

    private static Control BuildParameterReviewRow()
    {
        Grid grid = new Grid
        {
            Margin = new Thickness(4, 4, 4, 4),
            ColumnDefinitions = CreateReviewColumns()
        };

        TextBlock nameText = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 0);
        nameText.Bind(TextBlock.TextProperty, new Binding("ParameterName"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("SystemControlForegroundBaseMediumHighBrush"));
        grid.Children.Add(nameText);

        TextBlock valueText = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(valueText, 2);
        valueText.Bind(TextBlock.TextProperty, new Binding("ParameterValue"));
        valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("SystemControlForegroundBaseMediumHighBrush"));
        // The value is shown only while Error is null; errorText below takes the same column when
        // Error is set, so exactly one of the two is visible.
        valueText.Bind(Visual.IsVisibleProperty, new Binding("Error") { Converter = ObjectConverters.IsNull });
        grid.Children.Add(valueText);

        TextBlock errorText = new TextBlock
        {
            FontSize = 14,
            Foreground = Brushes.Red,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(errorText, 2);
        // FallbackValue keeps the text empty instead of showing a binding error while Error is
        // null and Message cannot be resolved.
        errorText.Bind(TextBlock.TextProperty, new Binding("Error.Message") { FallbackValue = "" });
        errorText.Bind(Visual.IsVisibleProperty, new Binding("Error") { Converter = ObjectConverters.IsNotNull });
        grid.Children.Add(errorText);

        return grid;
    }

    private static Control BuildSettingReviewRow()
    {
        Grid grid = new Grid
        {
            Margin = new Thickness(4, 6, 4, 6),
            ColumnDefinitions = CreateReviewColumns()
        };

        TextBlock nameText = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 0);
        nameText.Bind(TextBlock.TextProperty, new Binding("SettingName"));
        nameText.Bind(ToolTip.TipProperty, new Binding("SettingName"));
        grid.Children.Add(nameText);

        TextBlock valueText = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(valueText, 2);
        valueText.Bind(TextBlock.TextProperty, new Binding("SettingValue"));
        // Hidden settings keep their name visible and show no value.
        valueText.Bind(Visual.IsVisibleProperty, new Binding("IsHidden") { Converter = BoolConverters.Not });
        grid.Children.Add(valueText);

        return grid;
    }
}
