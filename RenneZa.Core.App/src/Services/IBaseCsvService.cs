namespace RenneZa.Core.App.Services;

/// <summary>
/// Exports and imports records of one type as CSV through the file pickers.
/// </summary>
public interface IBaseCsvService<T> : IBaseService
{
    Task ExportTemplateAsync(string fileName);
    Task ExportTemplateAsync(string fileName, bool launch = true);
    Task ExportRecordsAsync(string fileName, List<T> records, bool launch = true);
    Task<List<T>?> GetRecordsAsync();
}
