/*
 * Reads the encryption key for a GUID and sets one from a password.
 */
namespace RenneZa.Device.App.Services;

public interface IProjectKeyService
{
    string GetEncryptionKey(Guid id);

    void SetEncryptionKey(Guid id, string password);
}
