/*
 * Checks the column filtering of FilterableListViewModel on a small record. The Filterable
 * attribute makes Source a value-dropdown column, Fill adds rows and builds the filter's values,
 * and applying a chosen value narrows the filtered list.
 */
using Avalonia.Headless.XUnit;
using RenneZa.Core.App.Converters;
using RenneZa.Core.App.Filtering;

namespace RenneZa.Tests;

public class FilterTests
{
    public record Row(string Name, [property: Filterable(ColumnFilterType.ValueDropdown)] string Source);

    public sealed class RowListViewModel : FilterableListViewModel<Row>
    {
        public void Fill(params Row[] rows)
        {
            FullBaseList.AddRange(rows);
            // Called after the rows are added, so the filter's values come from them.
            PopulateFilterValues();
        }
    }

    [AvaloniaFact]
    public void ValueDropdownFilterOffersTheDistinctValuesAndKeepsOnlyTheChosenOne()
    {
        var viewModel = new RowListViewModel();
        viewModel.Fill(new Row("a", "Tcp"), new Row("b", "Udp"), new Row("c", "Tcp"));
        var filter = Assert.Single(viewModel.ColumnFilters);

        // The three rows hold two distinct Source values, each offered once.
        Assert.Equal(["Tcp", "Udp"], filter.AvailableValues);
        // The converter gives true for a value-dropdown filter type.
        Assert.Equal(true, FilterConverters.FilterTypeToDropdownVisibilityConverter.Convert(
            filter.FilterType, typeof(bool), null, System.Globalization.CultureInfo.InvariantCulture));

        filter.FilterValue = "Tcp";
        filter.Apply();

        Assert.True(viewModel.HasActiveFilters);
        // Only rows a and c have Source "Tcp".
        Assert.Equal(["a", "c"], viewModel.FilteredBaseList.Select(x => x.Name));
    }
}
