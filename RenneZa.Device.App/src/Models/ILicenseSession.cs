/*
 * Exposes a settable license flag, premium tooltip text, a bool change event, an async start and
 * disposal.
 */
using System;
using System.Threading.Tasks;

namespace RenneZa.Device.App.Models;

public interface ILicenseSession : IDisposable
{
    public bool IsLicensed { get; set; }
    public string PremiumToolTip { get; }
    public event Action<bool> IsLicenseChanged;
    public void NotifyLicenseChanged();
    public Task StartSession();
}
