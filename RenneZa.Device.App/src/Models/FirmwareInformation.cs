using System.Text.Json.Serialization;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

/// <summary>
/// The parameter definitions of one firmware (an Assets/FirmwareParameters file): groups by
/// firmware/middleware version for the family, and groups for single products.
/// </summary>
public class FirmwareInformation
{
    public string? FirmwareName { get; set; }
    public List<string>? Inherits { get; set; }
    [JsonIgnore] public bool HasInherited { get; set; }
    public List<FirmwareVersionGroup>? FamilyParameterGroups { get; set; }
    public List<ProductParameterGroup>? ProductParameterGroups { get; set; }
}

public abstract class VersionGroup
{
    public FirmwareVersion? FirmwareVersion { get; set; }
    public MiddlewareVersion? MiddlewareVersion { get; set; }
    public List<FirmwareGroupParameter>? ParameterGroups { get; set; }

    public bool IsVersionCompatible(string firmwareVersion, string middlewareVersion) =>
        (FirmwareVersion is null || FirmwareVersion.IsVersionCompatible(firmwareVersion))
        && (MiddlewareVersion is null || MiddlewareVersion.IsVersionCompatible(middlewareVersion));
}

public class FirmwareVersionGroup : VersionGroup
{
    public FirmwareVersionGroup Clone() => (FirmwareVersionGroup)MemberwiseClone();
}

public class ProductParameterGroup : VersionGroup
{
    public List<byte>? ProductCodes { get; set; }
}

/// <summary>
/// A named group of parameters as the settings screens show it.
/// </summary>
public class FirmwareGroupParameter
{
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public Dictionary<byte, string>? DisplayNameOverrides { get; set; }
    public int? Priority { get; set; }
    public List<JsonParameter>? Parameters { get; set; }
    [JsonIgnore] public List<IAppParameter> AppParameters { get; set; } = [];

    public FirmwareGroupParameter Clone() => (FirmwareGroupParameter)MemberwiseClone();
}

/// <summary>
/// The parameters of one group, merged over the devices being configured.
/// </summary>
public class GroupedFirmwareParameters
{
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public List<IAppParameter> FirmwareParameters { get; set; } = [];
    public int? Priority { get; set; }

    /// <summary>
    /// The editors of the parameters, made on first use.
    /// </summary>
    [JsonIgnore] public List<BaseParameterViewModel> ParameterViewModels => _parameterViewModels ??= FirmwareParameters.Select(ParameterHelper.ConvertToViewModel).ToList();
    private List<BaseParameterViewModel>? _parameterViewModels;
}
