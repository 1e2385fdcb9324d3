/*
 * Value-type snapshot of a remote's battery voltage, raw reading and status.
 */
namespace RenneZa.Device.Common;

public struct RemoteBatteryInfo
{
    public double Voltage { get; set; }
    public ushort RawVoltage { get; set; }
    public BatteryStatus Status { get; set; }
}
