/*
 * Reads and writes a project's tags in the Tags subdirectory, keeping their display order in
 * Sequence.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public class TagService : BaseProjectAppDataService<TagModel>, ITagService
{
    public override string DirectoryPath => "Tags";

    public TagService(IProjectService projectService) : base(projectService)
    {
    }

    public async Task<List<TagModel>> GetTags(ProjectModel projectModel)
    {
        return (await GetAll(projectModel)).OrderBy(x => x.Sequence).ToList();
    }

    public async Task WriteSequencedTags(List<TagModel> tags, ProjectModel projectModel)
    {
        var subDirectory = GetProjectSubDirectory(projectModel);

        // Sequence is set from list position before writing, so [X, Y, Z] stores 0, 1, 2; all
        // files are written concurrently into the project's subdirectory.
        await Task.WhenAll(tags
            .Select((x, i) =>
            {
                x.Sequence = i;

                return x;
            })
            .Select(x => WriteToFile<TagModel>(x, x.FileName, subDirectory)));
    }
}
