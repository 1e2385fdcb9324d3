using System.Security.Cryptography;
using System.Text;

namespace RenneZa.Device.App.Helpers;

public static class KeyDerivationHelper
{
    private static readonly byte[] KeySalt = Encoding.UTF8.GetBytes("RenneZa.Device.App.MasterPassword");
    private const int Iterations = 200_000;

    /// <summary>
    /// The 256-bit key of a master password (PBKDF2-SHA256); each stored value adds its own salt
    /// (EncryptionHelper).
    /// </summary>
    public static byte[] DeriveKey(string password) =>
        Rfc2898DeriveBytes.Pbkdf2(password, KeySalt, Iterations, HashAlgorithmName.SHA256, 32);
}
