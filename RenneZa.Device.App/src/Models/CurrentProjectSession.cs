/*
 * Holds the project the app is working on. The constructor starts LoadProjectAsync without
 * awaiting it; the free semaphore's WaitAsync completes at once, so that load holds the lock
 * before the constructor returns and GetCurrentProject waits until the default project has been
 * fetched. Setting CurrentProject through its property sends a ProjectChangedMessage on the
 * default strong-reference messenger.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using RenneZa.Core.App.Extensions;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.Models;
public partial class CurrentProjectSession : ObservableObject, ICurrentProjectSession
{
    private readonly IProjectService _projectService;

    [ObservableProperty]
    private ProjectModel? _currentProject;

    private readonly SemaphoreSlim _semaphore = new(1,1);

    public CurrentProjectSession(IProjectService projectService)
    {
        _projectService = projectService;
        LoadProjectAsync().FireAndForget();
    }

    private async Task LoadProjectAsync()
    {
        try
        {
            await _semaphore.WaitAsync();
            var project = await _projectService.GetDefaultProject();
            // Writes the backing field rather than the property, so the initial load raises no
            // PropertyChanged and sends no ProjectChangedMessage.
            _currentProject = project;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<ProjectModel?> GetCurrentProject()
    {
        try
        {
            await _semaphore.WaitAsync();
            return _currentProject;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    partial void OnCurrentProjectChanged(ProjectModel? value)
    {
        StrongReferenceMessenger.Default.Send(new ProjectChangedMessage(value));
    }
}
