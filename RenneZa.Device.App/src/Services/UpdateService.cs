using Velopack;
using Velopack.Sources;

namespace RenneZa.Device.App.Services;

/// <summary>
/// The Velopack feed is RENNEZA_UPDATE_FEED; without one, no other versions are offered.
/// </summary>
public class UpdateService : IUpdateService
{
    private readonly string? _feed = Environment.GetEnvironmentVariable("RENNEZA_UPDATE_FEED");
    private readonly UpdateManager? _updateManager;

    public UpdateService()
    {
        if (!string.IsNullOrEmpty(_feed))
            _updateManager = new UpdateManager(_feed);
    }

    public bool IsInstalled => _updateManager?.IsInstalled ?? false;

    public SemanticVersion? CurrentVersion => _updateManager?.CurrentVersion;

    public async Task<List<VelopackAsset>> GetAvailableVersionsAsync()
    {
        if (string.IsNullOrEmpty(_feed))
            return [];

        // A feed in a local folder is read as files, like the update manager reads it.
        IUpdateSource source = Directory.Exists(_feed) ? new SimpleFileSource(new DirectoryInfo(_feed)) : new SimpleWebSource(_feed);
        var feed = await source.GetReleaseFeed(new Velopack.Logging.NullVelopackLogger(), null, null!);
        return feed.Assets.Where(x => x.Type == VelopackAssetType.Full).OrderByDescending(x => x.Version).ToList();
    }

    public Task DownloadUpdatesAsync(UpdateInfo updateInfo, Action<int> progress, CancellationToken cancellationToken) =>
        _updateManager!.DownloadUpdatesAsync(updateInfo, progress, cancellationToken);

    public void ApplyUpdatesAndRestart(VelopackAsset asset) => _updateManager!.ApplyUpdatesAndRestart(asset);
}
