/*
 * Reads import parameter DTOs and exports parameter view models to a named file, asynchronously.
 */
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public interface ICsvParameterService
{
    Task<List<ImportParameterValueDto>> GetImportParameters();
    Task ExportParameters(string fileName, List<BaseParameterViewModel> exportParameters);
}
