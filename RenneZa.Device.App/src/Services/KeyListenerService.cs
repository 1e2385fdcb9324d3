/*
 * Turns key presses into window actions. Escape closes the active window unless it is the main
 * window, F11 toggles fullscreen, F1 opens help, and Ctrl+Shift+V or Ctrl+Shift+L open the device
 * debug window or the application log window. Each handled branch returns early, so later checks
 * never see that key. Escape on the main window, or with no active window, falls through to the
 * later checks, and none of them handle Escape, so nothing happens. The only state kept between
 * calls is the window state saved on entering fullscreen, which F11 later restores.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.Extensions;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Extensions;
using RenneZa.Device.App.Views;
using NLog;
using NLog.Config;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.MK64;
using Key = Avalonia.Input.Key;
using KeyModifiers = Avalonia.Input.KeyModifiers;

namespace RenneZa.Device.App.Services;
    
    public class KeyListenerService : IKeyListenerService
    {   
        public async Task HandleKeyDown(object? source, Key key, KeyModifiers keyModifiers)
        {
            if (key == Key.Escape)
            {
                var activeWindow = WindowHelper.GetActiveWindow();
                if (activeWindow != null && activeWindow is not MainWindow)
                {
                    if(activeWindow is not MainWindow)
                        activeWindow.Close();
                    return;
                }
            }
            
            if (key == Key.F11)
            {
                // F11 needs a Control source so its top-level Window can be found; any other
                // source makes F11 do nothing, yet the key is still treated as handled by the
                // return below. A minimized window matches neither branch.
                if (source is Control control && TopLevel.GetTopLevel(control) is Window window)
                {
                    if (window.WindowState is WindowState.Normal or WindowState.Maximized)
                    {
                        // Saving Normal or Maximized here lets a second F11 put the window back
                        // the way it was.
                        _lastWindowState = window.WindowState;
                        window.WindowState = WindowState.FullScreen;
                        Ioc.Default.GetRequiredService<INotificationService>().NotifyInformational("Fullscreen Mode","To exit fullscreen mode press F11 key again");
                    }
                    else if(window != null && window.WindowState == WindowState.FullScreen)
                    {
                        
                        if (window != null && window.WindowState == WindowState.FullScreen)
                        {
                            // Falls back to Maximized when nothing was saved, such as when the
                            // window was already fullscreen before the first F11 through this
                            // service.
                            window.WindowState = _lastWindowState ?? WindowState.Maximized;
                        }
                    }
                }
                return;
            }

            if (key == Key.F1)
            {
                await Ioc.Default.GetRequiredService<HelpListWindow>().ShowWithActiveWindow<HelpListViewModel>();
                return;
            }

            // HasFlag only checks that Control and Shift are set, so Ctrl+Shift+Alt+V also
            // matches.
            if (keyModifiers.HasFlag(KeyModifiers.Control) && keyModifiers.HasFlag(KeyModifiers.Shift))
            {
                if (key == Key.V)
                {
                    // Debug level is turned on for every rule and existing loggers are
                    // reconfigured so loggers already created pick it up; TCP logging is switched
                    // on too. Nothing shown here turns either back off when the window closes.
                    LogManager.Configuration.LoggingRules.ForEach(x =>
                    {
                        x.EnableLoggingForLevel(NLog.LogLevel.Debug);
                    });
                    LogManager.ReconfigExistingLoggers();
                    TcpSocketInterface.TcpLoggingEnabled = true;
                    await Ioc.Default.GetRequiredService<DeviceDebugWindow>().ShowWithActiveWindow<DeviceDebugViewModel>();
                }
                else if (key == Key.L)
                {
                    await Ioc.Default.GetRequiredService<ApplicationLogWindow>().ShowWithActiveWindow<ApplicationLogViewModel>();
                }
                
            }
        }
        
        /// <summary>
        /// Null until fullscreen is first entered through F11.
        /// </summary>
        private WindowState? _lastWindowState;
    }
