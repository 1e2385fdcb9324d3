using System.IO.Compression;
using System.Windows.Input;
using Avalonia.Controls.Documents;
using CommunityToolkit.Mvvm.Input;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.ViewModels;
using Velopack;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using System.Collections.ObjectModel;
using Control = Avalonia.Controls.Control;
using Window = Avalonia.Controls.Window;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The About page: the program's name and version, the products it supports, the EULA and the
/// licences of the components it ships.
/// </summary>
public class AboutViewModel(IAppDetailService appDetailService, IProductService productService,
    IEulaAssetService eulaAssetService) : ViewModelBase
{
    public override async Task LoadAsync()
    {
        AppName = appDetailService.GetAppName();
        AppVersion = appDetailService.GetAppVersion();
        CopyRightDescription = $"© {appDetailService.CopyRightStartYear()}-{appDetailService.CopyRightEndYear()} {AppName}";
        var products = (await productService.GetSupportedProductFamilies())
            .SelectMany(x => x.Products ?? []).OrderBy(x => x.Name).ToList();
        SupportedProducts = new ObservableCollection<Product>(products);
        // A series is a firmware family; its first product stands for it (FirmwareName).
        SupportedSeries = new ObservableCollection<Product>(products.DistinctBy(x => x.FirmwareName).OrderBy(x => x.FirmwareName));
        EulaText = await eulaAssetService.GetEulaText();
        LicensesText = await eulaAssetService.GetLicensesText();
        await base.LoadAsync();
    }

    #region EulaText
    /// <summary>
    /// The EULA, with the running version filled in.
    /// </summary>
    public string? EulaText { get => _EulaText; set => SetProperty(ref _EulaText, value); }
    string? _EulaText;
    #endregion

    #region LicensesText
    /// <summary>
    /// The licences of the third-party components.
    /// </summary>
    public string? LicensesText { get => _LicensesText; set => SetProperty(ref _LicensesText, value); }
    string? _LicensesText;
    #endregion

    /// <summary>
    /// Opens the link with the system's launcher; a launcher that cannot open it is an error.
    /// </summary>
    private static async Task OpenLink(Uri uri)
    {
        if (!await TopLevelHelper.GetTopLevel().Launcher.LaunchUriAsync(uri))
            throw new Exception($"No program opened {uri}");
    }

    #region ShowIcon

    public bool ShowIcon
    {
        get => _ShowIcon;
        set => SetProperty(ref _ShowIcon, value, nameof(ShowIcon));
    }
    bool _ShowIcon;

    #endregion

    #region AppName
    /// <summary>
    /// Gets or sets the AppName value.
    /// </summary>
    public string? AppName { get => _AppName; set => SetProperty(ref _AppName, value); }
    string? _AppName;
    #endregion

    #region AppVersion
    /// <summary>
    /// Gets or sets the AppVersion value.
    /// </summary>
    public string? AppVersion { get => _AppVersion; set => SetProperty(ref _AppVersion, value); }
    string? _AppVersion;
    #endregion 

    #region IsAnySupportedSeries
    /// <summary>
    /// Gets or sets the IsAnySupportedSeries value.
    /// </summary>
    public bool IsAnySupportedSeries { get => _IsAnySupportedSeries; protected set => SetProperty(ref _IsAnySupportedSeries, value); }
    bool _IsAnySupportedSeries;
    #endregion

    #region SupportedSeries
    /// <summary>
    /// Gets or sets the SupportedSeries value.
    /// </summary>
    public ObservableCollection<Product>? SupportedSeries
    {
        get => _SupportedSeries;
        set
        {
            // The Any flag is recomputed only when the reference changes. Adding or removing items
            // in the same collection leaves IsAnySupportedSeries stale.
            if (SetProperty(ref _SupportedSeries, value))
                IsAnySupportedSeries = _SupportedSeries is not null && _SupportedSeries.Count > 0;
        }
    }
    ObservableCollection<Product>? _SupportedSeries;
    #endregion

    #region IsAnySupportedProducts
    /// <summary>
    /// Gets or sets the IsAnySupportedProducts value.
    /// </summary>
    public bool IsAnySupportedProducts { get => _IsAnySupportedProducts; protected set => SetProperty(ref _IsAnySupportedProducts, value); }
    bool _IsAnySupportedProducts;
    #endregion

    #region SupportedProducts
    /// <summary>
    /// Gets or sets the SupportedProducts value.
    /// </summary>
    public ObservableCollection<Product>? SupportedProducts
    {
        get => _SupportedProducts;
        set
        {
            // This has the same rule as SupportedSeries: a null or empty collection gives false,
            // and changes made inside the collection are not tracked.
            if (SetProperty(ref _SupportedProducts, value))
                IsAnySupportedProducts = _SupportedProducts is not null && _SupportedProducts.Count > 0;
        }
    }
    ObservableCollection<Product>? _SupportedProducts;
    #endregion

    #region OpenReleaseNotesCommand
    /// <summary>
    /// Gets the command that performs OpenReleaseNotesCommand.
    /// </summary>
    public ICommand OpenReleaseNotesCommand => _OpenReleaseNotesCommand ??= new AsyncRelayCommand(OpenReleaseNotes);
    AsyncRelayCommand? _OpenReleaseNotesCommand;

    /// <summary>
    /// Performs the OpenReleaseNotesCommand action.
    /// </summary>
    async Task OpenReleaseNotes()
    {
        try
        {
            // A failure to open is caught below and turned into the fallback message.
            await OpenLink(new Uri("https://support.example/release-notes"));
        }
        catch (Exception ex)
        {
            // Any failure shows this message instead of being rethrown.
            NotifyError("Release notes", $"The release notes failed to open.\nUse the link below right-click to \"Open Link in Browser\" instead.");
        }
    }
    #endregion

    #region OpenEulaCommand
    /// <summary>
    /// Gets the command that performs OpenEulaCommand.
    /// </summary>
    public ICommand OpenEulaCommand => _OpenEulaCommand ??= new AsyncRelayCommand(OpenEula);
    AsyncRelayCommand? _OpenEulaCommand;

    /// <summary>
    /// Performs the OpenEulaCommand action.
    /// </summary>
    async Task OpenEula()
    {
        try
        {
            // The same pattern as the release notes is used, with the EULA link.
            await OpenLink(new Uri("https://support.example/eula"));
        }
        catch (Exception ex)
        {
            NotifyError("EULA", $"The EULA failed to open.\nUse the link below right-click to \"Open Link in Browser\" instead.");
        }
    }
    #endregion

    #region CopyRightDescription
    /// <summary>
    /// Gets or sets the CopyRightDescription value.
    /// </summary>
    public string? CopyRightDescription 
    { get => _CopyRightDescription; set => SetProperty(ref _CopyRightDescription, value); }
    string? _CopyRightDescription;
    #endregion 
}
