using Newtonsoft.Json;

namespace RenneZa.Device.App.Models;

/// <summary>
/// A project groups tags, manual entries and offline devices; the Global project (IsAllOption)
/// stands for all of them.
/// </summary>
public class ProjectModel
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Sequence { get; set; }

    [JsonIgnore] public bool IsAllOption { get; set; }
    [JsonIgnore] public string FileName => $"{Id}.json";
    [JsonIgnore] public int ProjectTagCount { get; set; }
    [JsonIgnore] public int ManualInputCount { get; set; }
    [JsonIgnore] public int OfflineConfiguredDevicesCount { get; set; }
}
