/*
 * Drives the admin settings screen, which covers shop details, receipt printing, home-screen
 * categories, backups and restore, integrity checks, the licence and a password change.
 * OnNavigatedToAsync copies the saved ShopSettings, the printer list, the backup files and the
 * licence state into bindable properties. BuildAsync validates those properties and merges them
 * into a copy of the stored settings, and both SaveAsync and TestPrintAsync depend on it. The
 * backup, restore and licence commands call their services through RunAsync and then reload the
 * affected lists or labels.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using CLICK.Application;
using CLICK.Desktop.Services;
using CLICK.Domain;
using CLICK.Infrastructure;
using CLICK.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CLICK.Desktop.ViewModels;

/// <summary>Paramètres : boutique, impression, données et sauvegardes, licence.</summary>
[RequiresPermission(Permission.Admin)]
public sealed partial class SettingsViewModel : ViewModelBase, INavigable
{
    /// <summary>
    /// Display-only entry for the Windows default printer; BuildAsync turns it into a null
    /// PrinterName and loading turns a null back into it.
    /// </summary>
    public const string DefaultPrinter = "Imprimante par défaut de Windows";

    /// <summary>
    /// Injected services kept for the life of the view model; commands reach persistence, printing,
    /// backups and licensing only through these.
    /// </summary>
    private readonly SettingsService settings;
    private readonly ReceiptPrinter printer;
    private readonly BackupService backups;
    private readonly AppPaths paths;
    private readonly LicenseService license;
    private readonly AuthService auth;
    private readonly ShellViewModel shell;
    private readonly TimeProvider clock;
    private readonly CatalogService catalog;
    private readonly AdminService admin;
    private readonly UserSession session;

    public SettingsViewModel(SettingsService settings, ReceiptPrinter printer, BackupService backups, AppPaths paths,
        LicenseService license, AuthService auth, ShellViewModel shell, TimeProvider clock,
        CatalogService catalog, AdminService admin, UserSession session)
    {
        this.settings = settings;
        this.printer = printer;
        this.backups = backups;
        this.paths = paths;
        this.license = license;
        this.auth = auth;
        this.shell = shell;
        this.clock = clock;
        this.catalog = catalog;
        this.admin = admin;
        this.session = session;
    }

    /// <summary>Remise à zéro de toute l'activité, propriétaire seul.</summary>
    public bool IsOwner => session.Current?.IsOwner ?? false;

    [RelayCommand]
    private async Task ResetActivityAsync()
    {
        // Reset needs two confirmations, a yes/no dialog and then the exact word SUPPRIMER, and
        // the match is case-sensitive.
        if (!Dialogs.Confirm("Tout supprimer",
            "Toutes les ventes, achats, retours, caisses et mouvements de stock seront effacés et tous les stocks remis à 0.\n\nCette action est irréversible (une sauvegarde est faite avant).",
            "Continuer", true))
            return;
        var typed = Dialogs.Prompt("Confirmation finale", "Pour confirmer, tapez le mot SUPPRIMER en majuscules.", "Confirmation", "", true, false);
        // A null result means the prompt was cancelled, so the method returns without the error
        // toast shown for a wrong word.
        if (typed is null) return;
        if (typed != "SUPPRIMER") { Toasts.Error("Confirmation incorrecte : rien n'a été supprimé."); return; }
        string? backup = null;
        // The lambda captures the path returned by the reset so the final alert can show it, and a
        // false from RunAsync stops the method before the list refresh and the alert.
        if (!await RunAsync(async () => backup = await admin.ResetActivityAsync())) return;
        // Reloads the list so the safety backup made by the reset shows up at once.
        LoadBackups();
        Dialogs.Alert("Remise à zéro effectuée", $"L'activité a été effacée et les stocks remis à 0.\n\nSauvegarde de sécurité :\n{backup}", MessageKind.Success);
        // Stock and activity were cleared, so the shell alerts are recomputed.
        await shell.RefreshAlertsAsync();
    }

    /// <summary>Catégories affichées sur l'accueil (ticket de caisse) — coches + proposition par défaut.</summary>
    public ObservableCollection<HomeCategoryOption> HomeCategories { get; } = [];

    /// <summary>Raccourcis de catégories : tout afficher / tout masquer d'un coup.</summary>
    [RelayCommand]
    private void ShowAllHomeCategories() { foreach (var item in HomeCategories) item.IsVisible = true; }

    [RelayCommand]
    private void HideAllHomeCategories() { foreach (var item in HomeCategories) item.IsVisible = false; }

    /// <summary>Catégorie remontée par l'écran, avec sa visibilité modifiable.</summary>
    public sealed partial class HomeCategoryOption : ObservableObject
    {
        /// <summary>
        /// Takes a snapshot of the category's display fields, and only the visibility flag changes
        /// afterwards.
        /// </summary>
        public HomeCategoryOption(Category category, bool visible)
        {
            Id = category.Id;
            Name = category.Name;
            Icon = category.Icon;
            Color = category.Color;
            isVisible = visible;
        }

        public int Id { get; }
        public string Name { get; }
        public string? Icon { get; }
        public string? Color { get; }
        /// <summary>
        /// Toggled by the checkboxes and by the show-all and hide-all commands, then read by
        /// BuildAsync to build the hidden-id list.
        /// </summary>
        [ObservableProperty] private bool isVisible;
    }

    [ObservableProperty] private string shopName = "";
    [ObservableProperty] private string address = "";
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string? logoPath;
    [ObservableProperty] private string currency = "DA";
    [ObservableProperty] private string selectedPrinter = DefaultPrinter;
    [ObservableProperty] private int ticketWidth = 80;
    [ObservableProperty] private bool printAutomatically;
    [ObservableProperty] private string receiptFooter = "";
    [ObservableProperty] private bool lowStockAlerts;
    [ObservableProperty] private bool expiryEnabled;
    /// <summary>
    /// The numeric settings are held as text and only parsed and range-checked in BuildAsync, so
    /// whatever was typed stays editable until Save.
    /// </summary>
    [ObservableProperty] private string expiryAlertDaysText = "30";
    [ObservableProperty] private bool blockOutOfStockSales;
    [ObservableProperty] private string scanDuplicateMsText = "120";
    [ObservableProperty] private bool autoBackupEnabled;
    [ObservableProperty] private string autoBackupHoursText = "24";
    [ObservableProperty] private string backupKeepCountText = "30";
    [ObservableProperty] private string? backupFolder;
    /// <summary>
    /// Loaded for display only; BuildAsync never assigns it, so the value from the copied stored
    /// settings is kept on save.
    /// </summary>
    [ObservableProperty] private DateTime? lastBackupAt;

    // Licence
    [ObservableProperty] private string licenseStatus = "";
    [ObservableProperty] private bool licenseValid;
    [ObservableProperty] private string licenseShop = "—";
    [ObservableProperty] private string licenseOwner = "—";
    [ObservableProperty] private string licenseEdition = "—";
    [ObservableProperty] private string licenseStart = "—";
    [ObservableProperty] private string licenseExpiry = "—";
    [ObservableProperty] private string licenseDaysLeft = "—";

    public ObservableCollection<string> Printers { get; } = [];
    public ObservableCollection<BackupRow> Backups { get; } = [];
    public string DataRoot => paths.Root;
    public string MachineCode => license.MachineCode;

    // Changement de mot de passe
    [ObservableProperty] private string? currentPassword;
    [ObservableProperty] private string? newPassword;
    [ObservableProperty] private string? confirmPassword;
    [ObservableProperty] private string? error;

    /// <summary>
    /// Rebuilds every collection and property from storage on each visit, so edits left unsaved on
    /// an earlier visit are dropped.
    /// </summary>
    public async Task OnNavigatedToAsync(object? parameter)
    {
        var s = await settings.GetAsync();
        ShopName = s.ShopName;
        Address = s.Address ?? "";
        Phone = s.Phone ?? "";
        LogoPath = s.LogoPath;
        Currency = s.Currency;
        HomeCategories.Clear();
        // Only root categories, those with ParentId null, are listed, and each one is checked
        // unless its id is in HiddenHomeCategoryIds.
        foreach (var category in (await catalog.ListCategoriesAsync(false)).Where(c => c.ParentId is null))
            HomeCategories.Add(new HomeCategoryOption(category, !s.HiddenHomeCategoryIds.Contains(category.Id)));

        Printers.Clear();
        Printers.Add(DefaultPrinter);
        // Printer enumeration runs on the thread pool, and the Windows-default label is always the
        // first item.
        foreach (var name in await Task.Run(ReceiptPrinter.AvailablePrinters)) Printers.Add(name);
        // A saved printer that is no longer installed is still added so the selection matches an
        // item. For example, a saved "Caisse2" missing from the system gives the list [default,
        // installed..., Caisse2].
        if (s.PrinterName is { } saved && !Printers.Contains(saved)) Printers.Add(saved);
        SelectedPrinter = s.PrinterName ?? DefaultPrinter;

        TicketWidth = s.TicketWidthMm;
        PrintAutomatically = s.PrintAutomatically;
        ReceiptFooter = s.ReceiptFooter;
        LowStockAlerts = s.LowStockAlerts;
        ExpiryEnabled = s.ExpiryEnabled;
        ExpiryAlertDaysText = s.ExpiryAlertDays.ToString();
        BlockOutOfStockSales = s.BlockOutOfStockSales;
        ScanDuplicateMsText = s.ScanDuplicateMs.ToString();
        AutoBackupEnabled = s.AutoBackupEnabled;
        AutoBackupHoursText = s.AutoBackupHours.ToString();
        BackupKeepCountText = s.BackupKeepCount.ToString();
        BackupFolder = s.BackupFolder;
        LastBackupAt = s.LastBackupAt;
        LoadBackups();

        // Reuses the cached licence check when one exists and only runs CheckAsync when Current is
        // null.
        var check = license.Current ?? await license.CheckAsync();
        ShowLicense(check);
    }

    private void LoadBackups()
    {
        Backups.Clear();
        foreach (var file in backups.List()) Backups.Add(new BackupRow(file));
    }

    /// <summary>
    /// Fills every licence label, falling back to "—" when the check carries no data.
    /// </summary>
    private void ShowLicense(LicenseCheck check)
    {
        LicenseValid = check.IsValid;
        LicenseStatus = check.Message;
        var data = check.Data;
        LicenseShop = data?.ShopName ?? "—";
        LicenseOwner = data?.OwnerName ?? "—";
        LicenseEdition = data?.Edition ?? "—";
        LicenseStart = data?.StartDate.ToString("dd/MM/yyyy") ?? "—";
        LicenseExpiry = data is null ? "—" : data.IsLifetime ? "Licence permanente (à vie)" : data.ExpiryDate.ToString("dd/MM/yyyy");
        // Lifetime licences show "Illimité"; otherwise negative day counts are clamped, so an
        // expiry 5 days ago gives -5, shown as "0 jour(s)". A null DaysLeft shows "—".
        LicenseDaysLeft = data is not null && data.IsLifetime ? "Illimité"
            : check.DaysLeft(clock.GetLocalNow().DateTime) is { } days ? $"{Math.Max(days, 0)} jour(s)" : "—";
    }

    /// <summary>
    /// Returns null after the first failed rule, having set Error and shown a toast through Fail,
    /// and returns a fully merged ShopSettings otherwise.
    /// </summary>
    private async Task<ShopSettings?> BuildAsync()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(ShopName)) return Fail("Le nom du commerce est obligatoire.");
        // True when the text is not an integer or lies outside the inclusive range. For example,
        // "abc" fails to parse and "0" for backup hours is below 1, so both are rejected, while
        // "720" passes.
        bool BadRange(string text, int min, int max)
            => !int.TryParse(text, out var value) || value < min || value > max;
        if (BadRange(ExpiryAlertDaysText, 0, 3650)) return Fail("Jours d'alerte d'expiration invalides.");
        if (BadRange(ScanDuplicateMsText, 0, 5000)) return Fail("Délai anti double-lecture invalide (0 à 5000 ms).");
        if (BadRange(AutoBackupHoursText, 1, 720)) return Fail("Intervalle de sauvegarde invalide (1 à 720 heures).");
        if (BadRange(BackupKeepCountText, 1, 1000)) return Fail("Nombre de sauvegardes conservées invalide (1 à 1000).");

        // Partir des paramètres existants pour ne jamais écraser un réglage non affiché ici.
        var current = JsonSerializer.Deserialize<ShopSettings>(JsonSerializer.Serialize(await settings.GetAsync()))!;
        current.ShopName = ShopName.Trim();
        current.Address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
        current.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
        current.LogoPath = LogoPath;
        // A blank currency falls back to "DA", and blank address or phone values are stored as
        // null rather than as empty strings.
        current.Currency = string.IsNullOrWhiteSpace(Currency) ? "DA" : Currency.Trim();
        current.PrinterName = SelectedPrinter == DefaultPrinter ? null : SelectedPrinter;
        current.TicketWidthMm = TicketWidth;
        current.PrintAutomatically = PrintAutomatically;
        current.ReceiptFooter = ReceiptFooter.Trim();
        current.LowStockAlerts = LowStockAlerts;
        current.ExpiryEnabled = ExpiryEnabled;
        // int.Parse cannot fail on these fields because the same texts passed BadRange above.
        current.ExpiryAlertDays = int.Parse(ExpiryAlertDaysText);
        current.BlockOutOfStockSales = BlockOutOfStockSales;
        current.ScanDuplicateMs = int.Parse(ScanDuplicateMsText);
        current.AutoBackupEnabled = AutoBackupEnabled;
        current.AutoBackupHours = int.Parse(AutoBackupHoursText);
        current.BackupKeepCount = int.Parse(BackupKeepCountText);
        current.BackupFolder = string.IsNullOrWhiteSpace(BackupFolder) ? null : BackupFolder;

        // Stores the unchecked categories as the hidden list. Only root categories are listed, so
        // ids of child categories hidden earlier are dropped from the list on save.
        current.HiddenHomeCategoryIds = HomeCategories.Where(c => !c.IsVisible).Select(c => c.Id).ToList();
        return current;
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // A null result means validation failed and the message has already been shown, so nothing
        // is saved.
        var updated = await BuildAsync();
        if (updated is null) return;
        await settings.SaveAsync(updated);
        Toasts.Success("Paramètres enregistrés.");
    });

    [RelayCommand]
    private void BrowseLogo()
    {
        var file = Dialogs.OpenFile("Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp", "Logo du commerce");
        if (file is null) return;
        // Copie dans le dossier données pour que le chemin reste valide.
        var destination = Path.Combine(paths.ImagesDir, $"logo_{Guid.NewGuid():N}{Path.GetExtension(file)}");
        File.Copy(file, destination);
        LogoPath = destination;
    }

    [RelayCommand]
    private void ClearLogo() => LogoPath = null;

    [RelayCommand]
    private Task TestPrintAsync() => RunAsync(async () =>
    {
        // The settings are built but not saved, and the test receipt uses those unsaved values.
        var updated = await BuildAsync();
        if (updated is null) return;
        var current = await settings.GetAsync();
        // When the chosen printer differs from the saved one, the user is told to save first. For
        // example, saved null (Windows default) against a selected "EPSON" gives the warning and
        // prints nothing.
        if (current.PrinterName != updated.PrinterName)
        { Toasts.Warning("Enregistrez les paramètres pour imprimer sur l'imprimante sélectionnée."); return; }
        if (await printer.PrintReceiptAsync(Receipt.Test(updated)))
            Toasts.Success("Ticket de test envoyé à l'imprimante.");
    });

    [RelayCommand]
    private Task OpenCategoriesAsync() => shell.GoAsync(nameof(CategoriesViewModel));

    [RelayCommand]
    private void PickBackupFolder()
    {
        // A cancelled dialog returns null and leaves the current folder unchanged.
        var folder = Dialogs.PickFolder("Dossier des sauvegardes automatiques");
        if (folder is not null) BackupFolder = folder;
    }

    [RelayCommand]
    private void ResetBackupFolder() => BackupFolder = null;

    [RelayCommand]
    private Task BackupNowAsync() => RunAsync(async () =>
    {
        // The "manuelle" tag goes to the backup service, and the list is reloaded so the new file
        // appears.
        var file = await backups.CreateBackupAsync("manuelle");
        LoadBackups();
        Toasts.Success($"Sauvegarde créée : {Path.GetFileName(file)}");
    });

    [RelayCommand]
    private async Task ExportUsbAsync()
    {
        var folder = Dialogs.PickFolder("Choisissez la clé USB ou le dossier de destination");
        if (folder is null) return;
        await RunAsync(async () =>
        {
            // The user-chosen folder is passed as the destination, and the alert states that the
            // copy was verified.
            var file = await backups.CreateBackupAsync("usb", folder);
            Dialogs.Alert("Sauvegarde exportée", $"La sauvegarde a été copiée et vérifiée :\n{file}", MessageKind.Success);
        });
    }

    [RelayCommand] private Task CheckCurrentDatabaseAsync() => CheckIntegrityAsync(paths.DatabasePath, "Base de données actuelle");

    [RelayCommand]
    private async Task CheckFileAsync()
    {
        var file = Dialogs.OpenFile("Sauvegarde CLICK (*.db)|*.db|Tous les fichiers (*.*)|*.*", "Fichier à vérifier");
        if (file is not null) await CheckIntegrityAsync(file, Path.GetFileName(file));
    }

    [RelayCommand]
    private Task CheckBackupAsync(BackupRow row) => CheckIntegrityAsync(row.File.FullName, row.Name);

    private Task CheckIntegrityAsync(string file, string label) => RunAsync(async () =>
    {
        // Only the exact string "ok" counts as healthy; any other text is shown as the problem in
        // a danger alert.
        var result = await DatabaseInitializer.IntegrityCheckAsync(file);
        if (result == "ok") Dialogs.Alert("Intégrité vérifiée", $"{label} : aucune anomalie détectée.", MessageKind.Success);
        else Dialogs.Alert("Fichier endommagé", $"{label} : {result}", MessageKind.Danger);
    });

    [RelayCommand]
    private async Task RestoreFileAsync()
    {
        var file = Dialogs.OpenFile("Sauvegarde CLICK (*.db)|*.db", "Sauvegarde à restaurer");
        if (file is not null) await RestoreAsync(file);
    }

    [RelayCommand]
    private Task RestoreBackupAsync(BackupRow row) => RestoreAsync(row.File.FullName);

    /// <summary>
    /// Shared by file-picker and list-row restores, and needs explicit confirmation before anything
    /// is replaced.
    /// </summary>
    private async Task RestoreAsync(string file)
    {
        if (!Dialogs.Confirm("Restaurer une sauvegarde",
            $"Toutes les données actuelles seront remplacées par celles de :\n{Path.GetFileName(file)}\n\n" +
            "Une sauvegarde de sécurité de la base actuelle sera faite automatiquement avant la restauration. L'application redémarrera ensuite.",
            "Restaurer", true))
            return;
        // Restarts only when the restore succeeded, by starting a new process of the same
        // executable before shutting the current application down.
        if (!await RunAsync(() => backups.RestoreAsync(file))) return;
        Dialogs.Alert("Restauration terminée", "Les données ont été restaurées. CLICK va redémarrer.", MessageKind.Success);
        System.Diagnostics.Process.Start(Environment.ProcessPath!);
        System.Windows.Application.Current.Shutdown();
    }

    [RelayCommand]
    private void CopyMachineCode()
    {
        // Copies the machine code exposed by the licence service for the user to send when
        // requesting a licence.
        Clipboard.SetText(MachineCode);
        Toasts.Success("Code PC copié.");
    }

    [RelayCommand]
    private async Task ImportLicenseAsync()
    {
        var file = Dialogs.OpenFile("Licence CLICK (*.clicklic)|*.clicklic", "Fichier de licence ou de révocation");
        if (file is null) return;
        await RunAsync(async () =>
        {
            // The file may be a licence or a revocation, and the licence panel is refreshed either
            // way before the result is reported.
            var check = await license.ImportAsync(file);
            ShowLicense(check);
            if (check.IsValid) Toasts.Success("Licence importée.");
            else Toasts.Warning(check.Message);
        });
    }

    [RelayCommand]
    private Task ChangePasswordAsync() => RunAsync(async () =>
    {
        // Both checks throw BusinessException inside RunAsync, which receives the success message
        // as its second argument.
        if (string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrEmpty(NewPassword))
            throw new BusinessException("Saisissez l'ancien et le nouveau mot de passe.");
        if (NewPassword != ConfirmPassword)
            throw new BusinessException("La confirmation ne correspond pas au nouveau mot de passe.");
        await auth.ChangeOwnPasswordAsync(CurrentPassword, NewPassword);
        // Clearing the three fields is only reached when ChangeOwnPasswordAsync returned without
        // throwing.
        CurrentPassword = NewPassword = ConfirmPassword = "";
    }, "Mot de passe modifié.");

    /// <summary>
    /// Raises a change notification for BackupFolderDisplay, which is computed and cannot notify
    /// itself. A null or blank folder shows the internal backups directory in parentheses.
    /// </summary>
    partial void OnBackupFolderChanged(string? value) => OnPropertyChanged(nameof(BackupFolderDisplay));
    public string BackupFolderDisplay => string.IsNullOrWhiteSpace(BackupFolder)
        ? $"Dossier interne ({paths.BackupsDir})" : BackupFolder;

    /// <summary>Une ligne de sauvegarde, vue par l'onglet Paramètres.</summary>
    public sealed record BackupRow(FileInfo File)
    {
        public string Name => File.Name;
        public DateTime Date => File.CreationTime;
        /// <summary>
        /// Sizes under 1 MiB are shown in KB and larger ones in MB. For example, 512000 bytes gives
        /// "500 Ko" and 3145728 bytes gives "3,0 Mo" or "3.0 Mo", depending on the culture's
        /// decimal separator.
        /// </summary>
        public string Size => File.Length < 1_048_576
            ? $"{File.Length / 1024.0:0} Ko" : $"{File.Length / 1024.0 / 1024.0:0.0} Mo";
    }

    /// <summary>
    /// Returns null so that validation steps can return Fail(...) in one statement, with the
    /// message kept in Error and also shown as a toast.
    /// </summary>
    private ShopSettings? Fail(string message)
    {
        Error = message;
        Toasts.Error(message);
        return null;
    }
}
