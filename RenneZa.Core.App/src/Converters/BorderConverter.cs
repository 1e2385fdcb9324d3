/*
 * Bool-to-value converters for bindings that switch a view between a framed, padded "multiple"
 * layout and a plain one. Each converter maps true and false to a fixed thickness, margin, font
 * size or brush. The brush converters look resources up in Application.Current's active theme
 * variant at conversion time, so the application must exist before a binding first converts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace RenneZa.Core.App.Converters;

public static class BorderConverter
{
    public static readonly IValueConverter IsMultipleToThickness =
        new FuncValueConverter<bool, Thickness>(isMultiple => isMultiple ? new Thickness(1.0) : new Thickness(0.0));

    /// <summary>
    /// When true and the theme lacks the resource, this falls back to Transparent; a resource that
    /// is found but isn't a brush yields null.
    /// </summary>
    public static readonly IValueConverter IsMultipleToBackground =
        new FuncValueConverter<bool, IBrush?>(isMultiple => !isMultiple
            ? Brushes.Transparent
            :
            Application.Current!.TryFindResource("ThemeBackgroundColor", Application.Current.ActualThemeVariant,
                out var value)
                ? value as IBrush
                : Brushes.Transparent);

    public static readonly IValueConverter IsMultipleToWindowBackground =
        new FuncValueConverter<bool, IBrush?>(isMultiple =>
            Application.Current!.TryFindResource(isMultiple ? "ThemeDarkAccentBackgroundColor" : "ThemeBackgroundColor",
                Application.Current.ActualThemeVariant, out var value)
                ? value as IBrush
                : null);

    public static readonly IValueConverter IsMultipleToMargin =
        new FuncValueConverter<bool, Thickness>(isMultiple => isMultiple ? new Thickness(20.0) : new Thickness(0.0));

    public static readonly IValueConverter IsMultipleToButtonMargin =
        new FuncValueConverter<bool, Thickness>(isMultiple =>
            isMultiple ? new Thickness(0, 10, 0, 0) : new Thickness(0, 10, 16, 16));

    public static readonly IValueConverter IsMultipleToFontSize =
        new FuncValueConverter<bool, double>(isMultiple => isMultiple ? 16 : 20);
}
