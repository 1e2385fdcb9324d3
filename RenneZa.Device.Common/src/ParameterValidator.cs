/*
 * Holds a regular expression pattern, the name of the function to evaluate it with, and a label.
 */
using System;

namespace RenneZa.Device.Common;

public class ParameterValidator
{
    public string? Regex { get; set; }

    /// <summary>
    /// Gets or sets which string evaluation function to use on the input string. Use 'Match' or 'IsMatch'.
    /// </summary>
    public string? Type { get; set; }

    public string? Label { get; set; }
}
