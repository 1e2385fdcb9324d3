namespace RenneZa.Device.Common;

/// <summary>
/// Describes the device families recognized
/// </summary>
public enum DeviceFamily
{
    /// <summary>
    /// Validators compare Family with these names through ToString, so renaming a member changes
    /// the string they match.
    /// </summary>
    VIK01, //represents legacy devices (TX60, TX61, RX61)
    PIP, //represents legacy devices (TX20, RX20, VES-4620, TX2000, TX2001, TX81, RX81, RX24, RX81X, or TX81X)
    VIK02, //represents RA4 family devices: Intercoms, RA4 Strobes, OMNI series strobes, and TXV10 family intercoms
    VIKMX, //Represents a Wireless X-Series device
    RC4A, //represents RC4A family devices: Intercoms, RC4A Strobes, and OMNI series strobes
    ZSERIES //Represents a Wireless Z-Series device
}
