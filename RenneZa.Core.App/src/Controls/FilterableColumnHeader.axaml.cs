/*
 * Code-behind for a column header that filters through a ColumnFilterModel. Enter in the
 * FilterTextBox, or the Apply button, copies the box's text into FilterModel and calls Apply.
 * Escape, or the Clear button, empties both the box and the model. Every path then hides the
 * FilterButton flyout. Controls are looked up by name on each call, and a missing control is
 * skipped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using RenneZa.Core.App.Filtering;

namespace RenneZa.Core.App.Controls;

/// <summary>
/// A column header with a filter button that opens a flyout with filter options.
/// </summary>
public partial class FilterableColumnHeader : UserControl
{
    public static readonly StyledProperty<string> HeaderTextProperty =
        AvaloniaProperty.Register<FilterableColumnHeader, string>(nameof(HeaderText), string.Empty);

    /// <summary>
    /// Registered without a default, so the model stays null until it is set or bound. While it is
    /// null, ApplyFilter does nothing and ClearFilter only empties the text box.
    /// </summary>
    public static readonly StyledProperty<ColumnFilterModel?> FilterModelProperty =
        AvaloniaProperty.Register<FilterableColumnHeader, ColumnFilterModel?>(nameof(FilterModel));

    public string HeaderText
    {
        get => GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }

    public ColumnFilterModel? FilterModel
    {
        get => GetValue(FilterModelProperty);
        set => SetValue(FilterModelProperty, value);
    }

    public FilterableColumnHeader()
    {
        InitializeComponent();
    }

    private void CloseFlyout()
    {
        // Explicitly close the flyout after applying/clearing filter
        var button = this.FindControl<Button>("FilterButton");
        if (button?.Flyout is Flyout flyout)
        {
            // Close asynchronously to allow the filter to apply first
            Avalonia.Threading.Dispatcher.UIThread.Post(() => flyout.Hide());
        }
    }

    private void OnFilterTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking the key handled stops Enter and Escape from bubbling on to parent controls
            // after the filter has run.
            e.Handled = true;
            ApplyFilter();
            CloseFlyout();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            ClearFilter();
            CloseFlyout();
        }
    }

    private void OnClearClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ClearFilter();
        CloseFlyout();
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ApplyFilter();
        CloseFlyout();
    }

    private void ClearFilter()
    {
        // Clear the TextBox directly (not through TwoWay binding)
        var textBox = this.FindControl<TextBox>("FilterTextBox");
        if (textBox != null)
        {
            textBox.Text = string.Empty;
        }

        // Clear the model
        FilterModel?.Clear();
    }

    private void ApplyFilter()
    {
        if (FilterModel == null)
            return;

        var textBox = this.FindControl<TextBox>("FilterTextBox");
        // The text is copied only while the box is visible. Otherwise Apply runs with whatever
        // FilterValue the model already holds.
        if (textBox?.IsVisible == true)
        {
            FilterModel.FilterValue = textBox.Text;
        }

        FilterModel.Apply();
    }
}
