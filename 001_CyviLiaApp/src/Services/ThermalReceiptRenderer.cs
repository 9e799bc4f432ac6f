/*
 * Turns receipt content, either HTML-style table markup or text whose lines may start with tags,
 * into fixed-width plain-text lines. It then prints those lines in a monospaced font on a named
 * printer through System.Drawing.Printing, or returns them for preview. RenderLines chooses the
 * HTML or tagged-text path, and CompactLines finishes both paths by dropping blanks, normalizing
 * separators and truncating lines to the width. Printing and preview resolve the width the same
 * way, so the preview shows the same lines that get printed. Print jobs are serialized by a static
 * semaphore and run on a thread-pool thread.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace CyviLia.App.Services;

internal static class ThermalReceiptRenderer
{
    /// <summary>
    /// Allows only one print job at a time for every caller in the process. Rendering happens
    /// before the lock is taken, so only the printer work itself is serialized.
    /// </summary>
    private static readonly SemaphoreSlim PrintLock = new(1, 1);
    /// <summary>
    /// Comments are stripped first so that markup inside them is never parsed as rows or cells.
    /// </summary>
    private static readonly Regex CommentRegex = new("<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex RowStartRegex = new("<tr\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CellStartRegex = new("<td\\b(?<attrs>[^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures only leading digits, so width="50%" reads as 50 and a value without digits reads as
    /// nothing.
    /// </summary>
    private static readonly Regex WidthRegex = new("\\bwidth\\s*=\\s*[\"']?(?<value>\\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AlignRegex = new("\\balign\\s*=\\s*[\"']?(?<value>left|right|center)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TagRegex = new("<[^>]+>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Only spaces and tabs are collapsed; newlines are kept so the line structure survives
    /// cleaning.
    /// </summary>
    private static readonly Regex SpaceRegex = new("[ \\t]+", RegexOptions.Compiled);

    /// <summary>
    /// Validates the printer name, renders the lines, then prints under the lock. The cancellation
    /// token only affects waiting for the lock and the scheduling of Task.Run; once PrintLines has
    /// started, it is not observed.
    /// </summary>
    public static async Task PrintAsync(string printerName, string content, ThermalReceiptPrintOptions options, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new InvalidOperationException("Yazici secilmeyib.");
        }

        var charsPerLine = ResolveRenderCharsPerLine(options.CharsPerLine);
        var lines = RenderLines(content ?? string.Empty, charsPerLine);
        // The wait sits outside the try, so a cancelled wait throws without releasing a lock it
        // never acquired.
        await PrintLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await Task.Run(() => PrintLines(printerName, lines, charsPerLine, options.PageHeight), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            PrintLock.Release();
        }
    }

    /// <summary>
    /// Uses the same width resolution and rendering as PrintAsync, so these lines match the printed
    /// output.
    /// </summary>
    public static IReadOnlyList<string> RenderPreviewLines(string content, ThermalReceiptPrintOptions options)
    {
        var charsPerLine = ResolveRenderCharsPerLine(options.CharsPerLine);
        return RenderLines(content ?? string.Empty, charsPerLine);
    }

    /// <summary>
    /// Non-positive values default to 42, and the value is clamped to 24..96. Anything above 38
    /// then becomes 38, 33..38 loses 2, and 32 or less is unchanged. Examples: 0→42→38, 36→34,
    /// 32→32, 10→24. Results therefore stay within 24..38.
    /// </summary>
    private static int ResolveRenderCharsPerLine(int configuredCharsPerLine)
    {
        var charsPerLine = Math.Clamp(configuredCharsPerLine <= 0 ? 42 : configuredCharsPerLine, 24, 96);
        return charsPerLine > 38 ? 38 : charsPerLine > 32 ? charsPerLine - 2 : charsPerLine;
    }

    /// <summary>
    /// Dash variants are normalized before the HTML check and before rendering, so rules drawn with
    /// long dashes are treated as separators on both paths.
    /// </summary>
    private static IReadOnlyList<string> RenderLines(string content, int charsPerLine)
    {
        var normalized = NormalizeSeparators(content);
        var lines = LooksLikeHtml(normalized)
            ? RenderHtmlLines(normalized, charsPerLine)
            : RenderTaggedTextLines(normalized, charsPerLine);
        return CompactLines(lines, charsPerLine);
    }

    /// <summary>
    /// A plain substring test: content containing any of these openings anywhere takes the HTML
    /// path, even if the rest is plain text.
    /// </summary>
    private static bool LooksLikeHtml(string content)
    {
        return content.Contains("<table", StringComparison.OrdinalIgnoreCase)
            || content.Contains("<tr", StringComparison.OrdinalIgnoreCase)
            || content.Contains("<td", StringComparison.OrdinalIgnoreCase)
            || content.Contains("<div", StringComparison.OrdinalIgnoreCase)
            || content.Contains("<html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits the source at each &lt;tr&gt; opening. Text before, between and after rows is
    /// rendered as plain fragments, and each row's span goes to RenderHtmlRow. With no rows, the
    /// whole source is treated as one text fragment.
    /// </summary>
    private static List<string> RenderHtmlLines(string html, int charsPerLine)
    {
        var lines = new List<string>();
        var source = CommentRegex.Replace(html, string.Empty);
        var rowStarts = RowStartRegex.Matches(source).Cast<Match>().ToList();
        if (rowStarts.Count == 0)
        {
            AppendTextFragment(lines, source, charsPerLine);
            return lines;
        }

        var cursor = 0;
        for (var i = 0; i < rowStarts.Count; i++)
        {
            var rowStart = rowStarts[i];
            AppendTextFragment(lines, source[cursor..rowStart.Index], charsPerLine);

            var rowContentStart = rowStart.Index + rowStart.Length;
            var nextRowStart = i + 1 < rowStarts.Count ? rowStarts[i + 1].Index : source.Length;
            // A row ends at the first </tr> before the next <tr>. Failing that, it ends at a
            // </table> before the next <tr>. Otherwise it runs to the next <tr> or the end of the
            // source.
            var rowCloseIndex = IndexOfOrdinalIgnoreCase(source, "</tr>", rowContentStart);
            var tableCloseIndex = IndexOfOrdinalIgnoreCase(source, "</table>", rowContentStart);
            var rowContentEnd = nextRowStart;
            var nextCursor = nextRowStart;
            if (rowCloseIndex >= 0 && rowCloseIndex < nextRowStart)
            {
                rowContentEnd = rowCloseIndex;
                nextCursor = rowCloseIndex + "</tr>".Length;
            }
            else if (tableCloseIndex >= 0 && tableCloseIndex < nextRowStart)
            {
                rowContentEnd = tableCloseIndex;
                // The cursor stays on </table> rather than skipping it, so the following fragment
                // still contains it and CleanText turns it into a line break.
                nextCursor = tableCloseIndex;
            }

            lines.AddRange(RenderHtmlRow(source[rowContentStart..rowContentEnd], charsPerLine));
            cursor = nextCursor;
        }

        if (cursor < source.Length)
        {
            AppendTextFragment(lines, source[cursor..], charsPerLine);
        }

        return lines;
    }

    private static int IndexOfOrdinalIgnoreCase(string value, string search, int startIndex)
    {
        return value.IndexOf(search, startIndex, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A row without &lt;td&gt; cells is treated as one block of text. A blank or separator block
    /// goes through FormatTextLine, which drops blanks and widens separators to full width; any
    /// other block is wrapped.
    /// </summary>
    private static IEnumerable<string> RenderHtmlRow(string row, int charsPerLine)
    {
        var cells = ParseCells(row);
        if (cells.Count == 0)
        {
            var single = CleanText(row);
            return IsBlankOrSeparator(single) ? FormatTextLine(single, charsPerLine) : WrapText(single, charsPerLine);
        }

        // Empty cells are removed before widths are computed. A row with a single non-empty cell
        // therefore spans the full width, and the remaining cells shift left.
        cells = cells.Where(cell => !string.IsNullOrWhiteSpace(cell.Text)).ToList();
        if (cells.Count == 0)
        {
            return Array.Empty<string>();
        }

        var widths = CalculateCellWidths(cells, charsPerLine);
        var cellLines = cells
            .Select((cell, index) => WrapText(cell.Text, widths[index]).DefaultIfEmpty(string.Empty).ToList())
            .ToList();
        // The row is as tall as its tallest wrapped cell. Shorter cells contribute blank padded
        // segments, so the columns stay aligned on every physical line.
        var height = cellLines.Max(lines => lines.Count);
        var rendered = new List<string>(height);
        for (var lineIndex = 0; lineIndex < height; lineIndex++)
        {
            var segments = new List<string>(cells.Count);
            for (var col = 0; col < cells.Count; col++)
            {
                var text = lineIndex < cellLines[col].Count ? cellLines[col][lineIndex] : string.Empty;
                segments.Add(AlignText(text, widths[col], cells[col].Alignment));
            }

            // TrimEnd drops the padding of trailing left-aligned or empty segments.
            rendered.Add(string.Concat(segments).TrimEnd());
        }

        return rendered;
    }

    /// <summary>
    /// Each cell runs from the end of its &lt;td&gt; tag to the next &lt;td&gt; or the end of the
    /// row. &lt;/td&gt; is deleted rather than used as a boundary, so text after it belongs to the
    /// preceding cell. A missing or unparseable width becomes 0, and a missing align becomes Left.
    /// </summary>
    private static List<HtmlCell> ParseCells(string row)
    {
        var cellStarts = CellStartRegex.Matches(row).Cast<Match>().ToList();
        if (cellStarts.Count == 0)
        {
            return [];
        }

        var cells = new List<HtmlCell>(cellStarts.Count);
        for (var i = 0; i < cellStarts.Count; i++)
        {
            var match = cellStarts[i];
            var contentStart = match.Index + match.Length;
            var contentEnd = i + 1 < cellStarts.Count ? cellStarts[i + 1].Index : row.Length;
            var content = row[contentStart..contentEnd];
            content = Regex.Replace(content, "</td\\s*>", string.Empty, RegexOptions.IgnoreCase);

            var attrs = match.Groups["attrs"].Value;
            var text = CleanText(content);
            var width = TryReadInt(WidthRegex.Match(attrs).Groups["value"].Value);
            var alignment = ReadAlignment(attrs);
            cells.Add(new HtmlCell(text, width, alignment));
        }

        return cells;
    }

    private static CellAlignment ReadAlignment(string attrs)
    {
        return AlignRegex.Match(attrs).Groups["value"].Value.ToLowerInvariant() switch
        {
            "right" => CellAlignment.Right,
            "center" => CellAlignment.Center,
            _ => CellAlignment.Left
        };
    }

    /// <summary>
    /// One cell gets the full width. When no cell has a positive width, the width is split equally
    /// and the remainder goes to the last cell: 38 over 3 gives 12, 12, 14. Otherwise widths are
    /// proportional. For widths 50, 25, 25 and 38 columns: 19 (clamped to at most 36), then
    /// Math.Round(9.5)=10 (at most 18), then the remaining 9 for the last cell.
    /// </summary>
    private static int[] CalculateCellWidths(IReadOnlyList<HtmlCell> cells, int charsPerLine)
    {
        if (cells.Count == 1)
        {
            return [charsPerLine];
        }

        var totalWidth = cells.Sum(cell => Math.Max(0, cell.Width));
        if (totalWidth <= 0)
        {
            var equal = Enumerable.Repeat(Math.Max(1, charsPerLine / cells.Count), cells.Count).ToArray();
            equal[^1] += charsPerLine - equal.Sum();
            return equal;
        }

        var widths = new int[cells.Count];
        var remaining = charsPerLine;
        for (var i = 0; i < cells.Count; i++)
        {
            if (i == cells.Count - 1)
            {
                widths[i] = Math.Max(1, remaining);
                break;
            }

            var proportional = (double)Math.Max(0, cells[i].Width) / totalWidth * charsPerLine;
            // The upper bound leaves at least one column for each cell still to come, and the
            // lower bound gives zero-width cells one column.
            widths[i] = Math.Clamp((int)Math.Round(proportional), 1, Math.Max(1, remaining - (cells.Count - i - 1)));
            remaining -= widths[i];
        }

        return widths;
    }

    /// <summary>
    /// Blank lines are skipped. A line starting with &lt;F&gt; becomes a full-width dash rule. A
    /// line starting with &lt;T&gt; or any tag beginning with &lt;C is centered, and one beginning
    /// with &lt;R is right-aligned. After alignment is chosen, all tags are stripped, and the text
    /// is wrapped and aligned to the full width.
    /// </summary>
    private static List<string> RenderTaggedTextLines(string content, int charsPerLine)
    {
        var lines = new List<string>();
        foreach (var rawLine in SplitLines(content))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith("<F>", StringComparison.OrdinalIgnoreCase))
            {
                lines.Add(new string('-', charsPerLine));
                continue;
            }

            var alignment = CellAlignment.Left;
            if (line.StartsWith("<T>", StringComparison.OrdinalIgnoreCase) || line.StartsWith("<C", StringComparison.OrdinalIgnoreCase))
            {
                alignment = CellAlignment.Center;
            }
            else if (line.StartsWith("<R", StringComparison.OrdinalIgnoreCase))
            {
                alignment = CellAlignment.Right;
            }

            line = TagRegex.Replace(line, string.Empty);
            foreach (var wrapped in WrapText(CleanText(line), charsPerLine))
            {
                // Trimming removes right padding, so centered lines keep only their leading
                // spaces.
                lines.Add(AlignText(wrapped, charsPerLine, alignment).TrimEnd());
            }
        }

        return lines;
    }

    /// <summary>
    /// Cleans an HTML fragment that lies outside any row and formats each resulting line.
    /// Whitespace-only fragments add nothing.
    /// </summary>
    private static void AppendTextFragment(List<string> lines, string fragment, int charsPerLine)
    {
        var text = CleanText(fragment);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        foreach (var line in SplitLines(text))
        {
            foreach (var formatted in FormatTextLine(line, charsPerLine))
            {
                lines.Add(formatted);
            }
        }
    }

    private static IEnumerable<string> FormatTextLine(string line, int charsPerLine)
    {
        line = line.Trim();
        if (line.Length == 0)
        {
            yield break;
        }

        if (IsSeparatorLine(line))
        {
            yield return new string('-', charsPerLine);
            yield break;
        }

        foreach (var wrapped in WrapText(line, charsPerLine))
        {
            yield return wrapped;
        }
    }

    /// <summary>
    /// Blank lines are dropped, and any separator line is replaced by full-width dashes.
    /// Consecutive separators collapse to one, including separators that had only blank lines
    /// between them, because blanks never reset the flag. Overlong lines are cut to the width. An
    /// empty result becomes a single empty string, so callers always receive at least one line.
    /// </summary>
    private static List<string> CompactLines(IEnumerable<string> source, int charsPerLine)
    {
        var result = new List<string>();
        var previousWasSeparator = false;
        foreach (var raw in source)
        {
            var line = raw.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (IsSeparatorLine(line))
            {
                line = new string('-', charsPerLine);
            }

            var isSeparator = IsSeparatorLine(line);
            if (isSeparator && previousWasSeparator)
            {
                continue;
            }

            result.Add(line.Length > charsPerLine ? line[..charsPerLine] : line);
            previousWasSeparator = isSeparator;
        }

        return result.Count == 0 ? [string.Empty] : result;
    }

    /// <summary>
    /// &lt;br&gt; and closing div, p and table tags become line breaks before the other tags are
    /// stripped. Entities are decoded after stripping, so encoded text such as &amp;lt;b&amp;gt;
    /// survives as a literal "&lt;b&gt;". The result joins the trimmed, non-empty lines with
    /// Environment.NewLine.
    /// </summary>
    private static string CleanText(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        value = Regex.Replace(value, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
        value = Regex.Replace(value, "</(?:div|p|table)\\s*>", "\n", RegexOptions.IgnoreCase);
        value = TagRegex.Replace(value, string.Empty);
        value = WebUtility.HtmlDecode(value);
        value = NormalizeSeparators(value).Replace('\u00A0', ' ');
        value = SpaceRegex.Replace(value, " ");
        return string.Join(
            Environment.NewLine,
            SplitLines(value)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0));
    }

    /// <summary>
    /// Maps long dashes and box-drawing horizontal lines to '-', so IsSeparatorLine recognizes
    /// rules drawn with them.
    /// </summary>
    private static string NormalizeSeparators(string value)
    {
        return value
            .Replace('—', '-')
            .Replace('–', '-')
            .Replace('―', '-')
            .Replace('─', '-')
            .Replace('━', '-');
    }

    /// <summary>
    /// Greedy word wrap for each paragraph. A word longer than the width flushes the current line
    /// and is hard-split into width-sized chunks. With width 5, "abc defghijkl" becomes "abc",
    /// "defgh", "ijkl". The final chunk of a split word is never joined with the following word.
    /// </summary>
    private static IReadOnlyList<string> WrapText(string text, int width)
    {
        // A minimum width of 1 keeps the chunking loop advancing; with a step of 0, index would
        // never grow.
        width = Math.Max(1, width);
        text = text.Trim();
        if (text.Length == 0)
        {
            return [];
        }

        var result = new List<string>();
        foreach (var paragraph in SplitLines(text))
        {
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var current = string.Empty;
            foreach (var word in words)
            {
                if (word.Length > width)
                {
                    if (current.Length > 0)
                    {
                        result.Add(current);
                        current = string.Empty;
                    }

                    for (var index = 0; index < word.Length; index += width)
                    {
                        result.Add(word.Substring(index, Math.Min(width, word.Length - index)));
                    }

                    continue;
                }

                var next = current.Length == 0 ? word : current + " " + word;
                if (next.Length <= width)
                {
                    current = next;
                }
                else
                {
                    if (current.Length > 0)
                    {
                        result.Add(current);
                    }

                    current = word;
                }
            }

            if (current.Length > 0)
            {
                result.Add(current);
            }
        }

        return result;
    }

    /// <summary>
    /// Truncates to the width, then pads. When centering, an odd leftover space goes to the right:
    /// "abc" in 10 columns gets 3 spaces on the left and 4 on the right.
    /// </summary>
    private static string AlignText(string text, int width, CellAlignment alignment)
    {
        text = text.Length > width ? text[..width] : text;
        return alignment switch
        {
            CellAlignment.Right => text.PadLeft(width),
            CellAlignment.Center => text.PadLeft(text.Length + Math.Max(0, (width - text.Length) / 2)).PadRight(width),
            _ => text.PadRight(width)
        };
    }

    private static bool IsBlankOrSeparator(string value)
    {
        return string.IsNullOrWhiteSpace(value) || IsSeparatorLine(value);
    }

    /// <summary>
    /// True only for non-empty text made entirely of '*', '-', '=' or '_'. For example, "****"
    /// counts and CompactLines redraws it as dashes.
    /// </summary>
    private static bool IsSeparatorLine(string value)
    {
        var line = value.Trim();
        return line.Length > 0 && line.All(ch => ch is '*' or '-' or '=' or '_');
    }

    /// <summary>
    /// Empty, non-numeric or overflowing input yields 0, which the width calculation treats as no
    /// width given.
    /// </summary>
    private static int TryReadInt(string value)
    {
        return int.TryParse(value, out var result) ? result : 0;
    }

    /// <summary>
    /// Handles CRLF, lone CR and LF, and keeps empty segments; callers skip or trim those
    /// themselves.
    /// </summary>
    private static IEnumerable<string> SplitLines(string value)
    {
        return value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }

    /// <summary>
    /// Uses monospaced Consolas so the character count per line maps to a fixed physical width.
    /// Margins are zeroed, and a custom paper size is derived from the width and the line count.
    /// The lineIndex variable is captured by the PrintPage handler and persists between its calls,
    /// so each page continues where the previous one stopped. document.Print blocks until the pages
    /// are produced, which is why PrintAsync runs this on Task.Run.
    /// </summary>
    private static void PrintLines(string printerName, IReadOnlyList<string> lines, int charsPerLine, int pageHeight)
    {
        using var printFont = new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point);
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printerName;
        // IsValid is false when the name does not match an installed printer, so the job fails
        // before any page event fires.
        if (!document.PrinterSettings.IsValid)
        {
            throw new InvalidOperationException($"Yazici tapilmadi: {printerName}");
        }

        document.OriginAtMargins = false;
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // PaperSize dimensions are in hundredths of an inch, so a width of 280 is 2.8 inches.
        document.DefaultPageSettings.PaperSize = new PaperSize(
            "SelviRo Thermal",
            ResolvePaperWidth(charsPerLine),
            ResolvePaperHeight(lines.Count, pageHeight));

        var lineIndex = 0;
        document.PrintPage += delegate (object _, PrintPageEventArgs args)
        {
            if (args.Graphics is null)
            {
                args.HasMorePages = false;
                return;
            }

            var left = 4f;
            var y = 4f;
            // Each line advances by the font height plus 2 units, inside a 4-unit border at the
            // top and bottom of the page.
            var lineHeight = printFont.GetHeight(args.Graphics) + 2f;
            var maxY = args.PageBounds.Height - 4f;
            while (lineIndex < lines.Count && y + lineHeight <= maxY)
            {
                args.Graphics.DrawString(lines[lineIndex], printFont, Brushes.Black, left, y);
                lineIndex++;
                y += lineHeight;
            }

            args.HasMorePages = lineIndex < lines.Count;
        };

        document.Print();
    }

    /// <summary>
    /// Widths of 32 or fewer characters use 228, 33..38 use 280, and anything larger uses 315.
    /// </summary>
    private static int ResolvePaperWidth(int charsPerLine)
    {
        if (charsPerLine <= 32)
        {
            return 228;
        }

        return charsPerLine <= 38 ? 280 : 315;
    }

    /// <summary>
    /// A positive pageHeight acts as a minimum line count. Height is 30 plus 15 per line, clamped
    /// to 180..3000. For example, 40 lines with pageHeight 0 give 630, and 5 lines give 105, raised
    /// to 180. Content beyond the 3000 cap continues on further pages through HasMorePages.
    /// </summary>
    private static int ResolvePaperHeight(int lineCount, int pageHeight)
    {
        var visibleLines = pageHeight > 0 ? Math.Max(pageHeight, lineCount) : lineCount;
        var estimated = 30 + visibleLines * 15;
        return Math.Clamp(estimated, 180, 3000);
    }

    /// <summary>
    /// A Width of 0 means the cell gave no usable width attribute.
    /// </summary>
    private sealed record HtmlCell(string Text, int Width, CellAlignment Alignment);

    private enum CellAlignment
    {
        Left,
        Center,
        Right
    }
}
