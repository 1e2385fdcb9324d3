namespace RenneZa.Device.App.Services;

public interface IHelpMarkdownService : IBaseAssetService
{
    /// <summary>
    /// fileName names a help asset to load as markdown.
    /// </summary>
    public Task<string> GetHelpMarkdown(string fileName);
}
