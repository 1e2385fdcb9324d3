/*
 * Converters that pick brushes from bool states and derive a readable tag foreground from a
 * background brush. The resource-based converters resolve their key against Application.Current's
 * active theme variant each time they convert. They return null when the key is missing or isn't a
 * brush, leaving the bound property unset, while error states use a fixed red instead of a theme
 * lookup.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RenneZa.Core.App.Helpers;

namespace RenneZa.Core.App.Converters;

public static class ColorConverter
{
    public static readonly IValueConverter IsHighlightedButtonBackground =
        new FuncValueConverter<bool, IBrush?>(isHighlighted =>
            Application.Current!.TryFindResource(isHighlighted ? "SystemControlHighlightAccentBrush" : "ButtonBackground",
                Application.Current.ActualThemeVariant, out var value)
                ? value as IBrush
                : null);

    public static readonly IValueConverter IsEnabledToAccentOrGray =
        new FuncValueConverter<bool, IBrush?>(isEnabled =>
            Application.Current!.TryFindResource(isEnabled ? "SystemControlHighlightAccentBrush" : "ButtonBackgroundDisabled",
                Application.Current.ActualThemeVariant, out var value)
                ? value as IBrush
                : null);

    /// <summary>
    /// Only the non-error case touches the theme, so a red result never depends on resources being
    /// available.
    /// </summary>
    public static readonly IValueConverter IsErrorToRedOrDefault =
        new FuncValueConverter<bool, IBrush?>(isError => isError
            ? Brushes.Red
            : Application.Current!.TryFindResource("SystemControlForegroundBaseHighBrush",
                Application.Current.ActualThemeVariant, out var value)
                ? value as IBrush
                : null);

    public static readonly IValueConverter IsErrorToRedOrDefaultBackground =
        new FuncValueConverter<bool, IBrush?>(isError => isError
            ? Brushes.Red
            : Application.Current!.TryFindResource("SystemControlBackgroundListLowBrush",
                Application.Current.ActualThemeVariant, out var value)
                ? value as IBrush
                : null);

    // Converter: Takes a background brush, outputs adjusted color for tags foreground
    public static IValueConverter TagForegroundConverter =
        new FuncValueConverter<ImmutableSolidColorBrush, ImmutableSolidColorBrush>(
            (ImmutableSolidColorBrush brush) =>
            {
                // A null input brush is treated as DodgerBlue before ColorHelper picks a
                // foreground for it, so the converter never passes a missing color on.
                return new ImmutableSolidColorBrush(ColorHelper.GetOptimalForeground(brush?.Color ?? Colors.DodgerBlue));
            });
}
