// Stand-in for QuestPDF (not served by the registry here): page breaking and PDF writing through
// PDFsharp 6.2.4, with every font family resolved to an installed TrueType font that covers Japanese.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>
/// Rendering here goes through PDFsharp rather than QuestPDF's own engine, so only the members the
/// program calls behave like QuestPDF, and layout details such as text measurement can differ.
/// </summary>
internal static class Renderer
{
    private static readonly TextStyle BaseStyle = new() { Family = "Default", Size = 12, Heavy = false, Color = Colors.Black };

    static Renderer()
    {
        GlobalFontSettings.FontResolver ??= new InstalledFontResolver();
    }

    private sealed record LaidOutPage(PageDescriptor Def, Ctx Ctx, XRect Area, double HeaderHeight, double FooterHeight, List<Block> Blocks);

    public static byte[] Render(List<PageDescriptor> defs)
    {
        var state = new PageState();
        var pages = new List<LaidOutPage>();
        using (var measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards))
        {
            state.Gfx = measure;
            foreach (var def in defs)
            {
                var ctx = new Ctx(BaseStyle.Over(def.Style), state);
                var m = def.MarginPoints;
                var width = def.PageSize.Width - 2 * m;
                var hh = def.HeaderSlot.Measure(ctx, width).Height;
                var fh = def.FooterSlot.Measure(ctx, width).Height;
                var area = new XRect(m, m + hh, width, Math.Max(0, def.PageSize.Height - 2 * m - hh - fh));
                foreach (var blocks in Paginate(def.ContentSlot.Split(ctx, area.X, area.Width), area.Height))
                    pages.Add(new LaidOutPage(def, ctx, area, hh, fh, blocks));
            }
        }

        state.Total = pages.Count;
        using var document = new PdfDocument();
        foreach (var p in pages)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(p.Def.PageSize.Width);
            page.Height = XUnit.FromPoint(p.Def.PageSize.Height);
            using var g = XGraphics.FromPdfPage(page);
            state.Gfx = g;
            state.Page++;

            var m = p.Def.MarginPoints;
            var full = new XRect(0, 0, p.Def.PageSize.Width, p.Def.PageSize.Height);
            if (p.Def.Color is not null) g.DrawRectangle(new XSolidBrush(PageState.Color(p.Def.Color)), full);
            p.Def.BackgroundSlot.Draw(p.Ctx, new XRect(m, m, full.Width - 2 * m, full.Height - 2 * m));
            p.Def.HeaderSlot.Draw(p.Ctx, new XRect(m, m, p.Area.Width, p.HeaderHeight));

            // Content taller than a whole page is cut off at the bottom of the content area.
            var saved = g.Save();
            // Overflow is clipped here and the document is still written, unlike QuestPDF, which
            // stops with a layout exception when content cannot fit on a page.
            g.IntersectClip(p.Area);
            var y = p.Area.Y;
            foreach (var block in p.Blocks)
            {
                block.Draw(y);
                y += block.Height;
            }
            g.Restore(saved);

            p.Def.FooterSlot.Draw(p.Ctx, new XRect(m, p.Area.Bottom, p.Area.Width, p.FooterHeight));
        }

        using var stream = new MemoryStream();
        document.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>Fills pages top to bottom; a table row that starts a page gets its header again.</summary>
    private static IEnumerable<List<Block>> Paginate(IEnumerable<Block> blocks, double height)
    {
        var page = new List<Block>();
        var used = 0.0;
        foreach (var block in blocks)
        {
            if (used + block.Height > height + 0.01 && page.Count > 0)
            {
                // A header left alone at the bottom of a page moves on with its first row.
                var orphan = page[^1].IsHeader && page[^1] == block.Header;
                if (orphan) page.RemoveAt(page.Count - 1);
                if (page.Count > 0) yield return page;
                page = new List<Block>();
                used = 0;
                if (block.Header is not null)
                {
                    page.Add(block.Header);
                    used = block.Header.Height;
                }
            }
            page.Add(block);
            used += block.Height;
        }
        yield return page;
    }
}

/// <summary>
/// Resolves every family name (e.g. "Yu Gothic") to one installed font file: IPAex Gothic / IPA Gothic
/// or Noto Sans CJK if present, otherwise the first TrueType font found. Bold is simulated.
/// </summary>
internal sealed class InstalledFontResolver : IFontResolver
{
    private static readonly string[] Preferred = ["ipaexg.ttf", "ipag.ttf", "ipagp.ttf", "NotoSansCJKjp-Regular.ttf", "NotoSansJP-Regular.ttf"];

    private readonly Lazy<string> path = new(Find);

    private static string Find()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] folders =
        [
            "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"), Path.Combine(home, ".local/share/fonts"),
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
        ];
        var files = folders.Where(f => f.Length > 0 && Directory.Exists(f))
            .SelectMany(f => Directory.EnumerateFiles(f, "*.ttf", SearchOption.AllDirectories))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
        return Preferred.Select(name => files.FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase)))
                   .FirstOrDefault(f => f is not null)
               ?? files.FirstOrDefault(f => Path.GetFileName(f).Contains("CJK", StringComparison.OrdinalIgnoreCase))
               ?? files.FirstOrDefault()
               ?? throw new InvalidOperationException(
                   "No TrueType font found under /usr/share/fonts; install one with Japanese glyphs, e.g. apt-get install fonts-ipaexfont.");
    }

    /// <summary>
    /// The requested family name is ignored: every family maps to the one file that Find picks, and
    /// bold or italic are only simulation flags. QuestPDF instead looks up the named family and its
    /// real weights.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic) => new("installed", isBold, isItalic);

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(path.Value);
}
