namespace RenneZa.Device.App.Services;

/// <summary>
/// IsZenvizo reports whether the current company is Zenvizo.
/// </summary>
public interface ICompanyService
{
    public string CompanyName { get; }
    public string VerboseCompanyName { get; }
    public bool IsZenvizo { get; }
}
