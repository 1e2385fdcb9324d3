/*
 * Backs a settings screen by loading projects, stored application settings, credential-encryption
 * state and update versions into observable properties, and writing the user's changes back to the
 * application settings store. LoadAsync fills the properties first and only then sets the Loaded
 * flag, so change handlers that fire during loading do not save anything. After loading, each
 * handled setting change starts a fire-and-forget read-modify-write through UpdateAppSettings, and
 * a one-slot semaphore runs these writes one at a time. The encryption commands open modal
 * windows, act on the dialog result through the key credential service, and then refresh the
 * credential counts. Version switching builds an update description from the chosen release and
 * passes it to the update window.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;
using NuGet.Versioning;

namespace RenneZa.Device.App.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly IApplicationSettingsService _applicationSettingsService;
    private readonly IProjectService _projectService;
    private readonly IKeyCredentialService _keyCredentialService;
    private readonly IUpdateService _updateService;
    public IViewAuthorizationService ViewAuthorizationService { get; }
    public ILicenseSession LicenseSession { get; }

    /// <summary>
    /// LoadAsync marks one of these entries IsChecked by comparing ThemeVariant.ToString() with the
    /// saved SelectedTheme text.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SystemThemeModel> _systemThemeModels =
    [
        new SystemThemeModel { Name = "Default", ThemeVariant = Avalonia.Styling.ThemeVariant.Default },
        new SystemThemeModel { Name = "Dark", ThemeVariant = Avalonia.Styling.ThemeVariant.Dark },
        new SystemThemeModel { Name = "Light", ThemeVariant = Avalonia.Styling.ThemeVariant.Light }
    ];

    /// <summary>
    /// LoadAsync fills this list with every project when licensed, or with only the Global project
    /// when not.
    /// </summary>
    public Avalonia.Collections.AvaloniaList<ProjectModel> Projects { get; } = new Avalonia.Collections.AvaloniaList<ProjectModel>();

    /// <summary>
    /// Assigning this raises OnSelectedProjectChanged, which saves the choice once loading has
    /// finished.
    /// </summary>
    [ObservableProperty] private ProjectModel? _selectedProject;
    [ObservableProperty] private string _applicationDirectory;
    [ObservableProperty] private bool _isProjectEncryptionEnabled = false;
    [ObservableProperty] private bool _isSavedDeviceEncryptionEnabled = false;
    [ObservableProperty] private bool _isCacheDeviceOnConnectionEnabled;

    [ObservableProperty] private bool _isConfigureUnsupportedDevicesAllowed;
    
    [ObservableProperty] private bool _reconnectOnReboot;
    [ObservableProperty] private AutoStartMode _selectedAutoStartMode;

    [ObservableProperty] private bool _isClassicSettingsEnabled;

    /// <summary>
    /// Each of these update methods returns without writing while Loaded is false, so values
    /// assigned by LoadAsync are not written back to the store.
    /// </summary>
    private async Task UpdateReconnectOnRebootAsync(bool value)
    {
        if (!Loaded) return;
        await UpdateAppSettings((settings) => { settings.IsReconnectOnRebootEnabled = value; });
    }

    private async Task UpdateAutoStartModeAsync(AutoStartMode value)
    {
        if (!Loaded) return;
        await UpdateAppSettings((settings) => { settings.AutoStartMode = value; });
    }

    private async Task UpdateClassicSettingsAsync(bool value)
    {
        if (!Loaded) return;
        await UpdateAppSettings((settings) => { settings.IsClassicSettingsEnabled = value; });
    }

    private async Task UpdateProjectAsync(ProjectModel? projectModel)
    {
        if (!Loaded) return;

        await UpdateAppSettings((settings) =>
        {
            // The Global project is stored as a null id, which makes LoadAsync take its Global
            // branch on the next load; any other project is stored as its Id string.
            settings.SelectedProjectId = _projectService.GlobalProject == projectModel ? null : projectModel?.Id.ToString();
        });
    }

    /// <summary>
    /// The method reads the settings, applies the change and saves them, all while holding the
    /// semaphore. Without the semaphore, two overlapping fire-and-forget updates could each read
    /// the same old settings, and the later save would drop the other's change. A null delegate
    /// saves the settings unchanged.
    /// </summary>
    private async Task UpdateAppSettings(Action<ApplicationSettingsModel>? updateSettings)
    {
        try
        {
            await _semaphoreSlim.WaitAsync();
            var settings = await _applicationSettingsService.GetApplicationSettings();
            updateSettings?.Invoke(settings);
            await _applicationSettingsService.SaveApplicationSettings(settings);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }
    
    public SettingsViewModel(IApplicationSettingsService applicationSettingsService,
        IProjectService projectService,
        IViewAuthorizationService viewAuthorizationService,
        ILicenseSession licenseSession,
        IKeyCredentialService keyCredentialService,
        IUpdateService updateService)
    {
        ViewAuthorizationService = viewAuthorizationService;
        LicenseSession = licenseSession;
        _applicationSettingsService = applicationSettingsService;
        _projectService = projectService;
        _keyCredentialService = keyCredentialService;
        _updateService = updateService;
        
        // The field, not the property: the property's change handler would revert the value.
        _isLicensed = LicenseSession.IsLicensed;
    }

    public override async Task LoadAsync()
    {
        // Both tasks start before either is awaited, so they run at the same time. Each is awaited
        // in its own try, so if projects fail to load, the settings still load.
        var projectsTask = _projectService.GetAllProjectsWithGlobal();
        var applicationSettingsTask = _applicationSettingsService.GetApplicationSettings();
        
        try
        {
            var projects = await projectsTask;
            // Projects other than Global need a licence.
            Projects.AddRange(LicenseSession.IsLicensed ? projects : [_projectService.GlobalProject]);
        }
        catch (Exception e)
        {
            NotifyError("Failed to load Projects", e.Message);
        }

        try
        {
            var applicationSettings = await applicationSettingsTask;
            if (!string.IsNullOrEmpty(applicationSettings.SelectedProjectId))
            {
                // If the saved id matches no loaded project, for example when an unlicensed
                // session lists only Global, the selection falls back to the Global project.
                SelectedProject = Projects.FirstOrDefault(x => x.Id.ToString() == applicationSettings.SelectedProjectId) ??
                                  _projectService.GlobalProject;
            }
            else
            {
                SelectedProject = _projectService.GlobalProject;
            }

            // These two flags are assigned only when true, so the property defaults stay in place
            // otherwise.
            if (applicationSettings.IsConfigureUnsupportedDevicesAllowed)
            {
                IsConfigureUnsupportedDevicesAllowed = true;
            }

            if (applicationSettings.IsReconnectOnRebootEnabled)
            {
                ReconnectOnReboot = true;
            }

            SelectedAutoStartMode = applicationSettings.AutoStartMode;
            IsClassicSettingsEnabled = applicationSettings.IsClassicSettingsEnabled;

            // With no saved theme, no entry is checked. A saved value that matches nothing checks
            // the first entry, which is "Default".
            if (!string.IsNullOrEmpty(applicationSettings.SelectedTheme))
            {
                (SystemThemeModels.FirstOrDefault(x => x.ThemeVariant.ToString() == applicationSettings.SelectedTheme) ??
                 SystemThemeModels.First()).IsChecked = true;
            }
        }
        catch (Exception e)
        {
            NotifyError("Failed to load app settings", e.Message);
        }
        finally
        {
            // The flag is set in finally, so user changes are saved from here on even if reading
            // the settings failed.
            Loaded = true;
        }
        
        await CheckMasterPasswordAsync();
        await LoadVersionsAsync();
    }

    private async Task LoadVersionsAsync()
    {
        // Versions are listed only in release builds that the update service reports as installed;
        // otherwise AvailableVersions stays as it is.
        if (!ViewAuthorizationService.IsRelease || !_updateService.IsInstalled)
        {
            return;
        }

        try
        {
            IsLoadingVersions = true;
            // The list is cleared first so that RefreshVersions does not add duplicates.
            AvailableVersions.Clear();

            // Get current version
            var currentVersion = _updateService.CurrentVersion;
            if (currentVersion is not null)
            {
                CurrentVersionText = $"Current Version: {currentVersion}";
            }

            // Get available versions including current version
            var allVersions = await _updateService.GetAvailableVersionsAsync();
            // The first entry returned is treated as the latest release.
            var latestVersion = allVersions.FirstOrDefault()?.Version;

            foreach (var version in allVersions)
            {
                // Example: with current 1.2.0 and the list returned as 1.3.0 then 1.2.0, the first
                // item is flagged latest, and the second is flagged current and becomes the
                // selection. A null NotesMarkdown shows the placeholder text.
                var versionItem = new VersionItemModel
                {
                    Version = version.Version.ToString(),
                    IsCurrentVersion = version.Version == currentVersion,
                    IsLatestVersion = version.Version == latestVersion,
                    ReleaseNotes = version.NotesMarkdown ?? "No release notes available",
                    Asset = version
                };
                AvailableVersions.Add(versionItem);
                
                // Selecting the current version keeps CanSwitchVersion false until the user picks
                // another one.
                if (versionItem.IsCurrentVersion)
                {
                    SelectedVersion = versionItem;
                }
            }
        }
        catch (Exception e)
        {
            NotifyError("Failed to load versions", e.Message);
        }
        finally
        {
            IsLoadingVersions = false;
        }
    }

    public ICommand RefreshVersionsCommand => CreateCommand(RefreshVersions);

    private async Task RefreshVersions()
    {
        await LoadVersionsAsync();
    }

    public ICommand SwitchVersionCommand => CreateCommand(SwitchVersion);

    private async Task SwitchVersion()
    {
        // Nothing happens without a selection or without an asset attached to it.
        if (SelectedVersion?.Asset is null)
            return;

        try
        {
            // Example: selecting 1.1.0 while 1.2.0 runs gives a downgrade. When the current
            // version is unknown, the switch is never treated as a downgrade.
            var isDowngrade = _updateService.CurrentVersion is not null && 
                              SelectedVersion.Asset.Version < _updateService.CurrentVersion;
            
            // Create an UpdateInfo from the selected asset
            var updateInfo = new Velopack.UpdateInfo(
                targetRelease: SelectedVersion.Asset,
                isDowngrade: isDowngrade
            );
            
            var updateWindow = Ioc.Default.GetRequiredService<UpdateWindow>();
            // Set the provided update info after creation
            await updateWindow.ShowWithActiveWindow<UpdateViewModel>(vm => vm.ProvidedUpdateInfo = updateInfo);
        }
        catch (Exception e)
        {
            NotifyError("Version switch failed", e.Message);
        }
    }

    /// <summary>
    /// The theme and the unsupported-devices flag have no change handlers and are saved only here.
    /// If there is no current application, "Dark" is stored.
    /// </summary>
    public override async Task UnloadAsync()
    {
        await UpdateAppSettings((settings) =>
        {
            var theme = (Avalonia.Application.Current?.RequestedThemeVariant ?? Avalonia.Styling.ThemeVariant.Dark).ToString();
            settings.SelectedTheme = theme;
            settings.IsConfigureUnsupportedDevicesAllowed = IsConfigureUnsupportedDevicesAllowed;
        });
    }

    [ObservableProperty] private ObservableCollection<VersionItemModel> _availableVersions = [];
    [ObservableProperty] private VersionItemModel? _selectedVersion;
    [ObservableProperty] private bool _isLoadingVersions;
    [ObservableProperty] private string _currentVersionText = string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(LicenseName))]
    private bool _isLicensed;

    /// <summary>
    /// SelectedVersion has no dependent-property attribute, so OnSelectedVersionChanged raises the
    /// change for this property by hand.
    /// </summary>
    public bool CanSwitchVersion => SelectedVersion != null && !SelectedVersion.IsCurrentVersion;

    /// <summary>
    /// Outside test mode the toggle cannot change the licence. The old value goes back into the
    /// field so this handler does not run again, and both notifications are raised so that bound
    /// controls return to the previous state.
    /// </summary>
    partial void OnIsLicensedChanged(bool oldValue, bool newValue)
    {
        if (ViewAuthorizationService.IsTest)
        {
            // Automatically toggle IsLicensed internally for testing purpose at debug mode.
            LicenseSession.IsLicensed = newValue;
            return;
        }
        
        _isLicensed = oldValue;
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(LicenseName));
    }

    /// <summary>
    /// Raised through NotifyPropertyChangedFor on IsLicensed, and also by hand when a toggle is
    /// reverted.
    /// </summary>
    public string LicenseName => IsLicensed ? "Licensed" : "Not Licensed";

    // Credential encryption properties
    [ObservableProperty] private bool _hasMasterPassword;
    /// <summary>
    /// TotalCredentialCount, HasMasterPassword and IsEncryptionEnabled are set by
    /// CheckMasterPasswordAsync and UpdateCredentialCountsAsync after loading and after each
    /// encryption command.
    /// </summary>
    [ObservableProperty] private int _totalCredentialCount;
    [ObservableProperty] private bool _isEncryptionEnabled;
    
    /// <summary>
    /// Example: 3 credentials and no master password give CanEnableEncryption true and
    /// CanDisableEncryption false. Both values are computed, and UpdateCredentialCountsAsync raises
    /// their change notifications itself.
    /// </summary>
    public bool CanEnableEncryption => TotalCredentialCount > 0 && !HasMasterPassword;
    public bool CanDisableEncryption => TotalCredentialCount > 0 && HasMasterPassword;
    
    /// <summary>
    /// These handlers do not await the save. Saves that overlap wait for the semaphore inside
    /// UpdateAppSettings.
    /// </summary>
    partial void OnSelectedAutoStartModeChanged(AutoStartMode value)
    {
        UpdateAutoStartModeAsync(value).FireAndForget();
    }

    partial void OnIsClassicSettingsEnabledChanged(bool value)
    {
        UpdateClassicSettingsAsync(value).FireAndForget();
    }

    partial void OnSelectedVersionChanged(VersionItemModel? value)
    {
        OnPropertyChanged(nameof(CanSwitchVersion));
    }
    
    /// <summary>
    /// One slot, so at most one settings read-modify-write runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

    partial void OnReconnectOnRebootChanged(bool value)
    {
        UpdateReconnectOnRebootAsync(value).FireAndForget();
    }

    partial void OnSelectedProjectChanged(ProjectModel? value)
    {
        UpdateProjectAsync(value).FireAndForget();
    }
    
    private async Task CheckMasterPasswordAsync()
    {
        // The master-password state is set first, then the credential counts that
        // CanEnableEncryption and CanDisableEncryption depend on.
        HasMasterPassword = await _keyCredentialService.HasMasterPasswordAsync();
        await UpdateCredentialCountsAsync();
    }

    private async Task UpdateCredentialCountsAsync()
    {
        var credentialsDto = await Ioc.Default.GetRequiredService<IDeviceCredentialService>().GetCredentialsAsync();
        
        // A null result, a null dictionary or an empty one all give a count of zero and encryption
        // off, and the key service is not queried.
        if (credentialsDto?.Credentials is null || credentialsDto.Credentials.Count == 0)
        {
            TotalCredentialCount = 0;
            IsEncryptionEnabled = false;
            return;
        }
        
        TotalCredentialCount = credentialsDto.Credentials.Count;
        
        IsEncryptionEnabled = await _keyCredentialService.IsCredentialEncryptionEnabledAsync();
        
        // Notify command execution state changes
        OnPropertyChanged(nameof(CanEnableEncryption));
        OnPropertyChanged(nameof(CanDisableEncryption));
    }

    public ICommand ChangeMasterPasswordCommand => CreateCommand(ChangeMasterPassword);

    private async Task ChangeMasterPassword()
    {
        var window = Ioc.Default.GetRequiredService<ChangeMasterPasswordWindow>();
        await window.ShowWithActiveWindow<ChangeMasterPasswordViewModel>();

        // The DataContext is checked after the dialog closes. Only a completed dialog shows a
        // success message; closing it otherwise does nothing.
        if (window.DataContext is ChangeMasterPasswordViewModel viewModel && viewModel.IsComplete)
        {
            NotifySuccess("Success", "Master password changed successfully");
        }
    }

    public ICommand EnableEncryptionCommand => CreateCommand(EnableEncryption);

    private async Task EnableEncryption()
    {
        var window = Ioc.Default.GetRequiredService<CreateMasterPasswordWindow>();

        // AllowSkipEncryption is turned off for this dialog. The password is used only when the
        // dialog reports IsComplete.
        await window.ShowWithActiveWindow<CreateMasterPasswordViewModel>(vm => { vm.AllowSkipEncryption = false; });

        if (window.DataContext is CreateMasterPasswordViewModel viewModel && viewModel.IsComplete)
        {
            var success = await _keyCredentialService.EnableEncryptionAsync(viewModel.Password);
            if (success)
            {
                // CheckMasterPasswordAsync reloads HasMasterPassword, and through it the counts,
                // so the encrypt and decrypt buttons update.
                await CheckMasterPasswordAsync();
                await UpdateCredentialCountsAsync();
                NotifySuccess("Success", "Credential encryption enabled successfully");
            }
            else
            {
                NotifyError("Failed to enable encryption", "An error occurred while encrypting credentials");
            }
        }
    }

    public ICommand DisableEncryptionCommand => CreateCommand(DisableEncryption);

    private async Task DisableEncryption()
    {
        // Get an encrypted credential to use as unlock text
        var sample = await GetEncryptedCredentialSampleAsync();
        
        // Without an encrypted sample the password dialog is not shown at all.
        if (sample == null)
        {
            NotifyError("Failed to disable encryption", "No encrypted credentials found");
            return;
        }

        var window = Ioc.Default.GetRequiredService<CredentialManagementLoginWindow>();
        await window.ShowWithActiveWindow<CredentialManagementLoginViewModel>(vm =>
        {
            // The dialog receives a real encrypted value and the salt that belongs to it.
            vm.EncryptedText = sample.Value.encryptedText;
            vm.Salt = sample.Value.salt;
        });

        if (window.DataContext is CredentialManagementLoginViewModel viewModel && viewModel.IsCompleted)
        {
            var success = await _keyCredentialService.DisableEncryptionAsync(viewModel.Password);
            if (success)
            {
                await CheckMasterPasswordAsync();
                await UpdateCredentialCountsAsync();
                NotifySuccess("Success", "Credential encryption disabled successfully");
            }
            else
            {
                // Every failure result from the service is reported to the user as a wrong
                // password.
                NotifyError("Failed to disable encryption", "The password is incorrect");
            }
        }
    }

    /// <summary>
    /// Returns null when there is no credential dictionary, or when no credential has both a salt
    /// and at least one encrypted field.
    /// </summary>
    private static async Task<(string encryptedText, string salt)?> GetEncryptedCredentialSampleAsync()
    {
        var credentialsDto = await Ioc.Default.GetRequiredService<IDeviceCredentialService>().GetCredentialsAsync();
        
        if (credentialsDto?.Credentials is null)
        {
            return null;
        }
        
        // Find the first credential with salt (meaning it's encrypted)
        var encryptedCredential = credentialsDto.Credentials.Values
            .FirstOrDefault(x => !string.IsNullOrEmpty(x.Salt) && 
                               (!string.IsNullOrEmpty(x.EncryptedUserId) || 
                                !string.IsNullOrEmpty(x.EncryptedPassword) || 
                                !string.IsNullOrEmpty(x.EncryptedSecurityCode)));
        
        // The filter above requires a salt and at least one non-empty encrypted field.
        if (encryptedCredential == null)
        {
            return null;
        }
        
        // Return the first non-empty encrypted field as a sample
        var encryptedText = new[] { encryptedCredential.EncryptedPassword, encryptedCredential.EncryptedUserId,
                           encryptedCredential.EncryptedSecurityCode }.First(x => !string.IsNullOrEmpty(x));
        
        return (encryptedText, encryptedCredential.Salt);
    }
}
