// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
// Writes the composed lines with PDFsharp: one font and size, lines wrapped to the page width
// (at cell boundaries first, then at spaces), header and footer on every page, content paged
// onto new pages when a page is full.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;

namespace QuestPDF.Rendering;

internal static class PdfRenderer
{
    /// <summary>
    /// In this stub all text is drawn at 8 points in one font, whatever size, weight or colour the
    /// document sets; QuestPDF draws each text with the style it is given.
    /// </summary>
    private const double FontSize = 8;
    private const double LineHeight = 10;
    /// <summary>
    /// This stub leaves a fixed 6-point gap between the content and a non-empty header or footer;
    /// QuestPDF stacks header, content and footer with no gap unless the document adds spacing.
    /// </summary>
    private const double BlockGap = 6;

    private sealed record PageLayout(double Width, double Height, double Margin,
        List<string> Header, List<string> Body, List<string> Footer);

    public static byte[] Render(IReadOnlyList<PageDescriptor> pageSets)
    {
        StandInFontResolver.EnsureRegistered();
        var font = new XFont(StandInFontResolver.FamilyName, FontSize, XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode));

        // Laid out twice: the first pass counts the pages so "total pages" is known in the second.
        var pages = Layout(pageSets, 0, font);
        pages = Layout(pageSets, pages.Count, font);

        using var pdf = new PdfDocument();
        foreach (var layout in pages)
        {
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(layout.Width);
            page.Height = XUnit.FromPoint(layout.Height);
            using var gfx = XGraphics.FromPdfPage(page);

            var y = layout.Margin;
            foreach (var line in layout.Header)
                Draw(gfx, font, line, layout.Margin, ref y);
            if (layout.Header.Count > 0) y += BlockGap;
            foreach (var line in layout.Body)
                Draw(gfx, font, line, layout.Margin, ref y);

            y = layout.Height - layout.Margin - layout.Footer.Count * LineHeight;
            foreach (var line in layout.Footer)
                Draw(gfx, font, line, layout.Margin, ref y);
        }

        using var stream = new MemoryStream();
        pdf.Save(stream, false);
        return stream.ToArray();
    }

    private static void Draw(XGraphics gfx, XFont font, string text, double x, ref double y)
    {
        if (text.Length > 0)
            gfx.DrawString(text, font, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);
        y += LineHeight;
    }

    private static List<PageLayout> Layout(IReadOnlyList<PageDescriptor> pageSets, int total, XFont font)
    {
        var pages = new List<PageLayout>();
        foreach (var set in pageSets)
        {
            double width = set.PageSize.Width, height = set.PageSize.Height, margin = set.MarginPoints;
            var textWidth = Math.Max(10, width - 2 * margin);
            var measure = XGraphics.CreateMeasureContext(new XSize(width, height), XGraphicsUnit.Point, XPageDirection.Downwards);
            double Measure(string s) => s.Length == 0 ? 0 : measure.MeasureString(s, font).Width;

            var header = set.HeaderContainer.Lines();
            var footer = set.FooterContainer.Lines();
            var content = set.ContentContainer.Lines();
            var next = 0;
            var pending = new Queue<string>();
            do
            {
                var pageNumber = pages.Count + 1;
                var head = header.SelectMany(l => Wrap(l.Resolve(pageNumber, total), l.Separator, textWidth, Measure)).ToList();
                var foot = footer.SelectMany(l => Wrap(l.Resolve(pageNumber, total), l.Separator, textWidth, Measure)).ToList();
                var free = height - 2 * margin - (head.Count + foot.Count) * LineHeight
                    - (head.Count > 0 ? BlockGap : 0) - (foot.Count > 0 ? BlockGap : 0);
                var capacity = Math.Max(1, (int)(free / LineHeight));

                var body = new List<string>();
                while (body.Count < capacity)
                {
                    if (pending.Count > 0)
                    {
                        body.Add(pending.Dequeue());
                        continue;
                    }
                    if (next == content.Count) break;
                    var line = content[next++];
                    foreach (var part in Wrap(line.Resolve(pageNumber, total), line.Separator, textWidth, Measure))
                        pending.Enqueue(part);
                }

                pages.Add(new PageLayout(width, height, margin, head, body, foot));
            } while (pending.Count > 0 || next < content.Count);
        }
        return pages;
    }

    /// <summary>Packs segments into lines no wider than maxWidth; an over-wide segment is split at spaces, an over-wide word at characters.</summary>
    private static List<string> Wrap(List<string> segments, string separator, double maxWidth, Func<string, double> measure)
    {
        var lines = new List<string>();
        var current = "";

        void Put(string piece, string joiner)
        {
            var candidate = current.Length == 0 ? piece : current + joiner + piece;
            if (measure(candidate) <= maxWidth)
            {
                current = candidate;
                return;
            }
            if (current.Length > 0) lines.Add(current);
            current = piece;
            while (current.Length > 1 && measure(current) > maxWidth)
            {
                var fit = 1;
                while (fit < current.Length && measure(current[..(fit + 1)]) <= maxWidth) fit++;
                lines.Add(current[..fit]);
                current = current[fit..];
            }
        }

        foreach (var segment in segments)
        {
            var candidate = current.Length == 0 ? segment : current + separator + segment;
            if (measure(candidate) <= maxWidth)
            {
                current = candidate;
                continue;
            }
            if (measure(segment) <= maxWidth)
            {
                lines.Add(current);
                current = segment;
                continue;
            }
            var first = true;
            foreach (var word in segment.Split(' '))
            {
                Put(word, first ? separator : " ");
                first = false;
            }
        }

        lines.Add(current);
        return lines;
    }
}
