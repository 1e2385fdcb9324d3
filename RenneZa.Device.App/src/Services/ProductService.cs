/*
 * Loads product families from the Products asset folder, stamps each product with its family's
 * name, and returns only supported families unless configuring unsupported devices is allowed in
 * test mode. The settings lookup runs only when the authorization service reports test mode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public class ProductService : BaseAssetService, IProductService
{
    private readonly IApplicationSettingsService _applicationSettingsService;
    private readonly IViewAuthorizationService _viewAuthorizationService;

    public ProductService(IApplicationSettingsService applicationSettingsService,
        IViewAuthorizationService viewAuthorizationService)
    {
        _applicationSettingsService = applicationSettingsService;
        _viewAuthorizationService = viewAuthorizationService;
    }

    protected override string AssetFolder => "Products";

    public async Task<List<ProductFamily>> GetSupportedProductFamilies()
    {
        var models = await ReadAllModels<ProductFamily>();

        // A family's Products may be null, hence the null-conditional call; each product's
        // FirmwareName is overwritten with its family's Name.
        models.ForEach(x =>
        {
            x.Products?.ForEach(p =>
            {
                p.FirmwareName = x.Name;
            });
        });

        var bypass = false;

        if (_viewAuthorizationService.IsTest)
        {
            if ((await _applicationSettingsService.GetApplicationSettings()).IsConfigureUnsupportedDevicesAllowed)
            {
                bypass = true;
            }
        }

        return [.. models.Where(x => x.IsSupported || bypass)];
    }
}
