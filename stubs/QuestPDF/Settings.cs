// Stand-in for QuestPDF (not served by the registry here): the members PdfExportService calls,
// laying out and writing real PDFs through PDFsharp 6.2.4.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Process-wide settings: the licence type PdfExportService declares.</summary>
public static class Settings
{
    public static LicenseType? License { get; set; }
}
