// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
// PDFsharp needs a font resolver on Linux; this one serves DejaVu Sans (Debian package fonts-dejavu-core)
// for every family the document asks for.
using PdfSharp.Fonts;

namespace QuestPDF.Rendering;

internal sealed class StandInFontResolver : IFontResolver
{
    public const string FamilyName = "DejaVu Sans";
    private const string FontPath = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
    private static readonly object Gate = new();

    public static void EnsureRegistered()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new StandInFontResolver();
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) => new(FamilyName);

    public byte[]? GetFont(string faceName)
    {
        if (!File.Exists(FontPath))
            throw new FileNotFoundException("PDF font not found; install the Debian package fonts-dejavu-core.", FontPath);
        return File.ReadAllBytes(FontPath);
    }
}
