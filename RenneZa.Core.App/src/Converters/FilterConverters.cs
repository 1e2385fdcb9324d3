using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using RenneZa.Core.App.Filtering;

namespace RenneZa.Core.App.Converters;

/// <summary>
/// Visibility converters return true for exactly the input kinds they list, so each filter kind
/// shows only its own editor.
/// </summary>
public static class FilterConverters
{
    // Converter for filter button active state (background color)
    public static readonly IValueConverter FilterActiveColorConverter = new FuncValueConverter<bool, IBrush?>(
        isActive => Application.Current!.TryFindResource(isActive ? "SystemControlForegroundBaseMediumBrush" : "SystemControlHighlightAltBaseLowBrush", Application.Current.ActualThemeVariant, out object? b) 
            ? b as IBrush
            : null);

    // Converter to show/hide text input based on filter type
    public static readonly IValueConverter FilterTypeToTextVisibilityConverter = new FuncValueConverter<ColumnFilterType, bool>(
        filterType => filterType == ColumnFilterType.Text);

    // Converter to show/hide dropdown input based on filter type
    public static readonly IValueConverter FilterTypeToDropdownVisibilityConverter = new FuncValueConverter<ColumnFilterType, bool>(
        filterType => filterType is ColumnFilterType.Numeric or ColumnFilterType.Dropdown or ColumnFilterType.ValueDropdown or ColumnFilterType.MultiValueDropdown);

    // Converter to show/hide boolean checkbox based on filter type
    public static readonly IValueConverter FilterTypeToBooleanVisibilityConverter = new FuncValueConverter<ColumnFilterType, bool>(
        filterType => filterType == ColumnFilterType.Boolean);

    // Converter to show/hide date range picker based on filter type
    public static readonly IValueConverter FilterTypeToDateRangeVisibilityConverter = new FuncValueConverter<ColumnFilterType, bool>(
        filterType => filterType == ColumnFilterType.DateRange);
}
