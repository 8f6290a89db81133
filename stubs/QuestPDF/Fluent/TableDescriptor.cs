// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>Cells fill rows left to right; each row is written as one line with cells joined by " | ".</summary>
public class TableDescriptor
{
    internal TableElement Element { get; } = new();

    internal TableDescriptor()
    {
    }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
    {
        var columns = new TableColumnsDefinitionDescriptor();
        handler(columns);
        Element.ColumnCount = columns.Count;
    }

    public IContainer Cell()
    {
        var cell = new Container();
        Element.Cells.Add(cell);
        return cell;
    }
}

/// <summary>Counts the table's columns; widths are ignored.</summary>
public class TableColumnsDefinitionDescriptor
{
    internal int Count { get; private set; }

    internal TableColumnsDefinitionDescriptor()
    {
    }

    public void RelativeColumn(float size) => Count++;
}
