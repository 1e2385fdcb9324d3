using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

/// <summary>
/// Service for loading and querying supported product families.
/// </summary>
public interface IProductService : IBaseAssetService
{
    /// <summary>
    /// Gets all supported product families.
    /// </summary>
    Task<List<ProductFamily>> GetSupportedProductFamilies();
}
