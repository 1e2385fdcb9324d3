/*
 * Returns the TopLevel of the window chosen by WindowHelper.GetActiveWindow, and throws when there
 * is no such window or it has no TopLevel.
 */
using Avalonia.Controls;
using System;

namespace RenneZa.Core.App.Helpers;

public static class TopLevelHelper
{
    public static TopLevel GetTopLevel()
    {
        var activeWindow =
            WindowHelper.GetActiveWindow() ??
            throw new Exception("Failed to find active window");

        return TopLevel.GetTopLevel(activeWindow) ??
            throw new Exception("Failed to find parent");
    }
}
