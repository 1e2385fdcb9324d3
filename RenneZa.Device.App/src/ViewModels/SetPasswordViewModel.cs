/*
 * Backs a set-password dialog, holding whether the user sets a password or generates random ones,
 * and whether a random password is made per device. IsMultipleDevices drives the pluralised labels
 * shown for both choices. SetPasswordsCommand runs SetPasswords, which sets IsCompleted before
 * raising Close, so the flag already reads true when Close handlers run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.ViewModels;
using System;
using System.Security.Cryptography;
using System.Windows.Input;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.ViewModels
{
    public partial class SetPasswordViewModel : ViewModelBase
    {

        #region Fields
        /// <summary>
        /// Changing this also raises change notifications for both display strings, because they
        /// are computed from it and have no field of their own.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RandomPasswordDisplay))]
        [NotifyPropertyChangedFor(nameof(SetPasswordDisplay))]
        private bool _isMultipleDevices = false;


        [ObservableProperty]
        private bool _isSetPasswordChecked = true;

        [ObservableProperty]
        private bool _isGenerateRandomPasswordChecked = false;

        [ObservableProperty]
        private bool _isGenerateRandomPasswordPerDeviceChecked;

        [ObservableProperty]
        private bool _isCompleted = false;

        [ObservableProperty]
        private string? _passwordText = default;
        #endregion /Fields

        #region OC Methods
        #endregion /OC Methods
        #region Public Methods: Command Callbacks
        public string RandomPasswordDisplay
        {
            // For example, true gives "Random Passwords" and false gives "Random Password".
            get => "Random Password" + (IsMultipleDevices ?  "s" : "");
        }

        public string SetPasswordDisplay
        {
            get => "Set Password" + (IsMultipleDevices ? "s" : "");
        }
        public ICommand SetPasswordsCommand => CreateCommand(SetPasswords);

        void SetPasswords()
        {
            IsCompleted = true;
            // Close may have no handlers; then only IsCompleted changes and nothing closes.
            Close?.Invoke();
        }
        #endregion /Public Methods: Command Callbacks
    }
}
