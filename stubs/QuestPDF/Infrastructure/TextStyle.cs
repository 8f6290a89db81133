// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
namespace QuestPDF.Infrastructure;

/// <summary>Default text style of a page; every setting is accepted and ignored.</summary>
public class TextStyle
{
    public TextStyle FontFamily(string family) => this;
    public TextStyle FontSize(float size) => this;
    public TextStyle FontColor(string color) => this;
}
