using System.IO.Compression;
using CommunityToolkit.Mvvm.Input;
using RenneZa.WPF.Utilities;
using RenneZa.Device.App.Models;
using RenneZa.WPF.ViewModels;
using RenneZa.WPF.Windows;
using RenneZa.Utilities.Processes;
using RenneZa.Device.Common.Abstractions;
using RenneZa.Device.Common.Protocols.UsbHid;
using RenneZa.Device.Common.Types;
using RenneZa.Device.MK64;
using RenneZa.Device.MK64.Common.Protocols.Http;
using RenneZa.Device.SystemSettings;
using RenneZa.Utilities.Abstractions;
using RenneZa.Utilities.Networking;
using RenneZa.WPF.Dialogs;
using Avalonia.Threading;
using MsBox.Avalonia.Enums;
using Avalonia.Controls;
using Avalonia.Styling;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using RenneZa.Device.Common.Protocols.Http;
using RenneZa.Device.Common.Protocols.Http.Responses;
using RenneZa.Utilities;
using RenneZa.Utilities.Devices;
using RenneZa.Device.Common.Serialization;
using RenneZa.Device.MK64.Models.Products.Gtc4800.Communication;
using RenneZa.Device.MK64.Models.Products.Mk64v2.Configuration;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// This base class is separate from BaseActionViewModel and carries no execute command or result
/// fields.
/// </summary>
public abstract class BaseDeviceListViewModel : VikingViewModel<MainWindow, DeviceModel, MainWindowViewModel>
{
    #region LicenseSession

    /// <summary>
    /// Every list view reads the same static session, so a license change affects all of them at
    /// once.
    /// </summary>
    public ILicenseSession LicenseSession => Models.LicenseSession.Session;

    #endregion
}
