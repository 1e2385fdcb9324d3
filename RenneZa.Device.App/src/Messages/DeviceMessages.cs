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

/// <summary>An option whose NotifyOnChanged names this text was chosen (true) or left (false).</summary>
public class ParameterOptionChangedMessage((string NotifyOnChanged, bool IsSelected) value)
    : ValueChangedMessage<(string NotifyOnChanged, bool IsSelected)>(value);

/// <summary>A call priority was set; linked priorities (listening on Value.Item2) follow it.</summary>
public class MatchingPriorityOverrideMessage(ViewModels.PriorityOptionParameterViewModel source, string notifyOnChanged)
    : ValueChangedMessage<(ViewModels.PriorityOptionParameterViewModel, string)>((source, notifyOnChanged));

/// <summary>The device with this MAC address is back after a reboot.</summary>
public class MacRebootedMessage(string macAddress) : ValueChangedMessage<string>(macAddress);
