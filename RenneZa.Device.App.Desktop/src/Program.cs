/*
 * Desktop entry point that points NLog's file target at a Logs folder, runs Velopack's startup
 * hook, and then builds and runs the Avalonia app under the classic desktop lifetime. Any
 * exception that escapes startup or the run is logged as fatal, and the log is flushed on both
 * normal exit and crash. The builder chain ends with ConfigureOSPreferences, which adds
 * Windows-only window setup.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Native;
using NLog;
using NLog.Config;
using NLog.Targets;
using RenneZa.Device.App;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Sinks;
using Velopack;

namespace RenneZa.Device.App.Desktop;

public static class PlatformsExtensions
{
    /// <summary>
    /// Configures OS preferences after the Avalonia application is setup
    /// </summary>
    public static AppBuilder ConfigureOSPreferences(this AppBuilder builder)
    {
        // Only Windows gets extra setup; on other platforms the builder passes through unchanged.
        if (OperatingSystem.IsWindows())
        {
            WindowsHelper.Setup();
        }
        return builder;
    }
}

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            // Logging is set up first so that failures in Velopack or Avalonia startup reach the
            // redirected file target.
            ConfigureLogging();
            
            // Velopack
            VelopackApp.Build()
                .Run();
                
            // Blocks until the desktop lifetime ends, so the finally block runs at app shutdown.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            LogManager.GetLogger("MainApp").Log(NLog.LogLevel.Fatal, ex, "App Crash");
        }
        finally
        {
            LogManager.Flush();
        }
    }

    private static void ConfigureLogging()
    {
        try
        {
            string logPath = Path.Combine(DirectoryHelper.VikingAppDirectory, "Logs");
            Directory.CreateDirectory(logPath);
            
            var config = LogManager.Configuration;
            // With no NLog configuration loaded, there are no targets to redirect, so the folder
            // is created but nothing else changes.
            if (config == null) return;
            
            var fileTarget = config.FindTargetByName<FileTarget>("file");
            if (fileTarget != null)
            {
                fileTarget.FileName = Path.Combine(logPath, "logfile.txt");
                // "{#}" is NLog's archive-number placeholder, so archives are named like
                // logfile.1.archive.txt.
                fileTarget.ArchiveFileName = Path.Combine(logPath, "logfile.{#}.archive.txt");
                // Loggers created before the change keep the old file paths unless they are
                // reconfigured here.
                LogManager.ReconfigExistingLoggers();
            }
        }
        catch (Exception ex)
        {
            // Written to the console because logging itself may be what failed.
            Console.WriteLine("Failed to configure logging: " + ex.Message);
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new MacOSPlatformOptions()
            {
                DisableDefaultApplicationMenuItems = false
            })
            .WithInterFont()
            .LogToNLog()
            .ConfigureOSPreferences();
}
