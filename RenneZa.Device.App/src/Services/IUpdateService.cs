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
    /// <summary>
    /// Downloads the release the update info names; progress runs 0 to 100.
    /// </summary>
    Task DownloadUpdatesAsync(UpdateInfo updateInfo, Action<int> progress, CancellationToken cancellationToken);
    /// <summary>
    /// Installs a downloaded release and restarts the program.
    /// </summary>
    void ApplyUpdatesAndRestart(VelopackAsset asset);
}
