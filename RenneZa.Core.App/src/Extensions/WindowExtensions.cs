/*
 * Opens windows relative to the currently active window and ties view model lifetimes to control
 * load events. ShowWithActiveWindow activates an already open matching window if there is one.
 * Otherwise it positions the new window, wires the view model's Close and Hide delegates,
 * registers it with the notification service and shows it modal or modeless. RegisterAndLoad hooks
 * Loaded to attach key, closing and DataGrid handlers, register with the shared
 * StrongReferenceMessenger and start the view model's load, and hooks Unloaded to undo that
 * registration and unload.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.ViewModels;
using RenneZa.Core.App.Views;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.Services;
using RenneZa.Core.App.Messages;
using NLog;

namespace RenneZa.Core.App.Extensions;

public static class WindowExtensions
{
    public enum OpenType
    {
        Dialog,
        Window,
        /// <summary>A dialog whose size is fixed.</summary>
        DisallowResize
    }

    /// <summary>
    /// This overload sets no DataContext, so RegisterAndLoad only acts if the caller assigned a
    /// view model before showing; it throws when no window is active.
    /// </summary>
    public static async Task ShowWithActiveWindow(this Window window, OpenType openType = OpenType.Dialog)
    {
        var matchedWindow = WindowHelper.GetMatchingWindow(window);

        if (matchedWindow != null)
        {
            matchedWindow.Activate();
            return;
        }

        var activeWindow = WindowHelper.GetActiveWindow();

        if (activeWindow != null)
        {
            window.ApplyWindowStyle();
            Ioc.Default.GetRequiredService<INotificationService>().RegisterWindow(window);

            if (openType == OpenType.Dialog)
            {
                window.RegisterAndLoad();
                window.CanMinimize = false;
                await window.ShowDialog(activeWindow);
            }
            else if (openType == OpenType.Window)
            {
                CenterOwner(window, activeWindow);
                window.RegisterAndLoad();
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Show();
            }
        }
        else
        {
            throw new Exception("Failed to find parent window");
        }
    }

    public static async Task ShowWithActiveWindow<TViewModel>(this Window window, Action<TViewModel>? setupViewModel = null, Func<TViewModel, Task>? setupViewModelAsync = null, OpenType openType = OpenType.Dialog, TViewModel? viewModel = null, bool skipMatchingCheck = false) 
        where TViewModel : ViewModelBase
    {
        if (!skipMatchingCheck)
        {
            var matchedWindow = WindowHelper.GetMatchingWindow(window);

            if (matchedWindow != null)
            {
                matchedWindow.Activate();
                return;
            }
        }

        var parentWindow = WindowHelper.GetActiveWindow();

        if (parentWindow != null)
        {
            CenterOwner(window, parentWindow);
            window.ApplyWindowStyle();

            // A supplied view model is used as is; otherwise one is resolved from the container.
            // The synchronous setup runs before the async one, and both finish before DataContext
            // is set, so the view binds to a configured model.
            viewModel ??= Ioc.Default.GetRequiredService<TViewModel>();
            setupViewModel?.Invoke(viewModel);

            if (setupViewModelAsync != null)
            {
                await setupViewModelAsync(viewModel);
            }

            window.DataContext = viewModel;
            // These delegates let the view model close or hide its own window; RegisterAndLoad
            // sets them again on Loaded.
            viewModel.Close = () => { window?.Close(); };
            viewModel.Hide = () => { window?.Hide(); };
            Ioc.Default.GetRequiredService<INotificationService>().RegisterWindow(window);

            if (openType is OpenType.Dialog or OpenType.DisallowResize)
            {
                window.RegisterAndLoad();
                window.CanMinimize = false;
                if (openType == OpenType.DisallowResize)
                    window.CanResize = false;
                await window.ShowDialog(parentWindow);
            }
            else if (openType == OpenType.Window)
            {
                CenterOwner(window, parentWindow);
                window.RegisterAndLoad();
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                // The child's size may not be known before it is shown, so centering is repeated
                // once the window has opened.
                window.Opened += (_, _) => CenterOwner(window, parentWindow);
                window.Show();
            }
        }
        else
        {
            throw new Exception("Failed to find parent window");
        }
    }

    /// <summary>
    /// Centers child over parent in pixel coordinates, scaling both client sizes by the parent's
    /// RenderScaling. Example: a parent at (100, 50) with an 800x600 client at scaling 1.5 is
    /// 1200x900 px, and a 400x300 child is 600x450 px. That gives x = 100 + (1200 - 600) / 2 = 400
    /// and y = 50 + (900 - 450) / 2 = 275.
    /// </summary>
    private static void CenterOwner(Window child, Window parent)
    {
        var scaling = parent.RenderScaling;
        var parentSize = parent.ClientSize;
        var parentPixelSize = new PixelSize((int)Math.Round(parentSize.Width * scaling), (int)Math.Round(parentSize.Height * scaling));
        var childSize = child.ClientSize;
        // A client size of 1 or less means the child hasn't been laid out yet, so its requested
        // Width and Height are used instead.
        if (childSize.Width <= 1 || childSize.Height <= 1)
            childSize = new Size(child.Width, child.Height);
        var childPixelSize = new PixelSize((int)Math.Round(childSize.Width * scaling), (int)Math.Round(childSize.Height * scaling));

        var x = parent.Position.X + (parentPixelSize.Width - childPixelSize.Width) / 2;
        var y = parent.Position.Y + (parentPixelSize.Height - childPixelSize.Height) / 2;
        child.Position = new PixelPoint(x, y);
    }


    public static void ApplyWindowStyle(this Window window)
    {
    }

    public static void RegisterAndLoad(this Control control)
    {
        // Runs on every Loaded event, so a control that loads again reattaches its handlers, and
        // Unloaded detaches them. Controls without a ViewModelBase DataContext are left alone.
        control.Loaded += (object? _, RoutedEventArgs _) =>
        {
            if (control.DataContext is not ViewModelBase viewModel)
            {
                return;
            }

            // A nested view routes its view model's Close and Hide to the window hosting it.
            if (control is not Window)
            {
                var topLevel = TopLevel.GetTopLevel(control);

                if (topLevel is Window window)
                {
                    viewModel.Close = () => { window.Close(); };
                    viewModel.Hide = () => { window?.Hide(); };
                }
            }

            // Only the first DataGrid among the control and its logical descendants is watched.
            // Both its selection changes and its collection changes are published as
            // BaseListSelectionChanged messages.
            var firstDataGrid = control
                .GetSelfAndLogicalDescendants()
                .FirstOrDefault(x => x is DataGrid) as DataGrid;

            if (firstDataGrid != null)
            {
                firstDataGrid.SelectionChanged += DataGridSelectionChanged;
                firstDataGrid.CollectionView.CollectionChanged += OnCollectionChanged;
            }

            if (control is Window controlWindow)
            {
                controlWindow.KeyDown += OnKeyDown;
                controlWindow.Closing += OwnerOnClosing;
                viewModel.Close = () => { controlWindow.Close(); };
                viewModel.Hide = () => { controlWindow?.Hide(); };
                RestoreOutOfBoundsWindow(controlWindow);
            }

            StrongReferenceMessenger.Default.RegisterAll(control);

            if (!viewModel.SkipRegistration)
            {
                viewModel.Register();
            }

            // The Loading flag keeps a second load from starting while one is in progress. If
            // LoadAsync faults, the continuation rethrows its inner exception before the flags are
            // updated, so FireAndForget reports it and Loaded stays false.
            if (!viewModel.Loaded && !viewModel.Loading)
            {
                viewModel.Loading = true;
                viewModel.LoadAsync().ContinueWith(t =>
                {
                    if (t.Exception?.InnerException != null)
                    {
                        throw t.Exception.InnerException;
                    }

                    viewModel.Loaded = true;
                    viewModel.Loading = false;
                }).FireAndForget();
            }
        };

        control.Unloaded += (_, _) =>
        {
            if (control.DataContext is not ViewModelBase viewModel)
            {
                return;
            }

            if (control is Window window)
            {
                Ioc.Default.GetRequiredService<INotificationService>().UnregisterWindow(window);
                window.KeyDown -= OnKeyDown;
                window.Closing -= OwnerOnClosing;
            }

            // Grid handlers are detached for any view model, as they are attached.
            var firstDataGrid = control
            .GetSelfAndLogicalDescendants()
            .FirstOrDefault(x => x is DataGrid) as DataGrid;
            if (firstDataGrid != null)
            {
                firstDataGrid.SelectionChanged -= DataGridSelectionChanged;
                firstDataGrid.CollectionView.CollectionChanged -= OnCollectionChanged;
            }
            // Messenger and view model registrations are released here; UnloadAsync runs in the
            // background and FireAndForget reports its failures.
            StrongReferenceMessenger.Default.UnregisterAll(control);
            viewModel.UnRegister();
            viewModel.UnloadAsync().FireAndForget();
        };

        // A local function, so it can search this control's descendants for the grid whose
        // CollectionView raised the event and publish that grid's DataContext and SelectedItems.
        void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (sender is not DataGridCollectionView collectionView)
            {
                return;
            }

            var baseListDataGrid = control
                .GetSelfAndLogicalDescendants()
                .FirstOrDefault(x => x is DataGrid dataGrid && dataGrid.CollectionView == collectionView)
                as DataGrid;

            if (baseListDataGrid != null)
            {
                StrongReferenceMessenger.Default.Send(
                    new BaseListSelectionChanged((baseListDataGrid.DataContext, baseListDataGrid.SelectedItems)));
            }
        }
    }

    /// <summary>
    /// Only closes requested on the window itself consult the view model, and other close reasons
    /// are not cancelled here. The close is cancelled only when CanClose returns false.
    /// </summary>
    static void OwnerOnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        LogManager.GetCurrentClassLogger().Info($"Closing reason {e.CloseReason}");

        if (e.CloseReason != WindowCloseReason.WindowClosing)
        {
            return;
        }

        if (window.DataContext is not ViewModelBase vm)
        {
            return;
        }

        e.Cancel = vm.CanClose() == false;
    }

    static void DataGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid dataGrid)
        {
            return;
        }

        StrongReferenceMessenger.Default.Send(
                new BaseListSelectionChanged((dataGrid.DataContext, dataGrid.SelectedItems)));
    }

    /// <summary>
    /// The key listener service is optional: GetService returns null when none is registered, and
    /// the key is then ignored.
    /// </summary>
    static async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var keyListenerService = Ioc.Default.GetService<IKeyListenerService>();

        if (keyListenerService != null)
        {
            await keyListenerService.HandleKeyDown(e.Source, e.Key, e.KeyModifiers);
        }
    }

    /// <summary>
    /// Maximizes a normal-state window whose frame crosses the edges of the screen it is on.
    /// Example at scaling 1.0: a window at (1800, 100) with a 400x300 frame on a 1920x1080 screen
    /// at (0, 0) ends at x = 2200, which is past 1920, so it is maximized.
    /// </summary>
    static void RestoreOutOfBoundsWindow(Window? window)
    {
        if (window == null || window.WindowState is WindowState.Maximized or WindowState.FullScreen)
            return;

        var windowPosition = window.Position;
        var (windowX, windowY) = (windowPosition.X, windowPosition.Y);

        // Use FrameSize here to include decorations; it is null before the window is first shown
        var frameSize = window.FrameSize;

        if (frameSize == null)
            return;
        // In pixels, as the position and the screen bounds are.
        var (windowWidth, windowHeight) = frameSize.Value * window.RenderScaling;

        var screen = window.Screens.ScreenFromWindow(window);

        if (screen == null)
        {
            return;
        }

        var screenBounds = screen.Bounds;
        var (screenX, screenY, screenWidth, screenHeight) = (screenBounds.X, screenBounds.Y, screenBounds.Width, screenBounds.Height);

        var isOutside =
            windowX < screenX ||
            windowY < screenY ||
            windowX + windowWidth > screenX + screenWidth ||
            windowY + windowHeight > screenY + screenHeight;

        if (isOutside)
        {
            window.WindowState = WindowState.Maximized;
        }
    }
}
