using CommunityToolkit.Mvvm.Messaging.Messages;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Messages;

/// <summary>The remotes list was reloaded: the remotes newly paired and those no longer paired.</summary>
public class PairedDeviceRefreshMessage((List<PairedRemoteModel> pairings, List<PairedRemoteModel> unpairings) value)
    : ValueChangedMessage<(List<PairedRemoteModel> pairings, List<PairedRemoteModel> unpairings)>(value);

/// <summary>A pairing session ended by itself; the remotes list reloads.</summary>
public class RefreshPairingMessage;
