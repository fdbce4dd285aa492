namespace CLICK.Desktop.ViewModels;

/// <summary>Nature d'un message (icône et couleur de la boîte).</summary>
public enum MessageKind
{
    Info,
    Question,
    Success,
    Danger,
}

/// <summary>Filtre de la liste du stock.</summary>
public enum StockFilter
{
    All,
    Low,
    Out,
    Expiry,
    Alerts,
}

/// <summary>Base des view-models affichés dans une fenêtre modale par le DialogService.</summary>
public abstract class DialogViewModelBase : ViewModelBase
{
    public abstract string Title { get; }
    public virtual double DialogWidth => 520;

    /// <summary>Demande la fermeture de la fenêtre avec ce résultat.</summary>
    public event Action<bool?>? CloseRequested;

    protected void Close(bool? result) => CloseRequested?.Invoke(result);
}
