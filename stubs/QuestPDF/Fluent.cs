// Remplaçant minimal de QuestPDF (non servi par NuGet ici) : API fluide (document, page, colonne, tableau, texte, décorateurs) appelée par ExportService.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = [];

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var doc = new Document();
        handler(doc);
        return doc;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    public void GeneratePdf(string path) => PdfRenderer.Render(path, _pages);
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float PageMargin;
    internal TextStyle Style = new();
    internal readonly Box HeaderBox = new(), ContentBox = new(), FooterBox = new();

    internal PageDescriptor() { }

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => PageMargin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
    public IContainer Header() => HeaderBox;
    public IContainer Content() => ContentBox;
    public IContainer Footer() => FooterBox;
}

public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Column = new();
    internal ColumnDescriptor() { }

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var item = new Box();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableElement Table = new();
    internal TableDescriptor() { }

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Table));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

    public IContainer Cell() => Add(Table.Cells);

    internal static Box Add(List<Box> cells)
    {
        var cell = new Box();
        cells.Add(cell);
        return cell;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly TableElement _table;
    internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

    public void RelativeColumn(float width = 1) => _table.Columns.Add(width);
}

public sealed class TableCellDescriptor
{
    private readonly List<Box> _cells;
    internal TableCellDescriptor(List<Box> cells) => _cells = cells;

    public IContainer Cell() => TableDescriptor.Add(_cells);
}

public sealed class TextDescriptor
{
    internal readonly TextElement Text = new();
    internal TextDescriptor() { }

    public TextSpanDescriptor Span(string text) => Text.Add(text, false);
    public TextSpanDescriptor CurrentPageNumber() => Text.Add(null, true);
}

public sealed class TextSpanDescriptor
{
    private readonly TextSpan _span;
    internal TextSpanDescriptor(TextSpan span) => _span = span;

    public TextSpanDescriptor Bold() => Set(weight: 700);
    public TextSpanDescriptor SemiBold() => Set(weight: 600);
    public TextSpanDescriptor FontSize(float size) => Set(size: size);
    public TextSpanDescriptor FontColor(string color) => Set(color: color);

    private TextSpanDescriptor Set(float? size = null, int? weight = null, string? color = null)
    {
        _span.Style = _span.Style.With(size: size, weight: weight, color: color);
        return this;
    }
}

public static class ContainerExtensions
{
    public static IContainer Padding(this IContainer c, float value) => Wrap(c, new Padding(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, new Padding(0, value, 0, 0));
    public static IContainer BorderBottom(this IContainer c, float width) => Wrap(c, new BorderBottom(width));

    /// <summary>Change la couleur de la bordure posée juste avant.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        // Throws unless the container is the BorderBottom decorator returned by the previous call.
        // QuestPDF's BorderColor does not require this and applies the colour through a border
        // element instead.
        if (c is not BorderBottom border) throw new InvalidOperationException("BorderColor doit suivre une bordure.");
        border.Color = color;
        return border;
    }

    public static IContainer Background(this IContainer c, string color) => Wrap(c, new Background(color));
    public static IContainer AlignRight(this IContainer c) => Wrap(c, new Align(1f));
    public static IContainer AlignCenter(this IContainer c) => Wrap(c, new Align(.5f));

    public static TextSpanDescriptor Text(this IContainer c, string text)
    {
        var element = Wrap(c, new TextElement());
        return element.Add(text, false);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Wrap(c, descriptor.Text);
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Wrap(c, descriptor.Column);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Wrap(c, descriptor.Table);
    }

    private static T Wrap<T>(IContainer c, T child) where T : Element
    {
        var box = (Box)c;
        if (box.Child is not null) throw new InvalidOperationException("Un conteneur n'accepte qu'un seul élément.");
        box.Child = child;
        return child;
    }
}
