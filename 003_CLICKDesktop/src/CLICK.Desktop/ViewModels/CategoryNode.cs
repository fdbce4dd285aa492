using CLICK.Domain;

namespace CLICK.Desktop.ViewModels;

/// <summary>Nœud d'arbre des rayons.</summary>
public sealed record CategoryNode(Category Category, IReadOnlyList<Category> Children);
