/*
 * Collects a new master password, typed twice, and checks it with the master password service on
 * every change. Where AllowSkipEncryption is true, the user may skip encryption instead. Both
 * paths set IsComplete and then close the dialog.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Services;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Asks for a new master password (typed twice) to encrypt saved credentials, or, where allowed,
/// for saving them without encryption.
/// </summary>
public partial class CreateMasterPasswordViewModel(IMasterPasswordService masterPasswordService) : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmitPassword))]
    private string? _password;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmitPassword))]
    private string? _confirmedPassword;

    [ObservableProperty] private bool _allowSkipEncryption = true;
    [ObservableProperty] private bool _skipEncryption;
    [ObservableProperty] private bool _isComplete;

    /// <summary>
    /// Submitting needs a password the service accepts and an identical confirmation. Password is
    /// passed to the service as is, even when null.
    /// </summary>
    public bool CanSubmitPassword => masterPasswordService.IsPasswordValid(Password!) && Password == ConfirmedPassword;

    partial void OnPasswordChanged(string? value) => Validate();
    partial void OnConfirmedPasswordChanged(string? value) => Validate();

    private void Validate()
    {
        ClearErrors(nameof(Password));
        ClearErrors(nameof(ConfirmedPassword));
        // Only one error shows at a time: a mismatch is reported only once the password itself is
        // valid.
        if (!masterPasswordService.IsPasswordValid(Password!))
            AddError(nameof(Password), masterPasswordService.GetPasswordProblem(Password!));
        else if (Password != ConfirmedPassword)
            AddError(nameof(ConfirmedPassword), "Passwords do not match.");
    }

    public ICommand SubmitCommand => CreateCommand(() =>
    {
        if (!CanSubmitPassword)
            return;
        // IsComplete is set before Close, so it is already true when the dialog closes.
        IsComplete = true;
        Close?.Invoke();
    });

    public ICommand SkipEncryptionCommand => CreateCommand(() =>
    {
        // The flag is checked again here, so the command does nothing when skipping is not
        // allowed.
        if (!AllowSkipEncryption)
            return;
        SkipEncryption = true;
        IsComplete = true;
        Close?.Invoke();
    });
}
