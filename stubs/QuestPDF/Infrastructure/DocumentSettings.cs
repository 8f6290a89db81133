// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
namespace QuestPDF.Infrastructure;

/// <summary>Accepted and ignored: the stand-in draws no images.</summary>
public class DocumentSettings
{
    public int ImageRasterDpi { get; set; }
    public ImageCompressionQuality ImageCompressionQuality { get; set; }
}

public enum ImageCompressionQuality
{
    High,
}
