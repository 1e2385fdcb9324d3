/*
 * Enumerates the states a device can be in across discovery, connection, authentication, reboot
 * and failure, and is the result type of the connect, disconnect, authenticate and reboot calls.
 * Many members carry a System.ComponentModel Description attribute holding display text, but
 * Unknown, Connected, Connecting, Authenticated and UnInitialized have none for reflection to
 * find. No member has an explicit value, so each is numbered by its position from zero.
 */
using System.ComponentModel;

namespace RenneZa.Device.Common
{
    public enum DeviceStatus
    {

        [Description("Initially Discovered")]
        Discovered,

        [Description("Not Connected")]
        NotConnected,

        [Description("Device was connected, but now unable to reach.")]
        ConnectionLost,

        [Description("Device is currently in bootloader mode")]
        Bootloader,

        /// <summary>
        /// UpperMacAddress and DefaultMacAddress both describe a connection refused because of the
        /// device's MAC address.
        /// </summary>
        [Description("MAC Address is uppercase. Connection not allowed. Please Contact Northwind Tech Support at 555-0100.")]
        UpperMacAddress,

        [Description("Default MAC address. Connection not allowed. Please Contact Northwind Tech Support at 555-0100")]
        DefaultMacAddress,

        [Description("Username/Password was rejected during authentication")]
        UsernamePasswordFailed,

        [Description("Security code was rejected during authentication")]
        SecurityCodeFailed,

        [Description("A network failure occured during connection or authentication with the device")]
        NetworkCommunicationFailed,

        [Description("MK60 IP Firmware currently not supported in Northwind Device Manager. Please use Northwind IP Programmer.")]
        MK60Unsupported,

        [Description("This product or firmware version is not supported by this application.")]
        UnsupportedDevice,

        [Description("Failed to connect to device.")]
        FailedToConnect,

        [Description("Failed to ping discovered device")]
        PingFailed,

        [Description("User was already connected to the device")]
        UserAlreadyConnected,

        /// <summary>
        /// Unknown is 14 by position, while default(DeviceStatus) is Discovered, 0, so an unset
        /// status field reads as Discovered rather than Unknown.
        /// </summary>
        Unknown, // Unknown Status

        Connected,

        Connecting,

        Authenticated,

        [Description("Device has been disconnected")]
        Disconnected,

        [Description("Device is currently rebooting")]
        Rebooting,

        [Description("Device has been rebooted")]
        Rebooted,

        [Description("Upgrade to pro to unlock unlimited simultaneous connections")]
        Limit,

        UnInitialized,

        [Description("An error occured while talking to the device")]
        Error,

        [Description("Logged in")]
        AuthenticatedButNotAccessControlCode,

        [Description("Logged in, but the product is not one this application supports")]
        AuthenticatedButInvalidDevice,

        [Description("The connection to the device failed")]
        ConnectionFailure,

        [Description("The device's network is inactive")]
        NetInactive,

        [Description("Device is ready")]
        Ready,

        [Description("Device was not found")]
        NotFound,

        /// <summary>
        /// RebootingComplete and RebootingWaitComplete are numbered 30 and 31, and inserting any
        /// member above them shifts both, which matters wherever these values are stored or
        /// compared as numbers.
        /// </summary>
        [Description("Device has come back after rebooting")]
        RebootingComplete,

        [Description("Device is back, waiting for it to finish starting")]
        RebootingWaitComplete
    }
}
