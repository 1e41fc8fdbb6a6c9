// Stand-in for QuestPDF (not served by the registry here): the layout elements behind the fluent
// calls PdfExportService makes, measured and drawn through PDFsharp 6.2.4.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Drawing surface, fonts and page numbers shared by every element of one document.</summary>
internal sealed class PageState
{
    private readonly Dictionary<(string, double, bool), XFont> fonts = new();

    public XGraphics Gfx { get; set; } = null!;
    public int Page { get; set; }
    public int Total { get; set; }

    public XFont Font(TextStyle s)
    {
        var key = (s.Family ?? "Default", (double)(s.Size ?? 12), s.Heavy == true);
        if (!fonts.TryGetValue(key, out var font))
            fonts[key] = font = new XFont(key.Item1, key.Item2, key.Item3 ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
        return font;
    }

    public static XColor Color(string hex)
    {
        // Only a six-digit #RRGGBB gives the intended color in this stub. With eight digits the
        // alpha byte is dropped, and a three-digit #RGB is read as one number, so "#FFF" draws as
        // (0, 15, 255). QuestPDF accepts #RGB, #ARGB, #RRGGBB and #AARRGGBB.
        var v = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
    }
}

/// <summary>Inherited text style and the document's shared state.</summary>
internal sealed record Ctx(TextStyle Style, PageState State);

/// <summary>A horizontal strip of content that a page break may fall before; drawn at a given top.</summary>
internal sealed class Block(double height, Action<double> draw)
{
    public double Height { get; } = height;
    public Action<double> Draw { get; } = draw;
    /// <summary>The table header to repeat when this row starts a new page.</summary>
    public Block? Header { get; init; }
    public bool IsHeader { get; init; }
}

internal abstract class Node
{
    /// <summary>Natural size within the available width.</summary>
    public abstract XSize Measure(Ctx c, double width);

    /// <summary>Draws filling the given rectangle.</summary>
    public abstract void Draw(Ctx c, XRect r);

    /// <summary>Strips for page breaking at left <paramref name="x"/>; by default the whole element is one strip.</summary>
    public virtual IEnumerable<Block> Split(Ctx c, double x, double width)
    {
        var h = Measure(c, width).Height;
        yield return new Block(h, y => Draw(c, new XRect(x, y, width, h)));
    }

    /// <summary>Widths for constant and relative definitions sharing the available width.</summary>
    public static double[] Widths(List<(float Size, bool Constant)> defs, double total)
    {
        var rest = Math.Max(0, total - defs.Where(d => d.Constant).Sum(d => d.Size));
        var rel = defs.Where(d => !d.Constant).Sum(d => d.Size);
        return defs.Select(d => d.Constant ? d.Size : rel > 0 ? rest * d.Size / rel : 0).ToArray();
    }
}

/// <summary>An IContainer: holds at most one child and passes everything to it.</summary>
internal class Slot : Node, IContainer
{
    public Node? Child { get; set; }

    public override XSize Measure(Ctx c, double width) => Child?.Measure(c, width) ?? new XSize(0, 0);
    public override void Draw(Ctx c, XRect r) => Child?.Draw(c, r);
    public override IEnumerable<Block> Split(Ctx c, double x, double width) => Child?.Split(c, x, width) ?? [];
}

internal sealed class PaddingNode : Slot
{
    public float L, T, R, B;

    public override XSize Measure(Ctx c, double width)
    {
        var s = base.Measure(c, Math.Max(0, width - L - R));
        return new XSize(s.Width + L + R, s.Height + T + B);
    }

    public override void Draw(Ctx c, XRect r) =>
        base.Draw(c, new XRect(r.X + L, r.Y + T, Math.Max(0, r.Width - L - R), Math.Max(0, r.Height - T - B)));

    public override IEnumerable<Block> Split(Ctx c, double x, double width)
    {
        if (T > 0) yield return new Block(T, _ => { });
        foreach (var b in base.Split(c, x + L, Math.Max(0, width - L - R))) yield return b;
        if (B > 0) yield return new Block(B, _ => { });
    }
}

/// <summary>Places the child at its natural size; a null factor leaves that direction filled.</summary>
internal sealed class AlignNode : Slot
{
    public double? H, V;

