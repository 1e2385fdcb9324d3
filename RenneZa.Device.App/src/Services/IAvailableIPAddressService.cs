/*
 * Returns a list of IPAddress from a range based on ipAddress and needed, with optional
 * predicates.
 */
using System.Net;

namespace RenneZa.Device.App.Services;

public interface IAvailableIPAddressService
{
    Task<List<IPAddress>> GetAvailableIPAddressFromIPRange(string ipAddress, int needed, Func<IPAddress, bool> bypassFunction = null, Func<IPAddress, bool> skipIPFunc = null, bool skipIpChecking = false);
}
