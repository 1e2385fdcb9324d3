/*
 * Plain data holder for app settings: the chosen theme and project identifiers, an auto-start mode
 * and several on/off flags, with no logic of its own.
 */
namespace RenneZa.Device.App.Models;
public class ApplicationSettingsModel
{
    public string? SelectedTheme { get; set; }
    public string? SelectedProjectId { get; set; }
    public bool IsEulaAccepted { get; set; }
    public bool IsConfigureUnsupportedDevicesAllowed { get; set; }
    public bool IsReconnectOnRebootEnabled { get; set; }
    public AutoStartMode AutoStartMode { get; set; }
    public bool IsClassicSettingsEnabled { get; set; }
}
