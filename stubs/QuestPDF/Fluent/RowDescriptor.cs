// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>Items side by side; written as one line with the items joined by " | ".</summary>
public class RowDescriptor
{
    internal RowElement Element { get; } = new();

    internal RowDescriptor()
    {
    }

    public IContainer RelativeItem() => Add();

    /// <summary>The width is ignored.</summary>
    public IContainer ConstantItem(float size) => Add();

    private IContainer Add()
    {
        var item = new Container();
        Element.Items.Add(item);
        return item;
    }
}
