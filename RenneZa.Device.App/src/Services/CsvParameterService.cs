/*
 * Imports and exports device parameter values as CSV files of ImportParameterValueDto rows, each
 * holding a fully qualified parameter name and a value. Both public methods first make sure a
 * "Configurations" folder exists under the app directory and offer it as the starting location of
 * an Avalonia file dialog opened through the top-level window. Export writes a header and then one
 * row per parameter view model using its ExportValue. Import reads the header and then collects
 * every row into a list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CsvHelper;
using RenneZa.Core.App.Helpers;
using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.ViewModels;

namespace RenneZa.Device.App.Services;

public class CsvParameterService : ICsvParameterService
{
    
    /// <summary>
    /// The path is resolved once per instance, and GetFolder creates the directory on demand.
    /// </summary>
    private readonly string _path =
        Path.Combine(DirectoryHelper.VikingAppDirectory, "Configurations");
    
    private async Task ExportParameters(Stream stream, List<BaseParameterViewModel> parameters)
    {
        await using StreamWriter writer = new StreamWriter(stream);
        await using var csvWriter = new CsvWriter(writer, CultureInfo.InvariantCulture);

        // The header columns come from the DTO's members, and NextRecordAsync ends the header line
        // before the data rows.
        csvWriter.WriteHeader<ImportParameterValueDto>();
        await csvWriter.NextRecordAsync();

        var recordsCsv = parameters.Select(x => (FQN: x.Parameter.FullyQualifiedName, Value: x.ExportValue()))
            .Select(x => new ImportParameterValueDto()
            {
                FullyQualifiedName = x.FQN,
                Value = x.Value
            });
        
        await csvWriter.WriteRecordsAsync(recordsCsv);
    }

    public async Task<List<ImportParameterValueDto>> GetImportParameters()
    {
        var folder = await GetFolder();
        var files = await TopLevelHelper.GetTopLevel().StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions()
        {
            Title = "Import Device Settings",
            AllowMultiple = false,
            SuggestedStartLocation = folder,
            FileTypeFilter = new List<FilePickerFileType>()
            {
                new("CSV Files")
                {
                    Patterns = new List<string> { "*.csv" },
                    MimeTypes = new List<string> { "text/csv" }
                }
            }
        });

        // A cancelled picker throws instead of returning an empty list, so callers must treat
        // cancellation as an exception.
        if (files.Count == 0)
        {
            throw new Exception("No settings file selected");
        }

        var fileStream = await files.First().OpenReadAsync();
        return await GetImportParameters(fileStream);
    }

    private async Task<List<ImportParameterValueDto>> GetImportParameters(Stream fileStream)
    {
        using StreamReader reader = new StreamReader(fileStream);
        using CsvReader csv = new CsvReader(reader, CultureInfo.InvariantCulture);

        // The first row is read and registered as the header, so later rows map to DTO members by
        // column name.
        await csv.ReadAsync();
        csv.ReadHeader();

        var records = csv.GetRecordsAsync<ImportParameterValueDto>();
        var returnValues = new List<ImportParameterValueDto>();
        await foreach (var record in records)
        {
            returnValues.Add(record);
        }
        
        return returnValues;
    }

    private async Task<IStorageFolder> GetFolder()
    {
        // CreateDirectory does nothing when the folder already exists and returns its info either
        // way.
        var directory = Directory.CreateDirectory(_path);
        var folder = await TopLevelHelper.GetTopLevel().StorageProvider
            .TryGetFolderFromPathAsync(directory.ToString());

        if (folder is null)
        {
            throw new Exception("Failed to create and find configuration file");
        }

        return folder;
    }

    public async Task ExportParameters(string? fileName, List<BaseParameterViewModel> exportParameters)
    {
        var folder = await GetFolder();
        
        var selectedFile  = await TopLevelHelper.GetTopLevel().StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions()
        {
            Title = "Export Device Settings",
            DefaultExtension = ".csv",
            SuggestedFileName = fileName ?? "",
            SuggestedStartLocation = folder,
            FileTypeChoices = new List<FilePickerFileType>
            {
                new("CSV Files")
                {
                    Patterns = new List<string> { "*.csv" },
                    MimeTypes = new List<string> { "text/csv" }
                }
            }
        });

        // A cancelled save dialog returns quietly here, unlike import, which throws.
        if (selectedFile is null)
        {
            return;
        }


        // The StreamWriter created in ExportParameters closes this stream when it is disposed.
        var stream = await selectedFile.OpenWriteAsync();
        await ExportParameters(stream, exportParameters);
    }
}
