using System.Net;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using DeviceStandIn;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.App.ViewModels;
using RenneZa.Device.App.Views;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Tests;

/// <summary>
/// Three stand-in units of their own (127.0.16.10-12), all K17IP with the factory credentials: units 1 and 3
/// (product code 1) have 251 phone entries and custom dial codes, unit 2 (product code 2) the 12 keypad entries.
/// </summary>
public sealed class PhoneNumberUnits : IDisposable
{
    /// <summary>
    /// Runs after the Host initializer below, because C# property initializers run before the
    /// constructor body. Units 1 and 2 get the code and credentials, unit 1 becomes K17IP with
    /// product code 2 and unit 2 becomes K17IP; unit 0 stays as the host builds it.
    /// </summary>
    public PhoneNumberUnits()
    {
        foreach (var unit in Host.Devices.Skip(1))
        {
            unit.SecurityCode = "845464";
            unit.Initialize("user", "password");
        }
        (Host.Devices[1].FirmwareName, Host.Devices[1].ProductCode) = ("K17IP", 2);
        Host.Devices[2].FirmwareName = "K17IP";
    }

    public StandInHost Host { get; } = new(3, IPAddress.Parse("127.0.16.10"), 0, new IPEndPoint(IPAddress.Loopback, 0));
    public void Dispose() => Host.Dispose();
}

public class PhoneNumberTests(PhoneNumberUnits units) : IClassFixture<PhoneNumberUnits>
{
    private static T Get<T>() where T : class => Ioc.Default.GetRequiredService<T>();

    private StandInDevice StandIn(int index) => units.Host.Devices[index];

    /// <summary>The links this test opened (or tried to), let go in its finally.</summary>
    private readonly List<DeviceModel> _connected = [];

    /// <summary>Connects the unit, its phone book holding only the given entries (primary, roll-over, dial code or null).</summary>
    private async Task<DevicePhoneEntryModel> ConnectAsync(int index, params (int Entry, string Primary, string RollOver, int? DialCode)[] entries)
    {
        // Existing offline records are removed first, before any unit is connected.
        EntryCodeTests.DeleteOfflineRecords();
        var standIn = StandIn(index);
        // Zeroes 251 entries of 40 bytes from offset 20000 (bytes 20000 to 30039), which reads
        // back as an empty phone book.
        Array.Clear(standIn.Flash, 20000, 251 * 40);
        // The dial-code table is 1000 bytes at 16384, and 0xFF in a slot means no entry, which is
        // why the checks filter out 0xFF.
        Array.Fill(standIn.Flash, (byte)0xFF, 16384, 1000);
        foreach (var (entry, primary, rollOver, dialCode) in entries)
        {
            // The primary number starts at 20000 + entry × 40 and the roll-over number 20 bytes
            // later; entry 2, for example, uses 20080 and 20100.
            Encoding.ASCII.GetBytes(primary).CopyTo(standIn.Flash, 20000 + entry * 40);
            Encoding.ASCII.GetBytes(rollOver).CopyTo(standIn.Flash, 20020 + entry * 40);
            // The table's byte at the code's offset holds the entry index: code 9 for entry 2 sets
            // Flash[16393] to 2.
            if (dialCode is { } code) standIn.Flash[16384 + code] = (byte)entry;
        }
        var model = new DeviceModel(new DiscoveredDevice
        {
            DisplayName = standIn.Name, Family = standIn.Family, IPAddress = standIn.Address.ToString(), Port = standIn.Port,
            MACAddress = string.Join(":", standIn.Mac.ToUpperInvariant().ChunkSplitString(2))
        });
        _connected.Add(model);
        // The pattern `is var status` keeps the last status for the message; at most 21 connects
        // 250 ms apart are made.
        for (var attempt = 0; await Get<IGenericDeviceCommunicationService>().Connect(model) is var status && status != DeviceStatus.AuthenticatedButNotAccessControlCode; attempt++)
        {
            Assert.True(attempt < 20, $"the unit did not take the link: {status}");
            await Task.Delay(250);
        }
        return new DevicePhoneEntryModel { DeviceModel = model };
    }

    private async Task DisconnectAsync()
    {
        foreach (var model in _connected) await Get<IGenericDeviceCommunicationService>().Disconnect(model);
    }

    /// <summary>Loads the devices through the load window's view model, then gives the list window's view model.</summary>
    private static async Task<PhoneNumberListDatabaseViewModel> LoadAsync(params DevicePhoneEntryModel[] devices)
    {
        // The load view model reads the units within 60 s; the list view model is then given the
        // same entries, which already hold what was loaded.
        var load = Get<DeviceLoadListPhoneNumberViewModel>();
        load.SetupSession(devices.ToList());
        await load.LoadAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(load.Loaded);
        var list = Get<PhoneNumberListDatabaseViewModel>();
        list.FullBaseList.AddRange(devices);
        await list.LoadAsync();
        return list;
    }

