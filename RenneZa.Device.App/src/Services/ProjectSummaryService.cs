/*
 * Fills in a project's tag, manual-entry and offline-device counts by counting the files each
 * service discovers under the project's id. Projects with no id or an empty Guid are left
 * unchanged.
 */
using System.Threading.Tasks;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public class ProjectSummaryService : IProjectSummaryService {
    private IManualDeviceEntryService manualDeviceEntryService;
    private ITagService tagService;
    private IOfflineDeviceService offlineDeviceService;

    public ProjectSummaryService(IManualDeviceEntryService manualDeviceEntryService, ITagService  tagService, IOfflineDeviceService offlineDeviceService)
    {
        this.manualDeviceEntryService = manualDeviceEntryService;
        this.tagService = tagService;
        this.offlineDeviceService = offlineDeviceService;
    }

    public async Task LoadProjectSummary(ProjectModel project)
    {
        if (!project.Id.HasValue || project.Id.Value == System.Guid.Empty)
        {
            return;
        }

        // All three discoveries start before any await, so they run concurrently; reading Result
        // afterwards does not block because WhenAll has already completed, and a failure in any
        // one of them surfaces from the await.
        var manualDevicesTask = manualDeviceEntryService.DiscoverFilesAsync(project.Id.ToString());
        var tagsTask = tagService.DiscoverFilesAsync(project.Id.ToString());
        var offlineDevicesTask = offlineDeviceService.DiscoverFilesAsync(project.Id.ToString());

        // Wait for all to complete
        await Task.WhenAll(manualDevicesTask, tagsTask, offlineDevicesTask);

        project.ProjectTagCount = tagsTask.Result.Count;
        project.ManualInputCount = manualDevicesTask.Result.Count;
        project.OfflineConfiguredDevicesCount = offlineDevicesTask.Result.Count;
    }
}
