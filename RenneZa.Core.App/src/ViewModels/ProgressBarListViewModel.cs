/*
 * Exposes one observable collection of progress bar models to bind to.
 */
using System.Collections.ObjectModel;
using RenneZa.Core.App.Models;

namespace RenneZa.Core.App.ViewModels;

public class ProgressBarListViewModel : ViewModelBase
{
    public ObservableCollection<ProgressBarModel> ProgressBarModels { get; } = new();
}
