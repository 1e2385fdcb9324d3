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

    /// <summary>
    /// The link to the device was closed
    /// </summary>
    [Description("Disconnected")]
    Disconnected = 7,

    /// <summary>
    /// Another user is logged in to the device
    /// </summary>
    [Description("Device In Use")]
    DeviceInUse = 8,

    /// <summary>
    /// No one is logged in to the device
    /// </summary>
    [Description("Device Available")]
    DeviceAvailable = 9,

    /// <summary>
    /// The device has taken the connection
    /// </summary>
    [Description("Connection Processed")]
    ConnectionProcessed = 10,

    /// <summary>
    /// An announcement the app does not know
    /// </summary>
    [Description("Unknown")]
    Unknown = 11,
}
