/*
 * Dialog model for one manual stock change on a single product. Init must be called first to set
 * the product and the operation; the title, quantity label, reason rule and live preview all
 * follow from that operation. Each edit of the quantity text refreshes the preview. Confirming
 * checks the input, hands it to the stock service and closes the dialog with true only if no
 * business error occurs.
 */
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>Saisie d'un mouvement de stock manuel : entrée, sortie, correction, inventaire.</summary>
public sealed partial class StockMovementViewModel : DialogViewModelBase
{
    private readonly StockService _stock;
    /// <summary>
    /// Empty product until Init replaces it, so the name and quantity bindings have something to
    /// read.
    /// </summary>
    private Product _product = new();

    [ObservableProperty] private string _quantityText = "";
    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private string? _error;

    public StockMovementViewModel(StockService stock) => _stock = stock;

    /// <summary>Type d'opération de stock.</summary>
    public StockOperation Operation { get; private set; }

    public override string Title => Operation switch
    {
        StockOperation.Entry => "Entrée de stock",
        StockOperation.Exit => "Sortie de stock",
        StockOperation.Correction => "Correction de stock",
        _ => "Inventaire",
    };

    public override double DialogWidth => 500;

    /// <summary>Nom du produit concerné.</summary>
    public string ProductName => _product.Name;

    /// <summary>Stock actuel du produit.</summary>
    public decimal CurrentQuantity => _product.Quantity;

    /// <summary>
    /// Every operation other than an entry needs a reason.
    /// </summary>
    public bool ReasonRequired => Operation != StockOperation.Entry;

    /// <summary>Intitulé descriptif du champ de quantité selon l'opération.</summary>
    public string QuantityLabel => Operation switch
    {
        StockOperation.Entry => "Quantité ajoutée",
        StockOperation.Exit => "Quantité retirée",
        StockOperation.Correction => "Variation (+ ou −, ex. -2)",
        _ => "Quantité comptée",
    };

    public string ReasonLabel => ReasonRequired ? "Motif *" : "Motif (facultatif)";

    /// <summary>Initialise la saisie pour un produit et une opération donnés.</summary>
    public void Init(Product product, StockOperation op)
    {
        _product = product;
        Operation = op;
        // An empty property name signals that every property may have changed, which refreshes all
        // bindings that depend on the product and the operation.
        OnPropertyChanged(string.Empty);
    }

    partial void OnQuantityTextChanged(string value)
    {
        // NewQuantity and HasPreview are computed properties, so their change must be raised by
        // hand whenever the text changes.
        OnPropertyChanged(nameof(NewQuantity));
        OnPropertyChanged(nameof(HasPreview));
    }

    /// <summary>Quantité saisie analysée. Le signe moins typographique (−) est normalisé.</summary>
    private bool TryQuantity(out decimal q)
        => ImportService.TryParseDecimal(QuantityText.Trim().Replace('−', '-'), out q);

    public bool HasPreview => NewQuantity is not null;

    /// <summary>Quantité résultant de l'opération, pour l'aperçu dans l'interface.</summary>
    public decimal? NewQuantity
    {
        get
        {
            if (!TryQuantity(out var q)) return null;
            // Example with 10 in stock: entering 3 previews 13 for an entry, 7 for an exit, 13 for
            // a correction and 3 for an inventory, while a correction of -2 previews 8.
            return Operation switch
            {
                StockOperation.Entry => CurrentQuantity + q,
                StockOperation.Exit => CurrentQuantity - q,
                StockOperation.Correction => CurrentQuantity + q,
                _ => q, // Inventaire : la quantité saisie est la quantité comptée.
            };
        }
    }

    [RelayCommand]
    private Task ConfirmAsync() => RunAsync(async () =>
    {
        Error = null;
        if (!TryQuantity(out var quantity))
        {
            Error = "Saisissez une quantité valide.";
            return;
        }
        if (ReasonRequired && string.IsNullOrWhiteSpace(Reason))
        {
            Error = "Le motif est obligatoire.";
            return;
        }

        try
        {
            // The parsed value is passed unchanged together with the operation, so the service
            // receives the same number the preview used.
            await _stock.AdjustAsync(_product.Id, Operation, quantity, Reason);
        }
        catch (BusinessException ex)
        {
            Error = ex.Message;
            return;
        }

        Toasts.Success($"Stock de « {_product.Name} » mis à jour.");
        Close(true);
    });

    [RelayCommand]
    private void Cancel() => Close(false);
}
