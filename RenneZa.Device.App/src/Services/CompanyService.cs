/*
 * Reads company naming from the entry assembly's attributes once, at construction: a short name
 * from the assembly metadata entry keyed "ShortName" and a longer name from the company attribute.
 */
using System.Linq;
using System.Reflection;

namespace RenneZa.Device.App.Services;

public class CompanyService : ICompanyService
{
    private readonly string? _companyName;
    private readonly string? _verboseCompanyName;

    public CompanyService()
    {
        // Get the assembly information
        var assembly = Assembly.GetEntryAssembly();

        // Get the short company name from the assembly metadata
        _companyName = assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ShortName")?.Value;

        // Both names stay null when there is no entry assembly or the attribute is absent.
        _verboseCompanyName = assembly?.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
    }

    /// <summary>
    /// True only for an exact, case-sensitive match of the short name.
    /// </summary>
    public bool IsViking => CompanyName == "Viking";

    public string? CompanyName => _companyName;
    public string? VerboseCompanyName => _verboseCompanyName;
}
