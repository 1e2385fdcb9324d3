/*
 * On Windows builds below 22000, registers class-wide handlers so that each window gets a
 * one-pixel DWM frame extended into its client area when it loads and whenever its state changes.
 * The OS version comes from the ntdll RtlGetVersion routine, and the margins are applied through
 * dwmapi via P/Invoke. Setup runs while the app builder is configured, so its handlers are in
 * place for windows loaded afterwards.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace RenneZa.Device.App.Desktop;

public class WindowsHelper
{
    /// <summary>
    /// Runs the windows-shadow fix
    /// </summary>
    public static void Setup()
    {
        RTL_OSVERSIONINFOEX info = new RTL_OSVERSIONINFOEX();
        // RtlGetVersion needs the size field filled in before the call.
        info.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(RTL_OSVERSIONINFOEX));

        // A return of 0 means success and that info was filled; on any failure, no handlers are
        // registered.
        if (RtlGetVersion(ref info) == 0)
        {
            // versions below Win 11 needs shadow fix
            if (info.dwMajorVersion < 10 || info.dwBuildNumber < 22000)
            {
                // Windows 10 reports major 10 and a build such as 19045, which is below 22000, so
                // the fix applies; a build of 22000 or higher skips it. Re-applying on maximize or
                // restore keeps the shadow after a state change.
                Window.WindowStateProperty.Changed.AddClassHandler<Window>(
                    (w, _) =>
                    {
                        AddWindowsShadowFix(w);
                    });
                // Because handledEventsToo is false, a Loaded event already marked handled does
                // not trigger the fix.
                Window.LoadedEvent.AddClassHandler<Window>((w, _) =>
                    {
                        AddWindowsShadowFix(w);
                    },
                    RoutingStrategies.Direct | RoutingStrategies.Bubble,
                    handledEventsToo: false);
            }
        }
    }

    /// <summary>
    /// Fixes the loss of shadows on Windows when using client-side decorations.
    /// </summary>
    private static void AddWindowsShadowFix(Window w)
    {
        // A window with no native handle is skipped.
        if (w.TryGetPlatformHandle() is { } platformHandle)
        {
            MARGINS margins = new()
            {
                // one pixel border is enough, since we don't draw System borders in Windows 10.
                cxLeftWidth = 1,
                cxRightWidth = 1,
                cyTopHeight = 1,
                cyBottomHeight = 1
            };

            var hwnd = platformHandle.Handle;
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
        }
    }

    /// <summary>
    /// The field order left, right, top, bottom matches the native MARGINS layout, which this
    /// struct relies on through its default sequential layout.
    /// </summary>
    struct MARGINS
    {
        public int cxLeftWidth;
        public int cxRightWidth;
        public int cyTopHeight;
        public int cyBottomHeight;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RTL_OSVERSIONINFOEX
    {
        internal uint dwOSVersionInfoSize;
        internal uint dwMajorVersion;
        internal uint dwMinorVersion;
        internal uint dwBuildNumber;
        internal uint dwPlatformId;
        /// <summary>
        /// A fixed 128-character inline buffer, marshalled as Unicode to match the wide-character
        /// native structure.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        internal string szCSDVersion;
    }

    [DllImport("ntdll.dll")]
    private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEX lpVersionInformation);

    [DllImport("dwmapi.dll", PreserveSig = true, SetLastError = false)]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);
}
