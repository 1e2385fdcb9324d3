/*
 * Finds parameter view models by fully qualified name and device in a dictionary supplied through
 * RegisterCache. Before registration, or after ClearCache, lookups return null or an empty result.
 */
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public class ParameterLookupService: IParameterLookupService
{
    private Dictionary<(string fqn, DeviceModel device), BaseParameterViewModel> _cache;

    public BaseParameterViewModel? GetParameterForDevice(string fqn, DeviceModel device)
    {
        if (_cache == null)
        {
            return null;
        }
        
        return _cache.TryGetValue((fqn, device), out var value) ? value : null;
    }
    
    public IEnumerable<BaseParameterViewModel> GetParametersByFqn(string fqn)
    {
        if (_cache == null)
        {
            return [];
        }
        
        // Scans every entry lazily, so the registered dictionary is read only when the caller
        // enumerates the result.
        return _cache
            .Where(kvp => kvp.Key.fqn == fqn)
            .Select(kvp => kvp.Value);
    }

    public void RegisterCache(Dictionary<(string fqn, DeviceModel device), BaseParameterViewModel> cache)
    {
        _cache = cache;
    }

    public void ClearCache()
    {
        _cache = null;
    }
}
