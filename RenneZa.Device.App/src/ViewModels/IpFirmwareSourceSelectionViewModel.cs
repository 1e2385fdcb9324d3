using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// View model for selecting the IP firmware source.
/// </summary>
public partial class IpFirmwareSourceSelectionViewModel : ViewModelBase
{
   private readonly ICompanyService _companyService;
   
   /// <summary>
   /// Currently selected firmware source.
   /// </summary>
   [ObservableProperty] 
   [NotifyPropertyChangedFor(nameof(IsVikingServerSelected), nameof(IsDownloadFromVikingSelected), nameof(IsLocalFileSelected), nameof(IsCustomServerSelected), nameof(CanContinue))]
   private IpFirmwareSource _selectedSource = IpFirmwareSource.DownloadFromZenvizo;

   /// <summary>
   /// File path for a local IP firmware file.
   /// </summary>
   [ObservableProperty] 
   [NotifyPropertyChangedFor(nameof(CanContinue), nameof(LocalFileDisplayName))]
   private string? _localFilePath;

   /// <summary>
   /// Server URL for the custom upgrade server; RENNEZA_CUSTOM_UPGRADE_SERVER replaces the default.
   /// </summary>
   [ObservableProperty] 
   [NotifyPropertyChangedFor(nameof(CanContinue))]
   private string? _customServerUrl = Environment.GetEnvironmentVariable("RENNEZA_CUSTOM_UPGRADE_SERVER") ?? "192.168.40.65";

   /// <summary>
   /// Port for the custom upgrade server, defaulting to 55599.
   /// </summary>
   [ObservableProperty] 
   private int _customServerPort = 55599;

   /// <summary>
   /// Whether the selection was completed successfully.
   /// </summary>
   [ObservableProperty] 
   private bool _isCompleted;

   /// <summary>
   /// Constructor for an IpFirmwareSourceSelectionViewModel.
   /// </summary>
   /// <param name="companyService">The service describing parameters about the company.</param>
   public IpFirmwareSourceSelectionViewModel(ICompanyService companyService)
   {
      _companyService = companyService;
   }
   
   /// <summary>
   /// Server title.
   /// </summary>
   public string UpgradeServerTitle => "Remote Upgrade Server";

   /// <summary>
   /// Short company name.
   /// </summary>
   public string ShortCompanyName => _companyService.CompanyName;

   /// <summary>
   /// If the company's upgrade server is selected.
   /// </summary>
   public bool IsVikingServerSelected
   {
      get => SelectedSource == IpFirmwareSource.ZenvizoUpgradeServer;
      set
      {
         // A false assignment is ignored: radio buttons clear the old option as the new one is
         // set, and acting on false would undo that choice.
         if (value)
         {
            SelectedSource = IpFirmwareSource.ZenvizoUpgradeServer;
         }
      }
   }

   /// <summary>
   /// If downloading from the company was selected.
   /// </summary>
   public bool IsDownloadFromVikingSelected
   {
      get => SelectedSource == IpFirmwareSource.DownloadFromZenvizo;
      set
      {
         if (value)
         {
            SelectedSource = IpFirmwareSource.DownloadFromZenvizo;
         }
      }
   }

   /// <summary>
   /// If a local file was selected.
   /// </summary>
   public bool IsLocalFileSelected
   {
      get => SelectedSource == IpFirmwareSource.LocalFile;
      set
      {
         if (value)
         {
            SelectedSource = IpFirmwareSource.LocalFile;
         }
      }
   }
   
   /// <summary>
   /// If a custom user-inputted server is selected.
   /// </summary>
   public bool IsCustomServerSelected
   {
      get => SelectedSource == IpFirmwareSource.CustomUpgradeServer;
      set
      {
         if (value)
         {
            SelectedSource = IpFirmwareSource.CustomUpgradeServer;
         }
      }
   }

   /// <summary>
   /// Display name for the selected file path.
   /// </summary>
   public string? LocalFileDisplayName => !string.IsNullOrEmpty(LocalFilePath) ? Path.GetFileName(LocalFilePath) : null;

   /// <summary>
   /// Whether continuing is allowed based on selection and inputs.
   /// </summary>
   public bool CanContinue => SelectedSource switch
   {
      IpFirmwareSource.LocalFile => !string.IsNullOrEmpty(LocalFilePath),
      IpFirmwareSource.CustomUpgradeServer => !string.IsNullOrEmpty(CustomServerUrl),
      _ => true,
   };

   /// <summary>
   /// Command to open a file picker and select a local IP firmware file.
   /// </summary>
   public ICommand BrowseFileCommand => CreateCommand(BrowseFile);

   private async Task BrowseFile()
   {
      TopLevel topLevel = TopLevelHelper.GetTopLevel();
      
      // This may return null, in which case the picker opens at its own default location.
      IStorageFolder? defaultFolder = await topLevel.StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);
      
      FilePickerOpenOptions options = new FilePickerOpenOptions
      {
         Title = "Select IP Firmware File",
         AllowMultiple = false,
         
         SuggestedStartLocation = defaultFolder,
         
         FileTypeFilter = new[]
         {
            new FilePickerFileType("IP Firmware file")
            {
               // The "All" entry below still lets the user pick a file with any extension.
               Patterns = new[] {"*.mbarx", "*.bin"},
               MimeTypes = null,
            },
            FilePickerFileTypes.All,
         }
      };
      
      IReadOnlyList<IStorageFile> result = await topLevel.StorageProvider.OpenFilePickerAsync(options);

      // Cancelling the picker gives an empty list, so the earlier path is kept.
      if (result.Count > 0)
      {
         LocalFilePath = result[0].Path.LocalPath;
      }
   }

   /// <summary>
   /// Command to confirm the selection and close the dialog.
   /// </summary>
   public ICommand ContinueCommand => CreateCommand(Continue);

   private void Continue()
   {
      // The dialog stays open until the chosen source has its required input.
      if (!CanContinue)
         return;
      
      // IsCompleted is set before closing so whoever handles the close sees the result.
      IsCompleted = true;
      Close?.Invoke();
   }

   /// <summary>
   /// Command to cancel the selection dialog.
   /// </summary>
   public ICommand CancelCommand => CreateCommand(Cancel);
   private void Cancel()
   {
      // Cancel resets the flag so a reused dialog does not report a past completion.
      IsCompleted = false;
      Close?.Invoke();
   }
}
