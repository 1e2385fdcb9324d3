namespace RenneZa.Device.App.Models;

/// <summary>
/// One help topic: a markdown file of the help assets.
/// </summary>
public class HelpModel
{
    public string? MarkdownFile { get; set; }

    /// <summary>
    /// The file name as a title: "application_files.md" reads "Application files".
    /// </summary>
    public string Title => string.IsNullOrEmpty(MarkdownFile)
        ? string.Empty
        : char.ToUpperInvariant(MarkdownFile[0]) + Path.GetFileNameWithoutExtension(MarkdownFile)[1..].Replace('_', ' ');
}

/// <summary>
/// The zoom state of a help page.
/// </summary>
public class ZoomSession
{
    public double Scale { get; set; } = 1;
}
