// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
namespace QuestPDF.Helpers;

/// <summary>Colour names as hex strings (colours are not drawn by the stand-in).</summary>
public static class Colors
{
    public const string White = "#FFFFFF";
}
