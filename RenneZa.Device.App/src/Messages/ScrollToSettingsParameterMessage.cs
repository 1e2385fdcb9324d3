using CommunityToolkit.Mvvm.Messaging.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Messages;

/// <summary>
/// The settings window scrolls to a setting (Item1) or, when the setting is expanded, to one of its
/// per-device values (Item2).
/// </summary>
public class ScrollToSettingsParameterMessage((ExpandableParameterModel, BaseParameterViewModel?) value)
    : ValueChangedMessage<(ExpandableParameterModel, BaseParameterViewModel?)>(value);
