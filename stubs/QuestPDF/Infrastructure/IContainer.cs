// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
namespace QuestPDF.Infrastructure;

/// <summary>A slot in the document that takes one piece of content; styling calls on it are ignored.</summary>
public interface IContainer
{
}

/// <summary>The document being composed; pages are added with the Page extension.</summary>
public interface IDocumentContainer
{
}
