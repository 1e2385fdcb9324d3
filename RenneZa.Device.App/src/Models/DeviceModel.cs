/*
 * Wraps one device unit as a bindable model for the screens. It copies the unit's name, addresses
 * and status into observable properties, holds what is later learnt about it (firmware, product,
 * announcements, offline sync state) and derives display values such as SIP registration and
 * supported features from those. Assigning Device moves the announcement subscription from the old
 * unit to the new one. A disconnect announcement is then broadcast as a ping failure through the
 * default strong-reference messenger unless it is suppressed. The remaining properties hold view
 * state; each raises a change notification only when its value actually changes.
 */
using Avalonia.Collections;
using RenneZa.Device.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Dto;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Models;

public partial class DeviceModel : ObservableObject
{
    /// <summary>
    /// A device as found or entered; Connect replaces Device with its family-specific type.
    /// </summary>
    public DeviceModel(IDevice device)
    {
        // Writing the backing fields skips the generated setters, so no change is notified and
        // OnDeviceChanged does not run for this first device; the announcement handler is attached
        // only when Device is next assigned.
        _device = device;
        _displayName = device.DisplayName;
        _ipAddress = device.IPAddress;
        _macAddress = device.MACAddress;
        _deviceStatus = device.Status;
    }

    /// <summary>
    /// A device configured offline, from its stored record.
    /// </summary>
    public DeviceModel(OfflineDeviceDto offlineDevice)
        : this(new DiscoveredDevice
        {
            DisplayName = offlineDevice.Name,
            IPAddress = offlineDevice.LastConnectedIPAddress,
            MACAddress = offlineDevice.MacAddress,
            Status = DeviceStatus.NotConnected
        })
    {
        // These four come only from the stored record; a discovered device leaves them null until
        // something sets them.
        _id = offlineDevice.Id;
        _description = offlineDevice.Description;
        _firmwareName = offlineDevice.FirmwareName;
        _productCode = offlineDevice.ProductCode;
    }

    /// <summary>
    /// Changing this runs OnDeviceChanged below, which keeps exactly one announcement subscription
    /// on the current unit.
    /// </summary>
    [ObservableProperty] private IDevice _device;
    [ObservableProperty] private DeviceStatus _deviceStatus;
    [ObservableProperty] private Guid? _id;
    [ObservableProperty] private Guid? _connectionBatchId;
    [ObservableProperty] private string? _displayName;
    [ObservableProperty] private string? _macAddress;
    [ObservableProperty] private string? _ipAddress;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private string? _firmwareName;
    [ObservableProperty] private string? _firmwareVersion;
    [ObservableProperty] private string? _middlewareVersion;
    [ObservableProperty] private string? _productName;
    [ObservableProperty] private byte? _productCode;
    /// <summary>
    /// Every property derived from the announcement status is re-notified with it, so bindings on
    /// SipStatus and its tool tip refresh without their own setters.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnnouncementError), nameof(SipStatus), nameof(HasSipStatusError), nameof(SipStatusToolTip))]
    private AnnouncementStatus? _announcementStatus;
    [ObservableProperty] private AlarmMuteStatus _alarmMuteStatus;
    /// <summary>
    /// HasSyncError and its tool tip depend only on this value, so they are re-notified here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSyncError), nameof(SyncStatusToolTip))]
    private OfflineDeviceStatus _offlineDeviceStatus;
    [ObservableProperty] private bool _connectAfterReboot;
    /// <summary>
    /// When true, a Disconnected announcement is not reported, so a link the program closes itself
    /// does not show as a lost unit.
    /// </summary>
    [ObservableProperty] private bool _suppressConnectionLostNotification;
    [ObservableProperty] private bool _remoteReboot;
    [ObservableProperty] private bool _isEmergencyDevice;
    [ObservableProperty] private bool _isAlternateServerSet;
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private bool _isSoftwareOutdated;
    [ObservableProperty] private string? _softwareUpgradeToolTip;
    [ObservableProperty] private DateTime? _lastNetworkDate;
    [ObservableProperty] private DateTime? _lastConnectedDate;

    /// <summary>
    /// The model follows its unit's link: a link that closes without the program asking (no
    /// SuppressConnectionLostNotification) is reported as a unit that can no longer be reached.
    /// </summary>
    partial void OnDeviceChanged(IDevice? oldValue, IDevice newValue)
    {
        // Detaching from the replaced unit stops its announcements from still reaching this model;
        // a null or unsupported old value is skipped by the pattern test.
        if (oldValue is ISupportedDevice old) old.OnAnnouncementReceived -= OnLinkAnnouncement;
        // Only units that implement ISupportedDevice raise announcements; other device types are
        // held without a handler.
        if (newValue is ISupportedDevice supported) supported.OnAnnouncementReceived += OnLinkAnnouncement;
    }

