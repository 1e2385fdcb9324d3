/*
 * Asset service that supplies the EULA and license texts asynchronously as strings.
 */
namespace RenneZa.Device.App.Services;

public interface IEulaAssetService : IBaseAssetService
{
    Task<string> GetEulaText();
    Task<string> GetLicensesText();
}
