// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>Standard page sizes in points.</summary>
public static class PageSizes
{
    public static PageSize A3 => new(841.89f, 1190.55f);
}
