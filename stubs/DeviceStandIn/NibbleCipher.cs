// Part of the stand-in for the MK64 unit: the unit's side of the nonce command cipher, a 16-entry
// (nibble) RC4 keyed from the security code and the key arrays of RenneZa.Device.MK64. It is its own
// inverse, so the same call decrypts what the app encrypted.
using RenneZa.Device.MK64;

namespace DeviceStandIn;

public static class NibbleCipher
{
    public static byte[] Apply(string securityCode, byte[] data)
    {
        var key = new byte[8];
        for (var i = 0; i < Mk64CommunicationService.AppKeys.Length; i++)
        {
            key[i] = (byte)((byte)(securityCode[i] + Mk64CommunicationService.AppKeys[i]) ^ Mk64CommunicationService.AppKeyOps[i]);
        }
        Mk64CommunicationService.SuffixKeyValues.CopyTo(key, key.Length - Mk64CommunicationService.SuffixKeyValues.Length);

        var box = Enumerable.Range(0, 16).Select(x => (byte)x).ToArray();
        for (int m = 0, k = 0; m < 16; m++)
        {
            k = (k + box[m] + key[m % key.Length]) & 15;
            (box[m], box[k]) = (box[k], box[m]);
        }
        // One pass of the generator whose output is thrown away.
        for (int m = 0, k = 0; m < 16; m++)
        {
            k = (k + box[m]) & 15;
            (box[m], box[k]) = (box[k], box[m]);
        }

        var result = (byte[])data.Clone();
        for (int l = 0, i = 0, j = 0; l < result.Length; l++)
        {
            var r = 0;
            for (var half = 0; half < 2; half++)
            {
                i = (i + 1) & 15;
                j = (j + box[i]) & 15;
                (box[i], box[j]) = (box[j], box[i]);
                r |= box[(box[i] + box[j]) & 15] << (4 * half);
            }
            result[l] ^= (byte)r;
        }
        return result;
    }
}
