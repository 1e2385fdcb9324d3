using System.ComponentModel;

namespace RenneZa.Device.Common;

/// <summary>
/// Indicates what the status of the device announcement is
/// </summary>
public enum AnnouncementStatus
{
    /// <summary>
    /// The default state of the device
    /// </summary>
    [Description("Idle")]
    Idle = 0,

    /// <summary>
    /// Announcing on SIP and the network
    /// </summary>
    [Description("Activated - SIP/Net")]
    SipAndNetwork = 1,

    /// <summary>
    /// Announcing on SIP
    /// </summary>
    [Description("Activated - SIP")]
    Sip = 2,

    /// <summary>
    /// Announcing on the network
    /// </summary>
    [Description("Activated - Network")]
    Network = 3,

    /// <summary>
    /// Announcing on an unknown state
    /// </summary>
    [Description("Activated - Other")]
    Other = 4,

    /// <summary>
    /// The device has lost it's connection with the announcement server
    /// </summary>
    [Description("Lost Connection")]
    LostConnection = 5,

    /// <summary>
    /// Sent when the device has initiated a connection with the server and is not announcing
    /// </summary>
    [Description("Registration Message")]
    RegistrationMessage = 6,
}
