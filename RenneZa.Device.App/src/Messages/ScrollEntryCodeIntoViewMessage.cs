using CommunityToolkit.Mvvm.Messaging.Messages;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Messages;

/// <summary>An entry code to bring into view in the entry-code grid that shows it.</summary>
public class ScrollEntryCodeIntoViewMessage(EntryCodeModel entryCode) : ValueChangedMessage<EntryCodeModel>(entryCode);
