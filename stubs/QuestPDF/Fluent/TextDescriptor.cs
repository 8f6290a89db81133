// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>A text block built from spans, written as one line.</summary>
public class TextDescriptor
{
    private readonly TextElement _element;

    internal TextDescriptor(TextElement element) => _element = element;

    public TextSpanDescriptor Span(string text) => Add(new Run(RunKind.Literal, text));

    public TextSpanDescriptor CurrentPageNumber() => Add(new Run(RunKind.PageNumber));

    public TextSpanDescriptor TotalPages() => Add(new Run(RunKind.TotalPages));

    private TextSpanDescriptor Add(Run run)
    {
        _element.Runs.Add(run);
        return new TextSpanDescriptor();
    }
}

/// <summary>Style of a piece of text; every setting is accepted and ignored.</summary>
public class TextSpanDescriptor
{
    internal TextSpanDescriptor()
    {
    }

    public TextSpanDescriptor FontSize(float size) => this;
    public TextSpanDescriptor FontColor(string color) => this;
    public TextSpanDescriptor Bold() => this;
    public TextSpanDescriptor SemiBold() => this;
    public TextSpanDescriptor Italic() => this;
}
