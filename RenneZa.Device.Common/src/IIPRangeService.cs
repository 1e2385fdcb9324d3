/*
 * Works on an IP range given as a string: validates it, counts it and lists its addresses.
 */
using System.Collections.Generic;
using System.Net;

namespace RenneZa.Device.Common;

public interface IIPRangeService
{
    bool IsValidIPRange(string ipRange);
    int GetRangeCount(string ipRange);
    IEnumerable<IPAddress> GetEnumerableIPsFromRange(string ipRange);
}
