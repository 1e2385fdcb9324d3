namespace RenneZa.Device.App.Services;

/// <summary>
/// Interface for a service that provides help markdown.
/// </summary>
public interface IHelpMarkdownService : IBaseAssetService
{
    /// <summary>
    /// Retrieves the help markdown from the specified file.
    /// </summary>
    /// <param name="fileName">The name of the file containing the help markdown.</param>
    /// <returns>The help markdown.</returns>
    Task<string> GetHelpMarkdown(string fileName);

    /// <summary>
    /// The names of the help files, e.g. "application_files.md".
    /// </summary>
    List<string> GetHelpFiles();
}

/// <summary>
/// Service for providing help markdown.
/// </summary>
public class HelpMarkdownService : BaseAssetService, IHelpMarkdownService
{
    /// <summary>
    /// Names the subfolder under which the base asset service resolves help files.
    /// </summary>
    protected override string AssetFolder => "Help";

    /// <summary>
    /// Retrieves the help markdown from the specified file.
    /// </summary>
    /// <param name="fileName">The name of the file containing the help markdown.</param>
    /// <returns>The help markdown.</returns>
    public async Task<string> GetHelpMarkdown(string fileName)
    {
        // The file name is appended directly to the asset path with no separator added, so the
        // path must already end in one and the name must be relative, for example "index.md".
        var assetUri = new Uri($"{this.GetAssetPath()}{fileName}");

        return await AsyncReadText(assetUri);
    }

    public List<string> GetHelpFiles() =>
        GetAssetUris(GetAssetPath()).Select(x => Path.GetFileName(x.AbsolutePath)).Order().ToList();
}
