namespace RenneZa.Device.Common;

/// <summary>
/// Enum of possible unit battery statuses
/// </summary>
public enum BatteryStatus
{
    /// <summary>
    /// Invalid state or safety fallback
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Battery is operating in an expected range
    /// </summary>
    Good = 1,

    /// <summary>
    /// Battery is nearing the end of it's useful life
    /// </summary>
    Low = 2,

    /// <summary>
    /// Battery has failed or expired it's useful life
    /// </summary>
    Critical = 3,

    /// <summary>
    /// Immediately after power on, the device will say no data untuil the parameters are cached.
    /// </summary>
    NoData = 4,
}
