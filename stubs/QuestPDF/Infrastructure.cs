// Stand-in for QuestPDF (not served by the registry here): the members PdfExportService calls,
// laying out and writing real PDFs through PDFsharp 6.2.4.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

public enum Unit { Centimetre }

/// <summary>A slot that takes exactly one child element through the fluent extension methods.</summary>
public interface IContainer { }

/// <summary>Receives the page definitions of a document.</summary>
public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>Text style; unset values are inherited from the enclosing style.</summary>
public sealed record TextStyle
{
    internal string? Family { get; init; }
    internal float? Size { get; init; }
    internal bool? Heavy { get; init; }
    internal string? Color { get; init; }

    internal static TextStyle Default { get; } = new();

    public TextStyle FontFamily(string family) => this with { Family = family };
    public TextStyle FontSize(float size) => this with { Size = size };
    public TextStyle SemiBold() => this with { Heavy = true };
    public TextStyle Bold() => this with { Heavy = true };

    /// <summary>This style with the values that <paramref name="over"/> sets taking precedence.</summary>
    internal TextStyle Over(TextStyle over) => new()
    {
        Family = over.Family ?? Family,
        Size = over.Size ?? Size,
        Heavy = over.Heavy ?? Heavy,
        Color = over.Color ?? Color,
    };
}
