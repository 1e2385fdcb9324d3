/*
 * Converts strings to booleans and a pair of counts to a selection summary for bindings.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace RenneZa.Core.App.Converters;

public static class StringExtConverter
{
    /// <summary>
    /// "1" gives true and "0" gives false. Other text goes through bool.TryParse, so "True" gives
    /// true. Null or unparsable text gives false.
    /// </summary>
    public static readonly IValueConverter ToBooleanNullIsFalse = new FuncValueConverter<string, bool>(s => s is not "0" and not "1"
        ? bool.TryParse(s, out var result) && result
        : s is "1");
    
    /// <summary>
    /// Same as above, except null or unparsable text gives true.
    /// </summary>
    public static readonly IValueConverter ToBooleanNullIsTrue = new FuncValueConverter<string, bool>(s => s is not "0" and not "1"
        ? !bool.TryParse(s, out var result) || result
        : s is "1");
    
    /// <summary>
    /// Gives a string only when exactly two counts arrive, for example 3 and 10 give "3 selected
    /// out of 10 devices". Any other number of counts gives an empty string.
    /// </summary>
    public static readonly IMultiValueConverter SelectionCountsToDeviceString = new FuncMultiValueConverter<int, string>(
        counts =>
        {
            var arr = counts.ToArray();
            return arr.Length == 2
                ? $"{arr[0]} selected out of {arr[1]} devices"
                : string.Empty;
        });
}
