/*
 * Drives the entry-code screens against three StandInHost units, connected through
 * IGenericDeviceCommunicationService, and checks what their flash holds afterwards. Each test
 * first clears the unit's flash and the offline records. It then writes any starting codes in
 * 13-byte slots, connects, and loads the devices through the load window's view model into the
 * list window's view model. Edits go through the view models or through dialogs found among the
 * desktop's open windows. Writes are checked by decoding the flash again with
 * Mk64CommunicationService, and every test lets its links go in finally because all tests of the
 * class share the units.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using DeviceStandIn;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Tests;

/// <summary>
/// Three stand-in units of their own (127.0.16.x); units 1 and 3 are K17IP, the ones with entry codes,
/// and both take the factory credentials the program logs in with.
/// </summary>
public sealed class EntryCodeUnits : IDisposable
{
    /// <summary>
    /// Index 2, the third unit, gets its firmware name and security code before Initialize runs
    /// with the user name and password.
    /// </summary>
    public EntryCodeUnits()
    {
        (Host.Devices[2].FirmwareName, Host.Devices[2].SecurityCode) = ("K17IP", "845464");
        Host.Devices[2].Initialize("user", "password");
    }

    public StandInHost Host { get; } = new(3, IPAddress.Parse("127.0.16.2"), 0, new IPEndPoint(IPAddress.Loopback, 0));
    public void Dispose() => Host.Dispose();
}

public class EntryCodeTests(EntryCodeUnits units) : IClassFixture<EntryCodeUnits>
{
    /// <summary>
    /// GetRequiredService throws when the type is not registered rather than returning null.
    /// </summary>
    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    /// <summary>Momentary on relay 1, key only, keyless 1204, Monday to Friday 08:00-17:00, as §3.11 lays it out.</summary>
    private static readonly byte[] WeekdayCode = [0x89, 0x12, 0xA4, 0x00, 0, 0, 0, 0x3E, 0xE0, 0x01, 0xFC, 0x03, 0];

    private StandInDevice StandIn(int index) => units.Host.Devices[index];

    /// <summary>The links this test opened (or tried to), let go in its finally.</summary>
    private readonly List<DeviceModel> _connected = [];

    /// <summary>
    /// Deletes the offline records that earlier tests' connections left: the tenant names of a unit's
    /// codes and phone entries are kept in the records of its MAC.
    /// </summary>
    internal static void DeleteOfflineRecords()
    {
        // CreateDirectory returns the folder whether or not it exists, so the enumeration works on
        // a first run; every .json under it, subfolders included, is removed.
        foreach (var file in Directory.CreateDirectory(Path.Combine(Get<IDefaultDirectory>().AppDirectory, "Offline Devices")).EnumerateFiles("*.json", SearchOption.AllDirectories))
            file.Delete();
    }

    /// <summary>Connects the stand-in unit (the last test's link let go first), its flash holding only the given codes.</summary>
    private async Task<DeviceEntryCodeModel> ConnectAsync(int index, params byte[][] codes)
    {
        // Runs before each connect, because records left under a MAC would otherwise carry earlier
        // tenant names into the loaded codes and break comparisons that expect an empty
        // TenantName.
        DeleteOfflineRecords();
        var standIn = StandIn(index);
        // The clear leaves no codes of an earlier test behind; every slot not written below stays
        // zero.
        Array.Clear(standIn.Flash);
        // Each code takes 13 bytes, so code i starts at offset i × 13: two codes fill bytes 0-12
        // and 13-25.
        for (var i = 0; i < codes.Length; i++) codes[i].CopyTo(standIn.Flash, i * 13);
        var model = new DeviceModel(new DiscoveredDevice
        {
            DisplayName = standIn.Name, Family = standIn.Family, IPAddress = standIn.Address.ToString(), Port = standIn.Port,
            MACAddress = string.Join(":", standIn.Mac.ToUpperInvariant().ChunkSplitString(2))
        });
        _connected.Add(model);
        // Connect is retried until it reports AuthenticatedButNotAccessControlCode; the assertion
        // fails on the 21st failed try, after 20 waits of 250 ms (about 5 seconds), and reports
        // the last status.
        for (var attempt = 0; await Get<IGenericDeviceCommunicationService>().Connect(model) is var status && status != DeviceStatus.AuthenticatedButNotAccessControlCode; attempt++)
        {
            Assert.True(attempt < 20, $"the unit did not take the link: {status}");
            await Task.Delay(250);
        }
        return new DeviceEntryCodeModel { DeviceModel = model, IsRelay1Enabled = true };
    }

    private async Task DisconnectAsync()
    {
        // Every model is disconnected, also one whose connect never succeeded.
        foreach (var model in _connected) await Get<IGenericDeviceCommunicationService>().Disconnect(model);
    }

    /// <summary>Loads the devices through the load window's view model, then gives the list window's view model.</summary>
    private static async Task<EntryCodeListDatabaseViewModel> LoadAsync(params DeviceEntryCodeModel[] devices)
    {
        var load = Get<DeviceLoadListEntryCodeViewModel>();
        load.SetupSession(devices.ToList());
        // The load has at most 60 seconds; WaitAsync throws a TimeoutException past that, and
        // Loaded must be true afterwards.
        await load.LoadAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(load.Loaded);
        var list = Get<EntryCodeListDatabaseViewModel>();
        // The list gets the same DeviceEntryCodeModel objects the load filled, so it sees their
        // codes without another read.
        list.FullBaseList.AddRange(devices);
        await list.LoadAsync();
        return list;
    }

    /// <summary>The codes as the unit's flash holds them now.</summary>
    private List<EntryCode> Flash(int index) =>
        Get<Mk64CommunicationService>().ConvertFlashBlocksToEntryCodes([StandIn(index).Flash[..13000]]);

    /// <summary>
    /// Tests that show the add dialog or a confirmation open this window first and close it in
    /// finally; tests that drive only view models skip it.
    /// </summary>
    internal static Window Host()
    {
        var window = new Window();
        PickedFiles.Use(window);
        window.Show();
        return window;
    }

    /// <summary>
    /// Polls the desktop lifetime's windows up to 200 times, 25 ms apart with UI jobs run between
    /// (about 5 seconds), then throws a TimeoutException naming the window type.
    /// </summary>
    internal static async Task<T> Shown<T>(Func<T, bool>? which = null) where T : Window
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        for (var i = 0; i < 200; i++)
        {
            // With no filter, which?.Invoke gives null and null != false holds, so the first
            // visible window of the type is taken.
            if (desktop.Windows.OfType<T>().FirstOrDefault(x => x.IsVisible && which?.Invoke(x) != false) is { } window) return window;
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        throw new TimeoutException(typeof(T).Name);
    }

    /// <summary>Adds a code through the add window of the device's view: the dialog's view model filled in, then its Add.</summary>
    private static async Task<EntryCode> AddAsync(EntryCodeDatabaseViewModel codes, Action<AddEntryCodeViewModel> fill)
    {
        // Started without await, because the command finishes only once the dialog it opens has
        // been dealt with.
        var adding = codes.AddEntryCodeCommand.ExecuteAsync(null);
        var dialog = (AddEntryCodeViewModel)(await Shown<AddEntryCodeWindow>()).DataContext!;
        fill(dialog);
        // Running the UI jobs lets the filled-in values pass through the dialog's validation
        // before HasErrors is read.
        Dispatcher.UIThread.RunJobs();
        Assert.False(dialog.HasErrors);
        dialog.AddEntryCodeCommand.Execute(null);
        await adding;
        // The dialog's values as an EntryCode, the form later compared with what the flash decodes
        // to.
        return dialog.ToDto();
    }

    [AvaloniaFact]
    public async Task TheCodesOfTwoDevicesLoadAsTheirFlashHoldsThem()
    {
        try
        {
            // The tuple parts run left to right, so the units connect one after the other: index 0
            // with an empty flash, index 2 holding WeekdayCode.
            var (first, second) = (await ConnectAsync(0), await ConnectAsync(2, WeekdayCode));
            var list = await LoadAsync(first, second);

            // Both devices show all 1000 slots, empty ones included.
            Assert.Equal([1000, 1000], list.FullBaseList.Select(x => x.EntryCodes.Count));
            Assert.All(first.EntryCodes, x => Assert.True(x.IsEmpty));
            // ToModel gives an EntryCode record, which is compared by value with the expected
            // fields.
            Assert.Equal(new EntryCode(EntryCodeRelayFunction.Momentary, true, false, false, EntryCodeEntryType.KeyOnly, "1204", "0", "0",
                false, true, true, true, true, true, false, TimeSpan.FromHours(8), TimeSpan.FromHours(17), ""), second.EntryCodes[0].ToModel());
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task AddedKeylessAndCardCodesAreWrittenAndReadBackFromFlash()
    {
        var host = Host();
        try
        {
            var device = await ConnectAsync(0, WeekdayCode);
            var list = await LoadAsync(device);
            var codes = list.SelectedDeviceViewModel!;

            var keyless = await AddAsync(codes, x =>
            {
                x.EntryType = x.EntryTypeOptions.Single(o => o.Model == EntryCodeEntryType.KeyOnly);
                x.RelayFunction = x.EntryRelayFunctions.Single(o => o.Model == EntryCodeRelayFunction.Latch);
                x.KeylessCode = "907150";
                x.Days[2].Enabled = x.Days[4].Enabled = true;
                (x.StartTime, x.EndTime) = (new TimeSpan(6, 30, 0), new TimeSpan(21, 45, 0));
            });
            var card = await AddAsync(codes, x =>
            {
                x.EntryType = x.EntryTypeOptions.Single(o => o.Model == EntryCodeEntryType.CardOnly);
                x.RelayFunction = x.EntryRelayFunctions.Single(o => o.Model == EntryCodeRelayFunction.Momentary);
                (x.CardNumber, x.FacilityCode, x.IsRelay2Enabled, x.IsOneTime) = ("40001", "18", true, true);
                x.Days[0].Enabled = true;
                (x.StartTime, x.EndTime) = (new TimeSpan(0, 1, 0), new TimeSpan(23, 59, 0));
            });
            // One write sends the changes of every loaded device; if WriteProgress is not
            // complete, its ErrorMessage is shown.
            await list.WriteEntryCodesCommand.ExecuteAsync(null);

            Assert.True(list.WriteProgress!.IsComplete, list.WriteProgress.ErrorMessage);
            // Codes 2 and 3 (the first empty ones); the tenant name is kept offline only.
            Assert.Equal([WeekdayCode, [0x8C, 0x9A, 0x71, 0x5A, 0, 0, 0, 0x14, 0x86, 0x01, 0x19, 0x05, 0]],
                [StandIn(0).Flash[..13], StandIn(0).Flash[13..26]]);
            // Skip(1).Take(2) picks slots 2 and 3, and the with expression blanks TenantName on
            // the decoded codes before the comparison.
            Assert.Equal([keyless, card], Flash(0).Skip(1).Take(2).Select(x => x with { TenantName = "" }));
            // Once written, the second code in the device's list has no memory changes left.
            Assert.False(codes.FullBaseList[1].IsAnyMemoryChanges);
        }
        finally { await DisconnectAsync(); host.Close(); }
    }

    [AvaloniaFact]
    public async Task CodesExportedFromOneDeviceImportIntoTheOther()
    {
        var host = Host();
        var card = new byte[] { 0x49, 0, 0, 0, 0x12, 0x34, 0x05, 0x7F, 0, 0, 0xA0, 0x05, 0 };
        // Save and Open name the same file in a new temp folder, so the import reads the CSV the
        // export wrote.
        PickedFiles.Save = PickedFiles.Open = Path.Combine(Directory.CreateTempSubdirectory().FullName, "codes.csv");
        try
        {
            var (first, second) = (await ConnectAsync(0, WeekdayCode, card), await ConnectAsync(2));
            var list = await LoadAsync(first, second);
            await list.SelectedDeviceViewModel!.ExportEntryCodesCommand.ExecuteAsync(null);
            // Selecting the second device switches SelectedDeviceViewModel, so the import goes to
            // it.
            list.SelectedDevice = second;
            await list.SelectedDeviceViewModel!.ImportEntryCodesCommand.ExecuteAsync(null);
            await list.WriteEntryCodesCommand.ExecuteAsync(null);

            // The file has one line more than the device's 1000 codes.
            Assert.Equal(1001, File.ReadLines(PickedFiles.Open).Count());
            // Bytes 0-25, slots 1 and 2, match exactly between the two units.
            Assert.Equal(StandIn(0).Flash[..26], StandIn(2).Flash[..26]);
            // Every slot from the third on stays empty on the receiving unit.
            Assert.All(Flash(2).Skip(2), x => Assert.True(x.IsEmpty()));
        }
        finally { await DisconnectAsync(); host.Close(); }
    }

    [AvaloniaFact]
    public async Task SelectedCodesAreAddedToTheCheckedDevices()
    {
        try
        {
            var (first, second) = (await ConnectAsync(0, WeekdayCode), await ConnectAsync(2, WeekdayCode));
            var list = await LoadAsync(first, second);
            // The code selected in the first device's view goes to every checked device; only the
            // second is checked here.
            list.SelectedDeviceViewModel!.SelectedFilteredBaseList.Add(first.EntryCodes[0]);
            second.IsChecked = true;

            list.AddToSelectedDevicesCommand.Execute(null);

            // The next empty entry code of the checked device takes it.
            Assert.Equal(first.EntryCodes[0].ToModel(), second.EntryCodes[1].ToModel());
            // Slot 1 of the second device already held WeekdayCode, nothing lands past slot 2, and
            // the device counts as unsaved until written.
            Assert.True(second.EntryCodes.Skip(2).All(x => x.IsEmpty) && second.HasUnsavedChanges);
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task AfterAWriteRefusedForOneDeviceBothAreWrittenOnceItsCodeIsCorrected()
    {
        try
        {
            var (first, second) = (await ConnectAsync(0, WeekdayCode), await ConnectAsync(2, WeekdayCode));
            var list = await LoadAsync(first, second);
            var code = first.EntryCodes[0].ToModel();
            // Both devices get a changed second slot, so both have something to write.
            first.EntryCodes[1].CopyFrom(code with { KeylessCode = "4321" });
            // An imported keyless code with a '#', which the conversion to the unit's bytes refuses.
            second.EntryCodes[1].CopyFrom(code with { KeylessCode = "12#4" });
            await list.WriteEntryCodesCommand.ExecuteAsync(null);
            // Unit 1's new code in slot 2 was not written either, although only the other device's
            // code was refused.
            Assert.True(Flash(0)[1].IsEmpty());

            second.EntryCodes[1].CopyFrom(code with { KeylessCode = "1244" });
            // With the code corrected, the write runs again within 60 seconds.
            await list.WriteEntryCodesCommand.ExecuteAsync(null).WaitAsync(TimeSpan.FromSeconds(60));

            Assert.True(list.WriteProgress!.IsComplete, list.WriteProgress.ErrorMessage);
            Assert.Equal([code with { KeylessCode = "4321" }, code with { KeylessCode = "1244" }], [Flash(0)[1], Flash(2)[1]]);
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public void LettersInTheKeylessDigitsAreRefusedWithTheCodesMessage()
    {
        // The window and the dialog come from the container; the window gets the dialog as
        // DataContext and the KeyOnly entry type in one assignment, before Show.
        var window = Get<AddEntryCodeWindow>();
        var dialog = Get<AddEntryCodeViewModel>();
        (window.DataContext, dialog.EntryType) = (dialog, dialog.EntryTypeOptions.Single(o => o.Model == EntryCodeEntryType.KeyOnly));
        window.Show();
        // Declared outside the try so the box can still be read after finally closes the window.
        TextBox box;
        try
        {
            box = window.GetLogicalDescendants().OfType<TextBox>().Single(x => x.PlaceholderText == "Keyless code");

            box.Focus();
            // Typing "12a4" leaves "124" in both the box and the view model: the letter is dropped
            // and the digits keep their order.
            window.KeyTextInput("12a4");
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(("124", "124"), (dialog.KeylessCode, box.Text));

            box.Clear();
            // Only letters after clearing leave both empty, which with KeyOnly selected raises the
            // missing-code error.
            window.KeyTextInput("abc");
            Dispatcher.UIThread.RunJobs();
        }
        finally { window.Close(); }

        Assert.Equal(("", ""), (dialog.KeylessCode, box.Text));
        // The missing-code message is the only error on KeylessCode; there is none about letters.
        Assert.Equal(["Key Only Entry Type selected with no Keyless Code entered"], dialog.GetErrors(nameof(dialog.KeylessCode)).Cast<string>());
    }

    [AvaloniaFact]
    public void AnEntryTypeWithNoRelayFunctionCannotBeAdded()
    {
        var window = Get<AddEntryCodeWindow>();
        var dialog = Get<AddEntryCodeViewModel>();
        window.DataContext = dialog;
        window.Show();
        try
        {
            (dialog.EntryType, dialog.KeylessCode, dialog.IsRelay1Enabled) = (dialog.EntryTypeOptions.Single(o => o.Model == EntryCodeEntryType.KeyOnly), "1204", true);
            Dispatcher.UIThread.RunJobs();

            // The Add button, found by its caption, stays disabled while the error stands.
            Assert.False(window.GetLogicalDescendants().OfType<Button>().Single(x => x.Content as string == "Add").IsEnabled);
            Assert.Equal(["Database Entry with no relay action selected"], dialog.GetErrors(nameof(dialog.RelayFunction)).Cast<string>());
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task RevertRestoresTheLoadedCodes()
    {
        var host = Host();
        try
        {
            var device = await ConnectAsync(0, WeekdayCode);
            var codes = (await LoadAsync(device)).SelectedDeviceViewModel!;
            // A snapshot of every code as a record, taken before any edit.
            var loaded = device.EntryCodes.Select(x => x.ToModel()).ToList();
            // Two kinds of change: a schedule day toggled in place on slot 1, and a whole code
            // copied into slot 2 with a new keyless code and tenant name.
            device.EntryCodes[0].ScheduleDays[0].Enabled = true;
            device.EntryCodes[1].CopyFrom(loaded[0] with { KeylessCode = "55", TenantName = "Flat 2" });

            // Revert waits for a confirmation; Shown takes the visible window that is not the
            // host, and its Yes button's command is run directly.
            var reverting = codes.RevertChangesCommand.ExecuteAsync(null);
            var yes = (await Shown<Window>(w => w != host)).GetLogicalDescendants().OfType<Button>().Single(x => x.Content as string == "Yes");
            yes.Command!.Execute(yes.CommandParameter);
            await reverting;

            // Every code equals its snapshot again, tenant name included.
            Assert.Equal(loaded, device.EntryCodes.Select(x => x.ToModel()));
        }
        finally { await DisconnectAsync(); host.Close(); }
    }
}
