/*
 * Stores objects as JSON files under the application directory supplied by IDefaultDirectory,
 * inside a folder given by each subclass's DirectoryPath and an optional subfolder. Every read,
 * write, delete and listing builds its location through GetDirectoryPath, so all of them use the
 * same layout. The constructor creates only the base folder. Subfolders are created just by
 * DiscoverFiles, so writing into a subfolder that does not yet exist fails with
 * DirectoryNotFoundException.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using RenneZa.Core.App.Models;

namespace RenneZa.Core.App.Services
{
    public abstract class AppDataService : BaseService, IAppDataService
    {
        private readonly string _appDataDirectory;
        private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings();

        /// <summary>
        /// Folder name under the application directory; an empty string puts files directly in the
        /// application directory. The base constructor reads it before a subclass constructor body
        /// runs, so it must not depend on state that body sets.
        /// </summary>
        public abstract string DirectoryPath { get; }

        protected AppDataService()
        {
            _appDataDirectory = Ioc.Default.GetRequiredService<IDefaultDirectory>().AppDirectory;

            // Directory is created here if missing - create child directories as needed.
            Directory.CreateDirectory(GetDirectoryPath());
        }

        public async Task<T?> ReadFromFile<T>(string fileName, string? subDirectory = null)
        {
            // ReadAllTextAsync throws FileNotFoundException when the file is absent; file content
            // of JSON null deserializes to default.
            var contents = await File.ReadAllTextAsync(GetFilePath(fileName, subDirectory));
            return JsonConvert.DeserializeObject<T>(contents, _serializerSettings);
        }

        public async Task WriteToFile<T>(T t, string fileName, string? subDirectory = null)
        {
            var path = GetFilePath(fileName, subDirectory);
            var jsonContent = JsonConvert.SerializeObject(t, _serializerSettings);
            await File.WriteAllTextAsync(path, jsonContent);
        }

        public async Task DeleteFile(string fileName, string? subDirectory = null)
        {
            var filePath = GetFilePath(fileName, subDirectory);
            // File.Delete raises no error for a missing file, but it does throw when the folder
            // itself is missing.
            await Task.Run(() => File.Delete(filePath));
        }
        
        /// <summary>
        /// Returns all filepaths in the directory.
        /// </summary>
        public IEnumerable<string> DiscoverFiles(string? subDirectory = null)
        {
            var path = GetDirectoryPath(subDirectory);

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            // Lists only the files directly in the folder, as full paths, and enumerates lazily.
            return Directory.EnumerateFiles(path);
        }

        /// <summary>
        /// Returns all filepaths in the directory.
        /// </summary>
        public Task<List<string>> DiscoverFilesAsync(string? subDirectory = null)
        {
            // The listing runs on the thread pool and is materialized there, so directory creation
            // and enumeration both happen off the caller's thread.
            return Task.Run(() => DiscoverFiles(subDirectory).ToList());
        }

        // Append the name to the value stored in _appDataDirectory which was passed in from the Dependency Injection container
        protected string GetFilePath(string fileName, string? subDirectory = null)
        {
            return Path.Combine(GetDirectoryPath(subDirectory), fileName);
        }
        
        private string GetDirectoryPath(string? subDirectory = null)
        {
            // Example: with AppDirectory "/data", DirectoryPath "Settings" and subDirectory
            // "Users" the result is "/data/Settings/Users". With DirectoryPath empty the same call
            // gives "/data/Users". A null or empty subDirectory adds nothing.
            if (DirectoryPath != string.Empty)
                return string.IsNullOrEmpty(subDirectory) ? Path.Combine(_appDataDirectory, DirectoryPath) : Path.Combine(_appDataDirectory, DirectoryPath, subDirectory);
            return string.IsNullOrEmpty(subDirectory) ? _appDataDirectory : Path.Combine(_appDataDirectory, subDirectory);
        }
    }
}
