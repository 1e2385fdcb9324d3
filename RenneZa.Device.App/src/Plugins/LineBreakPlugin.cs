/*
 * Lets Markdown text containing a literal backslash followed by n render as a line break. Setup
 * turns on pre-rendering of code blocks and registers a LineBreakBlockParser through RegisterTop;
 * for each match that parser consumes exactly the matched characters and returns one CTextBlock
 * holding a single CLineBreak. LineBreakInlineParser reports an empty range and returns no
 * inlines.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Collections;
using ColorTextBlock.Avalonia;
using Markdown.Avalonia;
using Markdown.Avalonia.Parsers;
using Markdown.Avalonia.Plugins;

namespace RenneZa.Device.App.Plugins;

/// <summary>
/// Custom plugin that supports custom line breaks using a pattern
/// other than "\n".
/// </summary>
public class LineBreakPlugin : IMdAvPlugin
{
    /// <summary>
    /// Matches a backslash then n, or N because of IgnoreCase, unless a carriage return directly
    /// precedes it.
    /// </summary>
    private readonly Regex _regex = new("(?<!\\r)\\\\n", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public LineBreakPlugin()
    {

    }

    public void Setup(SetupInfo info)
    {
        info.EnablePreRenderingCodeBlock = true;

        info.RegisterTop(new LineBreakBlockParser(_regex, nameof(LineBreakBlockParser)));
    }
}

public class LineBreakInlineParser(Regex pattern, string name) : InlineParser(pattern, name)
{
    public override IEnumerable<CInline> Convert(
        string text,
        Match firstMatch,
        IMarkdownEngine engine,
        out int parseTextBegin,
        out int parseTextEnd)
    {
        parseTextBegin = 0;
        parseTextEnd = 0;
        return [];
    }
}

public class LineBreakBlockParser(Regex pattern, string name) : BlockParser(pattern, name)
{
    public override IEnumerable<Control> Convert(
        string text,
        Match firstMatch,
        ParseStatus status,
        IMarkdownEngine engine,
        out int parseTextBegin,
        out int parseTextEnd)
    {
        // Consumes only the match itself: a match at index 10 gives begin 10 and end 12.
        parseTextBegin = firstMatch.Index;
        parseTextEnd = firstMatch.Index + firstMatch.Length;

        return
        [
            new CTextBlock
            {
                Content = new AvaloniaList<CInline>()
                {
                    new CLineBreak()
                }
            }
        ];
    }
}
