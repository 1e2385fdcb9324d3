/*
 * Holds the firmware parameters for one unit's IP settings, to be filled in by whoever builds the
 * object.
 */
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Models;

/// <summary>
/// The MK64 parameters behind the IP settings (static and last known addresses, VLAN).
/// </summary>
public class IPParameters
{
    /// <summary>
    /// The nine address parameters start null despite their non-nullable type, so all of them must
    /// be assigned before use.
    /// </summary>
    public FirmwareParameter IPMode { get; set; } = null!;
    public FirmwareParameter StaticIpAddress { get; set; } = null!;
    public FirmwareParameter StaticSubnetMask { get; set; } = null!;
    public FirmwareParameter StaticGateway { get; set; } = null!;
    public FirmwareParameter StaticDNS { get; set; } = null!;
    public FirmwareParameter LastKnownIpAddress { get; set; } = null!;
    public FirmwareParameter LastKnownSubnetMask { get; set; } = null!;
    public FirmwareParameter LastKnownGateway { get; set; } = null!;
    public FirmwareParameter LastKnownDNSServer { get; set; } = null!;
    /// <summary>
    /// The VLAN and PCP parameters are nullable and may stay unset.
    /// </summary>
    public FirmwareParameter? VlanTaggingEnabled { get; set; }
    public FirmwareParameter? VlanIdForAllPackets { get; set; }
    public FirmwareParameter? PcpForAllPackets { get; set; }
    public FirmwareParameter? PcpForSipPackets { get; set; }
    public FirmwareParameter? PcpForRtpPackets { get; set; }
}
