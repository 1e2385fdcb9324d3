/*
 * One selectable theme option whose checked state and the application's requested theme variant
 * follow each other. Checking it applies its ThemeVariant app-wide, and assigning it the variant
 * already in use marks it checked.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RenneZa.Core.App.Models
{
    public partial class SystemThemeModel : ObservableObject
    {
        [ObservableProperty]
        private bool _isChecked;

        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private ThemeVariant _themeVariant;

        partial void OnIsCheckedChanged(bool value)
        {
            // Unchecking does not change the application theme.
            if (IsChecked)
            {
                Application.Current.RequestedThemeVariant = ThemeVariant;
            }
        }

        partial void OnThemeVariantChanged(ThemeVariant value)
        {
            // A variant that differs from the current theme leaves IsChecked unchanged; setting
            // IsChecked here re-runs OnIsCheckedChanged, which assigns the same variant again.
            if (Application.Current.RequestedThemeVariant == value)
            {
                IsChecked = true;
            }
        }
    }
}
