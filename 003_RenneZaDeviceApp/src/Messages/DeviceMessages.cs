using System.Net;
using CommunityToolkit.Mvvm.Messaging.Messages;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Messages;

/// <summary>A device was told to reboot; the watch service waits for it to come back.</summary>
public class DeviceRebootMessage(ISupportedDevice device) : ValueChangedMessage<ISupportedDevice>(device);

/// <summary>A watched device stopped answering pings.</summary>
public class DevicePingFailedMessage(IPAddress ipAddress) : ValueChangedMessage<IPAddress>(ipAddress);

/// <summary>The device at this IP address is back after a reboot.</summary>
public class IpRebootedMessage(string ipAddress) : ValueChangedMessage<string>(ipAddress);

/// <summary>A device went online, offline or changed its connection.</summary>
public class DeviceConnectionStatusChangedMessage;
