namespace RenneZa.Core.App.Filtering;

/// <summary>
/// Kind of filter a column offers; it picks the editor shown and how an item is matched.
/// </summary>
public enum ColumnFilterType
{
    Text,
    ExactMatch,
    Boolean,
    ValueDropdown,
    MultiValueDropdown,
    Numeric,
    Dropdown,
    DateRange
}
