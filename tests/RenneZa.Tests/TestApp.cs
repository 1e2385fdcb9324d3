using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using RenneZa.Device.App;

[assembly: AvaloniaTestApplication(typeof(RenneZa.Tests.TestApp))]
// One App for all tests, as in the program: its composition root configures Ioc.Default once.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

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
        var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // What starting the lifetime does first: it begins to keep the list of open windows.
        typeof(ClassicDesktopStyleApplicationLifetime)
            .GetMethod("SubscribeGlobalEvents", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(lifetime, null);
        ApplicationLifetime = lifetime;
        base.RegisterServices();
    }
}
