using CLICK.Domain;
using Microsoft.Data.Sqlite;

namespace CLICK.Infrastructure;

/// <summary>Sauvegardes de la base : copie cohérente (sauvegarde en ligne de SQLite), vérifiée, et restauration.</summary>
public sealed class BackupService(AppPaths paths)
{
    /// <summary>Copie la base vers <paramref name="folder"/> (par défaut le dossier interne), vérifie la copie, retourne son chemin.</summary>
    public async Task<string> CreateBackupAsync(string label, string? folder = null)
    {
        folder ??= paths.BackupsDir;
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, $"click_{DateTime.Now:yyyy-MM-dd_HHmmss_fff}_{label}.db");
        Copy(paths.DatabasePath, file);
        var check = await DatabaseInitializer.IntegrityCheckAsync(file);
        if (check != "ok") throw new BusinessException($"La sauvegarde n'a pas pu être vérifiée : {check}");
        return file;
    }

    /// <summary>Sauvegardes du dossier interne, de la plus récente à la plus ancienne.</summary>
    public IEnumerable<FileInfo> List() =>
        new DirectoryInfo(paths.BackupsDir).GetFiles("*.db").OrderByDescending(f => f.LastWriteTimeUtc);

    /// <summary>Vérifie le fichier, sauvegarde la base actuelle puis la remplace par le fichier.</summary>
    public async Task RestoreAsync(string file)
    {
        string check;
        try { check = await DatabaseInitializer.IntegrityCheckAsync(file); }
        catch (SqliteException ex) { check = ex.Message; }
        if (check != "ok") throw new BusinessException($"Sauvegarde inutilisable : {check}");
        await CreateBackupAsync("avant-restauration");
        SqliteConnection.ClearAllPools();
        Copy(file, paths.DatabasePath);
    }

    private static void Copy(string source, string destination)
    {
        using var from = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        using var to = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destination, Pooling = false }.ToString());
        from.Open();
        to.Open();
        from.BackupDatabase(to);
        using var journal = to.CreateCommand();
        journal.CommandText = "PRAGMA journal_mode=DELETE;";
        journal.ExecuteNonQuery();
    }
}
