/*
 * Reads the EULA and licence texts from the Licenses asset folder, putting the app version from
 * the detail service into the EULA's placeholder.
 */
using HtmlAgilityPack;
using Markdown.Avalonia;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public class EulaAssetService(IAppDetailService appDetailService) : BaseAssetService, IEulaAssetService
{
    private readonly IAppDetailService _appDetailService = appDetailService;

    protected override string AssetFolder => "Licenses";

    public async Task<string> GetEulaText()
    {
        var uri = new Uri(GetAssetPath() + "eula.txt");
        
        // Every occurrence of the placeholder is replaced, while the licences text is returned
        // unchanged.
        return (await AsyncReadText(uri)).Replace("#VDM_VERSION_NUMBER#", _appDetailService.GetAppVersion());
    }

    public async Task<string> GetLicensesText()
    {
        var uri = new Uri(GetAssetPath() + "licenses.txt");

        return await AsyncReadText(uri);
    }
}
