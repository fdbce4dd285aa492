// Remplaçant minimal de QuestPDF (non servi par NuGet ici) : arbre d'éléments (conteneurs, décorateurs, colonne, tableau), mesure et découpage en blocs paginables.
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>Tranche insécable de contenu, de hauteur connue, dessinée à partir de son coin haut-gauche.
/// <paramref name="Gap"/> : espacement omis en haut de page ; <paramref name="Header"/> : à dessiner avant le bloc s'il ouvre une page (en-tête de tableau répété, retrait).</summary>
internal sealed record Block(float Height, Action<SKCanvas, float, float> Draw, bool Gap = false, Block? Header = null);

internal abstract class Element
{
    /// <summary>Hauteur occupée pour une largeur donnée.</summary>
    public abstract float Measure(float width);

    /// <summary>Largeur réellement utile (texte : ligne la plus longue), pour l'alignement.</summary>
    public virtual float NaturalWidth(float width) => width;

    public abstract void Draw(SKCanvas canvas, float x, float y, float width, float height);

    /// <summary>Découpe en blocs entre lesquels un saut de page est permis ; par défaut, un seul bloc.</summary>
    public virtual List<Block> Split(float width) => [Whole(width)];

    protected Block Whole(float width)
    {
        var height = Measure(width);
        return new Block(height, (c, x, y) => Draw(c, x, y, width, height));
    }
}

/// <summary>Conteneur à un enfant ; les décorateurs en dérivent (retrait, peinture avant/après l'enfant).</summary>
internal class Box : Element, Infrastructure.IContainer
{
    public Element? Child;
    protected virtual (float L, float T, float R, float B) Inset => (0, 0, 0, 0);
    protected virtual void PaintBefore(SKCanvas c, float x, float y, float w, float h) { }
    protected virtual void PaintAfter(SKCanvas c, float x, float y, float w, float h) { }

    public override float Measure(float width) => Inset.T + Inset.B + (Child?.Measure(width - Inset.L - Inset.R) ?? 0);

    public override float NaturalWidth(float width) =>
        Inset.L + Inset.R + (Child?.NaturalWidth(width - Inset.L - Inset.R) ?? 0);

    public override void Draw(SKCanvas canvas, float x, float y, float width, float height)
    {
        var (l, t, r, b) = Inset;
        PaintBefore(canvas, x, y, width, height);
        Child?.Draw(canvas, x + l, y + t, width - l - r, height - t - b);
        PaintAfter(canvas, x, y, width, height);
    }

    public override List<Block> Split(float width)
    {
        var (l, t, r, b) = Inset;
        var inner = Child?.Split(width - l - r) ?? [];
        if (inner.Count <= 1) return base.Split(width);
        return inner.Select((block, i) =>
        {
            if (block.Gap) return block;
            float top = i == 0 ? t : 0, height = block.Height + top + (i == inner.Count - 1 ? b : 0);
            return new Block(height, (c, x, y) =>
            {
                PaintBefore(c, x, y, width, height);
                block.Draw(c, x + l, y + top);
                PaintAfter(c, x, y, width, height);
            }, false, Lead(block.Header, i > 0 ? t : 0, l));
        }).ToList();
    }

    /// <summary>Ce qui précède un bloc qui ouvre une page : le retrait du haut (répété à chaque page) puis l'en-tête éventuel.</summary>
    private static Block? Lead(Block? header, float top, float left) => header is null && top <= 0 ? null
        : new Block(top + (header?.Height ?? 0), (c, x, y) => header?.Draw(c, x + left, y + top));
}

internal sealed class Padding(float left, float top, float right, float bottom) : Box
{
    protected override (float L, float T, float R, float B) Inset => (left, top, right, bottom);
}

internal sealed class Background(string color) : Box
{
    protected override void PaintBefore(SKCanvas c, float x, float y, float w, float h)
    {
        using var paint = new SKPaint { Color = SKColor.Parse(color), IsAntialias = true };
        c.DrawRect(x, y, w, h, paint);
    }
}

