using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// View model representing the help content.
/// </summary>
public partial class HelpViewModel : ViewModelBase
{
   private readonly IHelpMarkdownService _helpMarkdownService;
   
   /// <summary>
   /// The help model.
   /// </summary>
   [ObservableProperty]
   private HelpModel? _helpModel;
   
   /// <summary>
   /// The text of the markdown.
   /// </summary>
   [ObservableProperty]
   private string? _markdownText;
   
   /// <summary>
   /// The zoom session associated with this view.
   /// </summary>
   [ObservableProperty]
   private ZoomSession _zoomSession = new();
   
   /// <summary>
   /// Constructor for an HelpViewModel.
   /// </summary>
   /// <param name="helpMarkdownService">The service providing help markdown.</param>
   public HelpViewModel(IHelpMarkdownService helpMarkdownService)
   {
      _helpMarkdownService = helpMarkdownService;
   }
   
   /// <inheritdoc/>
   public override async Task LoadAsync()
   {
      // Without a help model there is nothing to load, so the base load is skipped as well.
      if(HelpModel is null) return;

      try
      {
         if (HelpModel.MarkdownFile != null)
         {
            // A null result from the service is shown as a fixed message rather than leaving the
            // text empty.
            string markdownText = await _helpMarkdownService.GetHelpMarkdown(HelpModel.MarkdownFile) ?? "No markdown text.";
            
            // Only this one help file gets its directory placeholders filled in; other files keep
            // any tokens as written.
            if (HelpModel.MarkdownFile == "application_files.md")
            {
               markdownText = ReplacePlaceholders(markdownText);
            }
            MarkdownText = markdownText;
         }
         else
         {
            MarkdownText = "No markdown file.";
         }
      }
      catch (Exception e)
      {
         // Any failure, including from the placeholder step, is shown as text instead of being
         // thrown to the caller.
         MarkdownText = "Failed to load markdown.";
      }
      
      await base.LoadAsync();
   }

   /// <summary>
   /// Replaces placeholder tokens in the given markdown string with their corresponding directory paths.
   /// </summary>
   /// <param name="markdown">The markdown text that contains placeholder tokens such as {LOGS_DIRECTORY}.</param>
   /// <returns>
   /// The markdown text with all supported placeholder tokens replaced with the appropriate directory paths.
   /// </returns>
   private string ReplacePlaceholders(string markdown)
   {
      string logsDir     = Path.Combine(DirectoryHelper.VikingAppDirectory, "Logs");
      string appDataDir  = DirectoryHelper.VikingAppDirectory;
      string exeDir      = AppContext.BaseDirectory;
      
      return markdown
            .Replace("> {LOGS_DIRECTORY}", "> " + logsDir)
            .Replace("> {APP_DATA_DIRECTORY}", "> " + appDataDir)
            .Replace("> {EXECUTABLE_DIRECTORY}", "> " + exeDir);
   }
   
   /// <summary>
   /// Resolves a placeholder token (e.g., “{LOGS_DIRECTORY}”) into its actual directory path on the system.
   /// </summary>
   /// <param name="path">The placeholder token used in the markdown text, such as “{LOGS_DIRECTORY}”.</param>
   /// <returns>
   /// The resolved directory path corresponding to the placeholder token. If the placeholder is unrecognized, the original path string is returned unchanged.
   /// </returns>
   private string ResolvePlaceholder(string path)
   {
      // These paths must match the ones used in ReplacePlaceholders so the shown path and the
      // opened folder agree.
      switch (path)
      { 
         case "{LOGS_DIRECTORY}":
            return Path.Combine(DirectoryHelper.VikingAppDirectory, "Logs");
         case "{APP_DATA_DIRECTORY}": 
            return DirectoryHelper.VikingAppDirectory;
         case "{EXECUTABLE_DIRECTORY}":
            return AppContext.BaseDirectory;
         default:
            return path;
      }
   }

   /// <summary>
   /// Command triggered when a hyperlink is clicked in the markdown text.
   /// </summary>
   public ICommand HyperlinkCommand => CreateCommand<string>(async link => 
   {
      if (link == null) return;

      if (link.StartsWith("open://"))
      {
         string path = link.Substring("open://".Length);
         string resolvedPath = ResolvePlaceholder(path);
         await OpenDirectory(resolvedPath);
         return;
      }
      
      MarkdownLocatorMessage message = new MarkdownLocatorMessage(link);
      StrongReferenceMessenger.Default.Send(message);
   });
   
   /// <summary>
   /// Opens the specified directory path in the system’s file manager or default application. 
   /// If the directory does not exist, it will be created before attempting to open it.
   /// </summary>
   /// <param name="path">The full filesystem path of the directory to open.</param>
   /// <returns>
   /// A task representing the asynchronous operation.
   /// </returns>
   private async Task OpenDirectory(string path)
   {
      try
      {
         // The folder is created first so the launcher always has an existing directory to show.
         if (!Directory.Exists(path))
         {
            Directory.CreateDirectory(path);
         }

         // The path is inserted as is, so characters that are special in a URI are not escaped.
         Uri directory = new Uri($"file://{path}");

         TopLevel topLevel = TopLevelHelper.GetTopLevel();
         await topLevel.Launcher.LaunchUriAsync(directory);
      }
      catch (Exception e)
      {
         // Errors are reported to the user rather than thrown, since this runs from a click
         // command.
         NotifyError("Failed to open directory", e.Message);
      }
   }
}
