/*
 * Drives the device app's tags page, the tag menus of a device list page, the settings page,
 * master password handling and the update service through headless windows. Most tests open a
 * fresh MainWindow, switch tabs with ShowPage, and poll with Until while running dispatcher jobs.
 * Commands that wait on a dialog are started without awaiting; the test then fills the dialog's
 * view model through Dialog. Services are shared singletons from Ioc.Default and settings, tags
 * and logins live in the app directory, so each test puts back what it changed in a finally block.
 * The units of the class fixture answer the connect tests.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DeviceStandIn;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RenneZa.Core.App.Services;
using RenneZa.Device.App;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;

namespace RenneZa.Tests;

/// <summary>
/// Three stand-in units of this file's own (127.0.19.x).
/// </summary>
public sealed class TagAndSettingsUnits : IDisposable
{
    public StandInHost Host { get; } = new(3, IPAddress.Parse("127.0.19.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// Disposing the fixture disposes the host, which xUnit does once after the class's last test.
    /// </summary>
    public void Dispose() => Host.Dispose();
}

/// <summary>
/// A device page as the connected and offline pages are, on the base they share.
/// </summary>
public class DeviceListPage(ITagService a, IDeviceCacheSession b, IGenericDeviceCommunicationService c, IProjectService d,
    ICurrentProjectSession e, ILicenseSession f, IDeviceCredentialService g, IKeyCredentialService h, IUpdateSession i,
    IDeviceConnectionCoordinator j, IDebugService k) : BaseDeviceListViewModel(a, b, c, d, e, f, g, h, i, j, k);

/// <summary>
/// xUnit builds one TagAndSettingsUnits for all tests of the class and passes it to each test
/// instance.
/// </summary>
public class TagsAndSettingsTests(TagAndSettingsUnits units) : IClassFixture<TagAndSettingsUnits>
{
    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>
    /// Polls up to 400 times with 25 ms pauses, running UI jobs each time, which gives roughly ten
    /// seconds. The final assertion fails the test if the condition never held.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(condition());
    }

    private static IEnumerable<Window> Windows => ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows;

    /// <summary>The dialog a command opened, once its view model is set.</summary>
    private static async Task<T> Dialog<T>() where T : Window
    {
        // A dialog counts only once its DataContext is set; before that its view model cannot be
        // read.
        await Until(() => Windows.OfType<T>().Any(x => x.IsVisible && x.DataContext is not null));
        return Windows.OfType<T>().First(x => x.IsVisible);
    }

    /// <summary>
    /// Opens a main window on the tags page and waits for that page to load. If anything fails, the
    /// window is closed and the error rethrown, so no window outlives the failed call.
    /// </summary>
    private static async Task<(MainWindow Window, MainWindowViewModel Pages)> OpenMainWindow()
    {
        var window = App.CreateMainWindow();
        window.Show();
        try
        {
            var pages = (MainWindowViewModel)window.DataContext!;
            ShowPage(window, pages.TagList);
            await Until(() => pages.TagList.Loaded);
            return (window, pages);
        }
        catch
        {
            window.Close();
            throw;
        }
    }

    private static void ShowPage(Window window, object page)
    {
        var tabs = window.GetVisualDescendants().OfType<TabControl>().First();
        // Picks the tab whose content is that page's view model instance; First throws if no tab
        // holds it.
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().First(x => x.Content == page);
    }

    /// <summary>
    /// The cast throws for commands that are not IAsyncRelayCommand; ExecuteAsync returns the task
    /// the test can await.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand command) => ((IAsyncRelayCommand)command).ExecuteAsync(null);

    /// <summary>Lets a connect begun by the test end (up to 30 s), then disconnects its devices and takes them off the connected list.</summary>
    private static async Task EndConnect(Task? connecting, List<DeviceModel> devices)
    {
        if (connecting is null) return;
        // Task.WhenAny never throws, so a faulted or still-running connect does not stop the
        // cleanup that follows.
        await Task.WhenAny(connecting, Task.Delay(TimeSpan.FromSeconds(30)));
        // Only devices whose Device is an ISupportedDevice are disconnected.
        await Ui.DisconnectAll(devices.Where(x => x.Device is ISupportedDevice));
    }

    /// <summary>Puts back the saved logins and the session's master key as they were before the test.</summary>
    private static async Task RestoreLogins(DeviceCredentialsDto? saved, byte[]? key)
    {
        // With no saved file, an empty credential set is written in its place.
        await Get<IDeviceCredentialService>().WriteCredentialsAsync(saved ?? new DeviceCredentialsDto { Credentials = [] });
        Get<IKeyCredentialService>().DerivedKey = key;
    }

    /// <summary>
    /// Parses every tag file of the Global project folder, so assertions read what is on disk, not
    /// the page's list.
    /// </summary>
    private static List<JObject> SavedTags() => Directory
        .GetFiles(Path.Combine(Get<IDefaultDirectory>().AppDirectory, "Tags", "Global"), "*.json")
        .Select(x => JObject.Parse(File.ReadAllText(x))).ToList();

    [AvaloniaFact]
    public async Task TagsPageCreatesRenamesMovesAndDeletesTagsInTheProjectsFolder()
    {
        var (window, pages) = await OpenMainWindow();
        try
        {
            var page = pages.TagList;
            // The page is left and shown again before it is used.
            ShowPage(window, pages.Settings);
            await Until(() => pages.Settings.Loaded);
            ShowPage(window, pages.TagList);
            await Until(() => window.GetVisualDescendants().OfType<DataGrid>().Any());
            var grid = window.GetVisualDescendants().OfType<DataGrid>().First();

            foreach (var name in new[] { "Entrance", "Lobby" })
            {
                // Not awaited yet: the command waits for the dialog to be saved, which happens in
                // the next lines.
                var creating = Run(page.CreateTagCommand);
                ((TagViewModel)(await Dialog<TagWindow>()).DataContext!).Name = name;
                await Run(((TagViewModel)(await Dialog<TagWindow>()).DataContext!).SaveCommand);
                await creating;
                // The list is refreshed asynchronously, so the test waits for the new name before
                // the next tag.
                await Until(() => page.FilteredBaseList.Any(x => x.Name == name));
            }
            // A new tag goes first.
            Assert.Equal(["Lobby", "Entrance"], page.FilteredBaseList.Select(x => x.Name).Where(x => x is "Lobby" or "Entrance"));

            // Selecting through the grid, not the view model, checks that the grid's selection
            // reaches SelectedFilteredBaseList.
            grid.SelectedItem = page.FilteredBaseList.Single(x => x.Name == "Entrance");
            await Until(() => page.SelectedFilteredBaseList.Count == 1);
            // Editing works on the single selected row, so the wait above for exactly one selected
            // row comes first.
            var editing = Run(page.EditTagCommand);
            var edit = (TagViewModel)(await Dialog<TagWindow>()).DataContext!;
            edit.Name = "Main gate";
            await Run(edit.SaveCommand);
            await editing;
            await Until(() => page.FilteredBaseList.Any(x => x.Name == "Main gate"));

            grid.SelectedItem = page.FilteredBaseList.Single(x => x.Name == "Main gate");
            await Until(() => page.SelectedFilteredBaseList.SingleOrDefault()?.Name == "Main gate");
            // Main gate is moved from below Lobby to index 0.
            await Run(page.MoveToTopCommand);
            Assert.Equal("Main gate", page.FilteredBaseList[0].Name);

            grid.SelectedItem = page.FilteredBaseList.Single(x => x.Name == "Lobby");
            await Until(() => page.SelectedFilteredBaseList.SingleOrDefault()?.Name == "Lobby");
            var deleting = Run(page.DeleteTagsCommand);
            // Deleting asks for confirmation; the button is found by either capitalisation of its
            // text, and its command is run directly.
            await Until(() => Windows.Any(w => w.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string is "Ok" or "OK")));
            var ok = Windows.SelectMany(w => w.GetVisualDescendants().OfType<Button>()).First(b => b.Content as string is "Ok" or "OK");
            ok.Command!.Execute(ok.CommandParameter);
            await deleting;

            // On disk: Lobby was deleted, Entrance was renamed, and Main gate carries Sequence 0
            // after the move to top.
            var saved = SavedTags();
            Assert.DoesNotContain(saved, x => (string?)x["Name"] is "Lobby" or "Entrance");
            Assert.Equal(0, (int)saved.Single(x => (string?)x["Name"] == "Main gate")["Sequence"]!);
            // Unlicensed, the page's project choice stays at Global.
            var projects = window.GetVisualDescendants().OfType<ComboBox>().First();
            Assert.False(projects.IsEnabled);
            Assert.Same(Get<IProjectService>().GlobalProject, page.SelectedProject);
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task TwoNeighbouringTagsSelectedTogetherMoveUpAndDownAsOneBlock()
    {
        // The saved Global tags are read first so the finally block can write them back.
        var (tags, global) = (Get<ITagService>(), Get<IProjectService>().GlobalProject);
        var saved = await tags.GetTags(global);
        List<TagModel> added = [new() { Name = "Block A" }, new() { Name = "Block B" }, new() { Name = "Block C" }];
        // The three new tags are written ahead of the saved ones, so they are the first three of
        // the list.
        await tags.WriteSequencedTags([.. added, .. saved], global);
        var (window, pages) = await OpenMainWindow();
        try
        {
            var page = pages.TagList;
            // Waits both for the three tags and for the grid to exist before touching its
            // selection.
            await Until(() => page.FilteredBaseList.Count(x => x.Name is "Block A" or "Block B" or "Block C") == 3 && window.GetVisualDescendants().OfType<DataGrid>().Any());
            var grid = window.GetVisualDescendants().OfType<DataGrid>().First();
            // Clears the grid selection and selects A and B again; it is called before each move
            // so both moves start from the same two rows.
            async Task SelectAAndB()
            {
                grid.SelectedItems.Clear();
                grid.SelectedItems.Add(page.FilteredBaseList.Single(x => x.Name == "Block A"));
                grid.SelectedItems.Add(page.FilteredBaseList.Single(x => x.Name == "Block B"));
                await Until(() => page.SelectedFilteredBaseList.Count == 2);
            }

            // The top two, selected in list order: up leaves them where they are, down moves both one place.
            await SelectAAndB();
            await Run(page.MoveUpCommand);
            // A is already at the top, so moving up changes nothing.
            Assert.Equal(["Block A", "Block B", "Block C"], page.FullBaseList.Take(3).Select(x => x.Name));
            await SelectAAndB();
            await Run(page.MoveDownCommand);
            // Both move down one place as a block, so C, which was below them, goes first.
            Assert.Equal(["Block C", "Block A", "Block B"], page.FullBaseList.Take(3).Select(x => x.Name));
        }
        finally
        {
            window.Close();
            // Removes the added tag files and then rewrites the saved tags with their previous
            // sequence.
            foreach (var tag in added) await tags.DeleteFile(tag.FileName, tags.GetProjectSubDirectory(global));
            await tags.WriteSequencedTags(saved, global);
        }
    }

    [AvaloniaFact]
    public async Task ATagAddedToADeviceShowsInItsRowAndFiltersTheListOnlyWithALicence()
    {
        // ActivatorUtilities resolves every constructor argument of DeviceListPage from
        // Ioc.Default.
        var page = ActivatorUtilities.CreateInstance<DeviceListPage>(Ioc.Default);
        await page.LoadAsync();
        // Loaded is set by hand because the page is never shown in a window.
        page.Loaded = true;
        // Saved while the page was not shown (on the tags page).
        var tag = new TagModel { Name = "Car park" };
        var tags = Get<ITagService>();
        await tags.WriteSequencedTags([.. await tags.GetTags(Get<IProjectService>().GlobalProject), tag], Get<IProjectService>().GlobalProject);
        // Registered only after the tag was saved, so its menu item must come from loading the
        // tags at registration.
        page.Register();
        try
        {
            await Until(() => page.AddTagMenuItems.Any(x => x.Header as string == "Car park"));
        }
        finally
        {
            // Unregistered in finally so the page stops reacting to later tests' changes even if
            // the wait fails.
            page.UnRegister();
        }
        var (tagged, other) = (new DeviceModel(new DiscoveredDevice { IPAddress = "127.0.19.50" }), new DeviceModel(new DiscoveredDevice { IPAddress = "127.0.19.51" }));
        page.FullBaseList.AddRange([tagged, other]);

        // Only the tagged device is selected, so the menu command tags just that one.
        page.SelectedFilteredBaseList.Add(tagged);
        page.AddTagMenuItems.Single(x => x.Header as string == "Car park").Command!.Execute(null);

        Assert.Equal(["Car park"], tagged.Tags.Select(x => x.Name));
        page.SelectedTag = page.Tags.Single(x => x.Id == tag.Id);
        // Without a licence, choosing a tag does not filter: both rows stay.
        Assert.Equal(2, page.FilteredBaseList.Count);
        var licence = Get<ILicenseSession>();
        try
        {
            licence.IsLicensed = true;
            page.SelectedTag = null;
            // Cleared and chosen again while licensed, so the selection changes and the filter is
            // applied anew; only the tagged device remains.
            page.SelectedTag = page.Tags.Single(x => x.Id == tag.Id);
            Assert.Equal([tagged], page.FilteredBaseList);
            page.RemoveTagMenuItems.Single(x => x.Header as string == "Car park").Command!.Execute(null);
            // Removing the tag empties the list because the tag filter is still chosen.
            Assert.Empty(page.FilteredBaseList);
        }
        finally
        {
            // The licence session is shared, so it is turned off again for the other tests.
            licence.IsLicensed = false;
        }
    }

    [AvaloniaFact]
    public async Task TheChosenThemeIsSavedWhenTheSettingsPageIsLeftAndAppliedAtTheNextStart()
    {
        var saved = await Get<IApplicationSettingsService>().GetApplicationSettings();
        var (window, pages) = await OpenMainWindow();
        try
        {
            ShowPage(window, pages.Settings);
            await Until(() => pages.Settings.Loaded);

            // Checking Dark alone is expected not to write the file; leaving the page saves the
            // setting.
            pages.Settings.SystemThemeModels.Single(x => x.Name == "Dark").IsChecked = true;
            ShowPage(window, pages.TagList);
            // Polls the settings file itself until the saved theme appears in it.
            await Until(() => File.ReadAllText(Path.Combine(Get<IDefaultDirectory>().AppDirectory, "Settings", "settings.json")).Contains("\"SelectedTheme\":\"Dark\""));
            window.Close();

            // Light is set first so the assertion below proves the start-up job changed the theme.
            Application.Current!.RequestedThemeVariant = ThemeVariant.Light;
            var splash = new SplashScreenViewModel();
            // The private AddStartupJobs is invoked through reflection to fill the splash view
            // model with the start-up jobs without starting the app again.
            typeof(App).GetMethod("AddStartupJobs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(Application.Current, [splash]);
            // The start-up job that reads the settings (the second: after the licence session).
            var job = ((System.Collections.IList)typeof(SplashScreenViewModel)
                .GetField("_jobs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(splash)!)[1]!;
            // Each job exposes a Task property holding a Func<Task>; only this job is run, and it
            // is awaited.
            await ((Func<Task>)job.GetType().GetProperty("Task")!.GetValue(job)!)();
            Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        }
        finally
        {
            window.Close();
            // The theme and settings are reset even if an assertion failed.
            Application.Current!.RequestedThemeVariant = ThemeVariant.Default;
            await Get<IApplicationSettingsService>().SaveApplicationSettings(saved);
        }
    }

    [AvaloniaFact]
    public async Task ChangedMasterPasswordRefusesAShortOneAndUnlocksTheSavedLoginAfterwards()
    {
        var unit = units.Host.Devices[1];
        // The MAC is upper-cased and joined with colons between the two-character chunks
        // ChunkSplitString(2) returns; the same string keys the saved login.
        var mac = string.Join(":", unit.Mac.ToUpperInvariant().ChunkSplitString(2));
        var keys = Get<IKeyCredentialService>();
        // The saved logins and the current derived key are kept to be restored in finally.
        var (saved, key) = (await Get<IDeviceCredentialService>().GetCredentialsAsync(), keys.DerivedKey);
        var device = new DeviceModel(new DiscoveredDevice
        {
            DisplayName = unit.Name, Family = unit.Family, IPAddress = unit.Address.ToString(), Port = unit.Port, MACAddress = mac
        });
        Window? window = null;
        Task? connecting = null;
        try
        {
            await Get<IDeviceCredentialService>().WriteCredentialsAsync(new DeviceCredentialsDto
            {
                Credentials = new() { [mac] = new DeviceCredentialDto { EncryptedUserId = "admin", EncryptedPassword = "gate-2", EncryptedSecurityCode = "222222" } }
            });
            // Encryption is enabled over the login written just before, with the first master
            // password.
            Assert.True(await keys.EnableEncryptionAsync("first-master"));
            (window, var pages) = await OpenMainWindow();

            var changing = Run(pages.Settings.ChangeMasterPasswordCommand);
            var change = (ChangeMasterPasswordViewModel)(await Dialog<ChangeMasterPasswordWindow>()).DataContext!;
            change.CurrentPassword = "first-master";
            change.NewPassword = "short";
            // An 8-character minimum: "short" is refused with this error and the submit stays
            // disabled.
            Assert.Equal(["Password must be at least 8 characters"], change.GetErrors(nameof(change.NewPassword)).Cast<string>());
            Assert.False(change.CanSubmitPassword);
            // The new and confirmed values match, so the submit may run.
            change.NewPassword = change.ConfirmedPassword = "second-master";
            await Run(change.SubmitCommand);
            await changing;
            Assert.True(change.IsComplete);

            // A later run: the master password is asked for at the first log in.
            keys.DerivedKey = null;
            var page = ActivatorUtilities.CreateInstance<DeviceListPage>(Ioc.Default);
            // Not awaited: the connect stops at the master password prompt, which the test answers
            // next.
            connecting = page.Connect([device]);
            var login = (CredentialManagementLoginViewModel)(await Dialog<CredentialManagementLoginWindow>()).DataContext!;
            login.Password = "second-master";
            login.LoginCommand.Execute(null);
            // WaitAsync throws a TimeoutException if the connect does not end within 30 seconds.
            await connecting.WaitAsync(TimeSpan.FromSeconds(30));

            // The new master password unlocked the saved login, so the unit authenticated and is
            // on the connected list.
            Assert.Equal(DeviceStatus.AuthenticatedButNotAccessControlCode, device.DeviceStatus);
            Assert.Contains(device, page.ConnectedDevices);
        }
        finally
        {
            // Closing the window closes the dialogs it owns; a connect left at the prompt then ends.
            window?.Close();
            await EndConnect(connecting, [device]);
            await RestoreLogins(saved, key);
        }
    }

    [AvaloniaFact]
    public async Task UnitsWithEncryptedLoginsConnectedInOneBatchAllUseTheOneMasterPasswordPrompt()
    {
        // Skip(1) takes the second and third units of the host.
        var units2And3 = units.Host.Devices.Skip(1).ToList();
        string Mac(StandInDevice unit) => string.Join(":", unit.Mac.ToUpperInvariant().ChunkSplitString(2));
        var keys = Get<IKeyCredentialService>();
        var (saved, key) = (await Get<IDeviceCredentialService>().GetCredentialsAsync(), keys.DerivedKey);
        // A shown window for the login prompt to open over; closing it in finally also closes a
        // prompt left open.
        var parent = new Window();
        parent.Show();
        var page = ActivatorUtilities.CreateInstance<DeviceListPage>(Ioc.Default);
        var devices = units2And3.Select(x => new DeviceModel(new DiscoveredDevice
        {
            DisplayName = x.Name, Family = x.Family, IPAddress = x.Address.ToString(), Port = x.Port, MACAddress = Mac(x)
        })).ToList();
        Task? connecting = null;
        try
        {
            await Get<IDeviceCredentialService>().WriteCredentialsAsync(new DeviceCredentialsDto
            {
                Credentials = units2And3.ToDictionary(Mac, x => new DeviceCredentialDto { EncryptedUserId = "admin", EncryptedPassword = x.Settings["AP"], EncryptedSecurityCode = x.SecurityCode })
            });
            Assert.True(await keys.EnableEncryptionAsync("first-master"));
            // Clearing the derived key makes the next connect ask for the master password.
            keys.DerivedKey = null;

            connecting = page.Connect(devices);
            var login = (CredentialManagementLoginViewModel)(await Dialog<CredentialManagementLoginWindow>()).DataContext!;
            login.Password = "first-master";
            login.LoginCommand.Execute(null);
            await connecting.WaitAsync(TimeSpan.FromSeconds(30));

            // One password entered once authenticates both units of the batch.
            Assert.Equal([DeviceStatus.AuthenticatedButNotAccessControlCode, DeviceStatus.AuthenticatedButNotAccessControlCode], devices.Select(x => x.DeviceStatus));
            // No prompt is still open after the batch, so the second unit did not ask again.
            Assert.DoesNotContain(Windows.OfType<CredentialManagementLoginWindow>(), x => x.IsVisible);
        }
        finally
        {
            // Closing the window closes the prompt it owns; a connect left there then ends.
            parent.Close();
            await EndConnect(connecting, devices);
            await RestoreLogins(saved, key);
        }
    }

    [AvaloniaFact]
    public async Task UnlicensedTheSettingsPageOffersOnlyTheGlobalProject()
    {
        var project = new ProjectModel { Id = Guid.NewGuid(), Name = "Site B" };
        // A second project is saved and chosen in the settings, so an unlicensed load has one to
        // drop.
        await Get<IProjectService>().WriteSequencedProjects([project]);
        var saved = await Get<IApplicationSettingsService>().GetApplicationSettings();
        var settings = await Get<IApplicationSettingsService>().GetApplicationSettings();
        settings.SelectedProjectId = project.Id.ToString();
        try
        {
            await Get<IApplicationSettingsService>().SaveApplicationSettings(settings);

            var page = Get<SettingsViewModel>();
            await page.LoadAsync();

            // Unlicensed, the list holds only the Global project, and the saved choice of Site B
            // falls back to it.
            Assert.Equal([Get<IProjectService>().GlobalProject], page.Projects);
            Assert.Same(Get<IProjectService>().GlobalProject, page.SelectedProject);
            Assert.Equal("Not Licensed", page.LicenseName);
        }
        finally
        {
            await Get<IApplicationSettingsService>().SaveApplicationSettings(saved);
        }
    }

    [AvaloniaFact]
    public async Task UpdateServiceListsTheVersionsOfALocalFeedNewestFirst()
    {
        var feed = Directory.CreateTempSubdirectory("renneza-feed").FullName;
        // Four assets with three versions: 1.10.0 appears twice, as a full and as a delta package.
        var assets = string.Join(",", new[] { ("1.2.0", "Full"), ("1.10.0", "Full"), ("1.10.0", "Delta"), ("1.9.0", "Full") }
            .Select(x => $$"""{"PackageId":"RenneZa","Version":"{{x.Item1}}","Type":"{{x.Item2}}","FileName":"RenneZa-{{x.Item1}}-{{x.Item2.ToLowerInvariant()}}.nupkg","SHA1":"00","SHA256":"00","Size":1}"""));
        File.WriteAllText(Path.Combine(feed, "releases.linux.json"), $$"""{"Assets":[{{assets}}]}""");
        // The update service reads the feed folder from this variable; it is cleared again in
        // finally.
        Environment.SetEnvironmentVariable("RENNEZA_UPDATE_FEED", feed);
        try
        {
            // What the program does first (Program.Main).
            Velopack.VelopackApp.Build().Run();
            // Expected newest first by version number, so 1.10.0 comes before 1.9.0, and the two
            // 1.10.0 assets give one entry.
            var versions = await new UpdateService().GetAvailableVersionsAsync();
            Assert.Equal(["1.10.0", "1.9.0", "1.2.0"], versions.Select(x => x.Version.ToString()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("RENNEZA_UPDATE_FEED", null);
        }
    }
}
