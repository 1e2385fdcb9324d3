using Avalonia.Collections;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.SystemSettings;

namespace RenneZa.Device.App.Models;

public partial class DeviceModel : BaseModel
{
    /// <summary>
    /// The base constructor receives SerializationSource.Wpf, and Power starts as
    /// PowerStatus.Invalid, so it holds no real reading until one is assigned.
    /// </summary>
    public DeviceModel()
        : base(SerializationSource.Wpf)
    {
        Power = PowerStatus.Invalid;
    }

    #region Tags

    /// <summary>
    /// Assigning a new list raises a change for Tags, but adding or removing items in the same list
    /// is reported only through the list's own collection events.
    /// </summary>
    public AvaloniaList<TagModel> Tags
    {
        get => _Tags;
        set => SetProperty(ref _Tags, value, nameof(Tags));
    }
    AvaloniaList<TagModel> _Tags;

    #endregion

    #region IsComplexLocation

    /// <summary>
    /// Through AlsoNotifyFor, a change here also raises a change for ShowForceRefreshButton, so
    /// anything bound to that button updates too.
    /// </summary>
    [AlsoNotifyFor(nameof(ShowForceRefreshButton))]
    public bool IsComplexLocation
    {
        get => _IsComplexLocation;
        // The setter is protected, so only this class or a subclass can change this flag.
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

    /// <summary>
    /// Each flag here raises a change only when SetProperty sees a new value, so setting the same
    /// value twice updates no binding.
    /// </summary>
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
    /// HasResult, ResultIsError, ResultText and ResultToolTip are four separate properties, and
    /// none of them sets another; code that reports a result has to set each one it needs.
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
    /// The two pane flags are independent of each other, and this class never forces one to hide
    /// when the other shows.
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
