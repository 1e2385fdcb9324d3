using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Views;

/// <summary>
/// Unified settings window. Each setting row can be expanded to show
/// and edit its individual per-device values.
/// </summary>
public partial class NewSettingsWindow : Window,
    CommunityToolkit.Mvvm.Messaging.IRecipient<ScrollToSettingsParameterMessage>
{
    private const string ForegroundBrushKey = "SystemControlForegroundBaseHighBrush";

    public NewSettingsWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Receives the per-field requestsettings:&lt;paramId&gt; message and
    /// scrolls the matching value row into view.
    /// </summary>
    public void Receive(ScrollToSettingsParameterMessage message)
    {
        // Messages can arrive off the UI thread, so the lookup and scroll are marshalled onto the
        // dispatcher before touching the view model or controls.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Each lookup step returns quietly on a miss: no view model, an unknown device id or
            // an unknown parameter id leaves the view unchanged.
            if (DataContext is not ViewModels.NewSettingsViewModel vm)
                return;

            var device = vm.Devices.FirstOrDefault(d => d.DeviceId == message.DeviceId);
            if (device == null)
                return;

            var value = device.Values.FirstOrDefault(v => v.ParameterId == message.ParameterId);
            if (value == null)
                return;

            vm.ScrollToValue(value);
        });
    }

    /// <summary>
    /// Builds one setting row: expand button, keep-change checkbox, name with
    /// a "(mixed)" marker, the value editor, and the expandable list of
    /// per-device values below it.
    /// </summary>
    private static Control BuildSettingRow()
    {
        var root = new StackPanel();

        var header = new Grid
        {
            Margin = new Thickness(12, 4, 12, 4)
        };
        header.Bind(ToolTip.TipProperty, new Binding("Editor.Parameter.Description"));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // Sharing "LabelColumn" keeps name columns the same width across rows that sit in one
        // shared-size scope, so editors line up.
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "LabelColumn" });
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        root.Children.Add(header);

        // Expand button
        var expandButton = new Button
        {
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new PathIcon
            {
                Data = Geometry.Parse("M8.59,16.58L13.17,12L8.59,7.41L10,6L16,12L10,18L8.59,16.58Z"),
                Width = 12,
                Height = 12
            }
        };
        Grid.SetColumn(expandButton, 0);
        expandButton.Classes.Add("expand-btn");
        // The "expanded" class lets styles for "expand-btn" rotate or restyle the chevron while
        // IsExpanded is true.
        expandButton.BindClass("expanded", new Binding("IsExpanded"), null);
        // The row's DataContext is the setting itself, so window-level state is reached by walking
        // up to the Window and reading its DataContext.
        expandButton.Bind(Visual.IsVisibleProperty, new Binding("DataContext.CanExpandValues")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        expandButton.Bind(Button.CommandProperty, new Binding("DataContext.ToggleExpandedCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // An empty binding passes the row's own setting object as the parameter, telling the
        // shared toggle command which row to expand or collapse.
        expandButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(expandButton, "View and edit individual device values");
        header.Children.Add(expandButton);

        // Keep-change checkbox
        var keepCheckBox = new CheckBox
        {
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(keepCheckBox, 1);
        keepCheckBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsIncluded") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(keepCheckBox, "Uncheck to discard changes and restore original value");
        // A read-only editor disables the checkbox, so a change that cannot be made cannot be kept
        // or discarded.
        keepCheckBox.Bind(InputElement.IsEnabledProperty, new Binding("Editor.IsReadOnly") { Converter = BoolConverters.Not });
        // Opacity takes the negated boolean, so read-only gives 0 and the control is hidden while
        // it still holds its column width.
        keepCheckBox.Bind(Visual.OpacityProperty, new Binding("Editor.IsReadOnly") { Converter = BoolConverters.Not });
        header.Children.Add(keepCheckBox);

        // Name and mixed marker
        var labelPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 180,
            Margin = new Thickness(0, 0, 16, 0)
        };
        Grid.SetColumn(labelPanel, 2);
        // The label fades with the same rule, leaving only the editor visible for read-only
        // settings.
        labelPanel.Bind(Visual.OpacityProperty, new Binding("Editor.IsReadOnly") { Converter = BoolConverters.Not });
        header.Children.Add(labelPanel);

        var nameText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The brush is taken from the theme resource as an observable so the text follows theme
        // changes at runtime.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable(ForegroundBrushKey));
        labelPanel.Children.Add(nameText);

        var mixedText = new TextBlock
        {
            Text = "  (mixed)",
            Margin = new Thickness(0, 3, 0, 0),
            FontSize = 11
        };
        mixedText.Bind(Visual.IsVisibleProperty, new Binding("IsMixed"));
        mixedText.Bind(TextBlock.ForegroundProperty, mixedText.GetResourceObservable(ForegroundBrushKey));
        labelPanel.Children.Add(mixedText);

        // Value editor
        var editorHost = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 200
        };
        Grid.SetColumn(editorHost, 3);
        editorHost.Bind(ContentControl.ContentProperty, new Binding("Editor"));
        header.Children.Add(editorHost);

        // Per-device values
        var valuesBorder = new Border
        {
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(28, 0, 12, 8),
            Padding = new Thickness(12, 8, 12, 8)
        };
        // Per-device values are built inside every row but stay hidden until the row is expanded.
        valuesBorder.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

        var valuesList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PerDeviceValueModel>((_, _) => BuildPerDeviceValueRow())
        };
        valuesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("PerDeviceValues"));
        // Making the values list its own shared-size scope keeps the per-device rows aligned with
        // each other, separate from the outer rows.
        Grid.SetIsSharedSizeScope(valuesList, true);
        valuesBorder.Child = valuesList;
        root.Children.Add(valuesBorder);

        return root;
    }
}
