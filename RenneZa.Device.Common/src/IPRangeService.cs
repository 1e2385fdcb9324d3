/*
 * Validates and expands IPv4 range patterns whose four dot-separated parts are each a number from
 * 0 to 255, a "*" wildcard or an ascending "a-b" range. GetEnumerableList checks the whole
 * pattern, then turns each part into its ordered list of values, so both public expansion methods
 * throw ArgumentException on an invalid pattern. GetRangeCount multiplies the list sizes, and
 * GetEnumerableIPsFromRange yields their cross product as addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace RenneZa.Device.Common;

public class IPRangeService : IIPRangeService
{
    private const byte MaxValue = 255;
    private const byte MinValue = 0;

    /// <summary>
    /// Null gives false rather than throwing, and a pattern needs exactly four parts, so "10.0.1"
    /// fails.
    /// </summary>
    public bool IsValidIPRange(string ipRange)
    {
        if (ipRange is null)
        {
            return false;
        }

        var parts = ipRange.Split('.');
        // A part passes if it is a plain number, a wildcard or a range.
        return parts.Length == 4 && parts
                .Select((x, i) => new { X = x, I = i })
                .All(x => IsInteger(x.X, x.I) || IsWildCard(x.X, x.I) || IsRange(x.X, x.I));
    }

    private static bool IsWildCard(string x, int i)
    {
        return x == "*";
    }

    private static bool IsInteger(string x, int i)
    {
        return int.TryParse(x, out int parsedInt) && IsValidPart(parsedInt, i);
    }

    private static bool IsRange(string x, int i)
    {
        // Needs exactly one hyphen with a number on each side; "-1" splits into "" and "1", and
        // the empty half fails to parse.
        string[] parts = x.Split('-');
        if (parts.Length != 2)
        {
            return false;
        }

        if (!int.TryParse(parts[0], out int firstValue) || !int.TryParse(parts[1], out int secondValue))
        {
            return false;
        }

        if (!IsValidPart(firstValue, i) || !IsValidPart(secondValue, i))
        {
            return false;
        }

        // Strictly ascending, so "4-4" and "5-1" are rejected.
        return firstValue < secondValue;
    }

    private static IEnumerable<int> GetWildcardEnumerable()
    {
        return Enumerable.Range(0, 256);
    }

    private static IEnumerable<int> GetIntegerEnumerable(string x)
    {
        yield return int.Parse(x);
    }

    private static IEnumerable<int> GetRangeEnumerable(string x)
    {
        var parts = x.Split('-');
        int start = int.Parse(parts[0]);
        int end = int.Parse(parts[1]);
        // Inclusive: "1-4" gives start 1 and count 4 - 1 + 1 = 4, yielding 1, 2, 3, 4.
        return Enumerable.Range(start, end - start + 1);
    }

    private static bool IsValidPart(int parsedInt, int i)
    {
        return parsedInt >= MinValue && parsedInt <= MaxValue;
    }

    private Queue<List<int>> GetEnumerableList(string ipRange)
    {
        // Validation runs before any list is built, so a bad pattern fails here with nothing
        // partly expanded.
        if (!IsValidIPRange(ipRange)) { throw new ArgumentException("Must pass in a valid ip range"); }

        string[] parts = ipRange.Split('.');
        var queue = new Queue<List<int>>();

        int i = 0;
        foreach (string part in parts)
        {
            List<int> enumerable;

            if (IsWildCard(part, i))
            {
                enumerable = GetWildcardEnumerable().ToList();
            }
            else if (IsInteger(part, i))
            {
                enumerable = GetIntegerEnumerable(part).ToList();
            }
            else if (IsRange(part, i))
            {
                enumerable = GetRangeEnumerable(part).ToList();
            }
            else
            {
                throw new ArgumentException("Invalid ip part");
            }

            // Queue order is octet order, so the first dequeue returns the first octet.
            queue.Enqueue(enumerable);
            i++;
        }

        return queue;
    }

    public int GetRangeCount(string ipRange)
    {
        // The count is the product of the part sizes: "10.0.*.1-4" gives 1*1*256*4 = 1024. It is
        // worked out in long (all four parts "*" give 2^32) and capped at int.MaxValue.
        return (int)Math.Min(int.MaxValue, GetEnumerableList(ipRange)
            .Select(x => (long)x.Count)
            .Aggregate(1L, (x, y) => x * y));
    }

    public IEnumerable<IPAddress> GetEnumerableIPsFromRange(string ipRange)
    {
        var partValues = GetEnumerableList(ipRange);
        // Exactly four lists are present because validation required four parts.
        var part1 = partValues.Dequeue().ToList();
        var part2 = partValues.Dequeue().ToList();
        var part3 = partValues.Dequeue().ToList();
        var part4 = partValues.Dequeue().ToList();
        return from x in part1
               from y in part2
               from z in part3
               from w in part4
               select IPAddress.Parse($"{x}.{y}.{z}.{w}");
    }
}
