using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Creates a tag (Tag null, placed at Sequence) or edits one, and saves it in the project's tags.
/// </summary>
public partial class TagViewModel(ITagService tagService) : ViewModelBase
{
    public ProjectModel? Project { get; set; }
    public int Sequence { get; set; }

    /// <summary>
    /// The project the edited tag is saved in; a tag saved into another project leaves this one.
    /// </summary>
    public ProjectModel? LastSavedProject { get; set; }

    [ObservableProperty] private TagModel? _tag;
    [ObservableProperty] private string? _name = TagModel.NewTag.Name;
    [ObservableProperty] private string _tagColor = new TagModel().TagColor;

    public string Title => Tag is null ? "New Tag" : "Edit Tag";

    partial void OnTagChanged(TagModel? value)
    {
        Name = value?.Name;
        TagColor = value?.TagColor ?? TagColor;
        OnPropertyChanged(nameof(Title));
    }

    public ICommand SaveCommand => CreateCommand(Save);

    private async Task Save()
    {
        var tag = Tag ?? new TagModel { Sequence = Sequence };
        tag.TagColor = TagColor;
        tag.Name = Name;
        await tagService.WriteToFile(tag, tag.FileName, tagService.GetProjectSubDirectory(Project!));
        if (LastSavedProject is not null && LastSavedProject != Project)
            await tagService.DeleteFile(tag.FileName, tagService.GetProjectSubDirectory(LastSavedProject));

        StrongReferenceMessenger.Default.Send(new TagModifiedMessage());
        Close?.Invoke();
    }
}
