using System.Net.NetworkInformation;
using NuGet.Versioning;
using Velopack;
using Velopack.Locators;

namespace RenneZa.Device.App.Services;

public class AppDetailService : IAppDetailService
{
    private readonly ICompanyService _companyService;

    public AppDetailService(ICompanyService companyService)
    {
        _companyService = companyService;
    }

    public string GetAppVersion()
    {
        var packageInformation = VelopackLocator.Current.CurrentlyInstalledVersion;
        string returnVal = "Unknown";
        // A null installed version leaves the text as "Unknown", so the title then reads like "X
        // Device Manager - Unknown".
        if(packageInformation is not null)
            returnVal = packageInformation.ToString();

        return returnVal;
    }

    public string GetAppName()
    {
        // A null company name interpolates as empty text, giving " Device Manager".
        return $"{_companyService.CompanyName} Device Manager";
    }

    public string GetApplicationTitle()
    {
        return $"{GetAppName()} - {GetAppVersion()}";
    }

    public int CopyRightStartYear()
    {
        return 2024;
    }

    public int CopyRightEndYear()
    {
        return 2025;
    }
}
