// Remplaçant minimal de QuestPDF (non servi par NuGet ici) : types d'infrastructure (licence, conteneurs, style de texte).
namespace QuestPDF.Infrastructure;

public enum LicenseType { Community, Professional, Enterprise }

/// <summary>Emplacement qui reçoit un seul élément (décorateur, texte, colonne ou tableau).</summary>
public interface IContainer { }

public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

/// <summary>Style de texte ; les valeurs nulles sont héritées du style par défaut de la page.</summary>
public sealed class TextStyle
{
    internal float? Size { get; private init; }
    internal string? Family { get; private init; }
    internal int? Weight { get; private init; }
    internal string? Color { get; private init; }

    internal TextStyle() { }

    public TextStyle FontSize(float size) => With(size: size);
    public TextStyle FontFamily(string family) => With(family: family);

    internal TextStyle With(float? size = null, string? family = null, int? weight = null, string? color = null) => new()
    {
        Size = size ?? Size, Family = family ?? Family, Weight = weight ?? Weight, Color = color ?? Color
    };

    /// <summary>Complète ce style par <paramref name="fallback"/> pour les valeurs non définies.</summary>
    internal TextStyle Over(TextStyle fallback) => fallback.With(Size, Family, Weight, Color);
}