    public override void Draw(Ctx c, XRect r)
    {
        var s = base.Measure(c, r.Width);
        var w = H is null ? r.Width : Math.Min(s.Width, r.Width);
        var h = V is null ? r.Height : Math.Min(s.Height, r.Height);
        base.Draw(c, new XRect(r.X + (r.Width - w) * (H ?? 0), r.Y + (r.Height - h) * (V ?? 0), w, h));
    }
}

/// <summary>Lines along the chosen edges, drawn over the child.</summary>
internal sealed class BorderNode : Slot
{
    public float L, T, R, B;
    public string Color { get; set; } = Colors.Black;

    public override void Draw(Ctx c, XRect r)
    {
        base.Draw(c, r);
        var g = c.State.Gfx;
        var color = PageState.Color(Color);
        if (T > 0) g.DrawLine(new XPen(color, T), r.Left, r.Top + T / 2, r.Right, r.Top + T / 2);
        if (B > 0) g.DrawLine(new XPen(color, B), r.Left, r.Bottom - B / 2, r.Right, r.Bottom - B / 2);
        if (L > 0) g.DrawLine(new XPen(color, L), r.Left + L / 2, r.Top, r.Left + L / 2, r.Bottom);
        if (R > 0) g.DrawLine(new XPen(color, R), r.Right - R / 2, r.Top, r.Right - R / 2, r.Bottom);
    }
}

internal sealed class BackgroundNode(string color) : Slot
{
    public override void Draw(Ctx c, XRect r)
    {
        c.State.Gfx.DrawRectangle(new XSolidBrush(PageState.Color(color)), r);
        base.Draw(c, r);
    }
}

/// <summary>Overrides the inherited text style for everything inside.</summary>
internal sealed class StyleNode(Func<TextStyle, TextStyle> style) : Slot
{
    private Ctx Inner(Ctx c) => c with { Style = c.Style.Over(style(TextStyle.Default)) };

    public override XSize Measure(Ctx c, double width) => base.Measure(Inner(c), width);
    public override void Draw(Ctx c, XRect r) => base.Draw(Inner(c), r);
    public override IEnumerable<Block> Split(Ctx c, double x, double width) => base.Split(Inner(c), x, width);
}

/// <summary>Items stacked top to bottom; a page may break between items.</summary>
internal sealed class ColumnNode : Node
{
    public List<Slot> Items { get; } = new();

    public override XSize Measure(Ctx c, double width) => new(width, Items.Sum(i => i.Measure(c, width).Height));

    public override void Draw(Ctx c, XRect r)
    {
        var y = r.Y;
        foreach (var item in Items)
        {
            var h = item.Measure(c, r.Width).Height;
            item.Draw(c, new XRect(r.X, y, r.Width, h));
            y += h;
        }
    }

    public override IEnumerable<Block> Split(Ctx c, double x, double width) => Items.SelectMany(i => i.Split(c, x, width));
}

/// <summary>Items side by side, all as tall as the tallest.</summary>
internal sealed class RowNode : Node
{
    public List<(float Size, bool Constant)> Defs { get; } = new();
    public List<Slot> Items { get; } = new();

    public override XSize Measure(Ctx c, double width)
    {
        var w = Widths(Defs, width);
        return new XSize(width, Items.Select((item, i) => item.Measure(c, w[i]).Height).DefaultIfEmpty(0).Max());
    }

    public override void Draw(Ctx c, XRect r)
    {
        var w = Widths(Defs, r.Width);
        var x = r.X;
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Draw(c, new XRect(x, r.Y, w[i], r.Height));
            x += w[i];
        }
    }
}

/// <summary>Cells filled row by row into the defined columns; a page may break between rows, repeating the header.</summary>
internal sealed class TableNode : Node
{
    public List<(float Size, bool Constant)> Columns { get; } = new();
    public List<Slot> HeaderCells { get; } = new();
    public List<Slot> Cells { get; } = new();

    private IEnumerable<Slot[]> Rows(List<Slot> cells) => cells.Chunk(Math.Max(1, Columns.Count));

    private static double RowHeight(Ctx c, Slot[] row, double[] w) =>
        row.Select((cell, i) => cell.Measure(c, w[i]).Height).DefaultIfEmpty(0).Max();

    private static void DrawRow(Ctx c, Slot[] row, double[] w, double x, double y, double h)
    {
        for (var i = 0; i < row.Length; i++)
        {
            row[i].Draw(c, new XRect(x, y, w[i], h));
            x += w[i];
        }
    }

    public override XSize Measure(Ctx c, double width)
    {
        var w = Widths(Columns, width);
        return new XSize(width, Rows(HeaderCells).Concat(Rows(Cells)).Sum(row => RowHeight(c, row, w)));
    }

