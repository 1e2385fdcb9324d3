namespace RenneZa.Device.MK64;

/// <summary>
/// The unit's NTP base time as text, with what went wrong reading it: no NTP time received, or no
/// time zone that can be worked out from its settings.
/// </summary>
public class NtpBaseTimeResult
{
    public string DisplayText { get; init; } = string.Empty;
    public string ToolTip { get; init; } = string.Empty;
    public bool IsNtpError { get; init; }
    public bool IsTimezoneError { get; init; }
    public bool IsError => IsNtpError || IsTimezoneError;
}
