/*
 * Base for services that read JSON models from Avalonia embedded assets. Subclasses name a folder
 * under the app's Assets root, and ReadAllModels lists every asset in it, reads them concurrently
 * and deserializes each to T. ReadModel does the same for a single URI. DeserializeObject is
 * virtual, so subclasses can change how text becomes a model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform;
using Newtonsoft.Json;

namespace RenneZa.Device.App.Services;

public abstract class BaseAssetService : IBaseAssetService
{
    private const string AssetLocation = "avares://RenneZa.Device.App/Assets/";
    protected abstract string AssetFolder { get; }

    protected string GetAssetPath(string assetName)
    {
        return $"{AssetLocation}{assetName}/";
    }
    
    protected string GetAssetPath()
    {
        return GetAssetPath(AssetFolder);
    }

    protected IEnumerable<Uri> GetAssetUris(string path)
    {
        return AssetLoader.GetAssets(new Uri(path), null);
    }

    protected async Task<string> AsyncReadText(Uri uri)
    {
        using var stream = new StreamReader(AssetLoader.Open(uri));
        return await stream.ReadToEndAsync().ConfigureAwait(false);
    }

    protected async Task<List<T>> ReadAllModels<T>()
    {
        return await ReadAllModels<T>(new Uri(GetAssetPath()));
    }
    
    protected async Task<List<T>> ReadAllModels<T>(Uri basePath)
    {
        var files = AssetLoader.GetAssets(basePath, null).ToList();
        var fileReaderTasks = files
            .Select(AsyncReadText)
            .ToList();

        // All reads finish before any Result is taken, so the Result calls below do not block, and
        // the output keeps the order in which the asset loader listed the files.
        await Task.WhenAll(
            fileReaderTasks);

        return fileReaderTasks
            .Select(fileTask => fileTask.Result)
            .Select(DeserializeObject<T>)
            .ToList();
    }

    protected async Task<T> ReadModel<T>(Uri path)
    {
        var text = await AsyncReadText(path);
        return DeserializeObject<T>(text);
    }

    protected virtual T DeserializeObject<T>(string text)
    {
        return JsonConvert.DeserializeObject<T>(text);
    }
}
