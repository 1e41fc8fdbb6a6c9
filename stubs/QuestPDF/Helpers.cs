// Stand-in for QuestPDF (not served by the registry here): the members PdfExportService calls,
// laying out and writing real PDFs through PDFsharp 6.2.4.
namespace QuestPDF.Helpers;

/// <summary>Page size in points.</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    /// <summary>210 × 297 mm.</summary>
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

/// <summary>Colours as #RRGGBB strings (Material Design palette values).</summary>
public static class Colors
{
    public const string White = "#FFFFFF";
    public const string Black = "#000000";

    public static class Grey
    {
        public const string Lighten3 = "#EEEEEE";
        public const string Lighten2 = "#E0E0E0";
        public const string Medium = "#9E9E9E";
        public const string Darken1 = "#757575";
    }
}
