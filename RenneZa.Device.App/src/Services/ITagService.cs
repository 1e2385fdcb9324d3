/*
 * Per-project tag store that reads a project's tags and writes them back in sequence.
 */
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public interface ITagService : IBaseProjectAppDataService<TagModel>
{
    Task<List<TagModel>> GetTags(ProjectModel projectModel);

    Task WriteSequencedTags(List<TagModel> tags, ProjectModel projectModel);
}
