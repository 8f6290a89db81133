// Stand-in for QuestPDF written for this project: it keeps the document's content (text in order), not its looks.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

/// <summary>One page set: header and footer repeat on every page, content flows over as many pages as it needs.</summary>
public class PageDescriptor
{
    internal PageDescriptor()
    {
    }

    internal PageSize PageSize { get; private set; } = PageSizes.A3;
    internal float MarginPoints { get; private set; }
    internal Container HeaderContainer { get; } = new();
    internal Container ContentContainer { get; } = new();
    internal Container FooterContainer { get; } = new();

    public void Size(PageSize pageSize) => PageSize = pageSize;

    public void Margin(float value) => MarginPoints = value;

    /// <summary>Accepted and ignored.</summary>
    public void PageColor(string color)
    {
    }

    /// <summary>Accepted and ignored (the stand-in uses one font and size).</summary>
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => handler(new TextStyle());

    public IContainer Header() => HeaderContainer;

    public IContainer Content() => ContentContainer;

    public IContainer Footer() => FooterContainer;
}
