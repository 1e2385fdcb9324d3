/*
 * Finds network addresses that do not answer an ICMP echo, so they can be handed out.
 * FindUnusedIPAddresses drops reserved and skipped addresses, pings the rest in batches through
 * GetFailedConnections, and stops once enough free ones are gathered.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace RenneZa.Device.App.Services;

/// <summary>
/// Reachability by ICMP echo.
/// </summary>
public class PingService : IPingService
{
    private const int TimeoutMs = 1000;

    public async Task<List<IPAddress>> FindUnusedIPAddresses(int addressesNeeded, IEnumerable<IPAddress> addressesToCheck,
        Func<IPAddress, bool> bypassFunction, Func<IPAddress, bool> skipIpFunc)
    {
        // Gateways, DNS and the like of this machine's networks are never handed out.
        var reserved = NetworkInformationHelper.GetReservedIPAddresses();
        var unused = new List<IPAddress>();
        // Batches of 16 limit how many pings run at once. A whole batch finishes before the count
        // is checked, so more than addressesNeeded may be collected.
        foreach (var batch in addressesToCheck
                     .Where(x => !reserved.Contains(x) && (skipIpFunc is null || !skipIpFunc(x)))
                     .Chunk(16))
        {
            var failed = await GetFailedConnections(batch.Where(x => bypassFunction is null || !bypassFunction(x)).ToList());
            // An address the caller bypasses counts as free without being pinged.
            unused.AddRange(batch.Where(x => (bypassFunction is not null && bypassFunction(x)) || failed.Contains(x)));
            if (unused.Count >= addressesNeeded)
                break;
        }

        // Take trims any surplus from the last batch. Fewer than addressesNeeded come back when
        // the input runs out.
        return unused.Take(addressesNeeded).ToList();
    }

    public async Task<List<IPAddress>> GetFailedConnections(List<IPAddress> addresses)
    {
        var results = await Task.WhenAll(addresses.Select(async address =>
        {
            try
            {
                using var ping = new Ping();
                // Any status other than Success, such as a timeout, counts as not reached.
                return (address, (await ping.SendPingAsync(address, TimeoutMs)).Status == IPStatus.Success);
            }
            catch (PingException)
            {
                // A ping that throws PingException also counts as unreachable, so that address is
                // reported as free.
                return (address, false);
            }
        }));
        // Item2 is the success flag. Task.WhenAll keeps input order, so failures come back in the
        // order given.
        return results.Where(x => !x.Item2).Select(x => x.address).ToList();
    }
}
