using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

/// <summary>
/// The values one parameter takes on the devices being written, for review before and after the
/// write.
/// </summary>
public class ParameterConfirmationModel
{
    public string? DisplayName { get; set; }
    public List<DeviceValueChangedModel> ValueChangedModels { get; set; } = [];
    public IEnumerable<DeviceValueChangedModel> Children => ValueChangedModels;

    // The review row of the settings window: the setting and its new value, shown only when every
    // device gets the same one.
    public string? SettingName => DisplayName;
    public string? SettingValue => ValueChangedModels.FirstOrDefault()?.NewValue;
    public bool IsHidden => ValueChangedModels.Select(x => x.NewValue).Distinct().Count() > 1;
}

/// <summary>
/// One device's new value for a parameter, with the writes it takes; Exception is set when the
/// value could not be applied.
/// </summary>
public class DeviceValueChangedModel
{
    public DeviceModel DeviceModel { get; set; } = null!;
    public string FullyQualifiedName { get; set; } = string.Empty;
    public string? NewValue { get; set; }
    public Exception? Exception { get; set; }
    public List<WritableParameter> Parameters { get; set; } = [];
    public List<object?> NewValues { get; set; } = [];

    // The review row of the settings window: the device and its new value or error.
    public string? ParameterName => DeviceModel.DisplayName;
    public string? ParameterValue => NewValue;
    public Exception? Error => Exception;
}
