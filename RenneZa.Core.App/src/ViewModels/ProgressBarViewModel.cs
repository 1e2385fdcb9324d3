/*
 * Holds one bindable progress model, which is null until one is assigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.Models;

namespace RenneZa.Core.App.ViewModels;

public partial class ProgressBarViewModel : ViewModelBase
{
    [ObservableProperty] private BaseProgressBarModel? _progressBarModel;
}
