/*
 * Decides whether the application may run by validating a signed license file against this
 * machine's code, and falls back to a time-limited demo when validation reports the license as
 * missing. CheckAsync is the central path: it reads the license file, loads the last-seen time and
 * the revoked license IDs, delegates the verdict to LicenseCodec, and stores it in Current.
 * ImportAsync verifies a new file, then either records a revocation or writes the license into
 * place, and re-runs CheckAsync. The demo start and the last-seen time are kept both in settings
 * and in files tagged with an HMAC keyed on the machine code, so a file with a wrong tag is
 * ignored.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CLICK.Domain;
using CLICK.Infrastructure;
using CLICK.Licensing;

namespace CLICK.Application;

/// <summary>Gestion de la licence côté application.</summary>
public sealed class LicenseService
{
    private readonly AppPaths _paths;
    private readonly SettingsService _settings;
    private readonly TimeProvider _clock;

    private const string LastSeenKey = "License.LastSeenUtc";
    private const string RevokedKey = "License.Revoked";
    /// <summary>
    /// Filled on first read of MachineCode and reused afterwards, so the provider is called once
    /// per instance.
    /// </summary>
    private string? _machineCode;

    public LicenseService(AppPaths paths, SettingsService settings, TimeProvider clock)
    {
        _paths = paths;
        _settings = settings;
        _clock = clock;
        // These are defaults only: the init properties can be overridden in an object initializer,
        // which runs after this constructor.
        PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOcU3iinygbPxQr38Lvj2l0sVl/qW\nM3myp2a3mfQ+MFci3wLqE4VufW4epJTGW+7dfbcgfXBqb4k7ZIZ4PnrXmw==\n-----END PUBLIC KEY-----";
        MachineCodeProvider = MachineFingerprint.Compute;
        TrialDays = 15;
        TrialBackupPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CLICK", "demo.dat");
    }

    /// <summary>Clé publique embarquée (PEM) pour vérifier les licences.</summary>
    public string PublicKeyPem { get; init; }

    /// <summary>Fournisseur du code machine (surchargeable pour les tests).</summary>
    public Func<string> MachineCodeProvider { get; init; }

    /// <summary>Code machine de cette installation.</summary>
    public string MachineCode => _machineCode ??= MachineCodeProvider();

    /// <summary>État de licence issu de la dernière vérification.</summary>
    public LicenseCheck? Current { get; private set; }

    /// <summary>Vrai si on est en mode démonstration.</summary>
    public bool IsTrial => Current is { IsValid: true, Data.IsDemo: true };

    /// <summary>Durée de la démonstration, en jours.</summary>
    public int TrialDays { get; init; }

    /// <summary>Copie de secours du début de démo (hors du dossier des données).</summary>
    public string TrialBackupPath { get; init; }

    /// <summary>Clé de réglage du début de la démonstration.</summary>
    private const string TrialKey = "Demo.StartUtc";
    /// <summary>
    /// Together with the settings entry, these two files make three copies of the demo start; the
    /// second copy sits outside the data directory.
    /// </summary>
    private IEnumerable<string> TrialFiles() => [Path.Combine(_paths.DataDir, "demo.anchor"), TrialBackupPath];

    public async Task<LicenseCheck> CheckAsync()
    {
        var licensePath = _paths.LicensePath;
        var content = File.Exists(licensePath) ? await File.ReadAllTextAsync(licensePath) : null;
        var nowUtc = _clock.GetUtcNow().UtcDateTime;
        var lastSeen = await LastSeenAsync();

        var revoked = await RevokedAsync();
        var check = LicenseCodec.Validate(content, MachineCode, nowUtc, lastSeen, revoked, PublicKeyPem);

        // Pas de licence payante : on retombe dans la période de démonstration.
        if (check.Status == LicenseStatus.Missing && TrialDays > 0)
            check = await TrialAsync(nowUtc, lastSeen);

        // The last-seen mark only moves forward and only on a valid result. For example, with
        // lastSeen at 10:00 and a valid check at 09:30, nothing is saved.
        if (check.IsValid && (lastSeen is null || nowUtc > lastSeen))
            await SaveLastSeenAsync(nowUtc);

        Current = check;
        return check;
    }

    public async Task<LicenseCheck> ImportAsync(string file)
    {
        var content = await File.ReadAllTextAsync(file);
        // Verify only checks the signature; the machine, date and revocation rules are applied
        // afterwards by Validate.
        var data = LicenseCodec.Verify(content, PublicKeyPem)
                   ?? throw new BusinessException("Fichier de licence invalide : signature incorrecte ou fichier modifié.");

        if (data.Kind == LicenseDocumentKind.Revocation)
        {
            // A revocation without an ID changes nothing and only re-checks. Distinct keeps a
            // repeated import from duplicating the ID.
            if (data.RevokedLicenseId is { } id)
            {
                var set = (await RevokedAsync()).Append(id).Distinct();
                await _settings.SetRawAsync(RevokedKey, string.Join(';', set));
            }
            return await CheckAsync();
        }

        var nowUtc = _clock.GetUtcNow().UtcDateTime;
        var check = LicenseCodec.Validate(content, MachineCode, nowUtc, await LastSeenAsync(),
            await RevokedAsync(), PublicKeyPem);
        // The license file is written only after Validate passes, so a rejected import leaves the
        // existing license in place.
        if (!check.IsValid)
            throw new BusinessException(check.Message);

        await File.WriteAllTextAsync(_paths.LicensePath, content);
        return await CheckAsync();
    }

    // Protections : copie de secours hors du dossier des données (supprimer « data » ne remet
    // pas l'horloge à zéro) ; détection de recul d'horloge en période de démo (même garantie que
    // pour une licence payante) ; durée courte pour réduire l'intérêt du contournement.
    private async Task<LicenseCheck> TrialAsync(DateTime nowUtc, DateTime? lastSeen)
    {
        // Saving on every check rewrites any copy that has been deleted, using the oldest start
        // found.
        var start = await TrialStartAsync() ?? nowUtc;
        await SaveTrialStartAsync(start);

        // Dates are compared in local time. A demo started on day D with TrialDays 15 expires on
        // D+15, and it is valid while today is before that day.
        var startDate = DateOnly.FromDateTime(start.ToLocalTime());
        var data = new LicenseData
        {
            ShopName = "Version de démonstration",
            Edition = "Démo",
            MachineCode = MachineCode,
            StartDate = startDate,
            ExpiryDate = startDate.AddDays(TrialDays),
            IssuedAtUtc = start,
        };

        // There is a one-hour tolerance. With lastSeen at 12:00, a clock reading 11:30 passes,
        // while 10:59 is reported as ClockTampered.
        if (lastSeen is { } seen && nowUtc < seen.AddHours(-1))
            return new LicenseCheck(LicenseStatus.ClockTampered, data);

        return DateOnly.FromDateTime(nowUtc.ToLocalTime()) < data.ExpiryDate
            ? new LicenseCheck(LicenseStatus.Valid, data)
            : new LicenseCheck(LicenseStatus.TrialExpired, data);
    }

    /// <summary>Le début de démo est gardé à trois endroits ; le plus ancien l'emporte.</summary>
    private async Task<DateTime?> TrialStartAsync()
    {
        var found = new List<long>();
        if (await _settings.GetRawAsync(TrialKey) is { } raw && long.TryParse(raw, out var fromSettings))
            found.Add(fromSettings);

        foreach (var path in TrialFiles().Where(File.Exists))
        {
            var parts = (await File.ReadAllTextAsync(path)).Split('|');
            // Each line has the form "ticks|tag", with the tag computed over "demo|ticks". The
            // "demo|" prefix keeps a clock-anchor tag from matching here.
            if (parts.Length != 2 || parts[1] != Hmac($"demo|{parts[0]}")) continue;
            if (long.TryParse(parts[0], out var fromFile)) found.Add(fromFile);
        }

        // Taking the minimum means a later start written into one copy cannot extend the demo
        // while an older copy survives.
        return found.Count == 0 ? null : new DateTime(found.Min(), DateTimeKind.Utc);
    }

    private async Task SaveTrialStartAsync(DateTime startUtc)
    {
        var ticks = startUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        await _settings.SetRawAsync(TrialKey, ticks);
        foreach (var path in TrialFiles())
        {
            // A failed file write is ignored; the settings copy has already been saved.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllTextAsync(path, $"{ticks}|{Hmac("demo|" + ticks)}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private async Task<IReadOnlyCollection<Guid>> RevokedAsync()
    {
        var raw = await _settings.GetRawAsync(RevokedKey);
        // Guid.Parse throws on a malformed entry, which makes the whole check fail.
        return raw is null ? [] : raw.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
    }

    private async Task<DateTime?> LastSeenAsync()
    {
        DateTime? best = null;
        if (await _settings.GetRawAsync(LastSeenKey) is { } raw && long.TryParse(raw, out var ticks))
            best = new DateTime(ticks, DateTimeKind.Utc);

        var anchorFile = _paths.ClockAnchorPath;
        if (File.Exists(anchorFile))
        {
            var content = await File.ReadAllTextAsync(anchorFile);
            var parts = content.Split('|');
            // An anchor whose tag does not match this machine's HMAC is skipped. The later of the
            // settings value and the anchor value wins.
            if (parts.Length == 2 && parts[1] == Hmac(parts[0]) && long.TryParse(parts[0], out var fileTicks))
            {
                var value = new DateTime(fileTicks, DateTimeKind.Utc);
                if (best is null || value > best) best = value;
            }
        }
        return best;
    }

    private async Task SaveLastSeenAsync(DateTime nowUtc)
    {
        var ticks = nowUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        await _settings.SetRawAsync(LastSeenKey, ticks);
        await File.WriteAllTextAsync(_paths.ClockAnchorPath, $"{ticks}|{Hmac(ticks)}");
    }

    private string Hmac(string value)
    {
        // The key depends on the machine code, so a tag computed on another machine does not match
        // here.
        var key = Encoding.UTF8.GetBytes("CLICK-anchor|" + MachineCode);
        var mac = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(mac);
    }
}
