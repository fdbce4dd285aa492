// Remplaçant minimal de QuestPDF (non servi par NuGet ici) : formats de page (en points) et couleurs utilisés par ExportService.
namespace QuestPDF.Helpers;

public sealed class PageSize(float width, float height)
{
    internal float Width { get; } = width;
    internal float Height { get; } = height;
}

public static class PageSizes
{
    public static PageSize A4 => new(595.4f, 842f);
}

public static class Colors
{
    public static class Grey
    {
        public const string Darken1 = "#757575";
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten3 = "#EEEEEE";
    }
}
