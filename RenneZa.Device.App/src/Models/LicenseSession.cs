namespace RenneZa.Device.App.Models;

/// <summary>
/// The licence state of this run. There is no licence server and no key: a session starts
/// unlicensed and stays so.
/// </summary>
public class LicenseSession : ILicenseSession
{
    public LicenseSession()
    {
        Session = this;
    }

    /// <summary>
    /// The session the program created, for code that has no container at hand.
    /// </summary>
    public static ILicenseSession? Session { get; private set; }

    public bool IsLicensed { get; set; }

    public string PremiumToolTip => "Requires a licence";

    public event Action<bool>? IsLicenseChanged;

    public void NotifyLicenseChanged() => IsLicenseChanged?.Invoke(IsLicensed);

    /// <summary>
    /// With no licence to check, the session is unlicensed.
    /// </summary>
    public Task StartSession()
    {
        IsLicensed = false;
        NotifyLicenseChanged();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        IsLicenseChanged = null;
    }
}
