/*
 * Reads project files from the Projects directory, supplies a synthetic global project, and writes
 * projects back with their list order stored as Sequence. The default project comes from the
 * selected id in application settings and falls back to the global project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public class ProjectService : AppDataService, IProjectService
{
    private readonly IApplicationSettingsService _applicationSettingsService;
    private readonly ILicenseSession _licenseSession;

    public override string DirectoryPath => "Projects";

    /// <summary>
    /// Created once per process, so its Id is a new Guid on each run, and WriteSequencedProjects
    /// never writes it to disk.
    /// </summary>
    private static readonly ProjectModel GlobalProjectModel = new ProjectModel
    {
        Id = Guid.NewGuid(),
        Name = $"Project (Global)",
        IsAllOption = true
    };

    public ProjectService(IApplicationSettingsService applicationSettingsService, ILicenseSession licenseSession)
    {
        _applicationSettingsService = applicationSettingsService;
        _licenseSession = licenseSession;
    }

    public ProjectModel GlobalProject => GlobalProjectModel;

    public async Task<ProjectModel?> GetDefaultProject(List<ProjectModel>? list = null)
    {
        if (list is null)
        {
            list = await GetAllProjects();
        }

        var appSettings = await _applicationSettingsService.GetApplicationSettings();

        // Without a selected id or a license, the global project is the default whatever the list
        // holds.
        if (string.IsNullOrEmpty(appSettings.SelectedProjectId) || !_licenseSession.IsLicensed)
        {
            return GlobalProject;
        }

        return list.FirstOrDefault(x => x.Id.ToString() == appSettings.SelectedProjectId) ?? GlobalProject;
    }

    public async Task<List<ProjectModel>> GetAllProjects()
    {
        var fileNames = await DiscoverFilesAsync();

        var results = fileNames.Select(x => ReadFromFile<ProjectModel>(x)).ToList();

        await Task.WhenAll(results);

        // Files that read back as null are dropped before the list is ordered by Sequence.
        return results.Select(x => x.Result).Where(x => x is not null).Select(x => x!).OrderBy(x => x.Sequence).ToList();
    }

    public async Task<List<ProjectModel>> GetAllProjectsWithGlobal()
    {
        var list = await GetAllProjects();

        list.Insert(0, GlobalProjectModel);

        return list;
    }

    public async Task WriteSequencedProjects(List<ProjectModel> projects)
    {
        // The global project is filtered out by reference before indexing, so for [Global, A, B] A
        // gets Sequence 0 and B gets 1.
        await Task.WhenAll(projects.Where(x => x != GlobalProjectModel)
            .Select((x, i) =>
            {
                x.Sequence = i;

                return x;
            })
            .Select(x => WriteToFile<ProjectModel>(x, x.FileName)));
    }
}
