namespace RenneZa.Device.MK64;

/// <summary>
/// Holds information for days of the week that the code is enabled.
/// </summary>
/// <param name="Name">The name of the day.</param>
/// <param name="Enabled">Is this code active on that day.</param>
public record DaysEnabled(string Name, bool Enabled);
