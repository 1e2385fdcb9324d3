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
}
