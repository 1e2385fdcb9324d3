using System.Net;
using System.Net.Sockets;
using RenneZa.Core.App.ViewModels;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The IP settings of one device, or the ones shared by several (IsMultiProgramMode, where the
/// address may be a range). The index of IpMode in IpModes is the device's IP mode value: 0 static,
/// 1 DHCP.
/// </summary>
public partial class DeviceIPSettingsViewModel : ViewModelBase
{
    public List<string> IpModes { get; } = ["Static", "DHCP"];
    public List<string> VlanOptions { get; } = ["Disabled", "Enabled"];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDHCP))]
    public partial string IpMode { get; set; } = "Static";

    [ObservableProperty] public partial string? IpAddress { get; set; }
    [ObservableProperty] public partial string? SubnetMask { get; set; }
    [ObservableProperty] public partial string? Gateway { get; set; }
    [ObservableProperty] public partial string? DnsServer { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVlanEnabled))]
    public partial string SelectedVlan { get; set; } = "Disabled";

    [ObservableProperty] public partial string? IdForAllPackets { get; set; }
    [ObservableProperty] public partial string? PcpForAllPackets { get; set; }
    [ObservableProperty] public partial string? PcpForSipPackets { get; set; }
    [ObservableProperty] public partial string? PcpForRtpPackets { get; set; }

    public bool IsDHCP => IpModes.IndexOf(IpMode) == 1;
    public bool IsVlanEnabled => VlanOptions.IndexOf(SelectedVlan) == 1;
    public bool IsMultiProgramMode { get; set; }

    /// <summary>
    /// Checks the address field: one IPv4 address, unless replaced (a range for several devices).
    /// </summary>
    public Func<string, bool> ValidateIPAddress { get; set; } = IsIPv4Address;

    /// <summary>
    /// Marks the fields that are wrong; only the static fields are checked, since DHCP does not
    /// write them. An empty DNS server is allowed.
    /// </summary>
    public bool Validate()
    {
        ClearErrors(nameof(IpAddress));
        ClearErrors(nameof(SubnetMask));
        ClearErrors(nameof(Gateway));
        ClearErrors(nameof(DnsServer));
        if (IsDHCP)
        {
            return true;
        }

        if (string.IsNullOrEmpty(IpAddress) || !ValidateIPAddress(IpAddress))
        {
            AddError(nameof(IpAddress), IsMultiProgramMode ? "Must be a valid ip address or ip range." : "Must be a valid ip address.");
        }

        if (!IsSubnetMask(SubnetMask))
        {
            AddError(nameof(SubnetMask), "Must be a valid subnet mask.");
        }

        if (!IsIPv4Address(Gateway))
        {
            AddError(nameof(Gateway), "Must be a valid ip address.");
        }

        if (!string.IsNullOrEmpty(DnsServer) && !IsIPv4Address(DnsServer))
        {
            AddError(nameof(DnsServer), "Must be a valid ip address.");
        }

        return !HasErrors;
    }

    partial void OnIpModeChanged(string value) => Validate();
    partial void OnIpAddressChanged(string? value) => Validate();
    partial void OnSubnetMaskChanged(string? value) => Validate();
    partial void OnGatewayChanged(string? value) => Validate();
    partial void OnDnsServerChanged(string? value) => Validate();

    private static bool IsIPv4Address(string? value) =>
        value?.Count(x => x == '.') == 3 && IPAddress.TryParse(value, out var address) && address.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>
    /// Ones followed by zeros only, and not all zeros (255.255.255.0 yes, 255.0.255.0 no).
    /// </summary>
    private static bool IsSubnetMask(string? value)
    {
        if (!IsIPv4Address(value))
        {
            return false;
        }

        var bytes = IPAddress.Parse(value!).GetAddressBytes();
        var mask = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        return mask != 0 && (~mask & (~mask + 1)) == 0;
    }
}
