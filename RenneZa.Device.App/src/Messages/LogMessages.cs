using CommunityToolkit.Mvvm.Messaging.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Messages;

public class NewLogMessage(LogModel log) : ValueChangedMessage<LogModel>(log);

/// <summary>A device logged for the first time, or again under another name.</summary>
public class NewLogDeviceSource(IDevice device) : ValueChangedMessage<IDevice>(device);
