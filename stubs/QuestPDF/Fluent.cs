// Stand-in for QuestPDF (not served by the registry here): the fluent API PdfExportService calls,
// laying out and writing real PDFs through PDFsharp 6.2.4.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> pages = new();

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        pages.Add(page);
    }

    /// <summary>Lays the pages out and returns the bytes of the PDF file.</summary>
    public byte[] GeneratePdf() => Renderer.Render(pages);
}

/// <summary>One page definition; its content flows onto as many physical pages as it needs.</summary>
public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal string? Color { get; private set; }
    internal TextStyle Style { get; private set; } = TextStyle.Default;
    internal Slot BackgroundSlot { get; } = new();
    internal Slot HeaderSlot { get; } = new();
    internal Slot ContentSlot { get; } = new();
    internal Slot FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;

    /// <summary>
    /// This stub's Unit enum has only centimetres, converted at 72 / 2.54 points each (1.5 cm gives
    /// about 42.5 points); QuestPDF's Unit also offers points, inches, millimetres and others.
    /// </summary>
    public void Margin(float value, Unit unit) => MarginPoints = unit switch
    {
        Unit.Centimetre => value * 72f / 2.54f,
        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
    };

    public void PageColor(string color) => Color = color;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = Style.Over(style(TextStyle.Default));

    public IContainer Background() => BackgroundSlot;
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public static class ContainerExtensions
{
    private static T Put<T>(IContainer container, T node) where T : Node
    {
        var slot = (Slot)container;
        if (slot.Child is not null)
            throw new InvalidOperationException("A container holds only one child element.");
        slot.Child = node;
        return node;
    }

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> style) => style(container);
    public static void Element(this IContainer container, Action<IContainer> compose) => compose(container);

    public static IContainer Padding(this IContainer container, float value) =>
        Put(container, new PaddingNode { L = value, T = value, R = value, B = value });
    public static IContainer PaddingTop(this IContainer container, float value) => Put(container, new PaddingNode { T = value });
    public static IContainer PaddingBottom(this IContainer container, float value) => Put(container, new PaddingNode { B = value });
    public static IContainer PaddingLeft(this IContainer container, float value) => Put(container, new PaddingNode { L = value });
    public static IContainer PaddingVertical(this IContainer container, float value) =>
        Put(container, new PaddingNode { T = value, B = value });

    public static IContainer AlignRight(this IContainer container) => Put(container, new AlignNode { H = 1 });
    public static IContainer AlignCenter(this IContainer container) => Put(container, new AlignNode { H = 0.5 });
    public static IContainer AlignMiddle(this IContainer container) => Put(container, new AlignNode { V = 0.5 });

    public static IContainer Border(this IContainer container, float width) =>
        Put(container, new BorderNode { L = width, T = width, R = width, B = width });
    public static IContainer BorderTop(this IContainer container, float width) => Put(container, new BorderNode { T = width });
    public static IContainer BorderBottom(this IContainer container, float width) => Put(container, new BorderNode { B = width });

    /// <summary>Sets the colour of the border this container was made by.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (container is not BorderNode border)
            throw new InvalidOperationException("BorderColor follows Border, BorderTop or BorderBottom.");
        border.Color = color;
        return border;
    }

    public static IContainer Background(this IContainer container, string color) => Put(container, new BackgroundNode(color));

    public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> style) =>
        Put(container, new StyleNode(style));

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Put(container, column.Node);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Put(container, row.Node);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Put(container, table.Node);
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var node = Put(container, new TextNode());
        var span = new TextSpan(_ => text ?? "");
        node.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var text = new TextDescriptor();
        handler(text);
        Put(container, text.Node);
    }
}

public sealed class ColumnDescriptor
{
    internal ColumnNode Node { get; } = new();

    public IContainer Item()
    {
        var slot = new Slot();
        Node.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal RowNode Node { get; } = new();

    private IContainer Add(float size, bool constant)
    {
        var slot = new Slot();
        Node.Defs.Add((size, constant));
        Node.Items.Add(slot);
        return slot;
    }

    public IContainer RelativeItem() => Add(1, false);
    public IContainer ConstantItem(float width) => Add(width, true);
}

public sealed class TableDescriptor
{
    internal TableNode Node { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Node));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Node.HeaderCells));

    public IContainer Cell()
    {
        var slot = new Slot();
        Node.Cells.Add(slot);
        return slot;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableNode node;

    internal TableColumnsDefinitionDescriptor(TableNode node) => this.node = node;

    public void RelativeColumn(float size = 1) => node.Columns.Add((size, false));
    public void ConstantColumn(float width) => node.Columns.Add((width, true));
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> cells;

    internal TableCellDescriptor(List<Slot> cells) => this.cells = cells;

    public IContainer Cell()
    {
        var slot = new Slot();
        cells.Add(slot);
        return slot;
    }
}

public sealed class TextDescriptor
{
    internal TextNode Node { get; } = new();

    private TextSpanDescriptor Add(Func<PageState, string> content)
    {
        var span = new TextSpan(content);
        Node.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public TextSpanDescriptor Span(string text) => Add(_ => text ?? "");

    /// <summary>The number of the physical page being drawn.</summary>
    public TextSpanDescriptor CurrentPageNumber() => Add(s => s.Page.ToString());

    /// <summary>The number of physical pages in the document.</summary>
    public TextSpanDescriptor TotalPages() => Add(s => s.Total.ToString());
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan span;

    internal TextSpanDescriptor(TextSpan span) => this.span = span;

    private TextSpanDescriptor With(Func<TextStyle, TextStyle> change)
    {
        span.Style = change(span.Style);
        return this;
    }

    public TextSpanDescriptor FontSize(float size) => With(s => s.FontSize(size));
    /// <summary>
    /// In this stub SemiBold sets the same Heavy flag as Bold, so the two give the same style,
    /// unlike QuestPDF, where SemiBold is weight 600 and Bold is weight 700.
    /// </summary>
    public TextSpanDescriptor SemiBold() => With(s => s.SemiBold());
    public TextSpanDescriptor Bold() => With(s => s.Bold());
    public TextSpanDescriptor FontColor(string color) => With(s => s with { Color = color });
}
