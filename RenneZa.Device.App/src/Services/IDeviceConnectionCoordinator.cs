namespace RenneZa.Device.App.Services;

/// <summary>
/// Coordinates device connections to prevent concurrent/duplicate connection attempts
/// to the same IP address.
/// </summary>
public interface IDeviceConnectionCoordinator
{
    /// <summary>
    /// Attempts to acquire exclusive connection rights for the specified IP address.
    /// Returns false if a connection to this IP is already in progress.
    /// </summary>
    /// <param name="ipAddress">The IP address to attempt to connect to</param>
    /// <returns>True if connection rights were acquired, false if connection is already in progress</returns>
    bool TryBeginConnection(string ipAddress);

    /// <summary>
    /// Releases connection rights for the specified IP address, allowing future connection attempts.
    /// Should be called after connection completes (successfully or with failure).
    /// </summary>
    /// <param name="ipAddress">The IP address connection has completed for</param>
    void EndConnection(string ipAddress);

    /// <summary>
    /// Checks if a connection attempt is currently in progress for the specified IP address.
    /// </summary>
    /// <param name="ipAddress">The IP address to check</param>
    /// <returns>True if a connection is in progress for this IP</returns>
    bool IsConnectionInProgress(string ipAddress);
}
