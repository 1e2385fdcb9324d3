/*
 * State of one paired remote: index, battery readings and status, pairing flag and check-in
 * timing; MacAddress starts empty rather than null.
 */
using System;

namespace RenneZa.Device.Common;

public class PairedRemote
{
    public byte Index { get; set; }
    public int DisplayIndex { get; set; }
    public DateTime? LastUsed { get; set; }
    public double BatteryVoltage { get; set; }
    public ushort RawVoltage { get; set; }
    public BatteryStatus BatteryStatus { get; set; }
    public bool IsPaired { get; set; }
    public uint MillisecondsSinceLastCheckIn { get; set; }
    public string MacAddress { get; set; } = string.Empty;
}
