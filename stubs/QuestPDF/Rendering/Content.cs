// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
// Internal content model: every container holds at most one element, and every element flattens
// to lines of text (one line per text block, per row item set and per table row).
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendering;

internal enum RunKind
{
    Literal,
    PageNumber,
    TotalPages,
}

/// <summary>A piece of text; page-number pieces are filled in once the page is known.</summary>
internal sealed record Run(RunKind Kind, string Text = "")
{
    public string Resolve(int page, int total) => Kind switch
    {
        RunKind.PageNumber => page.ToString(System.Globalization.CultureInfo.InvariantCulture),
        RunKind.TotalPages => total.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => Text,
    };
}

/// <summary>One output line before wrapping: segments (table cells, row items) joined by a separator.</summary>
internal sealed class Line
{
    public Line(List<List<Run>> segments, string separator)
    {
        Segments = segments;
        Separator = separator;
    }

    public List<List<Run>> Segments { get; }
    public string Separator { get; }

    public List<string> Resolve(int page, int total) =>
        Segments.Select(s => Clean(string.Concat(s.Select(r => r.Resolve(page, total))))).ToList();

    public List<Run> Flatten()
    {
        var runs = new List<Run>();
        for (var i = 0; i < Segments.Count; i++)
        {
            if (i > 0) runs.Add(new Run(RunKind.Literal, Separator));
            runs.AddRange(Segments[i]);
        }
        return runs;
    }

    private static string Clean(string text) =>
        text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
}

internal abstract class Element
{
    public abstract void AddLines(List<Line> lines);
}

internal sealed class Container : IContainer
{
    private Element? _child;

    public static Container Of(IContainer container) => (Container)container;

    public void Set(Element element)
    {
        if (_child != null)
            throw new InvalidOperationException("This container already has content.");
        _child = element;
    }

    public void AddLines(List<Line> lines) => _child?.AddLines(lines);

    public List<Line> Lines()
    {
        var lines = new List<Line>();
        AddLines(lines);
        return lines;
    }

    /// <summary>All of this container's text on one line (its lines joined with spaces).</summary>
    public List<Run> Flatten()
    {
        var runs = new List<Run>();
        foreach (var line in Lines())
        {
            if (runs.Count > 0) runs.Add(new Run(RunKind.Literal, " "));
            runs.AddRange(line.Flatten());
        }
        return runs;
    }
}

internal sealed class TextElement : Element
{
    public List<Run> Runs { get; } = new();

    public override void AddLines(List<Line> lines) => lines.Add(new Line(new List<List<Run>> { Runs }, " "));
}

internal sealed class ColumnElement : Element
{
    public List<Container> Items { get; } = new();

    public override void AddLines(List<Line> lines)
    {
        foreach (var item in Items)
            item.AddLines(lines);
    }
}

internal sealed class RowElement : Element
{
    public List<Container> Items { get; } = new();

    public override void AddLines(List<Line> lines)
    {
        var segments = Items.Select(i => i.Flatten()).Where(r => r.Count > 0).ToList();
        if (segments.Count > 0)
            lines.Add(new Line(segments, " | "));
    }
}

internal sealed class TableElement : Element
{
    public int ColumnCount { get; set; }
    public List<Container> Cells { get; } = new();

    public override void AddLines(List<Line> lines)
    {
        foreach (var row in Cells.Chunk(Math.Max(1, ColumnCount)))
            lines.Add(new Line(row.Select(c => c.Flatten()).ToList(), " | "));
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<QuestPDF.Fluent.PageDescriptor> Pages { get; } = new();
}
