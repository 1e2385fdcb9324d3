/*
 * Wraps a DeviceModel for audio-file work, holding observable file-name and result strings and
 * deciding from the device's firmware name whether audio playback is offered.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Models;

public partial class AudioDeviceModel  : ObservableObject
{
    public bool IsAudioPlaybackEnabled
    {
        get
        {
            // Exact, case-sensitive match on the two listed firmware names; any other name gives
            // false.
            return DeviceModel.FirmwareName switch
            {
                "4TBIN" or "E16PG" => true,
                _ => false,
            };
        }
    }

    public AudioDeviceModel(DeviceModel deviceModel)
    {
        _deviceModel = deviceModel;
    }

    [ObservableProperty]
    private DeviceModel _deviceModel;

    [ObservableProperty]
    private string _audioFileName;

    [ObservableProperty]
    private string _result;
}
