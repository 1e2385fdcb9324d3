/*
 * Encrypts strings with AES-GCM under a per-value key. The stored text is Base64 of the nonce, the
 * tag and the ciphertext, in that order.
 */
using System.Security.Cryptography;
using System.Text;

namespace RenneZa.Device.App.Helpers;

/// <summary>
/// AES-GCM under a key made from the derived master key and the value's salt; a wrong key fails
/// the tag check and throws CryptographicException.
/// </summary>
public static class EncryptionHelper
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string GenerateSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    public static string Encrypt(byte[] key, string plainText, string salt)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        // A 5-byte text gives 12 + 16 + 5 = 33 bytes, which is 44 Base64 characters.
        var output = new byte[NonceSize + TagSize + plain.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(SaltedKey(key, salt), TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(output);
    }

    public static string Decrypt(byte[] key, string cipherText, string salt)
    {
        var input = Convert.FromBase64String(cipherText);
        // Input under 28 bytes makes this size negative and throws before decryption.
        var plain = new byte[input.Length - NonceSize - TagSize];
        using var aes = new AesGcm(SaltedKey(key, salt), TagSize);
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize), input.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// HMAC-SHA256 yields 32 bytes, so AesGcm runs as AES-256 whatever the master key's length. The
    /// salt must be valid Base64.
    /// </summary>
    private static byte[] SaltedKey(byte[] key, string salt) => HMACSHA256.HashData(key, Convert.FromBase64String(salt));
}
