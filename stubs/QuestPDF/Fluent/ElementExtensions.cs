// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>Fluent calls on containers. Padding, borders, colours and alignment return the same container unchanged.</summary>
public static class ElementExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        ((DocumentContainer)document).Pages.Add(page);
        handler(page);
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        Container.Of(container).Set(column.Element);
        handler(column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        Container.Of(container).Set(row.Element);
        handler(row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        Container.Of(container).Set(table.Element);
        handler(table);
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var element = new TextElement();
        Container.Of(container).Set(element);
        return new TextDescriptor(element).Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var element = new TextElement();
        Container.Of(container).Set(element);
        handler(new TextDescriptor(element));
    }

    /// <summary>
    /// Unlike QuestPDF, where each of these calls adds a padding, border, background or alignment
    /// element and returns a new inner container, this stub records nothing, so no spacing, border,
    /// colour or alignment reaches the output.
    /// </summary>
    public static IContainer Padding(this IContainer container, float value) => container;
    public static IContainer PaddingTop(this IContainer container, float value) => container;
    public static IContainer PaddingBottom(this IContainer container, float value) => container;
    public static IContainer PaddingLeft(this IContainer container, float value) => container;
    public static IContainer PaddingRight(this IContainer container, float value) => container;
    public static IContainer PaddingVertical(this IContainer container, float value) => container;
    public static IContainer PaddingHorizontal(this IContainer container, float value) => container;
    public static IContainer Border(this IContainer container, float value) => container;
    public static IContainer BorderTop(this IContainer container, float value) => container;
    public static IContainer BorderBottom(this IContainer container, float value) => container;
    public static IContainer BorderLeft(this IContainer container, float value) => container;
    public static IContainer BorderColor(this IContainer container, string color) => container;
    public static IContainer Background(this IContainer container, string color) => container;
    public static IContainer AlignRight(this IContainer container) => container;
}
