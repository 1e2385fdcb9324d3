/*
 * Result wrapper that pairs typed data with success, reboot and error details.
 */
namespace RenneZa.Device.App.ViewModels;

public class WirelessRemoteResult<T>
{
    public bool Success { get; set; }
    public T Data { get; set; }
    public bool RequiresReboot { get; set; }
    public string ErrorMessage { get; set; }
}
