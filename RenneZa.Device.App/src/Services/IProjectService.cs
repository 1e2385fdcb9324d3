/*
 * Project data service that lists projects with or without the global project, picks a default
 * (optionally from a supplied list), and writes sequenced project lists.
 */
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IProjectService : IAppDataService
{
    Task<List<ProjectModel>> GetAllProjects();
    Task<List<ProjectModel>> GetAllProjectsWithGlobal();
    ProjectModel GlobalProject { get; }

    Task<ProjectModel> GetDefaultProject(List<ProjectModel> list = null);
    Task WriteSequencedProjects(List<ProjectModel> projects);
}