    public override void Draw(Ctx c, XRect r)
    {
        var w = Widths(Columns, r.Width);
        var y = r.Y;
        foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
        {
            var h = RowHeight(c, row, w);
            DrawRow(c, row, w, r.X, y, h);
            y += h;
        }
    }

    public override IEnumerable<Block> Split(Ctx c, double x, double width)
    {
        var w = Widths(Columns, width);
        Block? header = null;
        if (HeaderCells.Count > 0)
        {
            var rows = Rows(HeaderCells).Select(row => (row, h: RowHeight(c, row, w))).ToList();
            header = new Block(rows.Sum(r => r.h), y =>
            {
                foreach (var (row, h) in rows) { DrawRow(c, row, w, x, y, h); y += h; }
            }) { IsHeader = true };
            yield return header;
        }
        foreach (var row in Rows(Cells))
        {
            var h = RowHeight(c, row, w);
            yield return new Block(h, y => DrawRow(c, row, w, x, y, h)) { Header = header };
        }
    }
}

internal sealed class TextSpan(Func<PageState, string> content)
{
    public Func<PageState, string> Content { get; } = content;
    public TextStyle Style { get; set; } = TextStyle.Default;
}

/// <summary>Spans wrapped into lines: Latin words break at spaces, CJK between any two characters, "\n" always.</summary>
internal sealed class TextNode : Node
{
    private sealed record Piece(string Text, XFont Font, string Color, double Width);

    private sealed class Line(double height, double ascent)
    {
        public List<Piece> Pieces { get; } = new();
        public double Width, Height = height, Ascent = ascent;
    }

    public List<TextSpan> Spans { get; } = new();

    private List<Line> Layout(Ctx c, double width)
    {
        var g = c.State.Gfx;
        var lines = new List<Line>();
        Line Start(XFont f)
        {
            var h = f.GetHeight();
            lines.Add(new Line(h, h * f.CellAscent / f.CellSpace));
            return lines[^1];
        }
        Line line = null!;
        foreach (var span in Spans)
        {
            var style = c.Style.Over(span.Style);
            var font = c.State.Font(style);
            var color = style.Color ?? Colors.Black;
            if (lines.Count == 0) line = Start(font);

            void Add(string token)
            {
                var tw = g.MeasureString(token, font).Width;
                if (line.Width + tw > width + 0.01 && line.Pieces.Count > 0)
                {
                    if (string.IsNullOrWhiteSpace(token)) return;
                    line = Start(font);
                }
                if (tw > width + 0.01 && token.Length > 1)
                {
                    foreach (var ch in token) Add(ch.ToString());
                    return;
                }
                if (line.Pieces.Count > 0 && line.Pieces[^1] is var last && last.Font == font && last.Color == color)
                    line.Pieces[^1] = last with { Text = last.Text + token, Width = last.Width + tw };
                else
                    line.Pieces.Add(new Piece(token, font, color, tw));
                line.Width += tw;
                var h = font.GetHeight();
                line.Height = Math.Max(line.Height, h);
                line.Ascent = Math.Max(line.Ascent, h * font.CellAscent / font.CellSpace);
            }

            foreach (var token in Tokens(span.Content(c.State)))
            {
                if (token == "\n") line = Start(font);
                else Add(token);
            }
        }
        return lines;
    }

    /// <summary>Runs of non-space characters below the CJK blocks, single spaces, single other characters, and line breaks.</summary>
    private static IEnumerable<string> Tokens(string text)
    {
        var i = 0;
        while (i < text.Length)
        {
            var ch = text[i];
            var j = i + 1;
            if (ch < '\u2E80' && !char.IsWhiteSpace(ch))
                while (j < text.Length && text[j] < '\u2E80' && !char.IsWhiteSpace(text[j])) j++;
            if (ch != '\r') yield return text[i..j];
            i = j;
        }
    }

    public override XSize Measure(Ctx c, double width)
    {
        var lines = Layout(c, width);
        return new XSize(lines.Select(l => l.Width).DefaultIfEmpty(0).Max(), lines.Sum(l => l.Height));
    }

    public override void Draw(Ctx c, XRect r)
    {
        var y = r.Y;
        foreach (var line in Layout(c, r.Width))
        {
            var x = r.X;
            foreach (var p in line.Pieces)
            {
                c.State.Gfx.DrawString(p.Text, p.Font, new XSolidBrush(PageState.Color(p.Color)), x, y + line.Ascent, XStringFormats.BaseLineLeft);
                x += p.Width;
            }
            y += line.Height;
        }
    }
}
