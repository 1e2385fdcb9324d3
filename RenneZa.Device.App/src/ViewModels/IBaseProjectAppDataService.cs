/*
 * Base for project-scoped app-data services: it maps a project to its subdirectory and loads all
 * items of type T.
 */
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.ViewModels;

public interface IBaseProjectAppDataService<T> : IAppDataService
{
    public string GetProjectSubDirectory(ProjectModel projectModel);
    public Task<List<T>> GetAll(ProjectModel projectModel);
}
