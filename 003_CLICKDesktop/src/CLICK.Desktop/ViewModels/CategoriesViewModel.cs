using System.Collections.ObjectModel;
using CLICK.Desktop.Services;
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

/// <summary>
/// Gestion des catégories (produits > catégories) : arbre à deux niveaux, création /
/// modification via un dialogue, suppression / ré-activation par bascule, et réordonnancement
/// (boutons monter / descendre). Tout passe par <see cref="CatalogService"/> (le moteur
/// applique les règles : catégorie principale uniquement, pas de suppression d'une catégorie
/// utilisée, etc.).
/// </summary>
[RequiresPermission(Permission.ManageProducts)]
public sealed partial class CategoriesViewModel : ViewModelBase, INavigable
{
    private readonly ShellViewModel _shell;
    private readonly CatalogService _catalog;
    private List<Category> _all = [];

    public CategoriesViewModel(ShellViewModel shell, CatalogService catalog)
    {
        _shell = shell;
        _catalog = catalog;
    }

    public ObservableCollection<CategoryNode> Roots { get; } = [];

    public Task OnNavigatedToAsync(object? parameter) => ReloadAsync();

    private async Task ReloadAsync()
    {
        _all = await _catalog.ListCategoriesAsync(true);
        Roots.Clear();
        foreach (var root in _all.Where(c => c.ParentId is null))
            Roots.Add(new CategoryNode(root, _all.Where(c => c.ParentId == root.Id).ToList()));
    }

    // ------------------------------------------------------------------ commandes

    [RelayCommand]
    private Task AddAsync() => EditAsync(null, null);

    [RelayCommand]
    private Task AddSubAsync(Category parent) => EditAsync(null, parent.Id);

    [RelayCommand]
    private Task EditCategoryAsync(Category category) => EditAsync(category, category.ParentId);

    private async Task EditAsync(Category? category, int? parentId)
    {
        var dlg = App.Services.GetRequiredService<CategoryEditorViewModel>();
        dlg.Init(category, parentId, _all);
        if (Dialogs.Show(dlg) == true)
            await RunAsync(ReloadAsync);
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(Category category)
    {
        var activate = !category.IsActive;
        if (!activate && !Dialogs.Confirm("Désactiver la catégorie", $"Désactiver « {category.Name} » ? Elle ne sera plus proposée sur l'accueil ni dans les fiches produits. Les produits existants sont conservés.",
            okText: "Désactiver", danger: true))
            return;
        await RunAsync(async () => { await _catalog.SetCategoryActiveAsync(category.Id, activate); await ReloadAsync(); },
            activate ? "Catégorie réactivée." : "Catégorie désactivée.");
    }

    [RelayCommand] private Task MoveUpAsync(Category category) => MoveAsync(category, -1);
    [RelayCommand] private Task MoveDownAsync(Category category) => MoveAsync(category, +1);
    private Task MoveAsync(Category category, int direction) =>
        RunAsync(async () => { await _catalog.MoveCategoryAsync(category.Id, direction); await ReloadAsync(); });

    [RelayCommand] private Task BackAsync() => _shell.GoAsync(nameof(ProductsViewModel));
}

/// <summary>
/// Dialogue de création / modification d'une catégorie : nom, description, parent
/// (catégorie principale), icône (choix dans une liste), couleur (palette) et activé.
/// </summary>
public sealed partial class CategoryEditorViewModel : DialogViewModelBase
{
    public static IReadOnlyList<string> Icons { get; } =
    [
        "💄", "🛒", "🧴", "🚬", "🧼", "🏠", "🥤", "📦", "👕", "👟", "👜", "🎧", "📱", "💻", "🔌",
        "🍞", "🥛", "🧃", "🍫", "🍬", "🧀", "🥩", "🐟", "🍎", "🥫", "☕", "🧂", "🧻", "🧽", "🧹",
        "🪥", "💊", "🍼", "🧸", "✏️", "🔋", "🎁", "🥖", "🍝", "🍚", "🫒", "🍯", "🥚", "🧈", "🍵",
        "💧", "🌸", "🧷", "💡", "🔧", "🪒", "🐾"
    ];
    public static IReadOnlyList<string> Colors { get; } =
        ["#EC4899", "#22C55E", "#3B82F6", "#F97316", "#06B6D4", "#8B5CF6", "#10B981", "#64748B", "#EF4444", "#EAB308", "#14B8A6", "#A855F7"];

    private readonly CatalogService _catalog;
    private int? _id;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private CategoryOption? _parent;
    [ObservableProperty] private string _icon = "📦";
    [ObservableProperty] private string _color = "#3B82F6";
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string? _error;

    public CategoryEditorViewModel(CatalogService catalog) => _catalog = catalog;

    public override string Title => _id is null ? (ParentId is null ? "Nouvelle catégorie" : "Nouvelle sous-catégorie") : "Modifier la catégorie";
    /// <summary>Le dialogue contient l'aperçu (catégories enfant) en plus du formulaire : on l'élargit.</summary>
    public override double DialogWidth => 720;
    public List<CategoryOption> Parents { get; } = [];
    private int? ParentId => Parent?.Id;
    /// <summary>
    /// Une catégorie qui a déjà des sous-catégories ne peut pas changer de parent : placée
    /// sous une autre catégorie, l'arbre dépasserait deux niveaux. En création, le choix du
    /// parent reste proposé.
    /// </summary>
    public bool CanChangeParent { get; private set; } = true;

    partial void OnParentChanged(CategoryOption? value) => OnPropertyChanged(nameof(Title));

    public void Init(Category? category, int? parentId, IReadOnlyList<Category> all)
    {
        _id = category?.Id;
        CanChangeParent = category is null || all.All(c => c.ParentId != category.Id);
        Parents.Add(new CategoryOption(null, "Aucune (catégorie principale)"));
        if (CanChangeParent)
            foreach (var c in all.Where(c => c.ParentId is null && c.Id != category?.Id)) // la catégorie elle-même ne peut être son parent
                Parents.Add(new CategoryOption(c.Id, c.IsActive ? c.Name : c.Name + " (désactivée)"));

        Parent = Parents.FirstOrDefault(p => p.Id == parentId) ?? Parents[0];
        if (category is not null)
        {
            Name = category.Name;
            Description = category.Description ?? "";
            Icon = Icons.Contains(category.Icon) ? category.Icon : "📦";
            Color = category.Color;
            IsActive = category.IsActive;
        }
        else if (parentId is int pid && all.FirstOrDefault(c => c.Id == pid) is { } p)
        {
            // Nouvelle sous-catégorie : on reprend l'identité de la famille par défaut
            Icon = Icons.Contains(p.Icon) ? p.Icon : Icon;
            Color = p.Color;
        }
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(CanChangeParent));
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        Error = null;
        try
        {
            await _catalog.SaveCategoryAsync(_id, Name, Description, ParentId, Icon, Color, IsActive);
        }
        catch (BusinessException ex) { Error = ex.Message; return; }
        Toasts.Success($"Catégorie « {Name.Trim()} » enregistrée.");
        Close(true);
    });

    [RelayCommand] private void Cancel() => Close(false);
}
