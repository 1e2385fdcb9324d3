using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

/// <summary>
/// JSON files kept per project: one folder a project, named by its id; the Global project has the
/// fixed folder "Global", since its id changes on every start.
/// </summary>
public abstract class BaseProjectAppDataService<T>(IProjectService projectService) : AppDataService, IBaseProjectAppDataService<T>
{
    protected IProjectService ProjectService { get; } = projectService;

    public string GetProjectSubDirectory(ProjectModel projectModel) =>
        projectModel.IsAllOption ? "Global" : projectModel.Id.ToString()!;

    public async Task<List<T>> GetAll(ProjectModel projectModel)
    {
        var subDirectory = GetProjectSubDirectory(projectModel);
        var files = await DiscoverFilesAsync(subDirectory);
        var items = await Task.WhenAll(files.Select(x => ReadFromFile<T>(Path.GetFileName(x), subDirectory)));
        return items.Where(x => x is not null).Select(x => x!).ToList();
    }
}
