using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// The help window (F1): the topics of the help assets, and the chosen one as a HelpViewModel.
/// </summary>
public partial class HelpListViewModel(IHelpMarkdownService helpMarkdownService) : ViewModelBase, IRecipient<MarkdownLocatorMessage>
{
    public ObservableCollection<HelpModel> Topics { get; } = new();

    [ObservableProperty] private HelpModel? _selectedTopic;
    [ObservableProperty] private HelpViewModel? _selectedHelp;

    public override async Task LoadAsync()
    {
        helpMarkdownService.GetHelpFiles().ForEach(x => Topics.Add(new HelpModel { MarkdownFile = x }));
        SelectedTopic ??= Topics.FirstOrDefault();
        await base.LoadAsync();
    }

    partial void OnSelectedTopicChanged(HelpModel? value)
    {
        if (value is null)
            return;
        // A new page each time: its view loads the markdown once it is shown.
        var help = Ioc.Default.GetRequiredService<HelpViewModel>();
        help.HelpModel = value;
        SelectedHelp = help;
    }

    /// <summary>
    /// A link to another help file opens that topic.
    /// </summary>
    public void Receive(MarkdownLocatorMessage message)
    {
        var topic = Topics.FirstOrDefault(x => x.MarkdownFile == message.Value);
        if (topic != null)
            SelectedTopic = topic;
    }
}
