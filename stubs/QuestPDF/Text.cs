// Remplaçant minimal de QuestPDF (non servi par NuGet ici) : élément texte (segments stylés, retour à la ligne à la largeur disponible) et polices SkiaSharp.
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal sealed class TextSpan(string? text, bool pageNumber)
{
    public TextStyle Style = new();
    public string Text => pageNumber ? PdfRenderer.PageNumber.ToString() : text ?? "";
}

internal sealed partial class TextElement : Element
{
    private const float Tolerance = .01f;
    private readonly List<TextSpan> _spans = [];

    private sealed record Run(string Text, SKFont Font, SKColor Color, float X);
    private sealed record Line(List<Run> Runs, float Width, float Ascent, float Height);

    public TextSpanDescriptor Add(string? text, bool pageNumber)
    {
        var span = new TextSpan(text, pageNumber);
        _spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public override float Measure(float width) => Layout(width).Sum(l => l.Height);
    public override float NaturalWidth(float width) => Layout(width).Select(l => l.Width).DefaultIfEmpty(0).Max();

    public override void Draw(SKCanvas canvas, float x, float y, float width, float height)
    {
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var line in Layout(width))
        {
            foreach (var run in line.Runs)
            {
                paint.Color = run.Color;
                canvas.DrawText(run.Text, x + run.X, y + line.Ascent, SKTextAlign.Left, run.Font, paint);
            }
            y += line.Height;
        }
    }

    [GeneratedRegex(@"\s+|\S+")]
    private static partial Regex Tokens();

    /// <summary>Remplissage glouton mot à mot ; un mot plus large que la ligne est coupé entre deux caractères.</summary>
    private List<Line> Layout(float width)
    {
        var lines = new List<Line>();
        var runs = new List<Run>();
        float x = 0;
        SKFont? font = null;

        void Break()
        {
            var fonts = runs.Select(r => r.Font).DefaultIfEmpty(font!).ToList();
            var lineWidth = runs.Count == 0 ? 0 : runs[^1].X + runs[^1].Font.MeasureText(runs[^1].Text);
            lines.Add(new Line([.. runs], lineWidth, fonts.Max(f => -f.Metrics.Ascent), fonts.Max(f => f.Spacing)));
            runs.Clear();
            x = 0;
        }

        foreach (var span in _spans)
        {
            // Only family, weight, size and colour of the merged style reach the layout in this
            // stub; QuestPDF text styles also carry italics, decorations, letter spacing and line
            // height, which are never applied here.
            var style = span.Style.Over(PdfRenderer.DefaultStyle);
            font = Fonts.Get(style.Family, style.Weight ?? 400, style.Size ?? 12);
            var color = SKColor.Parse(style.Color ?? "#000000");
            var parts = span.Text.Split('\n');
            for (var p = 0; p < parts.Length; p++)
            {
                if (p > 0) Break();
                foreach (Match token in Tokens().Matches(parts[p]))
                {
                    var word = token.Value;
                    if (char.IsWhiteSpace(word[0]))
                    {
                        if (runs.Count > 0) x += font.MeasureText(word); // espaces ignorés en début de ligne
                        continue;
                    }
                    while (word.Length > 0)
                    {
                        var w = font.MeasureText(word);
                        if (x + w <= width + Tolerance)
                        {
                            runs.Add(new Run(word, font, color, x));
                            x += w;
                            break;
                        }
                        if (runs.Count > 0) { Break(); continue; }
                        var n = 1;
                        while (n < word.Length && font.MeasureText(word[..(n + 1)]) <= width + Tolerance) n++;
                        runs.Add(new Run(word[..n], font, color, 0));
                        Break();
                        word = word[n..];
                    }
                }
            }
        }
        font ??= Fonts.Get(PdfRenderer.DefaultStyle.Family, 400, PdfRenderer.DefaultStyle.Size ?? 12);
        if (runs.Count > 0 || lines.Count == 0) Break();
        return lines;
    }
}

internal static class Fonts
{
    private static readonly Dictionary<(string?, int, float), SKFont> Cache = [];

    /// <summary>Police demandée si elle est installée, sinon la police par défaut du gestionnaire de polices, au même poids.</summary>
    public static SKFont Get(string? family, int weight, float size)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue((family, weight, size), out var font)) return font;
            var manager = SKFontManager.Default;
            var style = new SKFontStyle((SKFontStyleWeight)weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            var typeface = (family is null ? null : manager.MatchFamily(family, style))
                           ?? manager.MatchFamily(SKTypeface.Default.FamilyName, style) ?? SKTypeface.Default;
            return Cache[(family, weight, size)] = new SKFont(typeface, size) { Subpixel = true, Edging = SKFontEdging.Antialias };
        }
    }
}
