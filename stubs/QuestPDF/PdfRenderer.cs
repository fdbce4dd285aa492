// Remplaçant minimal de QuestPDF (non servi par NuGet ici) : pagination (en-tête et pied sur chaque page, saut de page entre blocs) et dessin PDF par SkiaSharp.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal static class PdfRenderer
{
    [ThreadStatic] private static int _pageNumber;
    [ThreadStatic] private static TextStyle? _defaultStyle;
    public static int PageNumber => _pageNumber;
    public static TextStyle DefaultStyle => _defaultStyle ??= new TextStyle();

    public static void Render(string path, IReadOnlyList<PageDescriptor> pages)
    {
        using var stream = new SKFileWStream(path);
        using var document = SKDocument.CreatePdf(stream) ?? throw new InvalidOperationException("Création du PDF impossible.");
        _pageNumber = 0;
        foreach (var page in pages) RenderPages(document, page);
        document.Close();
    }

    private static void RenderPages(SKDocument document, PageDescriptor page)
    {
        _defaultStyle = page.Style;
        float pageWidth = page.PageSize.Width, pageHeight = page.PageSize.Height, margin = page.PageMargin;
        var width = pageWidth - 2 * margin;
        _pageNumber++; // mesures faites avec le numéro de la première page à venir
        float headerHeight = page.HeaderBox.Measure(width), footerHeight = page.FooterBox.Measure(width);
        _pageNumber--;
        float top = margin + headerHeight, bottom = pageHeight - margin - footerHeight;

        SKCanvas? canvas = null;
        float y = 0;
        var empty = true;

        void NewPage()
        {
            if (canvas is not null) { canvas.Restore(); document.EndPage(); }
            _pageNumber++;
            canvas = document.BeginPage(pageWidth, pageHeight);
            page.HeaderBox.Draw(canvas, margin, margin, width, headerHeight);
            page.FooterBox.Draw(canvas, margin, bottom, width, footerHeight);
            canvas.Save();
            canvas.ClipRect(new SKRect(margin, top, margin + width, bottom)); // un bloc plus haut que la page est rogné
            y = top;
            empty = true;
        }

        NewPage();
        foreach (var block in page.ContentBox.Split(width))
        {
            if (block.Gap)
            {
                if (!empty) y += block.Height;
                continue;
            }
            // Only a non-empty page is ever left for a new one, so a block taller than the content
            // area lands on a fresh page and is cut off by the clip rectangle, whereas QuestPDF
            // raises a layout exception for content that can never fit.
            if (!empty && y + block.Height > bottom + .01f)
            {
                NewPage();
                if (block.Header is { } header)
                {
                    header.Draw(canvas!, margin, y);
                    y += header.Height;
                }
            }
            block.Draw(canvas!, margin, y);
            y += block.Height;
            empty = false;
        }
        canvas!.Restore();
        document.EndPage();
    }
}
