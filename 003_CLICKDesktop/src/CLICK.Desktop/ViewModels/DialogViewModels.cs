using CLICK.Application;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

#region Boîtes de dialogue génériques

/// <summary>Boîte de message / confirmation.</summary>
public sealed partial class MessageDialogViewModel(string title, string message, string confirmText, string cancelText, MessageKind kind)
    : DialogViewModelBase
{
    /// <summary>Titre de la boîte de dialogue.</summary>
    public override string Title { get; } = title;

    /// <summary>Texte du message.</summary>
    public string Message { get; } = message;

    /// <summary>Libellé du bouton de confirmation.</summary>
    public string ConfirmText { get; } = confirmText;

    /// <summary>Libellé du bouton d'annulation.</summary>
    public string CancelText { get; } = cancelText;

    /// <summary>Nature du message (pilote icône et couleur).</summary>
    public MessageKind Kind { get; } = kind;

    /// <summary>Vrai si le message est destructif.</summary>
    public bool IsDanger => Kind == MessageKind.Danger;

    /// <summary>Police d'icône selon la nature du message.</summary>
    public string Glyph => Kind switch
    {
        MessageKind.Question => "\uE9CE",
        MessageKind.Success => "\uE73E",
        MessageKind.Danger => "\uE7BA",
        _ => "\uE946",
    };

    /// <summary>Couleur d'accent selon la nature du message.</summary>
    public string Color => Kind switch
    {
        MessageKind.Success => "#16A34A",
        MessageKind.Danger => "#E11D48",
        _ => "#1E6BFF",
    };

    /// <inheritdoc/>
    public override double DialogWidth => 460;

    /// <summary>Confirme.</summary>
    [RelayCommand]
    private void Confirm() => Close(true);

    /// <summary>Annule.</summary>
    [RelayCommand]
    private void Cancel() => Close(false);
}

/// <summary>Saisie d'un texte court dans une boîte de dialogue.</summary>
public sealed partial class PromptDialogViewModel : DialogViewModelBase
{
    private readonly bool required;

    /// <summary>Constructeur.</summary>
    public PromptDialogViewModel(string title, string message, string label, string initial, bool required, bool multiline)
    {
        this.required = required;
        Title = title;
        Message = message;
        Label = label;
        Multiline = multiline;
        // Assigned to the backing field, so no change notification is raised while constructing.
        value = initial;
    }

    /// <summary>Titre de la boîte de dialogue.</summary>
    public override string Title { get; }

    /// <summary>Texte du message.</summary>
    public string Message { get; }

    /// <summary>Libellé du champ.</summary>
    public string Label { get; }

    /// <summary>Vrai pour une saisie multi-lignes.</summary>
    public bool Multiline { get; }

    /// <summary>Vrai si la valeur doit être un nombre : résolu avant la fermeture.</summary>
    public bool Numeric { get; init; }

    /// <summary>Nombre saisi, une fois le dialogue confirmé (valeur, pas un flottant).</summary>
    public decimal Number { get; private set; }

    /// <inheritdoc/>
    public override double DialogWidth => 480;

    /// <summary>Valeur saisie — liée à la zone de saisie.</summary>
    [ObservableProperty]
    private string value;

    /// <summary>Message d'erreur affiché sous le champ.</summary>
    [ObservableProperty]
    private string? error;

    /// <summary>Confirme la saisie.</summary>
    [RelayCommand]
    private void Confirm()
    {
        // The required check runs before the numeric parse and stops at the first error.
        if (required && string.IsNullOrWhiteSpace(Value)) { Error = "Ce champ est obligatoire."; return; }
        if (Numeric)
        {
            // Negative numbers are rejected. Number is set only on success and stays 0 otherwise.
            if (!ImportService.TryParseDecimal(Value, out var n) || n < 0m)
            {
                Error = "Saisissez un nombre valide.";
                return;
            }
            Number = n;
        }
        // The dialog closes only when every check has passed.
        Close(true);
    }

    /// <summary>Annule.</summary>
    [RelayCommand]
    private void Cancel() => Close(false);
}

#endregion
