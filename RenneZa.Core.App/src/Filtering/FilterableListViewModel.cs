using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CsvHelper;
using CsvHelper.Configuration;
using RenneZa.Core.App.ViewModels;

namespace RenneZa.Core.App.Filtering

{
    /// <summary>
    /// Base class for list view models with column-specific filtering capabilities
    /// </summary>
    /// <typeparam name="T">Type of items in the collection</typeparam>
    public abstract partial class FilterableListViewModel<T> : BaseListViewModel<T>
    {
        /// <summary>
        /// Whether there are any active filters
        /// </summary>
        [ObservableProperty]
        private bool _hasActiveFilters;

        /// <summary>
        /// Column-specific filters
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<ColumnFilterModel> _columnFilters = new();

        /// <summary>
        /// Constructor - Initializes the filterable list view model
        /// </summary>
        protected FilterableListViewModel() : base()
        {
            // Runs from the base class constructor, so a derived class override sees its own
            // fields still unset.
            InitializeColumnFilters();
        }
        
        /// <summary>
        /// Constructor with initial items - Initializes the filterable list view model with initial items
        /// </summary>
        /// <param name="baseList">Initial list of items</param>
        protected FilterableListViewModel(AvaloniaList<T> baseList) : base(baseList)
        {
            InitializeColumnFilters();
        }
        
        /// <summary>
        /// Initializes column filters based on properties marked with FilterableAttribute
        /// </summary>
        protected virtual void InitializeColumnFilters()
        {
            // Find all properties with the FilterableAttribute
            var filterableProperties = typeof(T).GetProperties()
                .Where(p => p.GetCustomAttribute<FilterableAttribute>() != null)
                .ToList();
            
            foreach (var prop in filterableProperties)
            {
                // Cannot be null here, since the list was filtered on this attribute.
                var attr = prop.GetCustomAttribute<FilterableAttribute>();
                
                var filter = new ColumnFilterModel
                {
                    PropertyName = prop.Name,
                    DisplayName = attr.DisplayName ?? prop.Name,
                    FilterType = attr.FilterType,
                    IsCaseSensitive = attr.IsCaseSensitive,
                    PropertyInfo = prop
                };
                
                // Subscribed for the life of the view model and never removed.
                filter.FilterChanged += OnColumnFilterChanged;
                ColumnFilters.Add(filter);
            }
        }
        
        /// <summary>
        /// Adds a custom column filter (for properties not marked with attributes or dynamic filters)
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <param name="filterType">Filter type</param>
        /// <param name="displayName">Optional display name</param>
        /// <returns>The created filter model for further configuration</returns>
        protected ColumnFilterModel AddFilter(string propertyName, ColumnFilterType filterType, string displayName = null)
        {
            // GetProperty returns null for an unknown name, so PropertyInfo may be null; such a
            // filter is skipped when dropdown values are filled.
            var prop = typeof(T).GetProperty(propertyName);
            
            // Unlike attribute filters, IsCaseSensitive is left at its default; set it through the
            // returned model if needed.
            var filter = new ColumnFilterModel
            {
                PropertyName = propertyName,
                DisplayName = displayName ?? propertyName,
                FilterType = filterType,
                PropertyInfo = prop
            };
            
            filter.FilterChanged += OnColumnFilterChanged;
            // Nothing stops a second filter for the same property; GetFilter then returns only the
            // first.
            ColumnFilters.Add(filter);
            
            return filter;
        }
        
        /// <summary>
        /// Gets a filter by property name
        /// </summary>
        protected ColumnFilterModel GetFilter(string propertyName)
        {
            return ColumnFilters.FirstOrDefault(f => f.PropertyName == propertyName);
        }
        
        /// <summary>
        /// Configures a filter with additional options
        /// </summary>
        protected void ConfigureFilter(string propertyName, Action<ColumnFilterModel> configure)
        {
            // Unknown names are ignored silently and configure is never called.
            var filter = GetFilter(propertyName);
            if (filter != null)
            {
                configure(filter);
            }
        }
        
        /// <summary>
        /// Event handler for column filter changes
        /// </summary>
        protected virtual void OnColumnFilterChanged()
        {
            // Recomputed from every filter on each change rather than toggled, so it stays right
            // whichever filter fired.
            HasActiveFilters = ColumnFilters.Any(f => f.IsActive);
            // The visible list is only rebuilt here; changing a filter without raising
            // FilterChanged leaves the view stale.
            ResetFilteredBaseList();
        }
        
        /// <summary>
        /// Override the filtering method to apply column-specific filters
        /// </summary>
        protected override bool FilterItem(T item)
        {
            // Check base filter first
            if (!base.FilterItem(item))
                return false;
            
            // Check column-specific filters
            foreach (var filter in ColumnFilters.Where(f => f.IsActive))
            {
                // Active filters are combined with AND; the first failing one rejects the item.
                if (!filter.Matches(item))
                    return false;
            }
            
            return true;
        }
        
        /// <summary>
        /// Command to clear all filters
        /// </summary>
        public System.Windows.Input.ICommand ClearAllFiltersCommand => CreateCommand(ClearAllFilters);
        
        /// <summary>
        /// Clears all column filters
        /// </summary>
        private void ClearAllFilters()
        {
            // Each Clear may raise FilterChanged and trigger its own rebuild; the final reset
            // below covers the case where none did.
            foreach (var filter in ColumnFilters)
            {
                filter.Clear();
            }
            
            HasActiveFilters = false;
            ResetFilteredBaseList();
        }
        
        /// <summary>
        /// Populates available filter values from the data
        /// Call this after setting BaseList or when data changes
        /// </summary>
        protected void PopulateFilterValues()
        {
            foreach (var filter in ColumnFilters.Where(f => 
                (f.FilterType == ColumnFilterType.ValueDropdown || f.FilterType == ColumnFilterType.MultiValueDropdown) 
                && f.PropertyInfo != null))
            {
                // Nulls are dropped and Distinct uses each value's own equality, so boxed values
                // that compare equal appear once; ordering is by string form, so numbers sort as
                // text ("10" comes before "9").
                var values = FullBaseList
                    .Select(item => filter.PropertyInfo.GetValue(item))
                    .Where(v => v != null)
                    .Distinct()
                    .OrderBy(v => v?.ToString())
                    .ToList();
                
                // The list is cleared and rebuilt on every call, so values that left the data
                // disappear; an empty FullBaseList leaves the dropdown empty.
                filter.AvailableValues.Clear();
                foreach (var value in values)
                {
                    filter.AvailableValues.Add(value);
                }
            }
        }
        
        /// <summary>
        /// Handles changes of the full collection
        /// </summary>
        protected override void OnFullCollectionChanged()
        {
            base.OnFullCollectionChanged();
        }
    }
}
