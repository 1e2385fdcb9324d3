/*
 * Maps a bool error or warning flag to a theme brush for XAML bindings. Each converter looks up a
 * named resource in the current application for its active theme variant. If the resource is
 * missing, or is not an IBrush, it yields null. Every converter needs Application.Current to be
 * set when it runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace RenneZa.Core.App.Converters;

public static class ErrorConverter
{
    /// <summary>
    /// Picks the error text brush when the flag is true and the text-box border brush otherwise, so
    /// a border can turn to the error colour.
    /// </summary>
    public static readonly IValueConverter IsErrorToBrush = new FuncValueConverter<bool, IBrush?>(
        isError => Application.Current!.TryFindResource(isError ? "SystemControlErrorTextForegroundBrush" : "TextControlBorderBrush", Application.Current.ActualThemeVariant, out object? b) 
            ? b as IBrush
            : null);
    
    public static readonly IValueConverter IsDataGridBackgroundErrorToBrush = new FuncValueConverter<bool, IBrush?>(
        isError => 
        {
            // Valid rows return Brushes.Transparent rather than a resource, so their background
            // never depends on the theme.
            if (!isError)
                return Brushes.Transparent; // No background for valid entries
            
            // Try to get a notification card error background from a resource
            if (Application.Current!.TryFindResource("NotificationCardErrorBackgroundBrush", 
                Application.Current.ActualThemeVariant, out object? errorBg))
                return errorBg as IBrush;
                
            // Reached only when the flag is true and the error background resource cannot be
            // found.
            return null;
        });
        
    public static readonly IValueConverter IsDataGridBackgroundWarningToBrush = new FuncValueConverter<bool, IBrush?>(
        isWarning => 
        {
            if (!isWarning)
                return Brushes.Transparent; // No background for valid entries
            
            // Try to get a warning background from a resource
            if (Application.Current!.TryFindResource("ErrorLowBrush", 
                Application.Current.ActualThemeVariant, out object? warningBg))
                return warningBg as IBrush;
                
            return null;
        });
        
    public static readonly IValueConverter IsDataGridForegroundErrorToBrush = new FuncValueConverter<bool, IBrush?>(
        isError => 
        {
            // If the flag is false but the base foreground resource is missing, control falls
            // through to the accent lookup below. A valid entry can then get the same brush as an
            // error.
            if (!isError)
            {
                // Return base foreground color for valid entries
                if (Application.Current!.TryFindResource("SystemControlForegroundBaseHighBrush", 
                    Application.Current.ActualThemeVariant, out object? baseColor))
                    return baseColor as IBrush;
            }
            
            // Try to get accent button foreground from a resource
            if (Application.Current!.TryFindResource("AccentButtonForeground", 
                Application.Current.ActualThemeVariant, out object? errorColor))
                return errorColor as IBrush;
                
            // Null results when neither brush resource is found.
            return null;
        });
    
    /// <summary>
    /// Works like IsErrorToBrush, but the non-error case uses the base foreground brush rather than
    /// a border brush.
    /// </summary>
    public static readonly IValueConverter IsErrorToForegroundBrush = new FuncValueConverter<bool, IBrush?>(
        isError => Application.Current!.TryFindResource(isError ? "SystemControlErrorTextForegroundBrush" : "SystemControlForegroundBaseHighBrush", 
            Application.Current.ActualThemeVariant, out object? b) 
            ? b as IBrush
            : null);
            
    /// <summary>
    /// The non-error brush is the focused text foreground, meant for bindings on a focused text
    /// control.
    /// </summary>
    public static readonly IValueConverter IsFocusedErrorToBrush = new FuncValueConverter<bool, IBrush?>(
        isError => Application.Current!.TryFindResource(isError ? "SystemControlErrorTextForegroundBrush" : "TextControlForegroundFocused", 
            Application.Current.ActualThemeVariant, out object? b) 
            ? b as IBrush
            : null);
    
}
