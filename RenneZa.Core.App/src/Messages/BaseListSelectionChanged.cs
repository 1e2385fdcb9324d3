using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Collections;

namespace RenneZa.Core.App.Messages;

/// <summary>
/// Messenger payload with the selection manager that raised the change and the items added to the
/// selection.
/// </summary>
public class BaseListSelectionChanged :
    ValueChangedMessage<(
        object? selectionManager,
        IList added)>
{
    public BaseListSelectionChanged(
        (
        object? selectionManager,
        IList added) value) : base(value)
    {
    }
}
