namespace RenneZa.Core.App.Services;

/// <summary>
/// Reads and writes JSON files in one folder under the app-data directory.
/// </summary>
public interface IAppDataService : IBaseService
{
    string DirectoryPath { get; }
    Task<T?> ReadFromFile<T>(string fileName, string? subDirectory = null);
    Task WriteToFile<T>(T t, string fileName, string? subDirectory = null);
    Task DeleteFile(string fileName, string? subDirectory = null);
    IEnumerable<string> DiscoverFiles(string? subDirectory = null);
    Task<List<string>> DiscoverFilesAsync(string? subDirectory = null);
}
