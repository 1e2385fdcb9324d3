/*
 * Service that returns every product manual model asynchronously.
 */
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IProductManualService : RenneZa.Core.App.Services.IBaseService
{
    public Task<List<ProductManualModel>> GetAll();
}
