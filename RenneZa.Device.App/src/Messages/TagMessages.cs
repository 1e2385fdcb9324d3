namespace RenneZa.Device.App.Messages;

/// <summary>A tag was created or changed (the tag window saved it).</summary>
public class TagModifiedMessage;

/// <summary>The tags page reloaded its list.</summary>
public class RefreshTagDataGridMessage;
