using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DeviceStandIn;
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
/// One stand-in unit of this file's own (127.0.12.2: K17IP, 18:E8:0F:5A:00:01, factory log in).
/// </summary>
public sealed class OfflineStandInUnit : IDisposable
{
    /// <summary>
    /// A single unit; the restore test uses its MAC and its EE bytes.
    /// </summary>
    public StandInHost Host { get; } = new(1, IPAddress.Parse("127.0.12.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));
    public void Dispose() => Host.Dispose();
}

/// <summary>
/// The offline devices page and its windows, and the restore of the changes kept offline as
/// ConnectedDeviceListViewModel.MigrateOfflineChanges runs it.
/// </summary>
public class OfflineDeviceTests(OfflineStandInUnit unit) : IClassFixture<OfflineStandInUnit>
{
    /// <summary>
    /// The fully qualified name that finds the speaker volume editor and matches the entries in the
    /// offline records.
    /// </summary>
    private const string Volume = "Device.Settings.Speaker.Volume";

    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>
    /// Polls every 25 ms for at most 600 rounds (about 15 s), then asserts, so a timeout is
    /// reported as a failed test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 600 && !condition(); i++)
        {
            await Task.Delay(25);
        }
        Assert.True(condition());
    }

    /// <summary>
    /// Casting to the classic desktop lifetime assumes the headless test app runs with one; any
    /// other lifetime throws InvalidCastException.
    /// </summary>
    private static IEnumerable<Window> Windows => ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows;

    /// <summary>The view model of the dialog a command opened, once it has loaded.</summary>
    private static async Task<T> Dialog<T>() where T : RenneZa.Core.App.ViewModels.ViewModelBase
    {
        // A DataContext of the right type alone is not enough: the wait lasts until the dialog's
        // Loaded is true, so its lists are filled before the test uses them.
        await Until(() => Windows.Any(x => x.IsVisible && x.DataContext is T { Loaded: true }));
        return Windows.Select(x => x.DataContext).OfType<T>().First(x => x.Loaded);
    }

    /// <summary>
    /// Cast to IAsyncRelayCommand to get the command's Task; a plain ICommand would throw
    /// InvalidCastException here.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand command) => ((IAsyncRelayCommand)command).ExecuteAsync(null);

    /// <summary>
    /// The Global project's record folder; the project-specific folders elsewhere in the tests sit
    /// beside it under "Offline Devices".
    /// </summary>
    private static string Folder => Path.Combine(Get<IDefaultDirectory>().AppDirectory, "Offline Devices", "Global");

    /// <summary>
    /// Reads the record named after the id; a missing file throws rather than returning null.
    /// </summary>
    private static OfflineDeviceDto? Record(Guid? id) =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<OfflineDeviceDto>(File.ReadAllText(Path.Combine(Folder, $"{id}.json")));

    [AvaloniaFact]
    public async Task TheOfflinePageCreatesADeviceKeepsAChangedSettingForItAndDeletesIt()
    {
        // A snapshot of the windows already open, so the finally closes only the windows this test
        // opened.
        var open = Windows.ToList();
        var window = App.CreateMainWindow();
        window.Show();
        var page = ((MainWindowViewModel)window.DataContext!).OfflineDeviceList;
        try
        {
            // The page is shown, left and shown again before it is used.
            var tabs = window.GetVisualDescendants().OfType<TabControl>().First();
            // The tab is found by its header text; Single fails if the header is renamed or
            // duplicated.
            tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(x => x.Header as string == "Offline Devices");
            await Until(() => page.Loaded);
            tabs.SelectedIndex = 0;
            Dispatcher.UIThread.RunJobs();
            tabs.SelectedItem = tabs.Items.OfType<TabItem>().Single(x => x.Header as string == "Offline Devices");
            // After the page is shown again, the test waits until the page's DataGrid exists,
            // because the grid is what the selection is made through.
            await Until(() => window.GetVisualDescendants().OfType<OfflineDeviceListView>().SelectMany(x => x.GetVisualDescendants()).OfType<DataGrid>().Any());
            var grid = window.GetVisualDescendants().OfType<OfflineDeviceListView>().Single().GetVisualDescendants().OfType<DataGrid>().Single();

            // Not awaited yet: the command only finishes when its dialog closes, so the dialog is
            // filled in and saved first.
            var creating = Run(page.CreateOfflineDeviceCommand);
            var create = await Dialog<OfflineDeviceViewModel>();
            create.Name = "Back gate";
            // Typed in lower case with dashes; the record is expected to hold the colon-separated,
            // upper-case form.
            create.MacAddress = "18-e8-0f-5a-00-01";
            create.SelectedProduct = create.Products.Single(x => x.FirmwareName == "K17IP");
            await Run(create.SaveCommand);
            await creating;
            await Until(() => page.FilteredBaseList.Any(x => x.DisplayName == "Back gate"));
            var device = page.FilteredBaseList.Single(x => x.DisplayName == "Back gate");
            Assert.Equal(("18:E8:0F:5A:00:01", "K17IP", "K17IP Keypad Entry Phone"), (Record(device.Id)!.MacAddress, Record(device.Id)!.FirmwareName, device.ProductName));

            // The selection is made on the grid and reaches the page's SelectedFilteredBaseList
            // through binding, which is waited for before configuring.
            grid.SelectedItem = device;
            await Until(() => page.SelectedFilteredBaseList.SingleOrDefault() == device);
            var configuring = Run(page.ConfigureDevicesCommand);
            var configuration = await Dialog<OfflineConfigurationViewModel>();
            var volume = configuration.ConfigurationViewModel.GroupedFirmwareParameters.SelectMany(x => x.ParameterViewModels)
                .OfType<IntParameterViewModel>().Single(x => x.Parameter.FullyQualifiedName == Volume);
            // Setting ValueDisplay to 7 and saving must leave exactly one kept change in the
            // record: the volume with the value "7".
            volume.ValueDisplay = "7";
            await Run(configuration.SaveCommand);
            await configuring;
            Assert.Equal([(Volume, "7")], Record(device.Id)!.OfflineDeviceChanges.Select(x => (x.FullyQualifiedName, x.Value)));

            var deleting = Run(page.DeleteDevicesCommand);
            // Delete asks for confirmation first; the dialog's Yes button is found and its command
            // run with its parameter, just as a click would.
            await Until(() => Windows.Any(w => w.GetVisualDescendants().OfType<Button>().Any(b => b.Content as string == "Yes")));
            var yes = Windows.SelectMany(w => w.GetVisualDescendants().OfType<Button>()).First(b => b.Content as string == "Yes");
            yes.Command!.Execute(yes.CommandParameter);
            await deleting;
            Assert.False(File.Exists(Path.Combine(Folder, $"{device.Id}.json")));
            Assert.DoesNotContain(device, page.FilteredBaseList);
        }
        finally
        {
            // Removes any "Back gate" record a failed step left behind, so reruns do not find a
            // duplicate.
            foreach (var left in page.FullBaseList.Where(x => x.DisplayName == "Back gate"))
                File.Delete(Path.Combine(Folder, $"{left.Id}.json"));
            foreach (var opened in Windows.Except(open).ToList())
                opened.Close();
        }
    }

    [AvaloniaFact]
    public async Task AProductsOfflineSettingsHoldItsFirmwaresNewestGroupsAndNoneKeptForAnotherProductCode()
    {
        var service = Get<IDeviceParameterService>();
        var product = (await Get<IProductService>().GetSupportedProductFamilies()).SelectMany(x => x.Products!).First(x => x.FirmwareName == "K17IP");
        // Definitions as a K17IP firmware file may give them (debug mode passes its own): codes from firmware 9.0,
        // SIP from 10.2, VLAN and one time zone parameter for product code 1 only. The product names no code.
        var definitions = await service.GetAllFirmwareInformation();
        // The MK64 definition is rebuilt as a K17IP one: Take removes a group from the single
        // family group list, so that group then exists only in the version-scoped or
        // product-scoped place it is added to.
        var firmware = definitions.Single(x => x.FirmwareName == "MK64");
        var family = firmware.FamilyParameterGroups!.Single();
        FirmwareGroupParameter Take(string name)
        {
            var group = family.ParameterGroups!.Single(x => x.Name == name);
            family.ParameterGroups.Remove(group);
            return group;
        }
        // Renamed so that the definitions match the product's FirmwareName when the offline
        // parameters are looked up.
        firmware.FirmwareName = product.FirmwareName;
        firmware.FamilyParameterGroups!.Add(new FirmwareVersionGroup { FirmwareVersion = new FirmwareVersion { Min = "9.0" }, ParameterGroups = [Take("Device.Codes")] });
        firmware.FamilyParameterGroups.Add(new FirmwareVersionGroup { FirmwareVersion = new FirmwareVersion { Min = "10.2" }, ParameterGroups = [Take("SIP")] });
        firmware.ProductParameterGroups = [new ProductParameterGroup { ProductCodes = [1], ParameterGroups = [Take("VLAN")] }];
        var coded = family.ParameterGroups!.Single(x => x.Name == "Time.Zone").AppParameters[0];
        // Only this one parameter is restricted; the rest of Time.Zone stays for every product
        // code.
        coded.ProductCodes = [1];

        // The rebuilt definitions are passed in directly, so the result depends only on how the
        // firmware versions and product codes are applied.
        var groups = await service.GetOfflineParametersFromProduct(product, definitions);

        // SIP, available from 10.2, must appear, while VLAN and the restricted time zone
        // parameter, both kept for product code 1 only, must not.
        Assert.Contains("SIP", groups.Select(x => x.Name));
        Assert.DoesNotContain("VLAN", groups.Select(x => x.Name));
        Assert.DoesNotContain(coded, groups.SelectMany(x => x.FirmwareParameters));
    }

    [AvaloniaFact]
    public async Task RestoreFromThePageWritesTheChangeKeptForTheUnitsMacInThePagesProjectOnly()
    {
        var offline = Get<IOfflineDeviceService>();
        var projects = Get<IProjectService>();
        var other = new ProjectModel { Id = Guid.NewGuid(), Name = "Other site" };
        // Both projects are written so that the offline service can resolve the other project's
        // sub-directory.
        await projects.WriteSequencedProjects([projects.GlobalProject, other]);
        var records = new List<(OfflineDeviceDto Record, string Folder)>();
        // Two records for the same MAC with different volumes, 3 in the other project and 6 in
        // Global, so the result shows which project's record was applied.
        foreach (var (project, volume) in new[] { (other, "3"), (projects.GlobalProject, "6") })
        {
            var record = new OfflineDeviceDto
            {
                Id = Guid.NewGuid(), Name = "Front gate", MacAddress = "18:E8:0F:5A:00:01", FirmwareName = "K17IP",
                OfflineDeviceChanges = [new DeviceParameterValueChangedDto { FullyQualifiedName = Volume, Value = volume }]
            };
            records.Add((record, offline.GetProjectSubDirectory(project)));
            // The project folder is created before WriteToFile, since the other project's folder
            // does not exist yet.
            Directory.CreateDirectory(Path.Combine(Get<IDefaultDirectory>().AppDirectory, "Offline Devices", records[^1].Folder));
            await offline.WriteToFile(record, $"{record.Id}.json", records[^1].Folder);
        }
        var open = Windows.ToList();
        var window = App.CreateMainWindow();
        window.Show();
        var page = ((MainWindowViewModel)window.DataContext!).ConnectedDeviceList;
        var standIn = unit.Host.Devices[0];
        var model = new DeviceModel(new DiscoveredDevice
        {
            DisplayName = standIn.Name, Family = standIn.Family, IPAddress = standIn.Address.ToString(), Port = standIn.Port,
            MACAddress = string.Join(":", standIn.Mac.ToUpperInvariant().ChunkSplitString(2))
        });
        try
        {
            await Until(() => page.Loaded);
            // Connects through the page, not the service, so the unit joins the page's own list;
            // it retries every 250 ms and fails after 40 attempts.
            for (var attempt = 0; model.DeviceStatus is not DeviceStatus.AuthenticatedButNotAccessControlCode; attempt++)
            {
                Assert.True(attempt < 40);
                await page.Connect([model]);
                await Task.Delay(250);
            }
            await Until(() => page.FilteredBaseList.Contains(model));

            // Cleared first, so MigrateOfflineChanges acts on this unit alone.
            page.SelectedFilteredBaseList.Clear();
            page.SelectedFilteredBaseList.Add(model);
            // Runs the restore from the page and returns the changes its dialog offered. It writes
            // only when there are changes, following the same order as a confirm: write, wait for
            // IsCompleted, UnloadAsync to end the wait for the unit, then a bounded wait. The
            // dialog is then closed, because the page's command only returns once it is closed.
            async Task<List<DeviceParameterValueChangedDto>> Restore()
            {
                var restoring = Run(page.MigrateOfflineChangesCommand);
                await Until(() => Windows.Any(x => x.IsVisible && x.DataContext is AdvancedDeviceProgramParameterViewModel));
                var restore = Windows.Select(x => x.DataContext).OfType<AdvancedDeviceProgramParameterViewModel>().Single();
                var changes = restore.OfflineDeviceListMigrationViewModel.FullBaseList.Single().Changes.ToList();
                if (changes.Count > 0)
                {
                    var writing = Run(restore.WriteCommand);
                    await Until(() => restore.IsCompleted);
                    await restore.DeviceProgramParameterListViewModel!.UnloadAsync();
                    await writing.WaitAsync(TimeSpan.FromSeconds(5));
                }
                Windows.Single(x => x.DataContext == restore).Close();
                await restoring.WaitAsync(TimeSpan.FromSeconds(30));
                return changes;
            }

            // The page's project is Global: its record is written to the unit and cleared, with the
            // unit's values kept; the other project's record is not applied, then or once it is the
            // only one with changes.
            Assert.Equal([(Volume, "6")], (await Restore()).Select(x => (x.FullyQualifiedName, x.Value)));
            // The unit now holds the Global record's volume of 6.
            Assert.Equal(6, standIn.EE[0x2C]);
            // The Global record's kept changes are cleared to null, and the written value moves
            // into OfflineDeviceValues.
            var restored = Newtonsoft.Json.JsonConvert.DeserializeObject<OfflineDeviceDto>(File.ReadAllText(Path.Combine(Folder, $"{records[1].Record.Id}.json")))!;
            Assert.Null(restored.OfflineDeviceChanges);
            Assert.Contains(restored.OfflineDeviceValues, x => x.FullyQualifiedName == Volume && x.Value == "6");
            // A second restore offers no changes at all: the other project's record, now the only
            // one with changes, is still ignored.
            Assert.Empty(await Restore());
            Assert.Equal(6, standIn.EE[0x2C]);
            var untouched = Newtonsoft.Json.JsonConvert.DeserializeObject<OfflineDeviceDto>(File.ReadAllText(
                Path.Combine(Get<IDefaultDirectory>().AppDirectory, "Offline Devices", records[0].Folder, $"{records[0].Record.Id}.json")))!;
            // The other project's record is left exactly as it was written.
            Assert.Equal([(Volume, "3")], untouched.OfflineDeviceChanges.Select(x => (x.FullyQualifiedName, x.Value)));
        }
        finally
        {
            // The page's list is the session's: later tests must not find this unit's MAC connected.
            await Ui.DisconnectAll([model]);
            // Both records and the extra project file are removed, whatever the outcome.
            foreach (var (record, folder) in records)
                await offline.DeleteFile($"{record.Id}.json", folder);
            await projects.DeleteFile(other.FileName);
            foreach (var opened in Windows.Except(open).ToList())
                opened.Close();
        }
    }
}

/// <summary>
/// The offline product choice's firmware download, from the firmware server stand-in.
/// </summary>
public class OfflineFirmwareDownloadTests : IClassFixture<FirmwareServerFixture>
{
    [AvaloniaFact]
    public async Task DownloadFirmwareKeepsTheProductsNewestUnitFirmwareInTheLocalIndex()
    {
        var firmware = Ioc.Default.GetRequiredService<IDeviceFirmwareService>();
        // Deleting the local firmware file first means the check below can only pass after a fresh
        // download from the server fixture.
        File.Delete(Path.Combine(Ioc.Default.GetRequiredService<IDefaultDirectory>().AppDirectory, firmware.DirectoryPath, "PIC-K17IP-2.20"));
        var selection = Ioc.Default.GetRequiredService<OfflineConfigurationSelectionViewModel>();
        await selection.LoadAsync();
        selection.SelectedProduct = selection.AvailableProducts.Single(x => x.FirmwareName == "K17IP");

        await ((IAsyncRelayCommand)selection.DownloadFirmwareCommand).ExecuteAsync(null);

        // The offline index must list K17IP at version 2.20 after the download.
        Assert.Contains((await firmware.GetOfflineFirmwareIndex()).FirmwareInformations, x => (x.Name, x.Version) == ("K17IP", "2.20"));
    }
}
