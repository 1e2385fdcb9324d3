using System.Collections.ObjectModel;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Models;

/// <summary>
/// The firmwares one source offers: the online server, or the local cache.
/// </summary>
public class FirmwareIndex
{
    public FirmwareIndexType Type { get; set; }
    public ObservableCollection<FirmwareUpgradeInformation> FirmwareInformations { get; set; } = [];
}

public class FirmwareUpgradeInformation
{
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? FileName { get; set; }
    public FirmwareType Type { get; set; }
}
