/*
 * Loads the summary for one project asynchronously.
 */
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IProjectSummaryService
{
    Task LoadProjectSummary(ProjectModel project);
}
