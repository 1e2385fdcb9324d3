/*
 * Holds a validation pattern with its error text and a list of pattern and replacement pairs, all
 * as unparsed strings.
 */
using System.Collections.Generic;

namespace RenneZa.Device.Common;

public class RegexOption
{
    public string Regex { get; set; }
    public string RegexError { get; set; }
    public List<RegexReplacementOption> Replacements { get; set; }
}

public class RegexReplacementOption
{
    public string Regex { get; set; }
    public string Replacement { get; set; }
}
