using CommunityToolkit.Mvvm.Messaging.Messages;

namespace RenneZa.Device.App.Messages;

/// <summary>A help link that is no folder to open, e.g. another help file ("application_files.md").</summary>
public class MarkdownLocatorMessage(string link) : ValueChangedMessage<string>(link);
