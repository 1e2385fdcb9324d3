using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Converters;
using RenneZa.Device.App.Messages;

namespace RenneZa.Device.App.Views;

/// <summary>
/// View for Entry Code Database - contains favorites, search/schedule filters, and entry codes list.
/// </summary>
public partial class EntryCodeDatabaseView : UserControl, IRecipient<ScrollEntryCodeIntoViewMessage>
{
    #region Constructors
    public EntryCodeDatabaseView()
    {
        InitializeComponent();
    }
    #endregion

    #region Schedule Template
    /// <summary>
    /// Order is Sunday first, indices 0 to 6; the day toggles bind ScheduleDays by this index.
    /// </summary>
    private static readonly (string Tip, string Label)[] ScheduleDayLabels =
    {
        ("Sunday", "Su"),
        ("Monday", "Mo"),
        ("Tuesday", "Tu"),
        ("Wednesday", "We"),
        ("Thursday", "Th"),
        ("Friday", "Fr"),
        ("Saturday", "Sa"),
    };

    /// <summary>
    /// Builds the schedule button whose flyout edits the days and start/end times of an entry code.
    /// </summary>
    private static Button BuildScheduleButton()
    {
        var scheduleButton = new Button
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFF)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 4, 8, 4),
        };
        scheduleButton.Classes.Add("transparent");
        scheduleButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        scheduleButton.HorizontalContentAlignment = HorizontalAlignment.Left;

        var flyoutPanel = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(8),
        };

        flyoutPanel.Children.Add(new TextBlock
        {
            Text = "Schedule",
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var daysPanel = new StackPanel { Orientation = Orientation.Horizontal };
        for (var dayIndex = 0; dayIndex < ScheduleDayLabels.Length; dayIndex++)
        {
            var dayToggle = new ToggleButton();
            // Path index matches the ScheduleDayLabels index, so ScheduleDays must hold at least
            // seven entries in this same Sunday-first order, or a toggle binds to the wrong day or
            // to nothing.
            dayToggle.Bind(ToggleButton.IsCheckedProperty, new Binding($"ScheduleDays[{dayIndex}].IsSelected"));
            ToolTip.SetTip(dayToggle, ScheduleDayLabels[dayIndex].Tip);
            dayToggle.Content = ScheduleDayLabels[dayIndex].Label;
            daysPanel.Children.Add(dayToggle);
        }
        flyoutPanel.Children.Add(daysPanel);

        flyoutPanel.Children.Add(BuildTimeRow("Start", new Thickness(0, 6, 8, 0), "StartTime"));
        // Trailing spaces pad "End" toward the width of "Start"; the top margin differs by one
        // pixel from the Start row's.
        flyoutPanel.Children.Add(BuildTimeRow("End  ", new Thickness(0, 5, 8, 0), "EndTime"));

        scheduleButton.Flyout = new Flyout { Content = flyoutPanel };

        var contentPanel = new StackPanel { Orientation = Orientation.Horizontal };

        var daysItems = new ItemsControl();
        // Grid attached properties take effect only when the parent is a Grid, and here the parent
        // is a StackPanel.
        Grid.SetRow(daysItems, 0);
        Grid.SetColumn(daysItems, 0);
        daysItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduleDays"));
        daysItems.Margin = new Thickness(0);
        // ItemsPanel is a template, so each ItemsControl instance gets its own panel from
        // BuildScheduleDaysPanel.
        daysItems.ItemsPanel = new FuncTemplate<Panel?>(BuildScheduleDaysPanel);
        // Every item gets the same visual; the day data reaches it through the inherited
        // DataContext rather than the lambda arguments.
        daysItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildScheduleDayItem());
        contentPanel.Children.Add(daysItems);

        var timeText = new TextBlock();
        timeText.Bind(TextBlock.TextProperty, new Binding("ScheduleTimeText"));
        timeText.FontWeight = FontWeight.Medium;
        contentPanel.Children.Add(timeText);

        var descriptionText = new TextBlock();
        descriptionText.Bind(TextBlock.TextProperty, new Binding("ScheduleDescription"));
        // Binding to the resource observable keeps the brush in step when the theme resources
        // change.
        descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        contentPanel.Children.Add(descriptionText);

        scheduleButton.Content = contentPanel;
        return scheduleButton;
    }

    /// <summary>
    /// labelMargin pushes the label down to line up with the picker's text; timePath is the
    /// view-model property bound to SelectedTime.
    /// </summary>
    private static Grid BuildTimeRow(string label, Thickness labelMargin, string timePath)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };

        row.Children.Add(new TextBlock
        {
            Text = label,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = labelMargin,
        });

        var timePicker = new TimePicker();
        timePicker.Bind(TimePicker.SelectedTimeProperty, new Binding(timePath));
        Grid.SetColumn(timePicker, 1);
        // Only the display uses a 12-hour clock; the bound value is still a time of day.
        timePicker.ClockIdentifier = "12HourClock";
        timePicker.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.Children.Add(timePicker);

        return row;
    }
    #endregion
}
