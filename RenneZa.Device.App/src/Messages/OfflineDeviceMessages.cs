namespace RenneZa.Device.App.Messages;

/// <summary>The offline devices page gives the focus back to its create button.</summary>
public class FocusCreateDeviceButtonMessage;
