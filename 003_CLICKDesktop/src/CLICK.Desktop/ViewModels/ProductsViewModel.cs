/*
 * Lists catalog products filtered by search text, category and active status, and offers create,
 * edit, activate/deactivate, delete and import actions, each gated by a session permission check
 * except delete. On navigation it builds the flat category list and applies any incoming category
 * or search parameter while _loading holds back the filter-change handlers, then loads once. Each
 * later filter change goes through Refresh to ReloadAsync, where a sequence counter drops results
 * from a search that a newer one overtook. After a confirmed dialog or a successful action the
 * list is reloaded, keeping the previous selection if that product is still there.
 */
using System.Collections.ObjectModel;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace CLICK.Desktop.ViewModels;

// ═══════════════════════════════════════════════════════════════════════════════
//  PRODUITS
//  Perf : résultats des chargements obsolètes ignorés ; opérations asynchrones (UI jamais bloquée).
// ═══════════════════════════════════════════════════════════════════════════════

[RequiresPermission(Permission.ProductsView)]
public sealed partial class ProductsViewModel(
    ShellViewModel shell,
    CatalogService catalog,
    UserSession session,
    AdminService admin) : ViewModelBase, INavigable
{
    /// <summary>
    /// Set during navigation so the filter-change hooks skip reloading while the category list and
    /// parameters are applied; one reload follows at the end.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Incremented by every ReloadAsync; a finished search applies its results only if its number
    /// is still the latest.
    /// </summary>
    private int _seq;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private CategoryOption? _selectedCategory;
    /// <summary>
    /// "Active" queries only active products; any other value includes inactive ones, and
    /// "Inactive" then keeps only those with IsActive false.
    /// </summary>
    [ObservableProperty] private string _statusFilter = "Active";
    [ObservableProperty] private Product? _selected;
    [ObservableProperty] private int _count;

    public ObservableCollection<Product> Products { get; } = [];
    public ObservableCollection<CategoryOption> CategoryOptions { get; } = [];

    public bool CanManage => session.Has(Permission.ManageProducts);
    public bool ShowPurchasePrice => session.Has(Permission.ProfitsView);
    public bool IsOwner => session.Current?.IsOwner ?? false;
    public async Task OnNavigatedToAsync(object? parameter)
    {
        _loading = true;
        CategoryOptions.Clear();
        // This entry has a null Id, meaning no category filter, and is the fallback selection.
        CategoryOptions.Add(new(null, "Toutes les catégories"));
        var categories = await catalog.ListCategoriesAsync(true);
        // Only roots and their direct children are listed, each child placed right after its root
        // with an indented label.
        foreach (var root in categories.Where(c => c.ParentId is null))
        {
            CategoryOptions.Add(new(root.Id, root.Name));
            foreach (var child in categories.Where(c => c.ParentId == root.Id))
                CategoryOptions.Add(new(child.Id, "    › " + child.Name));
        }
        // A Category parameter preselects its option, falling back to the first entry if its Id is
        // not listed; any other parameter selects the first entry.
        SelectedCategory = parameter is Category cat
            ? CategoryOptions.FirstOrDefault(o => o.Id == cat.Id) ?? CategoryOptions[0]
            : CategoryOptions[0];
        if (parameter is string search) SearchText = search;
        _loading = false;
        await ReloadAsync();
    }

    partial void OnSearchTextChanged(string value) => Refresh();
    partial void OnSelectedCategoryChanged(CategoryOption? value) => Refresh();
    partial void OnStatusFilterChanged(string value) => Refresh();

    /// <summary>
    /// Runs from the property-changed hooks, which cannot await it, so every failure is caught here
    /// and shown as a toast.
    /// </summary>
    private async void Refresh()
    {
        if (_loading) return;
        try { await ReloadAsync(); }
        catch (BusinessException ex) { Toasts.Error(ex.Message); }
        catch (Exception ex) { Toasts.Error("Chargement des produits impossible : " + ex.Message); }
    }

    private async Task ReloadAsync()
    {
        // For example, two quick keystrokes start searches 1 and 2; if search 1 returns after
        // search 2 started, 1 differs from _seq 2 and its results are dropped.
        var seq = ++_seq;
        var products = await catalog.SearchProductsAsync(SearchText, SelectedCategory?.Id,
            includeInactive: StatusFilter != "Active", take: int.MaxValue);
        if (seq != _seq) return;   // un filtre plus récent a déjà démarré

        // The query returned active and inactive products, so this narrows the list to inactive
        // ones.
        if (StatusFilter == "Inactive")
            products = [.. products.Where(p => !p.IsActive)];

        var selectedId = Selected?.Id;
        Products.Clear();
        foreach (var p in products) Products.Add(p);
        // Reselects by Id because the reloaded objects are new instances; Selected becomes null if
        // the product is no longer listed.
        Selected = Products.FirstOrDefault(p => p.Id == selectedId);
        Count = Products.Count;
    }

    // ─── Créer / modifier ───
    [RelayCommand]
    private async Task NewProductAsync()
    {
        if (!CanManage) return;
        var vm = App.Services.GetRequiredService<ProductEditorViewModel>();
        // If loading the editor fails, RunAsync returns false and no dialog opens.
        if (!await RunAsync(() => vm.LoadAsync())) return;
        if (Dialogs.Show(vm) == true) await ReloadAsync();
    }

    [RelayCommand]
    private async Task EditAsync(Product? product)
    {
        // A product passed by the command wins; without one the current selection is used.
        product ??= Selected;
        if (product is null || !CanManage) return;
        var vm = App.Services.GetRequiredService<ProductEditorViewModel>();
        if (!await RunAsync(() => vm.LoadAsync(product.Id))) return;
        if (Dialogs.Show(vm) == true) await ReloadAsync();
    }

    // ─── Activer / désactiver (l'historique est conservé) ───
    [RelayCommand]
    private async Task ToggleActiveAsync(Product? product)
    {
        product ??= Selected;
        if (product is null || !CanManage) return;
        var activate = !product.IsActive;
        var confirmed = activate
            ? Dialogs.Confirm("Réactiver le produit", $"Réactiver « {product.Name} » ? Il sera de nouveau proposé à la vente.", "Réactiver")
            : Dialogs.Confirm("Désactiver le produit", $"Désactiver « {product.Name} » ? Il ne sera plus proposé à la vente (l'historique est conservé).", "Désactiver", danger: true);
        if (!confirmed) return;
        // The reload runs inside the RunAsync action, so a failed state change skips it.
        await RunAsync(async () => { await catalog.SetProductActiveAsync(product.Id, activate); await ReloadAsync(); },
            activate ? "Produit réactivé." : "Produit désactivé.");
    }

    [RelayCommand]
    private async Task DeleteAsync(Product? product)
    {
        if (product is null) return;
        var confirmed = Dialogs.Confirm("Supprimer le produit",
            $"Supprimer définitivement « {product.Name} » ?", "Supprimer", danger: true);
        if (!confirmed) return;
        // The list is reloaded only when RunAsync reports the deletion succeeded.
        if (await RunAsync(() => admin.DeleteProductAsync(product.Id), "Produit supprimé.")) await ReloadAsync();
    }

    [RelayCommand]
    private Task OpenCategoriesAsync() => shell.GoAsync(nameof(CategoriesViewModel));

    [RelayCommand]
    private async Task ImportAsync()
    {
        if (!CanManage) return;
        var vm = App.Services.GetRequiredService<ImportProductsViewModel>();
        if (Dialogs.Show(vm) == true) await ReloadAsync();
    }
}

/// <summary>Entrée de la liste déroulante de catégories (table plate, indentation visuelle).</summary>
public sealed record CategoryOption(int? Id, string Label);