internal sealed class BorderBottom(float thickness) : Box
{
    public string Color = "#000000";

    protected override void PaintAfter(SKCanvas c, float x, float y, float w, float h)
    {
        using var paint = new SKPaint { Color = SKColor.Parse(Color), StrokeWidth = thickness, IsAntialias = true };
        c.DrawLine(x, y + h - thickness / 2, x + w, y + h - thickness / 2, paint);
    }
}

/// <summary>Réduit l'enfant à sa largeur utile et le place à droite (1) ou au centre (0,5).</summary>
internal sealed class Align(float factor) : Box
{
    public override float NaturalWidth(float width) => Child?.NaturalWidth(width) ?? 0;
    public override List<Block> Split(float width) => [Whole(width)];

    public override void Draw(SKCanvas canvas, float x, float y, float width, float height)
    {
        if (Child is null) return;
        var natural = Math.Min(width, Child.NaturalWidth(width));
        Child.Draw(canvas, x + (width - natural) * factor, y, natural, height);
    }
}

internal sealed class ColumnElement : Element
{
    public readonly List<Box> Items = [];
    public float Spacing;

    public override float Measure(float width) =>
        Items.Sum(i => i.Measure(width)) + Spacing * Math.Max(0, Items.Count - 1);

    public override void Draw(SKCanvas canvas, float x, float y, float width, float height)
    {
        foreach (var item in Items)
        {
            var h = item.Measure(width);
            item.Draw(canvas, x, y, width, h);
            y += h + Spacing;
        }
    }

    public override List<Block> Split(float width)
    {
        var blocks = new List<Block>();
        foreach (var item in Items)
        {
            if (blocks.Count > 0 && Spacing > 0) blocks.Add(new Block(Spacing, (_, _, _) => { }, Gap: true));
            blocks.AddRange(item.Split(width));
        }
        return blocks;
    }
}

/// <summary>Tableau : colonnes relatives, cellules remplies ligne par ligne, ligne d'en-tête répétée à chaque page.</summary>
internal sealed class TableElement : Element
{
    public readonly List<float> Columns = [];
    public readonly List<Box> HeaderCells = [], Cells = [];

    private float[] Widths(float width)
    {
        var total = Columns.Sum();
        return Columns.Select(c => width * c / total).ToArray();
    }

    private List<Block> Rows(List<Box> cells, float width)
    {
        var widths = Widths(width);
        return cells.Chunk(Math.Max(1, widths.Length)).Select(row =>
        {
            var height = row.Select((cell, i) => cell.Measure(widths[i])).DefaultIfEmpty(0).Max();
            return new Block(height, (c, x, y) =>
            {
                for (var i = 0; i < row.Length; i++)
                {
                    row[i].Draw(c, x, y, widths[i], height);
                    x += widths[i];
                }
            });
        }).ToList();
    }

    public override float Measure(float width) => Split(width).Sum(b => b.Height);

    public override void Draw(SKCanvas canvas, float x, float y, float width, float height)
    {
        foreach (var block in Split(width))
        {
            block.Draw(canvas, x, y);
            y += block.Height;
        }
    }

    public override List<Block> Split(float width)
    {
        if (Columns.Count == 0) return [];
        var header = HeaderCells.Count > 0 ? Stack(Rows(HeaderCells, width)) : null;
        var rows = Rows(Cells, width).Select(r => r with { Header = header }).ToList();
        if (header is null) return rows;
        if (rows.Count == 0) return [header];
        rows[0] = Stack([header, rows[0] with { Header = null }]); // l'en-tête ne reste jamais seul en bas de page
        return rows;
    }

    private static Block Stack(List<Block> blocks) => new(blocks.Sum(b => b.Height), (c, x, y) =>
    {
        foreach (var b in blocks)
        {
            b.Draw(c, x, y);
            y += b.Height;
        }
    });
}
