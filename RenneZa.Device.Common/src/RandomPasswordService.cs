/*
 * Generates random passwords of uppercase letters and digits, picking each character with the
 * cryptographic random number generator.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RenneZa.Device.Common;

public class RandomPasswordService : IRandomPasswordService
{
    private const string Numbers = "0123456789";
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string NumbersAndLetters = $"{Numbers}{Letters}";

    public string GenerateRandomPassword(int length = 8)
    {
        // Zero or a negative length throws a plain Exception; the default length is 8.
        if (length <= 0)
        {
            throw new Exception("Must be greater than 0");
        }

        var sb = new StringBuilder();

        for (var i = 0; i < length; i++)
        {
            // GetInt32(36) returns 0 to 35, so each of the 36 characters is equally likely at
            // every position.
            char letter = NumbersAndLetters[RandomNumberGenerator.GetInt32(NumbersAndLetters.Length)];
            sb.Append(letter);
        }

        return sb.ToString();
    }
}
