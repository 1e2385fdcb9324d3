using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Input;

using Microsoft.Extensions.Configuration;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Messages;

using CommunityToolkit.Mvvm.Messaging;

namespace RenneZa.Device.App.Views;

public partial class EntryCodeDatabaseView : UserControl, IRecipient<ScrollEntryCodeIntoViewMessage>
{
    public EntryCodeDatabaseView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Handles Ctrl+C on the grid; any other chord, including Ctrl+Shift+C, falls through untouched
    /// because the modifier test is an exact match.
    /// </summary>
    public void InputElement_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if ((e.KeyModifiers == KeyModifiers.Control) && (e.Key == Key.C))
        {
            if (DataGrid.SelectedItems != null && DataGrid.SelectedItems.Count > 0)
            {
                if (DataContext is EntryCodeDatabaseViewModel viewModel)
                {
                    viewModel.CopySelectedEntryCodes(DataGrid.SelectedItems);
                    // Marked handled only after the copy is delegated, so with no selection or
                    // another DataContext the key keeps routing.
                    e.Handled = true;
                }
            }
        }
    }

}
