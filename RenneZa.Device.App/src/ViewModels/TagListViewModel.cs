/*
 * Loads the projects and the tags for the selected project, and keeps that tag list current.
 * LoadAsync fills Projects and picks a selection, then reloads FullBaseList from the tag service
 * and sends a refresh message to the tag grid. Later reloads come from selection changes,
 * ProjectChangedMessage, TagModifiedMessage, deletes and list moves. Create and edit open
 * TagWindow with a configured TagViewModel. The filter text and the selected filter item both
 * rebuild the visible list through FilterItem.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.Views;

namespace RenneZa.Device.App.ViewModels;

public partial class TagListViewModel : BaseListViewModel<TagModel>, IRecipient<ProjectChangedMessage>, IRecipient<TagModifiedMessage>
{
    private readonly ITagService _tagService;
    private readonly IProjectService _projectService;
    private readonly ICurrentProjectSession _currentProjectSession;

    public ObservableCollection<ProjectModel> Projects { get; set; } = new ObservableCollection<ProjectModel>();

    [ObservableProperty]
    private ProjectModel? _selectedProject;

    [ObservableProperty]
    private string? _filteredText;

    [ObservableProperty]
    private TagModel? _selectedFilterItem;

    public ILicenseSession LicenseSession { get; }

    public TagListViewModel(
        ITagService tagService,
        IProjectService projectService,
        ICurrentProjectSession currentProjectSession,
        ILicenseSession licenseSession
    )
    {
        LicenseSession = licenseSession;

        _tagService = tagService;
        _projectService = projectService;
        _currentProjectSession = currentProjectSession;

        // The global project is in the list from construction, so the selector is never empty
        // before LoadAsync runs; InitializeProjectsAsync puts it back first after clearing.
        Projects.Add(projectService.GlobalProject);
    }

    /// <summary>
    /// With takeLock true the reload waits on CommandSemaphore and releases it in finally; passing
    /// false skips both the wait and the release.
    /// </summary>
    private async Task InitializeListAsync(bool takeLock = true)
    {
        try
        {
            if (takeLock)
            {
                await CommandSemaphore.WaitAsync();
            }

            // The list is cleared before the fetch, so if GetTags throws the list stays empty and
            // only the error notice is shown.
            FullBaseList.Clear();

            var tags = await _tagService.GetTags(SelectedProject);
            FullBaseList.AddRange(tags);

            StrongReferenceMessenger.Default.Send(new RefreshTagDataGridMessage());
        }
        catch (Exception e)
        {
            NotifyError("Tag Load Error", "Failed to load tags " + e.Message);
        }
        finally
        {
            if (takeLock)
            {
                CommandSemaphore.Release();
            }
        }
    }

    private async Task InitializeProjectsAsync()
    {
        try
        {
            // The current selection is kept so it can be restored after Projects is rebuilt; it
            // matches by Id or Name, so a project found by either still gets selected.
            var initialSelectedProject = SelectedProject;

            var projects = await _projectService.GetAllProjects();
            Projects.Clear();
            Projects.Add(_projectService.GlobalProject);
            projects.ForEach(x => Projects.Add(x));
            // Clearing the selection and setting it again after a short yield makes the selector
            // see a change even when the same project comes back; once Loaded is true, each of
            // these assignments also starts a tag reload.
            SelectedProject = null;

            await Task.Delay(1); // let ui draw

            if (initialSelectedProject != null)
            {
                SelectedProject = Projects.FirstOrDefault(x => x.Id == initialSelectedProject.Id || x.Name == initialSelectedProject.Name);
            }
            else
            {
                // With no earlier selection it uses the session's current project; if there is
                // none, SelectedProject stays null and tags are then loaded for a null project.
                var defaultProject = await _currentProjectSession.GetCurrentProject();

                if (defaultProject == null)
                {
                    return;
                }

                SelectedProject = Projects.FirstOrDefault(x => x.Id == defaultProject.Id || x.Name == defaultProject.Name);
            }
        }
        catch (Exception e)
        {
            NotifyError("Project Load Error", "Failed to projects " + e.Message);
            // Rethrowing stops LoadAsync here, so tags are not loaded for a half-built project
            // list.
            throw;
        }
    }

    public override async Task LoadAsync()
    {
        // Projects load first so SelectedProject is set before the tags for it are fetched.
        await InitializeProjectsAsync();
        await InitializeListAsync();

        await base.LoadAsync();
    }

    /// <summary>
    /// A selected filter item takes precedence, and then only that item passes and the text is
    /// ignored; a tag with a null Name never matches text.
    /// </summary>
    protected override bool FilterItem(TagModel item)
    {
        if (SelectedFilterItem != null)
        {
            return SelectedFilterItem == item;
        }

        if (!string.IsNullOrEmpty(FilteredText))
        {
            return item.Name?.Contains(FilteredText, StringComparison.OrdinalIgnoreCase) == true;
        }

        return base.FilterItem(item);
    }

    public ICommand CreateTagCommand => CreateCommand(CreateTag);
    private async Task CreateTag()
    {
        await Ioc.Default.GetRequiredService<TagWindow>().ShowWithActiveWindow<TagViewModel>(viewModel =>
        {
            viewModel.Project = SelectedProject;
            // A new tag gets one less than the smallest sequence, e.g. 3, 5, 7 gives 2; an empty
            // list gives 0.
            viewModel.Sequence = FullBaseList.Count == 0 ? 0 : FullBaseList.Select(x => x.Sequence).Min() - 1;
        });
    }

    public ICommand EditTagCommand => CreateCommand(EditTag);
    private async Task EditTag()
    {
        // Only the first selected item is edited, and an item without an Id is ignored.
        var selectedItem = SelectedFilteredBaseList.FirstOrDefault();

        if (selectedItem?.Id == null)
        {
            return;
        }

        await Ioc.Default.GetRequiredService<TagWindow>().ShowWithActiveWindow<TagViewModel>(viewModel =>
        {
            viewModel.Project = SelectedProject;
            viewModel.LastSavedProject = SelectedProject;
            viewModel.Tag = selectedItem;
        });
    }

    public ICommand DeleteTagsCommand => CreateCommand(DeleteTags);
    private async Task DeleteTags()
    {
        // Copying the selection keeps the count shown and the files deleted the same set.
        var tags = SelectedFilteredBaseList.ToList();

        var result = await MessageBoxManager.GetMessageBoxStandard(
            new MsBox.Avalonia.Dto.MessageBoxStandardParams
            {
                ContentTitle = "Delete Tags",
                ContentMessage = $"Are you sure you'd like to delete {tags.Count} tags?",
                ButtonDefinitions = ButtonEnum.OkCancel,
                WindowIcon = VikingLogo,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());

        if (result != ButtonResult.Ok)
        {
            return;
        }

        try
        {
            var projectDirectory = _tagService.GetProjectSubDirectory(SelectedProject);
            // Deletes run at the same time; if any fails, WhenAll throws after all finish, so the
            // reload is skipped and the error is shown.
            await Task.WhenAll(tags.Select(t => _tagService.DeleteFile(t.FileName, projectDirectory)));

            await InitializeListAsync(false);
        }
        catch (Exception e)
        {
            NotifyError("Tag delete error", "Failed to delete tag - " + e.Message);
        }
    }

    protected override async Task ListMovePostProcessing()
    {
        // The whole unfiltered list is written in its current order, then reloaded from the
        // service.
        await _tagService.WriteSequencedTags(FullBaseList.ToList(), SelectedProject);
        await InitializeListAsync(false);
    }

    public void Receive(ProjectChangedMessage message)
    {
        // Only an Id match counts; an unknown project leaves the current selection alone.
        var project = Projects.FirstOrDefault(x => x.Id == message.Value?.Id);

        if (project == null)
        {
            return;
        }

        SelectedProject = project;
    }

    public async void Receive(TagModifiedMessage message)
    {
        try
        {
            await InitializeListAsync(false);
        }
        catch (Exception e)
        {
            NotifyError("Tag modified exception", "Failed to load tags " + e.Message);
        }
    }

    partial void OnSelectedProjectChanged(ProjectModel? value)
    {
        // Before loading finishes, selection changes come from InitializeProjectsAsync, and
        // LoadAsync loads the tags itself.
        if (!Loaded)
        {
            return;
        }

        InitializeListAsync().FireAndForget();
    }

    partial void OnFilteredTextChanged(string? value)
    {
        // Both filter inputs rebuild the filtered list, which calls FilterItem for each item.
        ResetFilteredBaseList();
    }

    partial void OnSelectedFilterItemChanged(TagModel? value)
    {
        ResetFilteredBaseList();
    }
}
