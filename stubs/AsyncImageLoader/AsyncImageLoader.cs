// Stand-in for the AsyncImageLoader.Avalonia package (not served here): loads a bitmap from an
// avares:// asset or a file path with Avalonia's own Bitmap, off the UI thread.
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace AsyncImageLoader
{
    public interface IAsyncImageLoader
    {
        Task<Bitmap?> ProvideImageAsync(string url);
    }
}

namespace AsyncImageLoader.Loaders
{
    public class AssetImageLoader : IAsyncImageLoader
    {
        public Task<Bitmap?> ProvideImageAsync(string url) => Task.Run(() =>
            url.StartsWith("avares://", StringComparison.Ordinal)
                ? new Bitmap(AssetLoader.Open(new Uri(url)))
                : File.Exists(url) ? new Bitmap(url) : null);
    }
}
