using System.IO.Compression;
using System.Windows.Input;
using Avalonia.Controls.Documents;
using CommunityToolkit.Mvvm.Input;
using RenneZa.WPF.Utilities;
using RenneZa.Core.UI.Utilties;
using Velopack;
using RenneZa.Device.App.Models;
using RenneZa.Device.SystemSettings;
using System.Collections.ObjectModel;
using Control = Avalonia.Controls.Control;
using Velopack.Sources;
using RenneZa.WPF.Dialogs;
using Window = Avalonia.Controls.Window;

namespace RenneZa.Device.App.ViewModels;

public class AboutViewModel : BaseActionViewModel
{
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
            // Both Model and EditorWindow are dereferenced with "!"; if either is null, the
            // exception is caught below and turned into the fallback message.
            await Model!.EditorWindow!.OpenLink(new Uri("https://support.example/release-notes"));
        }
        catch (Exception ex)
        {
            // Any failure, including a null model or window, shows this message instead of being
            // rethrown. The message text contains a <br/>.
            await DialogUtils.ShowMessage($"The release notes failed to open.<br/>Use the link below right-click to \"Open Link in Browser\" instead.");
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
            await Model!.EditorWindow!.OpenLink(new Uri("https://support.example/eula"));
        }
        catch (Exception ex)
        {
            await DialogUtils.ShowMessage($"The EULA failed to open.<br/>Use the link below right-click to \"Open Link in Browser\" instead.");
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
