/*
 * Value-type pair of last-used time and milliseconds since the last check-in.
 */
using System;

namespace RenneZa.Device.Common;

public struct RemoteLastUsedInfo
{
    public DateTime? LastUsed { get; set; }
    public uint MillisecondsSinceLastCheckIn { get; set; }
}
