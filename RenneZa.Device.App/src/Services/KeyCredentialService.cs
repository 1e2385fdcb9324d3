using CommunityToolkit.Mvvm.DependencyInjection;

using RenneZa.Device.App.Dto;
using RenneZa.Device.App.Exceptions;
using RenneZa.Device.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Views;
using RenneZa.Device.MK64;
using RenneZa.Core.App.Extensions;

namespace RenneZa.Device.App.Services;

/// <summary>
/// Service for managing key credentials and retrieving values associated with keys.
/// </summary>
public class KeyCredentialService : IKeyCredentialService
{

    #region Private Fields

    private readonly IDeviceCredentialService _deviceCredentialService;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes an instance of the <see cref="KeyCredentialService"/> class.
    /// </summary>
    /// <param name="deviceCredentialService">The device credential service.</param>
    public KeyCredentialService(
        IDeviceCredentialService deviceCredentialService)
    {
        _deviceCredentialService = deviceCredentialService;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Derivedkey used to decrypted device credentials.
    /// </summary>
    public byte[]? DerivedKey { get; set; }

    #endregion

    #region Public Methods

    /// <summary>
    /// Prompts the user for the derived key to decrypt credentials.
    /// </summary>
    /// <param name="encryptedText">The encrypted text to verify the password against.</param>
    /// <param name="salt">The salt used for key derivation.</param>
    /// <returns>True if the key was derived successfully, false otherwise.</returns>
    public async Task<bool> PromptForDerivedKeyAsync(
        string encryptedText,
        string salt)
    {
        // The window comes from the container, and its DataContext is read after the dialog closes
        // to get the result.
        var window = Ioc.Default.GetRequiredService<CredentialManagementLoginWindow>();

        await window.ShowWithActiveWindow<ViewModels.CredentialManagementLoginViewModel>(
            loginVm =>
            {
                loginVm.EncryptedText = encryptedText;
                loginVm.Salt = salt;
            });

        // Success needs a finished dialog with a non-empty password; the key is derived from the
        // password alone, not from the salt passed in.
        if (window.DataContext is ViewModels.CredentialManagementLoginViewModel loginViewModel
            && loginViewModel.IsCompleted
            && !string.IsNullOrEmpty(loginViewModel.Password))
        {
            // Derive the key from password using PBKDF2
            DerivedKey = KeyDerivationHelper.DeriveKey(loginViewModel.Password);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prompts the user to save credentials, optionally creating a master password first.
    /// </summary>
    /// <param name="devicesToSave">List of device models to save credentials for.</param>
    /// <param name="useEncryption">If true, credentials will be encrypted with a password.</param>
    /// <returns>True if credentials were saved successfully, false otherwise.</returns>
    public async Task<bool> PromptForSaveCredentials(
        List<DeviceModel> devicesToSave,
        bool useEncryption)
    {
        // Get existing credentials
        var existingCredentials = await _deviceCredentialService.GetCredentialsAsync();
        var credentials = existingCredentials ?? new DeviceCredentialsDto();
        credentials.Credentials ??= new Dictionary<string, DeviceCredentialDto>();

        bool shouldEncrypt = useEncryption;

        // Check if we need to create a master password
        // This happens when useEncryption is true but no credentials exist yet
        if (DerivedKey == null && credentials.Credentials.Count == 0)
        {
            var createWindow = Ioc.Default.GetRequiredService<CreateMasterPasswordWindow>();
            await createWindow.ShowWithActiveWindow<ViewModels.CreateMasterPasswordViewModel>();
            
            if (createWindow.DataContext is ViewModels.CreateMasterPasswordViewModel createVm)
            {
                if (!createVm.IsComplete)
                {
                    // User cancelled
                    return false;
                }

                if (createVm.SkipEncryption)
                {
                    shouldEncrypt = false;
                }
                else
                {
                    // Derive the key from password using PBKDF2
                    DerivedKey = KeyDerivationHelper.DeriveKey(createVm.Password!);
                    shouldEncrypt = true;
                }
            }
            else
            {
                // User cancelled
                return false;
            }
        }
        else if (useEncryption && DerivedKey == null && credentials.Credentials.Count > 0)
        {
            // Check if any existing credentials have encryption markers (salt, etc.)
            var encryptedDevice = credentials.Credentials.Values
                .FirstOrDefault(x => !string.IsNullOrEmpty(x.Salt) &&
                (!string.IsNullOrEmpty(x.EncryptedUserId) || !string.IsNullOrEmpty(x.EncryptedPassword) || !string.IsNullOrEmpty(x.EncryptedSecurityCode)));

            // A sample ciphertext and its salt are handed to the login prompt; without one there
            // is nothing to check against and saving is aborted.
            string? encryptedText = encryptedDevice?.EncryptedPassword ?? encryptedDevice?.EncryptedUserId ?? encryptedDevice?.EncryptedSecurityCode;
            string? salt = encryptedDevice?.Salt;

            if (encryptedText == null || salt == null)
            {
                return false;
            }

            if (!await this.PromptForDerivedKeyAsync(encryptedText, salt))
            {
                // User cancelled
                return false;
            }

            shouldEncrypt = true;
        }

        foreach (var device in devicesToSave)
        {
            string username;
            string password;
            string? pinCode;

            if (device.Device is MK64Device mk64Device)
            {
                username = mk64Device.Username;
                password = mk64Device.Password;
                pinCode = mk64Device.PendingSecurityCode ?? mk64Device.SecurityCode;

                // Check for default factory credentials
                if (username == "user" && password == "password" && pinCode == "845464")
                {
                    // Remove from dictionary if exists, otherwise don't add
                    credentials.Credentials.Remove(device.MacAddress ?? string.Empty);
                    continue;
                }
            }
            else
            {
                // Only MK64 devices are supported; any other device stops the whole save before
                // anything is written.
                throw new UnsupportedDeviceFamilyException();
            }

            // Store credentials for this device
            if (shouldEncrypt && this.DerivedKey != null)
            {
                var salt = EncryptionHelper.GenerateSalt();
                var derivedKey = this.DerivedKey;
                // Devices with no MAC address all share the empty-string key, so each overwrites
                // the last.
                credentials.Credentials[device.MacAddress ?? string.Empty] = new DeviceCredentialDto
                {
                    Salt = salt,
                    EncryptedUserId = EncryptionHelper.Encrypt(derivedKey, username, salt),
                    EncryptedPassword = EncryptionHelper.Encrypt(derivedKey, password, salt),
                    EncryptedSecurityCode = EncryptionHelper.Encrypt(derivedKey, pinCode, salt)
                };
            }
            else
            {
                // Store as unencrypted
                credentials.Credentials[device.MacAddress ?? string.Empty] = new DeviceCredentialDto
                {
                    Salt = null,
                    EncryptedUserId = username,
                    EncryptedPassword = password,
                    EncryptedSecurityCode = pinCode
                };
            }
        }

        // Write to credential service
        await _deviceCredentialService.WriteCredentialsAsync(credentials);

        return true;
    }

    /// <summary>
    /// Checks if a master password has been created (i.e., if credentials exist and are encrypted).
    /// </summary>
    /// <returns>True if master password exists (credentials are encrypted), false otherwise.</returns>
    public async Task<bool> HasMasterPasswordAsync()
    {
        var credentials = await _deviceCredentialService.GetCredentialsAsync();
        if (credentials?.Credentials == null || credentials.Credentials.Count == 0)
        {
            return false;
        }

        // Check if any credentials are encrypted (have a salt)
        return credentials.Credentials.Values.Any(x => !string.IsNullOrEmpty(x.Salt) &&
            (!string.IsNullOrEmpty(x.EncryptedUserId) || !string.IsNullOrEmpty(x.EncryptedPassword) || !string.IsNullOrEmpty(x.EncryptedSecurityCode)));
    }

    /// <summary>
    /// Changes the master password for encrypted credentials.
    /// </summary>
    /// <param name="currentPassword">The current master password.</param>
    /// <param name="newPassword">The new master password.</param>
    /// <returns>True if the password was changed successfully, false otherwise.</returns>
    public async Task<bool> ChangeMasterPasswordAsync(
        string currentPassword,
        string newPassword)
    {
        var credentials = await _deviceCredentialService.GetCredentialsAsync();
        if (credentials?.Credentials == null || credentials.Credentials.Count == 0)
        {
            return false;
        }

        // Derive keys from current and new passwords
        var currentDerivedKey = KeyDerivationHelper.DeriveKey(currentPassword);
        var newDerivedKey = KeyDerivationHelper.DeriveKey(newPassword);

        try
        {
            // Decrypt all credentials with current key, then re-encrypt with new key
            var updatedCredentials = new DeviceCredentialsDto
            {
                Credentials = new Dictionary<string, DeviceCredentialDto>()
            };

            foreach (var (mac, cred) in credentials.Credentials)
            {
                if (string.IsNullOrEmpty(cred.Salt))
                {
                    // Not encrypted, keep as is
                    updatedCredentials.Credentials[mac] = cred;
                    continue;
                }

                // Decrypt with current key
                string? decryptedUserId = null;
                string? decryptedPassword = null;
                string? decryptedSecurityCode = null;

                try
                {
                    if (!string.IsNullOrEmpty(cred.EncryptedUserId))
                    {
                        decryptedUserId = EncryptionHelper.Decrypt(currentDerivedKey, cred.EncryptedUserId, cred.Salt);
                    }
                    if (!string.IsNullOrEmpty(cred.EncryptedPassword))
                    {
                        decryptedPassword = EncryptionHelper.Decrypt(currentDerivedKey, cred.EncryptedPassword, cred.Salt);
                    }
                    if (!string.IsNullOrEmpty(cred.EncryptedSecurityCode))
                    {
                        decryptedSecurityCode = EncryptionHelper.Decrypt(currentDerivedKey, cred.EncryptedSecurityCode, cred.Salt);
                    }
                }
                catch
                {
                    // Failed to decrypt with current password - wrong password
                    return false;
                }

                // Encrypt with new key
                var newSalt = EncryptionHelper.GenerateSalt();
                updatedCredentials.Credentials[mac] = new DeviceCredentialDto
                {
                    Salt = newSalt,
                    EncryptedUserId = !string.IsNullOrEmpty(decryptedUserId)
                        ? EncryptionHelper.Encrypt(newDerivedKey, decryptedUserId, newSalt)
                        : null,
                    EncryptedPassword = !string.IsNullOrEmpty(decryptedPassword)
                        ? EncryptionHelper.Encrypt(newDerivedKey, decryptedPassword, newSalt)
                        : null,
                    EncryptedSecurityCode = !string.IsNullOrEmpty(decryptedSecurityCode)
                        ? EncryptionHelper.Encrypt(newDerivedKey, decryptedSecurityCode, newSalt)
                        : null
                };
            }

            await _deviceCredentialService.WriteCredentialsAsync(updatedCredentials);
            // The session key is swapped only after the write succeeds, so later saves use the new
            // password.
            this.DerivedKey = newDerivedKey;
            return true;
        }
        catch
        {
            // Failed to change password
            return false;
        }
    }

    /// <summary>
    /// Checks if credential encryption is currently enabled (i.e., if credentials are encrypted).
    /// </summary>
    /// <returns>True if encryption is enabled (credentials are encrypted), false otherwise.</returns>
    public async Task<bool> IsCredentialEncryptionEnabledAsync()
    {
        var credentials = await _deviceCredentialService.GetCredentialsAsync();
        if (credentials?.Credentials == null || credentials.Credentials.Count == 0)
        {
            return false;
        }

        // Check if any credentials are encrypted (have a salt)
        return credentials.Credentials.Values.Any(x => !string.IsNullOrEmpty(x.Salt));
    }

    /// <summary>
    /// Enables credential encryption by encrypting existing credentials.
    /// </summary>
    /// <param name="masterPassword">The master password to use for encryption.</param>
    /// <returns>True if encryption was enabled successfully, false otherwise.</returns>
    public async Task<bool> EnableEncryptionAsync(string masterPassword)
    {
        var credentials = await _deviceCredentialService.GetCredentialsAsync();
        if (credentials?.Credentials == null || credentials.Credentials.Count == 0)
        {
            // No credentials to encrypt
            return true;
        }

        // Derive the key from password using PBKDF2
        var derivedKey = KeyDerivationHelper.DeriveKey(masterPassword);

        try
        {
            var encryptedCredentials = new DeviceCredentialsDto
            {
                Credentials = new Dictionary<string, DeviceCredentialDto>()
            };

            foreach (var (mac, cred) in credentials.Credentials)
            {
                if (!string.IsNullOrEmpty(cred.Salt))
                {
                    // Already encrypted, this shouldn't happen but handle gracefully
                    throw new Exception("Cannot enable encryption when credentials are already encrypted");
                }

                // Encrypt the credentials
                var salt = EncryptionHelper.GenerateSalt();

                // Empty fields stay null instead of being encrypted, so a blank value is not
                // turned into ciphertext.
                encryptedCredentials.Credentials[mac] = new DeviceCredentialDto
                {
                    Salt = salt,
                    EncryptedUserId = !string.IsNullOrEmpty(cred.EncryptedUserId)
                        ? EncryptionHelper.Encrypt(derivedKey, cred.EncryptedUserId, salt)
                        : null,
                    EncryptedPassword = !string.IsNullOrEmpty(cred.EncryptedPassword)
                        ? EncryptionHelper.Encrypt(derivedKey, cred.EncryptedPassword, salt)
                        : null,
                    EncryptedSecurityCode = !string.IsNullOrEmpty(cred.EncryptedSecurityCode)
                        ? EncryptionHelper.Encrypt(derivedKey, cred.EncryptedSecurityCode, salt)
                        : null
                };
            }

            // Write encrypted credentials
            await _deviceCredentialService.WriteCredentialsAsync(encryptedCredentials);

            // Set the derived key for the current session
            this.DerivedKey = derivedKey;

            return true;
        }
        catch
        {
            // Failed to enable encryption
            return false;
        }
    }

    /// <summary>
    /// Disables credential encryption by decrypting existing credentials.
    /// Requires the master password to decrypt credentials first.
    /// </summary>
    /// <param name="masterPassword">The master password to decrypt credentials.</param>
    /// <returns>True if encryption was disabled successfully, false otherwise.</returns>
    public async Task<bool> DisableEncryptionAsync(string masterPassword)
    {
        var credentials = await _deviceCredentialService.GetCredentialsAsync();
        if (credentials?.Credentials == null || credentials.Credentials.Count == 0)
        {
            // No credentials to decrypt
            return true;
        }

        // Derive the key from password using PBKDF2
        var derivedKey = KeyDerivationHelper.DeriveKey(masterPassword);

        try
        {
            var decryptedCredentials = new DeviceCredentialsDto
            {
                Credentials = new Dictionary<string, DeviceCredentialDto>()
            };

            foreach (var (mac, cred) in credentials.Credentials)
            {
                if (string.IsNullOrEmpty(cred.Salt))
                {
                    // Not encrypted, this shouldn't happen but handle gracefully
                    throw new Exception("Cannot disable encryption when credentials are already unencrypted");
                }

                // Decrypt the credentials using the original salt
                string? decryptedUserId = null;
                string? decryptedPassword = null;
                string? decryptedSecurityCode = null;

                try
                {
                    if (!string.IsNullOrEmpty(cred.EncryptedUserId))
                    {
                        decryptedUserId = EncryptionHelper.Decrypt(derivedKey, cred.EncryptedUserId, cred.Salt);
                    }
                    if (!string.IsNullOrEmpty(cred.EncryptedPassword))
                    {
                        decryptedPassword = EncryptionHelper.Decrypt(derivedKey, cred.EncryptedPassword, cred.Salt);
                    }
                    if (!string.IsNullOrEmpty(cred.EncryptedSecurityCode))
                    {
                        decryptedSecurityCode = EncryptionHelper.Decrypt(derivedKey, cred.EncryptedSecurityCode, cred.Salt);
                    }
                }
                catch
                {
                    // Failed to decrypt with current password - wrong password
                    return false;
                }

                // Store as unencrypted
                decryptedCredentials.Credentials[mac] = new DeviceCredentialDto
                {
                    Salt = null,
                    EncryptedUserId = decryptedUserId,
                    EncryptedPassword = decryptedPassword,
                    EncryptedSecurityCode = decryptedSecurityCode
                };
            }

            // Write decrypted credentials
            await _deviceCredentialService.WriteCredentialsAsync(decryptedCredentials);

            // Clear the derived key for the current session
            this.DerivedKey = null;

            return true;
        }
        catch
        {
            // Failed to disable encryption
            return false;
        }
    }

    #endregion
}
