/*
 * Checks how IPRangeService reads dotted ranges whose parts are numbers, from-to spans or "*":
 * counting and expanding a range, and telling valid ranges from invalid ones.
 */
using RenneZa.Device.Common;

namespace RenneZa.Tests;

public class IPRangeServiceTests
{
    private readonly IPRangeService _service = new();

    [Fact]
    public void ExpandsARangeWithTheLastPartFastest()
    {
        // Parts 1-2 and 1-3 give 2 × 3 = 6 addresses.
        Assert.Equal(6, _service.GetRangeCount("127.0.1-2.1-3"));
        // The last part steps first, then the third rolls over.
        Assert.Equal(
            ["127.0.1.1", "127.0.1.2", "127.0.1.3", "127.0.2.1", "127.0.2.2", "127.0.2.3"],
            _service.GetEnumerableIPsFromRange("127.0.1-2.1-3").Select(ip => ip.ToString()));
    }

    [Fact]
    public void RejectsPartsOutsideZeroTo255AndEmptyRanges()
    {
        Assert.True(_service.IsValidIPRange("127.0.*.0-255"));
        Assert.False(_service.IsValidIPRange("-1.0.0.1"));
        Assert.False(_service.IsValidIPRange("127.0.0.256"));
        // A span whose ends are equal, 5-5, is refused, as is a range of three parts.
        Assert.False(_service.IsValidIPRange("127.0.5-5.1"));
        Assert.False(_service.IsValidIPRange("127.0.1"));
        // A part that is not a number makes GetRangeCount throw ArgumentException rather than
        // return a count.
        Assert.Throws<ArgumentException>(() => _service.GetRangeCount("127.0.0.x"));
    }
}