    /// <summary>The phone book and the dial-code table as the unit's flash holds them now.</summary>
    private (List<PhoneEntry> Entries, byte[] DialCodes) Flash(int index) =>
        (Get<Mk64CommunicationService>().ConvertFlashBlocksToPhoneEntries([StandIn(index).Flash[20000..(20000 + 251 * 40)]]),
            StandIn(index).Flash[16384..17384]);

    [AvaloniaFact]
    public async Task TwoPhoneBooksLoadAsTheirFlashHoldsThem()
    {
        try
        {
            // Unit 0 (default product code) and unit 1 (product code 2) are loaded together to
            // compare the two book layouts.
            var (first, second) = (await ConnectAsync(0, (0, "5551234", "5559876", 7)), await ConnectAsync(1, (3, "0800", "", null)));
            await LoadAsync(first, second);

            Assert.Equal(251, first.PhoneEntries.Count);
            Assert.Equal(("0", "5551234", "5559876", "7"), (first.PhoneEntries[0].Index, first.PhoneEntries[0].PrimaryPhoneNumber,
                first.PhoneEntries[0].RollOverPhoneNumber, first.PhoneEntries[0].SpeedDial));
            Assert.All(first.PhoneEntries.Skip(1), x => Assert.True(x.IsEmptyRow));
            // The product code 2 unit shows 12 rows labelled like a keypad, so flash entry 3 is
            // the row labelled "4".
            Assert.Equal(["1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "*", "#"], second.PhoneEntries.Select(x => x.Index));
            Assert.Equal("0800", second.PhoneEntries[3].PrimaryPhoneNumber);
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task AnAddedEntryIsWrittenAndReadBackWithItsNeighboursUnchanged()
    {
        // A host window for the dialogs; it is closed in finally.
        var host = EntryCodeTests.Host();
        try
        {
            var device = await ConnectAsync(0, (0, "5551234", "5559876", 7), (2, "5550002", "", 9));
            var list = await LoadAsync(device);
            var book = list.SelectedDeviceViewModel!;
            await book.LoadAsync();

            var adding = ((IAsyncRelayCommand)book.AddPhoneNumberCommand).ExecuteAsync(null);
            // The add dialog is found once shown; the edits are applied with RunJobs before Add,
            // so its checks have already run.
            var dialog = (AddPhoneNumberViewModel)(await EntryCodeTests.Shown<AddPhoneNumberWindow>()).DataContext!;
            (dialog.TenantName, dialog.PrimaryPhoneNumber, dialog.RollOverPhoneNumber, dialog.SpeedDial) = ("Flat 1", "0312345678", "0398765432", "42");
            Dispatcher.UIThread.RunJobs();
            dialog.AddPhoneNumberCommand.Execute(null);
            await adding;
            await list.WritePhoneNumbersCommand.ExecuteAsync(null);

            Assert.True(list.WriteProgress!.IsComplete, list.WriteProgress.ErrorMessage);
            var (entries, dialCodes) = Flash(0);
            // Entries 0 and 2 were taken, so the new number lands in the first free row, 1, and
            // its neighbours keep their bytes.
            Assert.Equal([new("5551234", "5559876"), new("0312345678", "0398765432"), new PhoneEntry("5550002", "")], entries.Take(3));
            Assert.All(entries.Skip(3), x => Assert.Equal(new PhoneEntry("", ""), x));
            // Each (code, entry) pair is a non-0xFF table slot: 7→0 and 9→2 stay, and the new code
            // 42 points to entry 1.
            Assert.Equal([(7, 0), (9, 2), (42, 1)], dialCodes.Select((entry, code) => (code, (int)entry)).Where(x => x.Item2 != 0xFF));
            // A successful write clears the row's changed flag.
            Assert.False(book.FullBaseList[1].IsMemoryChanged);
        }
        finally { await DisconnectAsync(); host.Close(); }
    }

    [AvaloniaFact]
    public async Task AnExportedPhoneBookImportsIntoTheOtherDeviceWithItsDialCodes()
    {
        var host = EntryCodeTests.Host();
        // Export and import use the same file.
        PickedFiles.Save = PickedFiles.Open = Path.Combine(Directory.CreateTempSubdirectory().FullName, "phones.csv");
        try
        {
            // Unit 2 is product code 1 like unit 0, but its book is empty, so it has room for
            // every exported row.
            var (first, second) = (await ConnectAsync(0, (0, "5551234", "5559876", 7), (2, "5550002", "", 9)), await ConnectAsync(2));
            var list = await LoadAsync(first, second);
            await list.SelectedDeviceViewModel!.LoadAsync();
            await ((IAsyncRelayCommand)list.SelectedDeviceViewModel.ExportPhoneNumberCommand).ExecuteAsync(null);
            list.SelectedDevice = second;
            await list.SelectedDeviceViewModel!.LoadAsync();
            await ((IAsyncRelayCommand)list.SelectedDeviceViewModel.ImportPhoneNumbersCommand).ExecuteAsync(null);
            await list.WritePhoneNumbersCommand.ExecuteAsync(null);

            Assert.Equal("TenantName,PrimaryPhoneNumber,RolloverPhoneNumber,DialCode", File.ReadLines(PickedFiles.Open).First());
            // Imported entries fill the empty rows in order.
            var (entries, dialCodes) = Flash(2);
            // Exported entries 0 and 2 fill rows 0 and 1, and dial code 9 now points to entry 1
            // instead of 2.
            Assert.Equal([new("5551234", "5559876"), new PhoneEntry("5550002", "")], entries.Take(2));
            Assert.Equal([(7, 0), (9, 1)], dialCodes.Select((entry, code) => (code, (int)entry)).Where(x => x.Item2 != 0xFF));
        }
        finally { await DisconnectAsync(); host.Close(); }
    }

    [AvaloniaFact]
    public async Task AnOverwritingImportCancelledAtTheTrimPromptKeepsTheExistingEntries()
    {
        var host = EntryCodeTests.Host();
        PickedFiles.Open = Path.Combine(Directory.CreateTempSubdirectory().FullName, "phones.csv");
        // One entry more than the unit's 251 rows.
        File.WriteAllLines(PickedFiles.Open, ["TenantName,PrimaryPhoneNumber,RolloverPhoneNumber,DialCode", .. Enumerable.Range(0, 252).Select(i => $",555{i:D4},,")]);
        try
        {
            var book = (await LoadAsync(await ConnectAsync(0, (0, "5551234", "5559876", 7)))).SelectedDeviceViewModel!;
            await book.LoadAsync();

            var importing = ((IAsyncRelayCommand)book.ImportPhoneNumbersCommand).ExecuteAsync(null);
            // The first prompt, overwrite, is answered Yes; the second, about trimming, is
            // answered No, which cancels the import.
            var overwrite = await EntryCodeTests.Shown<Window>(w => w != host);
            var yes = overwrite.GetLogicalDescendants().OfType<Button>().Single(x => x.Content as string == "Yes");
            yes.Command!.Execute(yes.CommandParameter);
            var no = (await EntryCodeTests.Shown<Window>(w => w != host && w != overwrite)).GetLogicalDescendants().OfType<Button>().Single(x => x.Content as string == "No");
            no.Command!.Execute(no.CommandParameter);
            await importing;

            Assert.Equal(("5551234", "5559876", "7"), (book.FullBaseList[0].PrimaryPhoneNumber, book.FullBaseList[0].RollOverPhoneNumber, book.FullBaseList[0].SpeedDial));
            // After the cancel, row 0 is intact and every other row is still empty.
            Assert.All(book.FullBaseList.Skip(1), x => Assert.True(x.IsEmptyRow));
        }
        finally { await DisconnectAsync(); host.Close(); }
    }

    [AvaloniaFact]
    public async Task WithoutDialCodesAnExportedEntryImportsBackByItsIndex()
    {
        var host = EntryCodeTests.Host();
        PickedFiles.Save = PickedFiles.Open = Path.Combine(Directory.CreateTempSubdirectory().FullName, "keys.csv");
        try
        {
            // Unit 1 is the keypad unit without dial codes, so its CSV uses an Index column in
            // place of DialCode.
            var device = await ConnectAsync(1, (3, "0800", "0900", null));
            var book = (await LoadAsync(device)).SelectedDeviceViewModel!;
            await book.LoadAsync();
            await ((IAsyncRelayCommand)book.ExportPhoneNumberCommand).ExecuteAsync(null);
            book.FullBaseList[3].Clear();
            await ((IAsyncRelayCommand)book.ImportPhoneNumbersCommand).ExecuteAsync(null);

            // Row 3 is exported with its label "4", and the import matches that label to put the
            // numbers back in row 3.
            Assert.Equal(["Index,TenantName,PrimaryPhoneNumber,RolloverPhoneNumber", "4,,0800,0900"], File.ReadLines(PickedFiles.Open));
            Assert.Equal(("0800", "0900"), (book.FullBaseList[3].PrimaryPhoneNumber, book.FullBaseList[3].RollOverPhoneNumber));
        }
        finally { await DisconnectAsync(); host.Close(); }
    }

    [AvaloniaFact]
    public async Task AddingATargetDeviceCopiesThePhoneBookAndRemovingItRestoresItsOwn()
    {
        // Compares only the numbers and speed dial, not the row identity.
        static (string, string, string) Numbers(PhoneEntryModel x) => (x.PrimaryPhoneNumber, x.RollOverPhoneNumber, x.SpeedDial);
        try
        {
            var (first, second) = (await ConnectAsync(0, (0, "5551234", "5559876", 7)), await ConnectAsync(2, (5, "5550005", "", null)));
            var book = (await LoadAsync(first, second)).SelectedDeviceViewModel!;

            book.SelectedTargetDevice = second;
            book.AddTargetDeviceCommand.Execute(null);
            // Adding the second unit as a target copies the first unit's whole book over its
            // entries.
            Assert.Equal(first.PhoneEntries.Select(Numbers), second.PhoneEntries.Select(Numbers));

            book.RemoveTargetDeviceCommand.Execute(null);
            // Removing the target puts back its own entry 5 and leaves row 0 empty again.
            Assert.Equal(("5550005", "", ""), Numbers(second.PhoneEntries[5]));
            Assert.True(second.PhoneEntries[0].IsEmptyRow);
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task ANegativeSpeedDialIsDroppedAndItsNumberStillWritten()
    {
        try
        {
            var device = await ConnectAsync(0, (0, "5551234", "5559876", 7));
            var list = await LoadAsync(device);
            (device.PhoneEntries[2].PrimaryPhoneNumber, device.PhoneEntries[2].SpeedDial) = ("5550002", "-1");

            await list.WritePhoneNumbersCommand.ExecuteAsync(null);

            Assert.True(list.WriteProgress is { IsComplete: true }, list.WriteProgress?.ErrorMessage);
            var (entries, dialCodes) = Flash(0);
            Assert.Equal(new PhoneEntry("5550002", ""), entries[2]);
            // The number is stored in entry 2, but the table keeps only the 7→0 pair.
            Assert.Equal([(7, 0)], dialCodes.Select((entry, code) => (code, (int)entry)).Where(x => x.Item2 != 0xFF));
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public async Task AWriteWaitingForTheUnitLeavesWhatTheJobHoldingItReads()
    {
        try
        {
            var device = await ConnectAsync(0, (0, "5551234", "5559876", 7));
            var list = await LoadAsync(device);
            device.PhoneEntries[0].PrimaryPhoneNumber = "5550000";
            var unit = (MK64Device)device.DeviceModel.Device;

            // Another job has the unit and reads its phone book, as a load does.
            await unit.DeviceSemaphore.WaitAsync();
            Task writing;
            try
            {
                writing = list.WritePhoneNumbersCommand.ExecuteAsync(null);
                // A read made while the semaphore is held must still see the old first seven
                // bytes, so the waiting write has not touched the flash yet.
                Assert.Equal("5551234", Encoding.ASCII.GetString((await Get<IMk64CommunicationService>().GetPhoneNumberBlock(unit, 0))[..7]));
            }
            finally { unit.DeviceSemaphore.Release(); }
            await writing.WaitAsync(TimeSpan.FromSeconds(60));

            Assert.True(list.WriteProgress is { IsComplete: true }, list.WriteProgress?.ErrorMessage);
            // Once released, the write finishes and the new primary number lands next to the
            // unchanged roll-over number.
            Assert.Equal(new PhoneEntry("5550000", "5559876"), Flash(0).Entries[0]);
        }
        finally { await DisconnectAsync(); }
    }

    [AvaloniaFact]
    public void LettersInASpeedDialAreDroppedAndACodeInUseIsRefusedWithTheCodesMessage()
    {
        var dialog = Get<AddPhoneNumberViewModel>();
        (dialog.HasDialCodes, dialog.DialCodesInUse, dialog.PrimaryPhoneNumber) = (true, ["12"], "5551234");

        dialog.SpeedDial = "1a2";
        // RunJobs lets any work the setter queued on the dispatcher run before the value and its
        // errors are checked.
        Dispatcher.UIThread.RunJobs();

        // Letters are removed, so "1a2" becomes "12", which is refused with the in-use message.
        Assert.Equal("12", dialog.SpeedDial);
        Assert.Equal(["Speed Dial number is already in use."], dialog.GetErrors(nameof(dialog.SpeedDial)).Cast<string>());
    }
}
