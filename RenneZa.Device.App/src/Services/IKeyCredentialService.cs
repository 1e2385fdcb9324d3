/*
 * Keeps a settable derived key and offers async prompts to derive it from encrypted text and salt
 * or to save device credentials, plus master-password changes and turning credential encryption on
 * or off.
 */
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IKeyCredentialService
{
    public byte[] DerivedKey { get; set; }

    Task<bool> PromptForDerivedKeyAsync(string encryptedText, string salt);
    Task<bool> PromptForSaveCredentials(List<DeviceModel> devicesToSave, bool useEncryption);
    
    Task<bool> HasMasterPasswordAsync();
    Task<bool> ChangeMasterPasswordAsync(string currentPassword, string newPassword);
    Task<bool> IsCredentialEncryptionEnabledAsync();
    Task<bool> EnableEncryptionAsync(string masterPassword);
    Task<bool> DisableEncryptionAsync(string masterPassword);
}
