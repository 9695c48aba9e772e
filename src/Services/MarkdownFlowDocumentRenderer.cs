/*
 * Converts markdown text into a WPF FlowDocument in one forward pass over its lines. Render keeps
 * a single line cursor, and each block branch consumes its own lines, adds one block and restarts
 * the loop, so the order of the checks decides which reading wins. Text inside blocks goes through
 * AddInlines, which tokenizes it with a generated regex and recurses into bold and italic spans.
 * Tables are split with SplitTableRow and assembled by BuildTable. The palette brushes and the
 * citation flag are passed down to every element the pass creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows;

namespace PribeTro.Windows.Services;

public static partial class MarkdownFlowDocumentRenderer
{
    /// <summary>
    /// Brushes used for markdown rendering.
    /// </summary>
    public sealed record ThemePalette(
        Brush TextPrimary,
        Brush TextSecondary,
        Brush TextMuted,
        Brush AccentPrimary,
        Brush AccentSoft,
        Brush BorderSubtle,
        Brush BgSubtle,
        Brush BgCard);

    /// <summary>
    /// Builds a fresh document on each call, and null markdown yields an empty document.
    /// showInlineCitations only matters inside AddInlines, where it decides whether `[cf-…]` code
    /// spans are dropped.
    /// </summary>
    public static FlowDocument Render(string markdown, ThemePalette palette, bool showInlineCitations = true)
    {
        // A ColumnWidth of positive infinity keeps the text in one full-width column instead of
        // splitting it into page columns.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 14,
            Foreground = palette.TextPrimary,
            Background = Brushes.Transparent,
            PagePadding = new Thickness(18, 14, 18, 18),
            TextAlignment = TextAlignment.Left,
            IsOptimalParagraphEnabled = false,
            IsHyphenationEnabled = false,
            ColumnWidth = double.PositiveInfinity
        };

        // CRLF must be replaced before lone CR. Otherwise "a\r\nb" would become "a\n\nb", and the
        // blank line in between would split one paragraph into two.
        var lines = (markdown ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n');

        // Every branch below must move index forward before it continues, or the loop never ends.
        var index = 0;
        while (index < lines.Length)
        {
            var trimmed = lines[index].Trim();
            // Blank lines only separate blocks and produce no output.
            if (string.IsNullOrEmpty(trimmed))
            {
                index++;
                continue;
            }

            // Fences are tested first, so lines inside a code block are never read as headings,
            // lists or tables.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                // Code fence: collect until matching fence.
                index++;
                var codeLines = new List<string>();
                // Code lines are kept untrimmed to preserve indentation. An unclosed fence
                // swallows everything to the end of the input.
                while (index < lines.Length && !lines[index].Trim().StartsWith("```", StringComparison.Ordinal))
                {
                    codeLines.Add(lines[index]);
                    index++;
                }
                // The closing fence is skipped only when one was found.
                if (index < lines.Length)
                {
                    index++;
                }

                var codeParagraph = new Paragraph(new Run(string.Join("\n", codeLines)))
                {
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
                    FontSize = 12.5,
                    Foreground = palette.TextPrimary,
                    Background = palette.BgSubtle,
                    BorderBrush = palette.BorderSubtle,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 6, 0, 10)
                };
                document.Blocks.Add(codeParagraph);
                continue;
            }

            // Only an unbroken run of one character matches, such as "---" or "___". "- - -" is
            // not a rule; it falls through to the bullet list as an item "- -".
            if (HorizontalRuleRegex().IsMatch(trimmed))
            {
                // Thin divider line.
                var divider = new BlockUIContainer(new System.Windows.Controls.Border
                {
                    Height = 1,
                    Background = palette.BorderSubtle,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 4, 0, 4)
                })
                {
                    // The outer container margin and the border's own margin add up, giving the
                    // divider its spacing.
                    Margin = new Thickness(0, 6, 0, 10)
                };
                document.Blocks.Add(divider);
                index++;
                continue;
            }

            var headingMatch = HeadingRegex().Match(trimmed);
            if (headingMatch.Success)
            {
                // level is the count of leading '#', from 1 to 4. "##### x" fails the regex and
                // ends up as body text.
                var level = headingMatch.Groups[1].Value.Length;
                var text = headingMatch.Groups[2].Value.Trim();
                // Levels 1 and 2 are bold, and only level 2 takes the accent colour. KeepWithNext
                // keeps a heading on the same page as the block after it.
                var heading = new Paragraph()
                {
                    FontWeight = level <= 2 ? FontWeights.Bold : FontWeights.SemiBold,
                    Foreground = level == 2 ? palette.AccentPrimary : palette.TextPrimary,
                    FontSize = level switch
                    {
                        1 => 20,
                        2 => 16,
                        3 => 14.5,
                        _ => 14
                    },
                    Margin = level switch
                    {
                        1 => new Thickness(0, 2, 0, 10),
                        2 => new Thickness(0, 14, 0, 6),
                        _ => new Thickness(0, 10, 0, 4)
                    },
                    KeepWithNext = true
                };
                // H1 gets a subtle underline accent.
                if (level == 1)
                {
                    heading.BorderBrush = palette.BorderSubtle;
                    heading.BorderThickness = new Thickness(0, 0, 0, 1);
                    heading.Padding = new Thickness(0, 0, 0, 6);
                }
                AddInlines(heading.Inlines, text, palette, showInlineCitations);
                document.Blocks.Add(heading);
                index++;
                continue;
            }

            // All consecutive '>' lines merge into one paragraph joined by spaces, so line breaks
            // inside a quote are lost. Only one marker is stripped per line, so ">> x" shows as ">
            // x".
            if (trimmed.StartsWith(">", StringComparison.Ordinal))
            {
                var buffer = new List<string>();
                while (index < lines.Length && lines[index].Trim().StartsWith(">", StringComparison.Ordinal))
                {
                    var qline = lines[index].Trim();
                    buffer.Add(qline.Length > 1 ? qline[1..].TrimStart() : string.Empty);
                    index++;
                }
                var quote = new Paragraph()
                {
                    Foreground = palette.TextSecondary,
                    Background = palette.BgSubtle,
                    BorderBrush = palette.AccentPrimary,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(12, 6, 12, 6),
                    Margin = new Thickness(0, 4, 0, 10),
                    LineHeight = 22
                };
                AddInlines(quote.Inlines, string.Join(" ", buffer), palette, showInlineCitations);
                document.Blocks.Add(quote);
                continue;
            }

            // A table needs a pipe on this line and a separator on the next. The separator regex
            // needs at least two dash groups, so "|---|" alone does not start a table.
            if (trimmed.Contains('|') && index + 1 < lines.Length && TableSeparatorRegex().IsMatch(lines[index + 1].Trim()))
            {
                var headers = SplitTableRow(trimmed);
                // Skips the header line and the separator.
                index += 2;
                var rows = new List<string[]>();
                while (index < lines.Length && lines[index].Trim().Contains('|') && !string.IsNullOrWhiteSpace(lines[index]))
                {
                    rows.Add(SplitTableRow(lines[index].Trim()));
                    index++;
                }
                document.Blocks.Add(BuildTable(headers, rows, palette, showInlineCitations));
                continue;
            }

            // Each item is exactly one line. The first line that doesn't match ends the list, and
            // a wrapped continuation line becomes a separate paragraph.
            if (UnorderedListRegex().IsMatch(trimmed))
            {
                var list = new List
                {
                    MarkerStyle = TextMarkerStyle.Disc,
                    Margin = new Thickness(0, 2, 0, 10),
                    Padding = new Thickness(20, 0, 0, 0)
                };
                while (index < lines.Length)
                {
                    var m = UnorderedListRegex().Match(lines[index].Trim());
                    if (!m.Success)
                    {
                        break;
                    }
                    var item = new Paragraph { Margin = new Thickness(0, 2, 0, 4), LineHeight = 22 };
                    AddInlines(item.Inlines, m.Groups[1].Value.Trim(), palette, showInlineCitations);
                    list.ListItems.Add(new ListItem(item));
                    index++;
                }
                document.Blocks.Add(list);
                continue;
            }

            // WPF numbers the markers itself from 1, so source numbers such as "3." or "7)" are
            // not kept.
            if (OrderedListRegex().IsMatch(trimmed))
            {
                var list = new List
                {
                    MarkerStyle = TextMarkerStyle.Decimal,
                    Margin = new Thickness(0, 2, 0, 10),
                    Padding = new Thickness(22, 0, 0, 0)
                };
                while (index < lines.Length)
                {
                    var m = OrderedListRegex().Match(lines[index].Trim());
                    if (!m.Success)
                    {
                        break;
                    }
                    var item = new Paragraph { Margin = new Thickness(0, 2, 0, 4), LineHeight = 22 };
                    AddInlines(item.Inlines, m.Groups[1].Value.Trim(), palette, showInlineCitations);
                    list.ListItems.Add(new ListItem(item));
                    index++;
                }
                document.Blocks.Add(list);
                continue;
            }

            // This check runs after every markdown structure. A placeholder written as a heading
            // or list item is therefore rendered as that structure, not as a notice.
            if (ReportCompletenessAnalyzer.IsMissingPlaceholderLine(trimmed))
            {
                // Placeholder for missing content: show it as a
                // prominent "missing content" notice.
                var warning = new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06));
                // The line's own text is discarded, and the fixed notice below is shown in its
                // place, using a fixed warning brush rather than a palette brush.
                var notice = new Paragraph
                {
                    Margin = new Thickness(0, 2, 0, 12),
                    Padding = new Thickness(12, 7, 12, 7),
                    BorderBrush = warning,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Background = palette.BgSubtle,
                    FontSize = 13,
                    FontStyle = FontStyles.Italic,
                    Foreground = warning
                };
                notice.Inlines.Add(new Run("\u26A0 Noch offen – im Sitzungstranskript nicht erwähnt (im Tab „Bearbeiten“ ergänzbar)."));
                document.Blocks.Add(notice);
                index++;
                continue;
            }

            // Fallback paragraph with inline formatting.
            var bodyParagraph = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 10),
                LineHeight = 22
            };
            // Consecutive lines join with LineBreak, not spaces, so source line breaks survive.
            // The first line can never meet the break test, because each case was already checked
            // above, so at least one line is always consumed.
            var first = true;
            while (index < lines.Length)
            {
                var current = lines[index].Trim();
                // Placeholder lines are not in this test. One that directly follows body text is
                // absorbed into the paragraph as ordinary text.
                if (string.IsNullOrEmpty(current)
                    || current.StartsWith("```", StringComparison.Ordinal)
                    || HorizontalRuleRegex().IsMatch(current)
                    || HeadingRegex().IsMatch(current)
                    || current.StartsWith(">", StringComparison.Ordinal)
                    || UnorderedListRegex().IsMatch(current)
                    || OrderedListRegex().IsMatch(current)
                    || (current.Contains('|') && index + 1 < lines.Length && TableSeparatorRegex().IsMatch(lines[index + 1].Trim())))
                {
                    break;
                }

                if (!first)
                {
                    bodyParagraph.Inlines.Add(new LineBreak());
                }
                AddInlines(bodyParagraph.Inlines, current, palette, showInlineCitations);
                first = false;
                index++;
            }
            document.Blocks.Add(bodyParagraph);
        }

        return document;
    }

    private static Table BuildTable(string[] headers, List<string[]> rows, ThemePalette palette, bool showInlineCitations)
    {
        // The column count is the larger of the header width and the widest row, or 1 when there
        // are no rows. Headers "a|b" with a row "1|2|3" give three columns, and the third header
        // is empty.
        var columnCount = Math.Max(headers.Length, rows.Count > 0 ? rows.Max(r => r.Length) : 1);
        var table = new Table
        {
            CellSpacing = 0,
            BorderBrush = palette.BorderSubtle,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 6, 0, 12)
        };
        // Columns are added without widths, so WPF shares the available width among them.
        for (var c = 0; c < columnCount; c++)
        {
            table.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        var headerRow = new TableRow { Background = palette.BgSubtle };
        for (var c = 0; c < columnCount; c++)
        {
            // Missing header cells are filled with empty strings to keep the grid rectangular.
            var text = c < headers.Length ? headers[c] : string.Empty;
            var paragraph = new Paragraph { Margin = new Thickness(0), FontWeight = FontWeights.SemiBold, FontSize = 13 };
            AddInlines(paragraph.Inlines, text, palette, showInlineCitations);
            // Each cell draws only its right and bottom edges, and the table's own border supplies
            // the outer frame.
            headerRow.Cells.Add(new TableCell(paragraph)
            {
                Padding = new Thickness(8, 6, 8, 6),
                BorderBrush = palette.BorderSubtle,
                BorderThickness = new Thickness(0, 0, 1, 1)
            });
        }
        group.Rows.Add(headerRow);

        foreach (var row in rows)
        {
            var tableRow = new TableRow();
            for (var c = 0; c < columnCount; c++)
            {
                // Short rows are padded with empty cells, just like the header.
                var text = c < row.Length ? row[c] : string.Empty;
                var paragraph = new Paragraph { Margin = new Thickness(0), FontSize = 13 };
                AddInlines(paragraph.Inlines, text, palette, showInlineCitations);
                tableRow.Cells.Add(new TableCell(paragraph)
                {
                    Padding = new Thickness(8, 5, 8, 5),
                    BorderBrush = palette.BorderSubtle,
                    BorderThickness = new Thickness(0, 0, 1, 1)
                });
            }
            group.Rows.Add(tableRow);
        }

        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Strips at most one leading and one trailing pipe, then splits on the rest. "| a || b |"
    /// gives ["a", "", "b"], and the empty cell is kept.
    /// </summary>
    private static string[] SplitTableRow(string line)
    {
        var content = line.Trim();
        if (content.StartsWith('|'))
        {
            content = content[1..];
        }
        if (content.EndsWith('|'))
        {
            content = content[..^1];
        }
        return content.Split('|').Select(cell => cell.Trim()).ToArray();
    }

    /// <summary>
    /// Walks the regex matches left to right and emits plain Runs for the gaps between them. Bold
    /// and italic recurse on their inner text, so code and links inside them are still formatted;
    /// code and link text are not recursed.
    /// </summary>
    private static void AddInlines(InlineCollection target, string text, ThemePalette palette, bool showInlineCitations)
    {
        var position = 0;
        foreach (Match match in InlineTokenRegex().Matches(text))
        {
            if (match.Index > position)
            {
                // This is the plain text before the token.
                target.Add(new Run(text[position..match.Index]));
            }

            if (match.Groups["code"].Success)
            {
                var codeText = match.Groups["code"].Value;
                // The check ignores case and needs both the "[cf-" prefix and the closing bracket.
                // `[CF-3]` counts as a citation, and `cf-3` does not.
                var isCitation = codeText.StartsWith("[cf-", StringComparison.OrdinalIgnoreCase) && codeText.EndsWith(']');
                // Citation anchors `[cf-…]` are hidden unless inline
                // source references are shown.
                if (isCitation && !showInlineCitations)
                {
                    // Moving position past the token drops it, while the text around it is still
                    // emitted.
                    position = match.Index + match.Length;
                    continue;
                }
                // Spaces pad the code text so its background does not hug the glyphs. Citations
                // are drawn smaller and muted.
                var span = new Span(new Run(" " + codeText + " "))
                {
                    FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
                    FontSize = isCitation ? 11.5 : 12.5,
                    Foreground = isCitation ? palette.TextMuted : palette.AccentPrimary,
                    Background = palette.BgSubtle
                };
                target.Add(span);
            }
            else if (match.Groups["bold"].Success)
            {
                var bold = new Bold();
                AddInlines(bold.Inlines, match.Groups["bold"].Value, palette, showInlineCitations);
                target.Add(bold);
            }
            else if (match.Groups["italic"].Success)
            {
                var italic = new Italic();
                AddInlines(italic.Inlines, match.Groups["italic"].Value, palette, showInlineCitations);
                target.Add(italic);
            }
            else if (match.Groups["linktext"].Success)
            {
                // Only the link text is shown, styled with accent colour and underline; it is a
                // plain Run, not a Hyperlink.
                var link = new Run(match.Groups["linktext"].Value)
                {
                    Foreground = palette.AccentPrimary,
                    TextDecorations = TextDecorations.Underline
                };
                target.Add(link);
            }

            // Marks where the next gap of plain text begins.
            position = match.Index + match.Length;
        }

        // Any text after the last token becomes a final Run, and text with no tokens at all
        // becomes a single Run.
        if (position < text.Length)
        {
            target.Add(new Run(text[position..]));
        }
    }

    /// <summary>
    /// Heading: one to four '#' followed by at least one whitespace character.
    /// </summary>
    [GeneratedRegex(@"^(#{1,4})\s+(.+)$")]
    private static partial Regex HeadingRegex();

    [GeneratedRegex(@"^(\-{3,}|\*{3,}|_{3,})$")]
    private static partial Regex HorizontalRuleRegex();

    /// <summary>
    /// Bullets may be '-', '*' or '•', each followed by whitespace. "**bold**" at the start of a
    /// line therefore stays out of this match.
    /// </summary>
    [GeneratedRegex(@"^[-*•]\s+(.+)$")]
    private static partial Regex UnorderedListRegex();

    /// <summary>
    /// Accepts "1." and "1)" markers.
    /// </summary>
    [GeneratedRegex(@"^\d+[.)]\s+(.+)$")]
    private static partial Regex OrderedListRegex();

    /// <summary>
    /// Each column needs three or more dashes with optional alignment colons, such as
    /// "|:---|---:|".
    /// </summary>
    [GeneratedRegex(@"^\|?(\s*:?-{3,}:?\s*\|)+\s*:?-{3,}:?\s*\|?$")]
    private static partial Regex TableSeparatorRegex();

    /// <summary>
    /// Alternation order matters. Backtick code comes first, so "**" inside code stays literal, and
    /// "**" is tried before a single '*'. The italic lookarounds keep one star of a "**" pair from
    /// being taken as italic. "a *b* __c__" yields "a ", Italic(b), " ", Bold(c). A single
    /// underscore never marks italic.
    /// </summary>
    [GeneratedRegex(@"`(?<code>[^`]+)`|\*\*(?<bold>[^*]+)\*\*|__(?<bold>[^_]+)__|(?<!\*)\*(?<italic>[^*\n]+)\*(?!\*)|\[(?<linktext>[^\]]+)\]\((?<linkurl>[^)]+)\)")]
    private static partial Regex InlineTokenRegex();
}
