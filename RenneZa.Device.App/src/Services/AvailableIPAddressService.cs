/*
 * Picks up to a requested number of IP addresses from a range string, either by filtering the
 * range directly or by handing the range to the ping service to find unused ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Services;

public class AvailableIPAddressService : IAvailableIPAddressService
{
    private readonly IIPRangeService _ipRangeService;
    private readonly IPingService _pingService;

    public AvailableIPAddressService(IIPRangeService ipRangeService, IPingService pingService)
    {
        _ipRangeService = ipRangeService;
        _pingService = pingService;
    }

    public async Task<List<IPAddress>> GetAvailableIPAddressFromIPRange(string ipAddress, int needed, 
        Func<IPAddress, bool> bypassFunction, Func<IPAddress, bool> skipIPFunc, bool skipIpChecking = false)
    {
        var ips = _ipRangeService.GetEnumerableIPsFromRange(ipAddress);
        // With checking skipped, no network probe runs: addresses come in range order, minus those
        // skipIPFunc flags, and fewer than needed come back if the range runs out.
        if (skipIpChecking)
        {
            return ips.Where(x => skipIPFunc is null || !skipIPFunc(x)).Take(needed).ToList();
        }
        // bypassFunction is used only on this path, and the skipped-check path ignores it.
        return await _pingService.FindUnusedIPAddresses(needed, ips, bypassFunction, skipIPFunc);
    }
}
