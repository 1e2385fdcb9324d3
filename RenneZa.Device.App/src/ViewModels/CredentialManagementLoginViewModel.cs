using System.Security.Cryptography;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Helpers;

namespace RenneZa.Device.App.ViewModels;

/// <summary>
/// Asks for the master password and checks it on a saved credential (EncryptedText with its Salt)
/// before the dialog completes.
/// </summary>
public partial class CredentialManagementLoginViewModel : ViewModelBase
{
    [ObservableProperty] private string? _password;
    [ObservableProperty] private bool _isCompleted;

    public string EncryptedText { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;

    public ICommand LoginCommand => CreateCommand(() =>
    {
        ClearErrors(nameof(Password));
        try
        {
            EncryptionHelper.Decrypt(KeyDerivationHelper.DeriveKey(Password ?? string.Empty), EncryptedText, Salt);
        }
        catch (CryptographicException)
        {
            AddError(nameof(Password), "The password is incorrect");
            return;
        }

        IsCompleted = true;
        Close?.Invoke();
    });
}
