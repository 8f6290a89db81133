// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>A document composed by a handler and written out as a PDF of its text.</summary>
public class Document
{
    private readonly Action<IDocumentContainer> _handler;

    private Document(Action<IDocumentContainer> handler) => _handler = handler;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    /// <summary>Accepted and ignored.</summary>
    public Document WithSettings(DocumentSettings settings) => this;

    public byte[] GeneratePdf()
    {
        var document = new DocumentContainer();
        _handler(document);
        return PdfRenderer.Render(document.Pages);
    }
}