    private void OnLinkAnnouncement(AnnouncementStatus status)
    {
        // All three conditions must hold: a null or unparsable IpAddress drops the report
        // silently, because the message carries a parsed IPAddress.
        if (status == Common.AnnouncementStatus.Disconnected && !SuppressConnectionLostNotification && System.Net.IPAddress.TryParse(IpAddress, out var address))
            StrongReferenceMessenger.Default.Send(new DevicePingFailedMessage(address));
    }

    /// <summary>
    /// The unit is announcing an alarm (an "Activated" announcement status).
    /// </summary>
    public bool IsAnnouncementError => AnnouncementStatus is Common.AnnouncementStatus.SipAndNetwork
        or Common.AnnouncementStatus.Sip or Common.AnnouncementStatus.Network or Common.AnnouncementStatus.Other;

    /// <summary>
    /// The unit's SIP registration as its announcements tell it: an alarm on SIP, or a lost
    /// connection to its server, is a SIP registration failure. Empty until it is connected.
    /// </summary>
    public string? SipStatus => AnnouncementStatus is null ? null : HasSipStatusError ? "Not Registered" : "Registered";

    /// <summary>
    /// Network alone or Other counts as an announcement error but not as a SIP failure, so with
    /// Network the unit shows an error yet SipStatus reads Registered; LostConnection is the
    /// reverse, a SIP failure that is not an announcement error.
    /// </summary>
    public bool HasSipStatusError => AnnouncementStatus is Common.AnnouncementStatus.SipAndNetwork
        or Common.AnnouncementStatus.Sip or Common.AnnouncementStatus.LostConnection;

    /// <summary>
    /// Null hides the tool tip whenever registration is fine or unknown.
    /// </summary>
    public string? SipStatusToolTip => HasSipStatusError ? "Unit not registered, please check SIP server settings" : null;

    /// <summary>
    /// Offline changes wait to be restored to the unit (Configure > Restore Settings).
    /// </summary>
    public bool HasSyncError => OfflineDeviceStatus == OfflineDeviceStatus.Modified;

    /// <summary>
    /// The text is the Description attribute of the current enum value; the ?. gives null when no
    /// attribute is returned, so the tool tip is hidden.
    /// </summary>
    public string? SyncStatusToolTip => OfflineDeviceStatus.GetAttribute<System.ComponentModel.DescriptionAttribute>()?.Description;

    /// <summary>
    /// Every MK64 unit runs the microphone test but the E16IP entry phone, which has no microphone.
    /// </summary>
    public bool IsMicrophoneSupported => Device is MK64Device && FirmwareName != ProductTypes.PE16IP;

    /// <summary>
    /// The card reader belongs to the access-control unit, the one with the entry-code database.
    /// </summary>
    public bool IsCardReaderSupported => FirmwareName == ProductTypes.PK17IP;

    /// <summary>
    /// Entry codes, phone numbers and the event log are kept by the same access-control unit.
    /// </summary>
    public bool SupportsEntryCodeDatabase => FirmwareName == ProductTypes.PK17IP;

    /// <summary>
    /// These checks and IsCardReaderSupported test the same firmware name, so they switch on and
    /// off together.
    /// </summary>
    public bool SupportsPhoneNumberDatabase => FirmwareName == ProductTypes.PK17IP;

    public bool SupportsEventLog => FirmwareName == ProductTypes.PK17IP;

    /// <summary>
    /// Every MK64 unit pairs wireless remotes.
    /// </summary>
    public bool SupportsWirelessRemotes => Device is MK64Device;


    #region Tags

    /// <summary>
    /// The setter notifies only when a different list is assigned; changes inside the list are
    /// reported by AvaloniaList itself, not by this property.
    /// </summary>
    public AvaloniaList<TagModel> Tags
    {
        get => _Tags;
        set => SetProperty(ref _Tags, value, nameof(Tags));
    }
    /// <summary>
    /// The field starts null until a list is assigned; AddTag in the device list creates it on
    /// first use.
    /// </summary>
    AvaloniaList<TagModel> _Tags;

    #endregion

    #region IsComplexLocation

    public bool IsComplexLocation
    {
        get => _IsComplexLocation;
        // The protected setter means only this class or a subclass can change it.
        protected set => SetProperty(ref _IsComplexLocation, value, nameof(IsComplexLocation));
    }
    bool _IsComplexLocation;

    #endregion

    #region IsDeviceLoaded

    public bool IsDeviceLoaded
    {
        get => _IsDeviceLoaded;
        set => SetProperty(ref _IsDeviceLoaded, value, nameof(IsDeviceLoaded));
    }
    bool _IsDeviceLoaded;

    #endregion

    #region IsDeviceForceRefresh

    public bool IsDeviceForceRefresh
    {
        get => _IsDeviceForceRefresh;
        set => SetProperty(ref _IsDeviceForceRefresh, value, nameof(IsDeviceForceRefresh));
    }
    bool _IsDeviceForceRefresh;

