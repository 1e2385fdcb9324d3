using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Collections;

namespace RenneZa.Core.App.Messages;

/// <summary>
/// Messenger payload with the selection manager that raised the change and all the items now in its
/// selection.
/// </summary>
public class BaseListSelectionChanged :
    ValueChangedMessage<(
        object? selectionManager,
        IList selectedItems)>
{
    public BaseListSelectionChanged(
        (
        object? selectionManager,
        IList selectedItems) value) : base(value)
    {
    }
}
