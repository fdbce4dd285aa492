using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CLICK.Application;
using CLICK.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>
/// Importation de produits depuis Excel ou CSV : on ouvre un fichier, on voit ce qui sera
/// importé (et ce qui coince), puis on confirme.
/// </summary>
public sealed partial class ImportProductsViewModel : DialogViewModelBase
{
    private readonly ImportService _import;

    public const string TemplateHeader =
        "Nom;Code-barres;Référence;Catégorie;Marque;Prix achat;Prix vente;Quantité;Stock min;Unité";

    public ImportProductsViewModel(ImportService import)
    {
        _import = import;
        Rows = new ObservableCollection<ImportRow>();
    }

    public override string Title => "Importer des produits";
    public override double DialogWidth => 920;

    public ObservableCollection<ImportRow> Rows { get; }
    public bool HasRows => Rows.Count > 0;

    // La ligne du dessus : le fichier choisi et le bilan de l'analyse.

    [ObservableProperty] private string? _fileName;
    [ObservableProperty] private int _readyCount;
    [ObservableProperty] private int _errorCount;
    [ObservableProperty] private int _duplicateCount;
    public string ImportLabel => ReadyCount == 1 ? "Importer 1 produit" : $"Importer {ReadyCount} produits";

    // Télécharger le modèle : un CSV vide aux bonnes colonnes, à remplir puis re-choisir.

    [RelayCommand]
    private void DownloadTemplate()
    {
        var path = Dialogs.SaveFile("Fichier CSV (*.csv)|*.csv", "modele-produits-click.csv");
        if (path is null) return;
        try
        {
            File.WriteAllText(path, TemplateHeader + "\r\n", new UTF8Encoding(true));
            Toasts.Success("Modèle CSV enregistré.");
        }
        catch (IOException ex)
        {
            Toasts.Error("Impossible d'écrire le fichier : " + ex.Message);
        }
        catch (UnauthorizedAccessException)
        {
            Toasts.Error("Accès refusé à cet emplacement.");
        }
    }

    // Choisir un fichier : on l'analyse tout de suite pour montrer ce qui sera fait.

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var path = Dialogs.OpenFile("Excel ou CSV (*.xlsx;*.csv)|*.xlsx;*.csv", "Fichier de produits");
        if (path is null) return;

        await RunAsync(async () =>
        {
            IReadOnlyList<ImportRow> rows;
            try
            {
                rows = await _import.PreviewAsync(path);
            }
            catch (IOException ex)
            {
                // Fichier ouvert dans Excel par exemple : message lisible plutôt qu'une exception brute.
                throw new BusinessException("Lecture impossible (fichier ouvert dans Excel ?) : " + ex.Message);
            }

            Rows.Clear();
            foreach (var r in rows) Rows.Add(r);
            FileName = Path.GetFileName(path);
            UpdateCounts();
        });
    }

    // Importer : on envoie les lignes analysées au moteur.

    [RelayCommand(CanExecute = nameof(CanImport))]
    private Task ImportAsync() => RunAsync(async () =>
    {
        var created = await _import.CommitAsync(Rows.ToList());
        Toasts.Success(created == 1
            ? "1 produit importé."
            : $"{created} produits importés.");
        Close(true);
    });

    private bool CanImport() => ReadyCount > 0;

    [RelayCommand]
    private void Cancel() => Close(false);

    private void UpdateCounts()
    {
        ReadyCount = Rows.Count(r => r.Status == ImportRowStatus.Ok);
        ErrorCount = Rows.Count(r => r.Status == ImportRowStatus.Error);
        DuplicateCount = Rows.Count(r => r.Status == ImportRowStatus.Duplicate);
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ImportLabel));
        ImportCommand.NotifyCanExecuteChanged();
    }
}
