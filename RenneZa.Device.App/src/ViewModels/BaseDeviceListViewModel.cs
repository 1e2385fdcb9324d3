using System.Security.Cryptography;
using Avalonia.Collections;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// This base class is separate from BaseActionViewModel and carries no execute command or result
/// fields. It lists devices with the project and tag filters, and connects them.
/// </summary>
public abstract partial class BaseDeviceListViewModel : BaseListViewModel<DeviceModel>
{
    private readonly ITagService _tagService;
    private readonly IDeviceCacheSession _deviceCacheSession;
    private readonly IGenericDeviceCommunicationService _deviceCommunicationService;
    private readonly IProjectService _projectService;
    private readonly ICurrentProjectSession _currentProjectSession;
    private readonly IDeviceCredentialService _deviceCredentialService;
    private readonly IKeyCredentialService _keyCredentialService;
    private readonly IDeviceConnectionCoordinator _connectionCoordinator;
    /// <summary>The master-password prompt of the batch being connected, which all its units wait for.</summary>
    private Task<bool>? _keyPrompt;

    protected BaseDeviceListViewModel(ITagService tagService, IDeviceCacheSession deviceCacheSession,
        IGenericDeviceCommunicationService deviceCommunicationService, IProjectService projectService,
        ICurrentProjectSession currentProjectSession, ILicenseSession licenseSession,
        IDeviceCredentialService deviceCredentialService, IKeyCredentialService keyCredentialService,
        IUpdateSession updateSession, IDeviceConnectionCoordinator connectionCoordinator, IDebugService debugService)
    {
        _tagService = tagService;
        _deviceCacheSession = deviceCacheSession;
        _deviceCommunicationService = deviceCommunicationService;
        _projectService = projectService;
        _currentProjectSession = currentProjectSession;
        _deviceCredentialService = deviceCredentialService;
        _keyCredentialService = keyCredentialService;
        _connectionCoordinator = connectionCoordinator;
        UpdateSession = updateSession;
        DebugService = debugService;
    }

    #region LicenseSession

    /// <summary>
    /// Every list view reads the same static session, so a license change affects all of them at
    /// once.
    /// </summary>
    public ILicenseSession LicenseSession => Models.LicenseSession.Session;

    #endregion

    public IUpdateSession UpdateSession { get; }
    public IDebugService DebugService { get; }

    public AvaloniaList<DeviceModel> ConnectedDevices => _deviceCacheSession.ConnectedDeviceSession.ConnectedDevices;
    public AvaloniaList<DeviceModel> UnconnectedDevices => _deviceCacheSession.DiscoveredDeviceSession.UnconnectedDevices;

    /// <summary>
    /// Indicates whether devices are being connected.
    /// </summary>
    [ObservableProperty] private bool _isLoading;

    public AvaloniaList<ProjectModel> Projects { get; } = [];
    [ObservableProperty] private ProjectModel? _selectedProject;
    public AvaloniaList<TagModel> Tags { get; } = [];
    [ObservableProperty] private TagModel? _selectedTag;
    [ObservableProperty] private string? _filteredText;
    [ObservableProperty] private DeviceModel? _selectedFilterItem;

    partial void OnSelectedProjectChanged(ProjectModel? oldValue, ProjectModel? newValue)
    {
        // The first selection comes from loading; later ones are the user's.
        if (oldValue is not null && newValue is not null)
            OnSelectedProjectChanged().FireAndForget();
    }

    partial void OnSelectedTagChanged(TagModel? value) => ResetFilteredBaseList();
    partial void OnFilteredTextChanged(string? value) => ResetFilteredBaseList();
    partial void OnSelectedFilterItemChanged(DeviceModel? value) => ResetFilteredBaseList();

    /// <summary>
    /// Projects other than Global, and so the choice of one, need a licence.
    /// </summary>
    protected virtual async Task OnSelectedProjectChanged()
    {
        if (LicenseSession.IsLicensed && SelectedProject is not null)
            _currentProjectSession.CurrentProject = SelectedProject;
        await InitializeTagAsync();
    }

    public async Task InitializeTagAsync()
    {
        Tags.Clear();
        SelectedTag = null;
        if (SelectedProject is not null)
            Tags.AddRange(await _tagService.GetTags(SelectedProject));
        AddTagMenuItems.Clear();
        RemoveTagMenuItems.Clear();
        foreach (var tag in Tags)
        {
            AddTagMenuItems.Add(new MenuItem { Header = tag.Name, Command = CreateCommand(() => AddTag(tag), nameof(AddTag)) });
            RemoveTagMenuItems.Add(new MenuItem { Header = tag.Name, Command = CreateCommand(() => RemoveTag(tag), nameof(RemoveTag)) });
        }
    }

    /// <summary>
    /// The Add Tag and Remove Tag menus: one entry per tag of the project, for the selected devices.
    /// </summary>
    public AvaloniaList<MenuItem> AddTagMenuItems { get; } = [];
    public AvaloniaList<MenuItem> RemoveTagMenuItems { get; } = [];

    public void AddTag(TagModel tag)
    {
        foreach (var device in SelectedFilteredBaseList)
        {
            device.Tags ??= [];
            if (device.Tags.All(x => x.Id != tag.Id))
                device.Tags.Add(tag);
        }
        ResetFilteredBaseList();
    }

