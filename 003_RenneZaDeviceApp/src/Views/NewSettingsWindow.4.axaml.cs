using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using NLog;
using RenneZa.Core.App;
using RenneZa.Core.Interfaces;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Messages;

namespace RenneZa.Device.App.Views;

public partial class NewSettingsWindow : Window, IRecipient<ScrollToSettingsParameterMessage>
{
    #region Constructors
    public NewSettingsWindow()
    {
        InitializeComponent();
        _logger = LogManager.GetCurrentClassLogger();

        #region Window Dragging

        this.PointerPressed += (sender, e) =>
        {
            // Only a left-button press starts a drag, so other buttons keep their normal
            // behaviour.
            if (e.Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        };

        #endregion

        _logger.Info($"Ran {nameof(NewSettingsWindow)} constructor");
    }
    
    #endregion

    #region IRecipient Methods

    public async void Receive(ScrollToSettingsParameterMessage message)
    {
        _logger.Info($"Processing {nameof(ScrollToSettingsParameterMessage)}");
        
        var uiSetting = message.Value;
        
        _logger.Trace($"Setting {nameof(IsSettingNavigationPending)} to true");

        // Stays true until the queued lookup above has completed.
        IsSettingNavigationPending = true;
        
        StackPanelSettings.SelectedItem = uiSetting.ParentCategory;
        
        // Queued on the UI thread so it runs after the selection change above has had a chance to
        // lay out and realize the category's container.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _logger.Info($"Looking for container: {uiSetting.ParentCategory}");

            var container = StackPanelSettings.ContainerFromItem(uiSetting.ParentCategory);

            if (container == null)
            {
                // The selection is captured before clearing so the same category can be selected
                // again after the delay.
                var currentItem = StackPanelSettings.SelectedItem;
                StackPanelSettings.SelectedItem = null;
                StackPanelSettings.UpdateLayout();
                // Delay to let VirtualizingStackPanel clear out the container list
                Task.Delay(50).ContinueWith(_ =>
                {
                    // The continuation runs on a thread-pool thread, so the selection must be
                    // marshalled back to the UI thread.
                    Dispatcher.UIThread.Invoke(() =>
                    {
                        _logger.Info($"Resetting selected item: {uiSetting.ParentCategory}");
                        StackPanelSettings.SelectedItem = currentItem;
                    });
                });
                return;
            }

            _logger.Info("Container found");

            // Only the first Expander found inside the container is opened.
            var expander = container.FindDescendantOfType<Expander>();
            if (expander is not null)
            {
                _logger.Info("Expander found");
                expander.IsExpanded = true;
            }
            else
            {
                _logger.Info("Expander not found");
            }
        });

        _logger.Trace($"Setting {nameof(IsSettingNavigationPending)} to false");

        IsSettingNavigationPending = false;
    }
    
    #endregion
}
