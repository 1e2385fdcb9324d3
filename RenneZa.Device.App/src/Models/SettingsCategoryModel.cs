namespace RenneZa.Device.App.Models;

/// <summary>
/// A category of the settings window's sidebar.
/// </summary>
public partial class SettingsCategoryModel : ObservableObject
{
    public string Name { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}

/// <summary>
/// A group of settings (a GroupedFirmwareParameters) in a category.
/// </summary>
public class SettingsSubcategoryModel
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Category { get; set; } = string.Empty;
    public List<ExpandableParameterModel> Parameters { get; set; } = [];
}
