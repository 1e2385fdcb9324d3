using System;

namespace RenneZa.Core.App.Filtering
{
    /// <summary>
    /// Attribute to mark properties as filterable in FilterableListViewModel
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class FilterableAttribute : Attribute
    {
        /// <summary>
        /// The type of filter to use for this property
        /// </summary>
        public ColumnFilterType FilterType { get; }
        
        /// <summary>
        /// Optional display name override for the filter
        /// </summary>
        public string DisplayName { get; set; }
        
        /// <summary>
        /// Whether text filtering should be case-sensitive (only applies to Text)
        /// </summary>
        public bool IsCaseSensitive { get; set; } = false;
        
        /// <summary>
        /// Constructor for filterable attribute
        /// </summary>
        /// <param name="filterType">The type of filter to use</param>
        public FilterableAttribute(ColumnFilterType filterType = ColumnFilterType.Text)
        {
            // The default is Text, so a bare [Filterable] gives a text filter; IsCaseSensitive
            // only matters for text search and defaults to false.
            FilterType = filterType;
        }
    }
}
