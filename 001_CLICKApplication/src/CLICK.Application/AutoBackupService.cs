using CLICK.Infrastructure;

namespace CLICK.Application;

/// <summary>Sauvegarde automatique selon les paramètres : intervalle, dossier et nombre de copies conservées.</summary>
public sealed class AutoBackupService(SettingsService settings, BackupService backups, AppPaths paths, TimeProvider clock)
{
    private const string Label = "auto";

    /// <summary>Sauvegarde si elle est activée et que la dernière date de plus que l'intervalle ; retourne le fichier créé.</summary>
    public async Task<string?> RunIfDueAsync()
    {
        var s = await settings.GetAsync();
        var now = clock.GetLocalNow().DateTime;
        if (!s.AutoBackupEnabled || s.LastBackupAt is { } last && now - last < TimeSpan.FromHours(s.AutoBackupHours)) return null;

        var folder = string.IsNullOrWhiteSpace(s.BackupFolder) ? paths.BackupsDir : s.BackupFolder;
        var file = await backups.CreateBackupAsync(Label, folder);
        foreach (var old in new DirectoryInfo(folder).GetFiles($"*_{Label}.db").OrderByDescending(f => f.LastWriteTimeUtc).Skip(s.BackupKeepCount))
            old.Delete();
        s.LastBackupAt = now;
        await settings.SaveInternalAsync(s);
        return file;
    }
}
