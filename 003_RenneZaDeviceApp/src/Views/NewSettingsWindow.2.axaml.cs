using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using CsvHelper.Configuration.Attributes;
using ReactiveUI;
using System;
using System.ComponentModel;
using UnitsNet;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Madx;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Serialization;
using RenneZa.Device.MK64;
using RenneZa.Device.MK64.Types;
using RenneZa.Device.MK64.VectronicsDsp;
using RenneZa.Device.MK64.VectronicsDsp.Structs;
using RenneZa.Device.MK64.VectronicsDsp.Tasks;

namespace RenneZa.Device.App.Views;

/// <summary>
/// This version of the app settings window shows the scrollable list of Devices obtained through
/// a search as well as the settings associated with the selected (or currently connected) device.
/// </summary>
public partial class NewSettingsWindow : Window, IRecipient<ScrollToSettingsParameterMessage>
{
    private partial class XamlClosure_35
    {
        /// <summary>
        /// Builds one settings group: title, optional description, divider and its parameters.
        /// </summary>
        public static object Build_3(IServiceProvider serviceProvider)
        {
            // The window is null when no root object provider is given or the root is not a
            // NewSettingsWindow; the converter and name scope lookups below both depend on it.
            var window = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as NewSettingsWindow;

            var groupPanel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 24)
            };

            // Group title
            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 4)
            };
            groupPanel.Children.Add(headerPanel);

            var titleText = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold
            };
            headerPanel.Children.Add(titleText);
            titleText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // A dynamic resource follows theme changes at runtime, which a value read once would
            // not.
            titleText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumHighBrush"));

            // Group description, only shown when there is one
            var descriptionText = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8)
            };
            groupPanel.Children.Add(descriptionText);
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));

            // Caps the description at the scroll viewer's visible width less the "70" parameter,
            // so long text wraps inside the viewport instead of widening the group. If the window
            // or the "SubtractConverter" resource is missing, the converter is null and the raw
            // viewport width is used.
            var maxWidthBinding = new Binding("Viewport.Width")
            {
                ElementName = "SettingsScrollViewer",
                Converter = window?.FindResource("SubtractConverter") as IValueConverter,
                ConverterParameter = "70"
            };
            if (window != null)
            {
                // The MaxWidth binding finds "SettingsScrollViewer" by name, so it needs the
                // window's name scope; without a window it is left unset and the name lookup is
                // left to the binding itself.
                maxWidthBinding.NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(window));
            }
            descriptionText.Bind(Layoutable.MaxWidthProperty, maxWidthBinding);
            descriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
            // Hides the description when it is null or empty, so its bottom margin of 8 adds no
            // blank gap under the title.
            descriptionText.Bind(Visual.IsVisibleProperty, new Binding("Description")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });

            // Divider
            var divider = new Border
            {
                Height = 1,
                Opacity = 0.3,
                Margin = new Thickness(0, 0, 0, 4)
            };
            groupPanel.Children.Add(divider);
            divider.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumLowBrush"));

            // Parameters of the group
            var parametersList = new ItemsControl();
            groupPanel.Children.Add(parametersList);
            parametersList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parameters"));
            // Every parameter reuses the same service provider, so nested templates resolve
            // against the same root window.
            parametersList.ItemTemplate = new FuncDataTemplate<ExpandableParameterModel>((_, _) => (Control)Build_4(serviceProvider));

            return groupPanel;
        }
    }
}
