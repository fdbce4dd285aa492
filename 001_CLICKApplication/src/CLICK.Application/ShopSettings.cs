using System.Text.Json;
using CLICK.Domain;
using CLICK.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace CLICK.Application;

/// <summary>Paramètres de la boutique, clé AppSettings « Shop », au format JSON.</summary>
public sealed class ShopSettings
{
    public string ShopName { get; set; } = "Mon commerce";
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? LogoPath { get; set; }
    public string Currency { get; set; } = "DA";
    public string AccentColor { get; set; } = "#1E6BFF"; // couleur emblème — teinte l’interface
    // Reçus
    public int TicketWidthMm { get; set; } = 80; // 58 ou 80
    public string? PrinterName { get; set; }
    public bool PrintAutomatically { get; set; } = true;
    public string ReceiptFooter { get; set; } = "Merci de votre visite !";
    // Scanner et preuves
    /// <summary>Délai (ms) sous lequel deux lectures d’un même code sont une rafale du lecteur, écartée.
    /// On ne scanne jamais deux articles du même code aussi vite — même Zebra.</summary>
    public int ScanDuplicateMs { get; set; } = 120;
    // Péremption
    public bool ExpiryEnabled { get; set; }
    /// <summary>
    /// Days ahead of today within which an expiry date raises an alert.
    /// </summary>
    public int ExpiryAlertDays { get; set; } = 30;
    // Stock
    public bool LowStockAlerts { get; set; } = true;
    public bool BlockOutOfStockSales { get; set; }
    // Sauvegarde
    public bool AutoBackupEnabled { get; set; } = true;
    public int AutoBackupHours { get; set; } = 24;
    public int BackupKeepCount { get; set; } = 30;
    public string? BackupFolder { get; set; }
    public DateTime? LastBackupAt { get; set; }
    // Catégories masquées de l’accueil (caisse semi-graphique) — masquage de vue, pas des données.
    public List<int> HiddenHomeCategoryIds { get; set; } = [];
}

public sealed class SettingsService : ServiceBase
{
    private const string Key = "Shop";
    /// <summary>
    /// GetAsync fills this once. SaveInternalAsync replaces it with the saved instance, so every
    /// caller shares one object.
    /// </summary>
    private ShopSettings? _cache;

    public SettingsService(IDbContextFactory<ClickDbContext> f, UserSession s, TimeProvider c) : base(f, s, c) { }

    /// <summary>Levé après chaque sauvegarde des paramètres — nom, logo et couleur s’appliquent en direct.</summary>
    public event Action<ShopSettings>? Changed;

    public async Task<ShopSettings> GetAsync()
    {
        if (_cache is not null) return _cache;
        await using var db = await DbAsync();
        var row = await db.Settings.FindAsync(Key);
        // A missing row, a null value or the JSON literal null all give defaults. Properties
        // absent from the JSON keep their initializer values.
        return _cache = row?.Value is null ? new ShopSettings() : JsonSerializer.Deserialize<ShopSettings>(row.Value) ?? new ShopSettings();
    }

    public async Task SaveAsync(ShopSettings settings)
    {
        var user = Session.Require(Permission.Admin);
        await SaveInternalAsync(settings, user.Id);
    }

    public async Task SaveInternalAsync(ShopSettings settings, int? userId = null)
    {
        // Checked before opening the database, so an invalid width writes nothing.
        if (settings.TicketWidthMm is not (58 or 80)) throw new BusinessException("Format de ticket : 58 ou 80 mm.");
        await using var db = await DbAsync();
        // Upsert: the row is created on first save.
        var row = await db.Settings.FindAsync(Key) ?? db.Settings.Add(new AppSetting { Key = Key }).Entity;
        row.Value = JsonSerializer.Serialize(settings);
        // Without a user id, no audit line is written. This overload also skips the Admin
        // permission check.
        if (userId is not null) db.Audit(userId, "Paramètres modifiés", null, Now);
        await db.SaveChangesAsync();
        // Updated only after SaveChangesAsync succeeds. On failure, the cache and listeners keep
        // the previous settings.
        _cache = settings;
        Changed?.Invoke(settings);
    }

    /// <summary>Lecture/écriture brute d’un paramètre par sa clé.</summary>
    public async Task<string?> GetRawAsync(string key)
    {
        await using var db = await DbAsync();
        var row = await db.Settings.FindAsync(key);
        return row?.Value;
    }

    public async Task SetRawAsync(string key, string? value)
    {
        await using var db = await DbAsync();
        var row = await db.Settings.FindAsync(key) ?? db.Settings.Add(new AppSetting { Key = key }).Entity;
        row.Value = value;
        await db.SaveChangesAsync();
    }
}
