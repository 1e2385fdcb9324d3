/*
 * Holds the form state for changing the master password. Each edit of any of the three fields
 * reruns ValidateParameters, which shows at most one error and refreshes CanSubmitPassword.
 * SubmitCommand passes the current and new passwords to the key credential service, then closes
 * the form on success or flags the current password on failure.
 */
using System.Windows.Input;
using RenneZa.Device.App.Services;
using RenneZa.Core.App.ViewModels;

namespace RenneZa.Device.App.ViewModels;

public partial class ChangeMasterPasswordViewModel(
    IMasterPasswordService masterPasswordService,
    IKeyCredentialService keyCredentialService) : ViewModelBase
{
    [ObservableProperty] 
    [NotifyPropertyChangedFor(nameof(CanSubmitPassword))]
    public partial string CurrentPassword { get; set; } = null!;
    [ObservableProperty] 
    [NotifyPropertyChangedFor(nameof(CanSubmitPassword))]
    public partial string NewPassword { get; set; } = null!;
    [ObservableProperty] 
    [NotifyPropertyChangedFor(nameof(CanSubmitPassword))]
    public partial string ConfirmedPassword { get; set; } = null!;
    [ObservableProperty] 
    public partial bool IsComplete { get; set; } = false;

    /// <summary>
    /// Errors are cleared first so that only the current problem shows. Nothing is reported until a
    /// current password is entered, and a mismatch is reported only once the new password meets the
    /// requirement.
    /// </summary>
    private void ValidateParameters()
    {       
        ClearErrors(nameof(CurrentPassword));
        ClearErrors(nameof(NewPassword));
        ClearErrors(nameof(ConfirmedPassword));

        if (!string.IsNullOrEmpty(CurrentPassword) && !IsNewPasswordRequirementMet)
        {
            AddError(nameof(NewPassword), masterPasswordService.GetPasswordProblem(NewPassword));
        }
        else if (!string.IsNullOrEmpty(CurrentPassword) && !string.IsNullOrEmpty(NewPassword) && !IsConfirmedPasswordMatching)
        {
            AddError(nameof(ConfirmedPassword), "Passwords do not match.");
        }
        OnPropertyChanged(nameof(CanSubmitPassword));
    }

    private bool IsConfirmedPasswordMatching => string.Equals(NewPassword, ConfirmedPassword);
    private bool IsNewPasswordRequirementMet => masterPasswordService.IsPasswordValid(NewPassword);

    /// <summary>
    /// Needs a non-empty current password, a new password the service accepts, and an exact,
    /// case-sensitive match with the confirmation.
    /// </summary>
    public bool CanSubmitPassword =>
          !string.IsNullOrEmpty(CurrentPassword)
          && IsNewPasswordRequirementMet
          && IsConfirmedPasswordMatching;

    public ICommand SubmitCommand => CreateCommand(Submit);

    /// <summary>
    /// IsComplete is set before Close is invoked, so it is already true when the form closes; a
    /// rejected change keeps the form open and shows an error on the current password.
    /// </summary>
    private async Task Submit()
    {
        ClearErrors(nameof(CurrentPassword));
        if (await keyCredentialService.ChangeMasterPasswordAsync(CurrentPassword, NewPassword))
        {
            IsComplete = true;
            Close?.Invoke();
        }
        else
        {
            AddError(nameof(CurrentPassword), "Current password is incorrect");
        }
    }

    partial void OnCurrentPasswordChanged(string value) => ValidateParameters();
    partial void OnNewPasswordChanged(string value) => ValidateParameters();
    partial void OnConfirmedPasswordChanged(string value) => ValidateParameters();
}
