using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;

using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface ICredentialService : IBaseService
{
    /// <summary>
    /// Each tuple carries a device model together with the username, password and security code to
    /// apply to it.
    /// </summary>
    ProgressBarModel SaveCredentials(
        IEnumerable<(DeviceChangeCredentialModel Device, string Username, string Password, string SecurityCode)> devices);
}
