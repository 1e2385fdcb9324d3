/*
 * Imports and exports lists of T as CSV files through Avalonia's storage pickers, which open in a
 * per-service folder under the application directory. Before each picker opens, GetFolder creates
 * that folder and maps it to an IStorageFolder used as the start location. Export writes a header
 * row from T's members and then the records, and closes the file before it can be launched. Import
 * reads the header, checks it against T and returns the parsed rows. A failure to open the chosen
 * file is reported through NotificationService and ends the call, while a cancelled picker or a
 * bad header throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.DependencyInjection;
using CsvHelper;
using CsvHelper.Configuration;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.Models;

namespace RenneZa.Core.App.Services;

public abstract class BaseCsvService<T> : BaseService, IBaseCsvService<T>
{
    private readonly IDefaultDirectory _defaultDirectory;

    protected abstract string DirectoryName { get; }
    
    protected abstract string TitleName { get; }
    
    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so this is safe to call before
    /// every picker; it throws when the storage provider cannot map the path to a folder.
    /// </summary>
    private async Task<IStorageFolder> GetFolder()
    {
        var directoryInfo = Directory.CreateDirectory(Path);
        var folder = await TopLevelHelper.GetTopLevel().StorageProvider.TryGetFolderFromPathAsync(directoryInfo.ToString());
        if (folder == null)
            throw new Exception("Failed to create and find csv folder " + Path);
        return folder;
    }
    
    protected BaseCsvService()
    {
        _defaultDirectory = Ioc.Default.GetRequiredService<IDefaultDirectory>();
    }

    /// <summary>
    /// Because this property is named Path, the framework type has to be written out as
    /// System.IO.Path.
    /// </summary>
    private string Path => System.IO.Path.Combine(_defaultDirectory.AppDirectory, DirectoryName);
    
    public async Task ExportTemplateAsync(string fileName)
    {
        var folder = await GetFolder();
        var topLevel = TopLevelHelper.GetTopLevel();
        var storageProvider = topLevel.StorageProvider;
        var saveFilePicker = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = $"Export {TitleName}",
            DefaultExtension = ".csv",
            SuggestedFileName = fileName ?? "",
            SuggestedStartLocation = folder,
            // Should be Android/UWP compatible
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV Files")
                {
                    Patterns = new[] { "*.csv" },
                    MimeTypes = new[] { "text/csv" }
                }
            }
        });

        if (saveFilePicker == null)
            return;

        await using var stream = await saveFilePicker.OpenWriteAsync();
    }

    /// <summary>
    /// Passing an empty list makes the export write only the header row, which gives a blank
    /// template with T's columns.
    /// </summary>
    public async Task ExportTemplateAsync(string fileName, bool launch = true)
    {
        await ExportRecordsAsync(fileName, new List<T>(), launch);
    }
    
    public async Task ExportRecordsAsync(string fileName, List<T> records, bool launch = true)
    {
        var folder = await GetFolder();
        var topLevel = TopLevelHelper.GetTopLevel();
        var storageProvider = topLevel.StorageProvider;
        var saveFilePicker = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = $"Export {TitleName}",
            DefaultExtension = ".csv",
            SuggestedFileName = fileName ?? "",
            SuggestedStartLocation = folder,
            // Should be Android/UWP compatible
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV Files")
                {
                    Patterns = new[] { "*.csv" },
                    MimeTypes = new[] { "text/csv" }
                }
            }
        });
        // Here a cancelled save dialog throws, while the single-argument ExportTemplateAsync
        // simply returns.
        if (saveFilePicker == null)
            throw new Exception("No file was selected");

        Stream stream;
        try
        {
            stream = await saveFilePicker.OpenWriteAsync();
        }
        catch (IOException ex)
        {
            // A locked file is told apart from other I/O failures only by this message text; any
            // other wording gets the generic notice.
            var isFileInUse = ex.Message.Contains("because it is being used by another process");
            NotificationService.NotifyError("File open exception", isFileInUse ? "Please close the file, before trying to write to it." : "Failed to open file stream - " + ex.Message);
            return;
        }
        catch (Exception ex)
        {
            NotificationService.NotifyError("File open exception", "Failed to open file stream - " + ex.Message);
            return;
        }

        // Write the file and call it complete (so it opens with default software)
        await using var writer = new StreamWriter(stream);
        // leaveOpen is false, so disposing the CsvWriter also disposes the StreamWriter and the
        // picker's stream.
        await using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false);

        // The header comes from T's members, and NextRecordAsync ends that row, so an empty list
        // still yields a one-line file.
        csv.WriteHeader<T>();
        await csv.NextRecordAsync();
        if (records.Count > 0)
            await csv.WriteRecordsAsync(records);
        // Closed (the writer and the stream with it) before the file is opened.
        await csv.DisposeAsync();

        // Opens the saved file with the application the platform associates with its path.
        if (launch)
            await topLevel.Launcher.LaunchUriAsync(saveFilePicker.Path);
    }

    public async Task<List<T>?> GetRecordsAsync()
    {
        InvalidHeader[] invalidHeaders;
        var folder = await GetFolder();
        var topLevel = TopLevelHelper.GetTopLevel();
        var storageProvider = topLevel.StorageProvider;
        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = $"Import {TitleName}",
            SuggestedStartLocation = folder,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("CSV Files")
                {
                    Patterns = new[] { "*.csv" },
                    MimeTypes = new[] { "text/csv" }
                }
            },
            AllowMultiple = false
        });

        // A null result (dialog dismissed) and an empty list both count as no selection.
        if (files is not { Count: > 0 })
            throw new Exception("No file was selected");

        var selectedFile = files[0];
        Stream stream;
        try
        {
            stream = await selectedFile.OpenReadAsync();
        }
        catch (IOException ex)
        {
            var isFileInUse = ex.Message.Contains("because it is being used by another process");
            NotificationService.NotifyError("File open exception", isFileInUse ? "Please close the file, before trying to read from it." : "Failed to open file stream - " + ex.Message);
            // The user has already been notified here, so the method returns an empty list rather
            // than null.
            return [];
        }
        catch (Exception ex)
        {
            NotificationService.NotifyError("File open exception", "Failed to open file stream - " + ex.Message);
            return [];
        }

        using var reader = new StreamReader(stream);
        // This handler replaces CsvHelper's default HeaderValidated, which throws on invalid
        // headers. It only stores them in the local invalidHeaders, so the check below can build
        // its own message.
        using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HeaderValidated = args => { invalidHeaders = args.InvalidHeaders; }
        }, false);

        // The first row is read and taken as the header before any validation or record mapping.
        await csv.ReadAsync();
        csv.ReadHeader();
        // Cleared just before ValidateHeader, so the check after it sees only what this validation
        // reported.
        invalidHeaders = [];
        csv.ValidateHeader<T>();

        // Example: if T needs columns Name and Price and the file has only Name, the message ends
        // with "Missing Price".
        if (invalidHeaders.Length > 0)
            throw new Exception($"CSV header format is incorrect. Missing {string.Join(",", invalidHeaders.SelectMany(x => x.Names))}");

        var returnList = new List<T>();

        // Rows are mapped to T by header name and streamed one at a time into the list.
        var records = csv.GetRecordsAsync<T>();
        // The CSV class is used to drive the headers here
        await foreach (var record in records)
        {
            returnList.Add(record);
        }

        return returnList;
    }
}
