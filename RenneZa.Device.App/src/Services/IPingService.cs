/*
 * Finds the requested count of unused IP addresses among candidates, filtered by bypass and skip
 * predicates, and reports addresses whose connections fail.
 */
using System.Net;

namespace RenneZa.Device.App.Services;

public interface IPingService
{
    public Task<List<IPAddress>> FindUnusedIPAddresses(int addressesNeeded,
        IEnumerable<IPAddress> addressesToCheck, Func<IPAddress, bool> bypassFunction, Func<IPAddress, bool> skipIpFunc);

    public Task<List<IPAddress>> GetFailedConnections(List<IPAddress> addresses);
}
