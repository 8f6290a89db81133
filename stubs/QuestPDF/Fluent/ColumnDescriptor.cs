// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>Items stacked top to bottom.</summary>
public class ColumnDescriptor
{
    internal ColumnElement Element { get; } = new();

    internal ColumnDescriptor()
    {
    }

    /// <summary>Accepted and ignored.</summary>
    public void Spacing(float value)
    {
    }

    public IContainer Item()
    {
        var item = new Container();
        Element.Items.Add(item);
        return item;
    }
}
