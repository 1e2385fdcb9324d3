/*
 * Reads the current project asynchronously, while its setter replaces it synchronously.
 */
namespace RenneZa.Device.App.Models;

public interface ICurrentProjectSession
{
    Task<ProjectModel> GetCurrentProject();
    ProjectModel CurrentProject { set; }
}
