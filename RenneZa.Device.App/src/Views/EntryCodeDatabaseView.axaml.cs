/*
 * Shows entry codes in a DataGrid and adds, in code, a template column whose cells are schedule
 * buttons built one per row. Each button shows a strip of day indicators, a time text and a
 * description. Its flyout holds one toggle per day and start and end time pickers. All of these
 * bind by path string to the row's EntryCodeModel. Ctrl+C hands the grid's selected items to the
 * view model to copy. A scroll message moves the grid only when the view model's filtered list
 * holds the code.
 */
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Input;

using Microsoft.Extensions.Configuration;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Messages;

using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RenneZa.Device.App.Converters;
using RenneZa.Core.App.Converters;

namespace RenneZa.Device.App.Views;

public partial class EntryCodeDatabaseView : UserControl, IRecipient<ScrollEntryCodeIntoViewMessage>
{
    public EntryCodeDatabaseView()
    {
        // InitializeComponent has to run first so DataGrid exists, and Insert at index 3 needs at
        // least three columns already defined.
        InitializeComponent();
        // After the check, number and tenant columns.
        DataGrid.Columns.Insert(3, new DataGridTemplateColumn
        {
            Header = "Schedule",
            CellTemplate = new FuncDataTemplate<EntryCodeModel>((_, _) => BuildScheduleButton()),
        });
    }

    /// <summary>
    /// Brings the code into view when this grid shows it.
    /// </summary>
    public void Receive(ScrollEntryCodeIntoViewMessage message)
    {
        // Codes hidden by the filter are skipped, so the grid never tries to scroll to a row it
        // does not display.
        if (DataContext is EntryCodeDatabaseViewModel viewModel && viewModel.FilteredBaseList.Contains(message.Value))
        {
            // Passing no column scrolls the row into view without targeting any particular cell.
            DataGrid.ScrollIntoView(message.Value, null);
        }
    }

    public void InputElement_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The exact equality means Ctrl+Shift+C or other modifier combinations do not trigger the
        // copy.
        if ((e.KeyModifiers == KeyModifiers.Control) && (e.Key == Key.C))
        {
            if (DataGrid.SelectedItems != null && DataGrid.SelectedItems.Count > 0)
            {
                if (DataContext is EntryCodeDatabaseViewModel viewModel)
                {
                    viewModel.CopySelectedEntryCodes(DataGrid.SelectedItems);
                    // The key is marked handled only after the view model copies; otherwise the
                    // event continues unhandled.
                    e.Handled = true;
                }
            }
        }
    }

    #region Schedule Template
    /// <summary>
    /// Toggle i binds to ScheduleDays[i], so this order decides which day each toggle edits, for
    /// example index 0 with Sunday.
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
            // The index is baked into the path string when the binding is created, giving each
            // toggle its own path, such as "ScheduleDays[2].Enabled" for Tuesday.
            dayToggle.Bind(ToggleButton.IsCheckedProperty, new Binding($"ScheduleDays[{dayIndex}].Enabled"));
            ToolTip.SetTip(dayToggle, ScheduleDayLabels[dayIndex].Tip);
            dayToggle.Content = ScheduleDayLabels[dayIndex].Label;
            daysPanel.Children.Add(dayToggle);
        }
        flyoutPanel.Children.Add(daysPanel);

        // The two rows differ only in label text, label top margin and the bound time property.
        flyoutPanel.Children.Add(BuildTimeRow("Start", new Thickness(0, 6, 8, 0), "StartTime"));
        flyoutPanel.Children.Add(BuildTimeRow("End  ", new Thickness(0, 5, 8, 0), "EndTime"));

        scheduleButton.Flyout = new Flyout { Content = flyoutPanel };

        var contentPanel = new StackPanel { Orientation = Orientation.Horizontal };

        var daysItems = new ItemsControl();
        Grid.SetRow(daysItems, 0);
        Grid.SetColumn(daysItems, 0);
        // The strip draws one indicator per ScheduleDays entry, so the button reflects the toggles
        // edited in the flyout.
        daysItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduleDays"));
        daysItems.Margin = new Thickness(0);
        // ItemsPanel is a template, so each ItemsControl instance gets its own panel from
        // CodeItemsPanelTemplate.
        daysItems.ItemsPanel = CodeItemsPanelTemplate;
        daysItems.ItemTemplate = EnabledIndicatorTemplate;
        contentPanel.Children.Add(daysItems);

        var timeText = new TextBlock();
        timeText.Bind(TextBlock.TextProperty, new Binding("ScheduleTimeText"));
        timeText.FontWeight = FontWeight.Medium;
        contentPanel.Children.Add(timeText);

        var descriptionText = new TextBlock();
        descriptionText.Bind(TextBlock.TextProperty, new Binding("ScheduleDescription"));
        // Binding to the resource observable lets the foreground follow the brush when the
        // resource changes, instead of reading it once.
        descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        contentPanel.Children.Add(descriptionText);

        scheduleButton.Content = contentPanel;
        return scheduleButton;
    }

    /// <summary>
    /// Places the label in an auto-width column and lets the picker fill the rest; timePath names
    /// the model property the picker edits.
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
        // The picker shows and edits times on a 12-hour clock.
        timePicker.ClockIdentifier = "12HourClock";
        timePicker.HorizontalAlignment = HorizontalAlignment.Stretch;
        row.Children.Add(timePicker);

        return row;
    }
    #endregion

    /// <summary>
    /// A single static template shared by every indicator strip; it builds a new horizontal
    /// StackPanel with 2-unit spacing for each one.
    /// </summary>
    private static readonly FuncTemplate<Panel?> CodeItemsPanelTemplate = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 2d
    });

    /// <summary>
    /// Draws a 4×16 bar whose background follows the item's Enabled property through the
    /// converter; the template ignores its data and namespace arguments, so the binding resolves
    /// against the item's DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> EnabledIndicatorTemplate = new((_, _) => new Border
    {
        Width = 4d,
        Height = 16d,
        CornerRadius = new CornerRadius(3d),
        [!Border.BackgroundProperty] = new Binding("Enabled")
        {
            Converter = ColorConverter.IsEnabledToAccentOrGray
        }
    });
}
