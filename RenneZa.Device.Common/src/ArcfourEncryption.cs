/*
 * Implements the arcfour stream cipher. Initialize builds a 256-byte permutation from a key and
 * resets both indexes. Crypt XORs data in place with the keystream, so the same call both encrypts
 * and decrypts.
 */
namespace RenneZa.Device.Common;
/// <summary>
/// Encryption/decryption using the arcfour algorithm.
/// </summary>
public class ArcfourEncryption
{
    private byte i;

    private byte j;

    private byte[] Sbox = new byte[256];

    /// <summary>
    /// len must be at least 1 and no larger than key.Length, because each key byte is read as key[t
    /// % len]. The byte counter wraps from 255 to 0, which ends each 256-step loop.
    /// </summary>
    public void Initialize(byte[] key, ushort len)
    {
        byte s;
        byte t = 0;
        byte q = 0;
        do
        {
            Sbox[t] = t;
            t++;
        }
        while (t != 0);
        t = 0;
        do
        {
            q = (byte)(q + Sbox[t] + key[t % len]);
            s = Sbox[t];
            Sbox[t] = Sbox[q];
            Sbox[q] = s;
            t++;
        }
        while (t != 0);
        i = 0;
        j = 0;
    }

    public void Crypt(byte[] data, ushort len)
    {
        byte y;
        byte z;
        byte qa = i;
        byte ra = j;
        int pos = 0;
        // Works on the first len bytes and stores the indexes back, so later calls continue the
        // same keystream instead of restarting it.
        while (len-- > 0)
        {
            qa++;
            y = Sbox[qa];
            ra += y;
            z = Sbox[ra];
            Sbox[qa] = z;
            Sbox[ra] = y;
            y += z;
            z = Sbox[y];
            data[pos++] ^= z;
        }
        i = qa;
        j = ra;
    }
}
