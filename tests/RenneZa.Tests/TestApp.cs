using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using RenneZa.Device.App;

[assembly: AvaloniaTestApplication(typeof(RenneZa.Tests.TestApp))]
// One App for all tests, as in the program: its composition root configures Ioc.Default once.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// Tests that open windows share the one App, so they take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneZa.Tests;

/// <summary>
/// The program's own App, headless, under the desktop lifetime the program starts with.
/// </summary>
public class TestApp : App
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void RegisterServices()
    {
        // The program's app-data folder (under ApplicationData) is a fresh one for each test run.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("renneza-tests").FullName);
        // Every target the program sends to is on this machine (stand-in tests may have set theirs).
        foreach (var (name, value) in new[]
                 {
                     ("RENNEZA_MDNS_ENDPOINT", "127.0.0.1:15353"), ("RENNEZA_UDP_DISCOVERY_ENDPOINT", "127.0.0.1:30303"),
                     ("RENNEZA_FIRMWARE_SERVER", FirmwareServerFixture.Server)
                 })
        {
            if (Environment.GetEnvironmentVariable(name) is null)
                Environment.SetEnvironmentVariable(name, value);
        }
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // What starting the lifetime does first: it begins to keep the list of open windows.
        typeof(ClassicDesktopStyleApplicationLifetime)
            .GetMethod("SubscribeGlobalEvents", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(lifetime, null);
        ApplicationLifetime = lifetime;
        base.RegisterServices();
    }
}
