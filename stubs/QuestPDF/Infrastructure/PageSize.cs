// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
namespace QuestPDF.Infrastructure;

/// <summary>Page width and height in points.</summary>
public class PageSize
{
    public PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }
}
