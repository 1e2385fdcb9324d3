using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.Converters;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Views;

public partial class EntryCodeDatabaseView : UserControl, IRecipient<ScrollEntryCodeIntoViewMessage>
{
    /// <summary>
    /// Items are laid out left to right with 2 units between them; the factory builds a new
    /// StackPanel each time the template is applied, so every list gets its own panel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> CodeItemsPanelTemplate = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 2d
    });

    /// <summary>
    /// Draws a 4×16 bar whose background follows the item's IsEnabled property through the
    /// converter; the template ignores its data and namespace arguments, so the binding resolves
    /// against the item's DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<object> EnabledIndicatorTemplate = new((_, _) => new Border
    {
        Width = 4d,
        Height = 16d,
        CornerRadius = new CornerRadius(3d),
        [!Border.BackgroundProperty] = new Binding("IsEnabled")
        {
            Converter = ColorConverter.IsEnabledToAccentOrGray
        }
    });
}
