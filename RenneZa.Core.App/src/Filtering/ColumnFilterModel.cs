/*
 * Holds one column's filter state as observable properties: the property and display names, the
 * filter type, primary and secondary values, an active flag and candidate values. It tests items
 * against that state by reading the column's value through PropertyInfo. Callers set FilterValue
 * and call Apply, which decides IsActive and raises FilterChanged; Clear resets the state and
 * raises the same event. Matches lets every item through until IsActive is true and PropertyInfo
 * is set, then chooses a comparison by FilterType.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace RenneZa.Core.App.Filtering;

/// <summary>
/// Represents filter settings for a single column
/// </summary>
public partial class ColumnFilterModel : ObservableObject
{
    [ObservableProperty]
    private string _propertyName = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private ColumnFilterType _filterType;

    [ObservableProperty]
    private object? _filterValue;

    [ObservableProperty]
    private object? _filterValueSecondary;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private ObservableCollection<object?> _availableValues = new();

    /// <summary>
    /// Case sensitive text matching
    /// </summary>
    public bool IsCaseSensitive { get; set; }

    /// <summary>
    /// Property info for accessing the value
    /// </summary>
    internal PropertyInfo? PropertyInfo { get; set; }

    /// <summary>
    /// Clears the filter
    /// </summary>
    public void Clear()
    {
        FilterValue = null;
        FilterValueSecondary = null;
        IsActive = false;
        FilterChanged?.Invoke();
    }

    /// <summary>
    /// Applies the filter
    /// </summary>
    public void Apply()
    {
        // Apply turns the filter on only when the value's text is non-empty, so a FilterValue of
        // "" leaves it inactive and Matches passes every item.
        IsActive = FilterValue != null && !string.IsNullOrEmpty(FilterValue.ToString());
        FilterChanged?.Invoke();
    }

    public event Action? FilterChanged;

    /// <summary>
    /// Checks if an item matches this filter
    /// </summary>
    public bool Matches(object? item)
    {
        if (!IsActive || PropertyInfo == null)
            return true;

        var value = PropertyInfo.GetValue(item);

        // A null property value matches only when FilterValue is also null.
        if (value == null)
            return FilterValue == null;

        // Filter types not listed here fall through to true, so they never exclude an item.
        return FilterType switch
        {
            ColumnFilterType.Text => MatchesText(value),
            ColumnFilterType.ExactMatch or ColumnFilterType.ValueDropdown or ColumnFilterType.MultiValueDropdown => MatchesExact(value),
            ColumnFilterType.Boolean => MatchesBoolean(value),
            _ => true
        };
    }

    private bool MatchesText(object propertyValue)
    {
        var stringValue = propertyValue.ToString() ?? string.Empty;
        var filterText = FilterValue?.ToString() ?? string.Empty;

        if (string.IsNullOrEmpty(filterText))
            return true;

        // This is a substring test: a filter of "AB" matches "Cabin" only when IsCaseSensitive is
        // false.
        return IsCaseSensitive
            ? stringValue.Contains(filterText)
            : stringValue.Contains(filterText, StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesExact(object propertyValue)
    {
        if (FilterValue == null)
            return true;

        // Equals is tried first, then the string forms are compared, so an int value of 5 still
        // matches a FilterValue of "5".
        return propertyValue.Equals(FilterValue) ||
               propertyValue.ToString()?.Equals(FilterValue.ToString()) == true;
    }

    private bool MatchesBoolean(object propertyValue)
    {
        if (FilterValue == null)
            return true;

        // Only a bool value against a bool filter is compared; any other pairing counts as a
        // match.
        if (propertyValue is bool propBool && FilterValue is bool filterBool)
            return propBool == filterBool;

        return true;
    }
}