    #endregion

    #region IsDeviceNewDevice

    public bool IsDeviceNewDevice
    {
        get => _IsDeviceNewDevice;
        set => SetProperty(ref _IsDeviceNewDevice, value, nameof(IsDeviceNewDevice));
    }
    bool _IsDeviceNewDevice;

    #endregion

    #region IsDeviceSaveNeeded

    public bool IsDeviceSaveNeeded
    {
        get => _IsDeviceSaveNeeded;
        set => SetProperty(ref _IsDeviceSaveNeeded, value, nameof(IsDeviceSaveNeeded));
    }
    bool _IsDeviceSaveNeeded;

    #endregion

    #region IsEditingDevice

    public bool IsEditingDevice
    {
        get => _IsEditingDevice;
        set => SetProperty(ref _IsEditingDevice, value, nameof(IsEditingDevice));
    }
    bool _IsEditingDevice;

    #endregion

    #region IsSetDeviceIdFixed

    public bool IsSetDeviceIdFixed
    {
        get => _IsSetDeviceIdFixed;
        set => SetProperty(ref _IsSetDeviceIdFixed, value, nameof(IsSetDeviceIdFixed));
    }
    bool _IsSetDeviceIdFixed;

    #endregion

    #region IsSetDeviceIdFixedEnabled

    public bool IsSetDeviceIdFixedEnabled
    {
        get => _IsSetDeviceIdFixedEnabled;
        set => SetProperty(ref _IsSetDeviceIdFixedEnabled, value, nameof(IsSetDeviceIdFixedEnabled));
    }
    bool _IsSetDeviceIdFixedEnabled;

    #endregion

    #region SetDeviceIdFixedButtonEnabledToolTip

    public string? SetDeviceIdFixedButtonEnabledToolTip
    {
        get => _SetDeviceIdFixedButtonEnabledToolTip;
        set => SetProperty(ref _SetDeviceIdFixedButtonEnabledToolTip, value, nameof(SetDeviceIdFixedButtonEnabledToolTip));
    }
    string? _SetDeviceIdFixedButtonEnabledToolTip;

    #endregion
    #region DefaultLocationName

    public string? DefaultLocationName
    {
        get => _DefaultLocationName;
        set => SetProperty(ref _DefaultLocationName, value, nameof(DefaultLocationName));
    }
    string? _DefaultLocationName;

    #endregion

    #region HasResult

    /// <summary>
    /// HasResult, ResultIsError, ResultText and ResultToolTip have the same shape as the result
    /// fields of BaseActionViewModel, and the four together describe one result shown for this
    /// device.
    /// </summary>
    public bool HasResult
    {
        get => _HasResult;
        set => SetProperty(ref _HasResult, value, nameof(HasResult));
    }
    bool _HasResult;

    #endregion

    #region ResultIsError

    public bool ResultIsError
    {
        get => _ResultIsError;
        set => SetProperty(ref _ResultIsError, value, nameof(ResultIsError));
    }
    bool _ResultIsError;

    #endregion

    #region ResultText

    public string? ResultText
    {
        get => _ResultText;
        set => SetProperty(ref _ResultText, value, nameof(ResultText));
    }
    string? _ResultText;

    #endregion

    #region ResultToolTip

    public string? ResultToolTip
    {
        get => _ResultToolTip;
        set => SetProperty(ref _ResultToolTip, value, nameof(ResultToolTip));
    }
    string? _ResultToolTip;

    #endregion
    #region IsLeftPaneVisible

    /// <summary>
    /// The pane flags and the incompatibility flags below are plain view state, with no logic
    /// attached in this class.
    /// </summary>
    public bool IsLeftPaneVisible
    {
        get => _IsLeftPaneVisible;
        set => SetProperty(ref _IsLeftPaneVisible, value, nameof(IsLeftPaneVisible));
    }
    bool _IsLeftPaneVisible;

    #endregion

    #region IsRightPaneVisible

    public bool IsRightPaneVisible
    {
        get => _IsRightPaneVisible;
        set => SetProperty(ref _IsRightPaneVisible, value, nameof(IsRightPaneVisible));
    }
    bool _IsRightPaneVisible;

    #endregion

    #region IsUploadingIncompatible

    public bool IsUploadingIncompatible
    {
        get => _IsUploadingIncompatible;
        set => SetProperty(ref _IsUploadingIncompatible, value, nameof(IsUploadingIncompatible));
    }
    bool _IsUploadingIncompatible;

    #endregion

    #region IsScanningIncompatibleDevice

    public bool IsScanningIncompatibleDevice
    {
        get => _IsScanningIncompatibleDevice;
        set => SetProperty(ref _IsScanningIncompatibleDevice, value, nameof(IsScanningIncompatibleDevice));
    }
    bool _IsScanningIncompatibleDevice;

    #endregion
}
