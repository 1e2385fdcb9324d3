/*
 * Base for view models: it provides INotifyDataErrorInfo validation, a logger named after the
 * concrete type, lazily loaded logo images, messenger registration, notification helpers, and
 * factories for commands and progress view models. Every command built by CreateCommand logs its
 * start, turns any exception into a log entry and an error notification, and logs its completion,
 * so command bodies need not catch their own errors. Commands that take the lock share
 * CommandSemaphore, which has one slot, so only one such command runs at a time per view model.
 * Async commands wait for the slot, while sync ones recheck it every 250 ms. Services come from
 * Ioc.Default and stay null in design mode or when they are not registered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using AsyncImageLoader;
using AsyncImageLoader.Loaders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using RenneZa.Core.App.Services;
using RenneZa.Core.App.Models;

namespace RenneZa.Core.App.ViewModels
{
    public partial class ViewModelBase : ObservableObject, INotifyDataErrorInfo
    {
        private readonly INotificationService _notificationService;
        protected readonly IProgressBarService ProgressBarService;
        protected readonly Logger Logger;
        /// <summary>
        /// A key is present only while it holds at least one message: AddError always adds one
        /// after creating the list, and ClearErrors removes the whole entry.
        /// </summary>
        private readonly Dictionary<string, List<string>> _errorsByPropertyName = new();
        /// <summary>
        /// Single slot shared by all locking commands of this instance, sync and async alike.
        /// </summary>
        public readonly SemaphoreSlim CommandSemaphore = new SemaphoreSlim(1, 1);
        private WindowIcon? _vikingLogo;
        public bool SkipRegistration { get; set; } = false;
        private Bitmap? _vikingBitmap;

        [ObservableProperty]
        private bool _loaded;

        public WindowIcon VikingLogo
        {
            get
            {
                // The first read starts a load that completes asynchronously, so that read can
                // return null. The PropertyChanged events raised when loading finishes let
                // bindings pick up the image.
                if (_vikingLogo == null)
                {
                    LoadVikingLogo(0);
                }
                return _vikingLogo;
            }
            private set => _vikingLogo = value;
        }
        
        public Bitmap VikingBitmap
        {
            get
            {
                if (_vikingBitmap == null)
                {
                    LoadVikingLogo(0);
                }
                return _vikingBitmap;
            }
            private set => _vikingBitmap = value;
        }
        
        public ViewModelBase()
        {
            // Example: SettingsViewModel logs as "Settings"; Replace removes every occurrence of
            // "ViewModel" in the type name.
            Logger = LogManager.GetLogger(GetType().Name.Replace("ViewModel", ""));

            // Design-time previews skip the service lookup, so both services stay null there.
            if (Design.IsDesignMode)
                return;

            try
            {
                _notificationService = Ioc.Default.GetRequiredService<INotificationService>();
                ProgressBarService = Ioc.Default.GetRequiredService<IProgressBarService>();
            }
            catch (InvalidOperationException)
            {
                // Services not registered (e.g., in unit tests)
            }
        }

        /// <summary>
        /// Attempts run with tryCount 0 to 3, so at most four tries are made. Any exception starts
        /// the next try, while a null image ends loading with no retry.
        /// </summary>
        private async void LoadVikingLogo(int tryCount = 0)
        {
            if (tryCount > 3 || Design.IsDesignMode)
                return;

            try
            {
                // Because of ConfigureAwait(false), the rest of the method, including the
                // PropertyChanged calls, may run off the UI thread.
                var image = await Ioc.Default.GetRequiredService<IAsyncImageLoader>().ProvideImageAsync("avares://RenneZa.Core.App/Assets/v-logo.ico").ConfigureAwait(false);
                if (image == null)
                    return;

                VikingLogo = new WindowIcon(AssetLoader.Open(new Uri("avares://RenneZa.Core.App/Assets/v-logo.ico")));
                VikingBitmap = image;
                OnPropertyChanged(nameof(VikingLogo));
                OnPropertyChanged(nameof(VikingBitmap));
            }
            catch (Exception ex)
            {
                LoadVikingLogo(tryCount+1);
            }            
        }
        
        public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

        protected void AddError(string propertyName, string error)
        {
            // Adding a message a property already has is ignored, and no event is raised.
            if (!_errorsByPropertyName.ContainsKey(propertyName))
                _errorsByPropertyName[propertyName] = new List<string>();

            if (_errorsByPropertyName[propertyName].Contains(error))
                return;

            _errorsByPropertyName[propertyName].Add(error);
            OnErrorsChanged(propertyName);
        }

        protected void ClearErrors(string propertyName)
        {
            // A property with no errors raises no event.
            if (!_errorsByPropertyName.ContainsKey(propertyName))
                return;

            _errorsByPropertyName.Remove(propertyName);
            OnErrorsChanged(propertyName);
        }

        /// <summary>
        /// Also raises PropertyChanged for HasErrors, so bindings to it update after every add or
        /// clear.
        /// </summary>
        protected virtual void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            OnPropertyChanged(nameof(HasErrors));
        }

        public virtual bool HasErrors => _errorsByPropertyName.Any();

        public IEnumerable<string> GetErrorPropertyNames()
        {
            return _errorsByPropertyName.Keys;
        }

        /// <summary>
        /// A null name returns an empty sequence rather than object-level errors; an unknown name
        /// also returns an empty one.
        /// </summary>
        public IEnumerable GetErrors(string? propertyName)
        {
            if (propertyName == null)
                return Enumerable.Empty<string>();

            var errors = _errorsByPropertyName.GetValueOrDefault(propertyName);
            return errors ?? Enumerable.Empty<string>();
        }
        
        /// <summary>
        /// StrongReferenceMessenger keeps this instance alive until UnRegister is called.
        /// RegisterAll subscribes every IRecipient&lt;TMessage&gt; the class implements.
        /// </summary>
        public virtual void Register()
        {
            StrongReferenceMessenger.Default.RegisterAll(this);
        }

        public virtual void UnRegister()
        {
            StrongReferenceMessenger.Default.UnregisterAll(this);
        }

        public virtual async Task LoadAsync()
        {
            await Task.CompletedTask;
        }

        public virtual async Task UnloadAsync()
        {
            await Task.CompletedTask;
        }
        
        public Action? Close { get; set; }
        public Action? Hide { get; set; }

        /// <summary>
        /// A new command is built on each read of this property. It skips the lock, so Close still
        /// works while another command holds the semaphore.
        /// </summary>
        public ICommand CloseCommand => CreateCommand(() =>
        {
            Close?.Invoke();
        }, acquireLock: false);
        
        public bool Loading { get; set; }

        protected void NotifyError(string title, string message, Action? onClick = null)
        {
            _notificationService.NotifyError(title, message, onClick);
        }

        /// <summary>
        /// CallerMemberName fills in the calling member; for example, "SaveCommand" gives the title
        /// "Exception - Save".
        /// </summary>
        protected void NotifyError(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
        {
            NotifyError("Exception - " + GetFormattedCallerName(callerName), ex.Message);
        }

        protected void NotifyWarning(string title, string message, Action? onClick = null, TimeSpan? duration = null)
        {
            _notificationService.NotifyWarning(title, message, onClick, duration);
        }

        protected void NotifySuccess(string title, string message, Action? onClick = null)
        {
            _notificationService.NotifySuccess(title, message, onClick);
        }

        protected void NotifyInformation(string title, string message, Action? onClick = null)
        {
            _notificationService.NotifyInformational(title, message, onClick);
        }

        /// <summary>
        /// This generic sync form always takes the lock, since it has no acquireLock parameter.
        /// </summary>
        protected RelayCommand<T> CreateCommand<T>(Action<T?> action, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
        {
            return new RelayCommand<T>((t) => ExecuteCommand(t, 0));

            void ExecuteCommand(T? t, int retry)
            {
                // When the slot is busy, the command retries after 250 ms. Retry counts from 0 and
                // stops once it passes 20, so a command waits through up to 21 delays (about 5.25
                // seconds). After that it is dropped with no log entry and no notification.
                if (CommandSemaphore.CurrentCount < 1)
                {
                    if (retry > 20)
                        return;
                    // The delay continuation runs on a thread-pool thread, so Post brings the
                    // retry back to the UI thread.
                    Task.Delay(250).ContinueWith(_ => Dispatcher.UIThread.Post(() => ExecuteCommand(t, retry + 1)));
                    return;
                }
                try
                {
                    // Wait blocks for at most one second for the slot.
                    CommandSemaphore.Wait(1000);
                    LogStartCommand(callerName);
                    action.Invoke(t);
                }
                catch (Exception ex)
                {
                    LogExceptionCommand(callerName, ex.Message);
                    NotifyError(ex, callerName);
                }
                finally
                {
                    CommandSemaphore.Release();
                }
                // Placed after the finally block, so completion is logged even when the action
                // threw.
                LogCompletedCommand(callerName);
            }
        }

        protected RelayCommand CreateCommand(Action action, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "", bool acquireLock = true)
        {
            return new RelayCommand(() => ExecuteCommand(0));

            void ExecuteCommand(int retry)
            {
                // With acquireLock false, the semaphore is neither checked nor touched.
                if (acquireLock && CommandSemaphore.CurrentCount < 1)
                {
                    if (retry > 20)
                        return;
                    Task.Delay(250).ContinueWith(_ => Dispatcher.UIThread.Post(() => ExecuteCommand(retry + 1)));
                    return;
                }
                try
                {
                    if (acquireLock)
                        CommandSemaphore.Wait(1000);

                    LogStartCommand(callerName);
                    action.Invoke();
                }
                catch (Exception ex)
                {
                    LogExceptionCommand(callerName, ex.Message);
                    NotifyError(ex, callerName);
                }
                finally
                {
                    if (acquireLock)
                        CommandSemaphore.Release();
                }
                LogCompletedCommand(callerName);
            }
        }

        /// <summary>
        /// Async forms await WaitAsync with no timeout, so a second locking command queues until
        /// the first finishes instead of being dropped. The slot stays held for the whole awaited
        /// task.
        /// </summary>
        protected AsyncRelayCommand CreateCommand(Func<Task> taskFunction,
            [System.Runtime.CompilerServices.CallerMemberName] string callerName = "", bool acquireLock = true)
        {
            // Add RelayCommand and FromAwait for lost exception
            // https://github.com/AvaloniaUI/Avalonia/issues/1296#issuecomment-673371681
            return new AsyncRelayCommand(async () =>
            {
                try
                {
                    if (acquireLock)
                        await CommandSemaphore.WaitAsync();

                    LogStartCommand(callerName);
                    await taskFunction.Invoke();
                }
                catch (Exception ex)
                {
                    LogExceptionCommand(callerName, ex.Message);
                    NotifyError(ex, callerName);
                }
                finally
                {
                    if (acquireLock)
                        CommandSemaphore.Release();
                }

                LogCompletedCommand(callerName);
            });
        }

        protected AsyncRelayCommand<T> CreateCommand<T>(Func<T, Task> taskFunction, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "", bool acquireLock = true)
        {
            // Add RelayCommand and FromAwait for lost exception
            // https://github.com/AvaloniaUI/Avalonia/issues/1296#issuecomment-673371681
            return new AsyncRelayCommand<T>(async (T? t) =>
            {
                try
                {
                    if (acquireLock)
                        await CommandSemaphore.WaitAsync();

                    LogStartCommand(callerName);
                    // The command parameter is passed on unchecked, null included.
                    await taskFunction.Invoke(t!);
                }
                catch (Exception ex)
                {
                    LogExceptionCommand(callerName, ex.Message);
                    NotifyError(ex, callerName);
                }
                finally
                {
                    if (acquireLock)
                        CommandSemaphore.Release();
                }

                LogCompletedCommand(callerName);
            });
        }
        
        private string GetFormattedCallerName(string callerName)
        {
            // Example: "SaveCommand" becomes "Save" and "LoadDataAsync" becomes "LoadData"; every
            // occurrence is removed, even one inside a name.
            return callerName.Replace("Command", "").Replace("Async", "");
        }

        private void LogStartCommand(string callerName)
        {
            Logger.Info("Executing command " + GetFormattedCallerName(callerName));
        }

        private void LogExceptionCommand(string callerName, string exceptionMessage)
        {
            Logger.Error(GetFormattedCallerName(callerName) + " Exception - " + exceptionMessage);
        }

        private void LogCompletedCommand(string callerName)
        {
            Logger.Info("Completed command " + GetFormattedCallerName(callerName));
        }

        protected static ProgressBarViewModel CreateProgressBarViewModel(BaseProgressBarModel progressBarModel)
        {
            // The view model is resolved from the container before its model is set; whether a
            // fresh instance comes back depends on how it is registered.
            var viewModel = Ioc.Default.GetRequiredService<ProgressBarViewModel>();
            viewModel.ProgressBarModel = progressBarModel;
            return viewModel;
        }

        protected static ProgressBarListViewModel CreateProgressBarListViewModel(List<ProgressBarModel> models)
        {
            var viewModel = Ioc.Default.GetRequiredService<ProgressBarListViewModel>();
            // Models are appended, in list order, to the resolved view model's existing
            // collection.
            models.ForEach(x => viewModel.ProgressBarModels.Add(x));
            return viewModel;
        }
        
        protected static CollapsibleProgressViewModel CreateCollapsibleProgressViewModel(
            List<ProgressBarModel> models, 
            string? title = null, 
            Func<int, int, string>? formatProgressText = null,
            string? completionTitle = null)
        {
            var viewModel = Ioc.Default.GetRequiredService<CollapsibleProgressViewModel>();
            // Title, formatter and completion title are passed on unchanged, nulls included.
            viewModel.Initialize(models, title, formatProgressText, completionTitle);
            return viewModel;
        }

        /// <summary>
        /// Subclasses override this to keep the view open; the base version always allows closing.
        /// </summary>
        public virtual bool CanClose()
        {
            return true;
        }
    }
}
