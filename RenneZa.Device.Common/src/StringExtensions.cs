/*
 * Splits a string into consecutive fixed-length pieces; a shorter remainder is dropped, so "abcde"
 * split by 2 gives "ab" and "cd".
 */
using System.Collections.Generic;

namespace RenneZa.Device.Common;

public static class StringExtensions
{
    public static IEnumerable<string> ChunkSplitString(this string s, int length)
    {
        for (int i = 0; i < s.Length / length; i++)
        {
            yield return s.Substring(i * length, length);
        }
    }
}
