using Velopack;

namespace RenneZa.Device.App.Services;

/// <summary>
/// The program's own versions, from the Velopack feed.
/// </summary>
public interface IUpdateService
{
    bool IsInstalled { get; }
    SemanticVersion? CurrentVersion { get; }
    /// <summary>
    /// The versions the feed offers, newest first.
    /// </summary>
    Task<List<VelopackAsset>> GetAvailableVersionsAsync();
}