    public void RemoveTag(TagModel tag)
    {
        foreach (var device in SelectedFilteredBaseList)
            device.Tags?.RemoveAll(device.Tags.Where(x => x.Id == tag.Id).ToList());
        ResetFilteredBaseList();
    }

    /// <summary>
    /// Shown again (the tags page may have changed the tags), the page reads its project's tags again.
    /// </summary>
    public override void Register()
    {
        base.Register();
        if (Loaded)
            InitializeTagAsync().FireAndForget();
    }

    /// <summary>
    /// With the tag filter (licensed), only the devices carrying the chosen tag pass; with search
    /// text, only the device picked from the search and those whose name holds the text.
    /// </summary>
    protected override bool FilterItem(DeviceModel item)
    {
        if (SelectedFilterItem != item && !string.IsNullOrEmpty(FilteredText) && item.DisplayName?.Contains(FilteredText) != true)
            return false;
        if (LicenseSession.IsLicensed && SelectedTag is not null && item.Tags?.Any(x => x.Id == SelectedTag.Id) != true)
            return false;
        return base.FilterItem(item);
    }

    public override async Task LoadAsync()
    {
        Projects.Clear();
        Projects.AddRange(LicenseSession.IsLicensed ? await _projectService.GetAllProjectsWithGlobal() : [_projectService.GlobalProject]);
        var current = await _currentProjectSession.GetCurrentProject();
        SelectedProject = Projects.FirstOrDefault(x => x.Id == current?.Id) ?? _projectService.GlobalProject;
        await InitializeTagAsync();
        await base.LoadAsync();
    }

    /// <summary>
    /// Connects to the selected devices.
    /// </summary>
    [RelayCommand]
    public Task ConnectDevices(CancellationToken cancellationToken) => Connect(SelectedFilteredBaseList.ToList());

    /// <summary>
    /// Connects the devices side by side (one attempt per address at a time), with the credentials
    /// saved for them; the connected ones move to the connected devices.
    /// </summary>
    public async Task Connect(List<DeviceModel> devices)
    {
        IsLoading = true;
        var connected = new List<DeviceModel>();
        try
        {
            ConnectionBatchHelper.AssignBatchId(devices);
            await Task.WhenAll(devices.Select(async device =>
            {
                if (!_connectionCoordinator.TryBeginConnection(device.IpAddress!))
                    return;
                try
                {
                    device.DeviceStatus = DeviceStatus.Connecting;
                    device.Device = _deviceCommunicationService.GetSupportedDevice(device.Device);
                    await ApplySavedCredentials(device);
                    var status = await _deviceCommunicationService.Connect(device);
                    if (status is DeviceStatus.Connected or DeviceStatus.Authenticated or DeviceStatus.AuthenticatedButNotAccessControlCode)
                    {
                        lock (connected)
                            connected.Add(device);
                    }
                }
                catch (Exception e)
                {
                    NotifyError("Failed to connect", $"{device.DisplayName}: {e.Message}");
                }
                finally
                {
                    _connectionCoordinator.EndConnection(device.IpAddress!);
                }
            }));

            foreach (var device in connected)
            {
                UnconnectedDevices.Remove(device);
                if (!ConnectedDevices.Contains(device))
                    ConnectedDevices.Add(device);
            }

            if (connected.Count > 0)
                StrongReferenceMessenger.Default.Send(new DeviceConnectionStatusChangedMessage());
            await OnDevicesConnected(connected);
            if (LicenseSession.IsLicensed && connected.Count > 0)
                await PromptForSaveCredentials(connected);
        }
        finally
        {
            IsLoading = false;
            _keyPrompt = null;
        }
    }

    /// <summary>
    /// Runs after a connect with the devices that connected.
    /// </summary>
    protected virtual Task OnDevicesConnected(List<DeviceModel> connectedDevices) => Task.CompletedTask;

    protected async Task<bool> PromptForSaveCredentials(List<DeviceModel> devices) =>
        await _keyCredentialService.PromptForSaveCredentials(devices, await _keyCredentialService.IsCredentialEncryptionEnabledAsync());

    /// <summary>
    /// The credentials saved for the device's MAC, decrypted with the master password when they are
    /// encrypted (asked for once for the batch).
    /// </summary>
    private async Task ApplySavedCredentials(DeviceModel device)
    {
        if (device.Device is not MK64Device mk64 || device.MacAddress is null)
            return;
        var saved = (await _deviceCredentialService.GetCredentialsAsync())?.Credentials?.GetValueOrDefault(device.MacAddress);
        if (saved is null)
            return;

        string? Read(string? value) => value is null || saved.Salt is null
            ? value
            : EncryptionHelper.Decrypt(_keyCredentialService.DerivedKey, value, saved.Salt);

        if (saved.Salt is not null && _keyCredentialService.DerivedKey is null
            && !await (_keyPrompt ??= _keyCredentialService.PromptForDerivedKeyAsync(saved.EncryptedPassword ?? saved.EncryptedUserId ?? string.Empty, saved.Salt)))
            return;

        try
        {
            mk64.Username = Read(saved.EncryptedUserId) ?? mk64.Username;
            mk64.Password = Read(saved.EncryptedPassword) ?? mk64.Password;
            mk64.SecurityCode = Read(saved.EncryptedSecurityCode) ?? mk64.SecurityCode;
        }
        catch (CryptographicException)
        {
            NotifyWarning("Saved credentials", $"{device.DisplayName}: the saved credentials could not be read");
        }
    }
}
