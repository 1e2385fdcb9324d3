namespace RenneZa.Device.App.Services;

/// <summary>
/// IsViking reports whether the current company is Viking.
/// </summary>
public interface ICompanyService
{
    public string CompanyName { get; }
    public string VerboseCompanyName { get; }
    public bool IsViking { get; }
}
