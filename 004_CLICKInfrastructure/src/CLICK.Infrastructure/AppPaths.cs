/*
 * Derives every folder and file location from one root: data, images and backups folders sit
 * beneath it, and the database, licence and clock-anchor files sit in the data folder. The
 * constructor creates all four folders before returning, so callers can write into them directly.
 */
namespace CLICK.Infrastructure;

/// <summary>Emplacements des fichiers du programme, sous un dossier racine (%LOCALAPPDATA%\CLICK).</summary>
public sealed class AppPaths
{
    public AppPaths(string root)
    {
        Root = root;
        DataDir = Path.Combine(root, "data");
        ImagesDir = Path.Combine(DataDir, "images");
        BackupsDir = Path.Combine(root, "backups");
        // CreateDirectory leaves existing folders untouched, so building AppPaths again on the
        // same root is harmless.
        foreach (var dir in new[] { Root, DataDir, ImagesDir, BackupsDir }) Directory.CreateDirectory(dir);
    }

    /// <summary>Dossier du programme pour l'utilisateur Windows courant.</summary>
    public static AppPaths Default() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CLICK"));

    public string Root { get; }
    public string DataDir { get; }
    public string ImagesDir { get; }
    public string BackupsDir { get; }
    public string DatabasePath => Path.Combine(DataDir, "click.db");
    public string ConnectionString => $"Data Source={DatabasePath}";
    public string LicensePath => Path.Combine(DataDir, "licence.clicklic");
    public string ClockAnchorPath => Path.Combine(DataDir, "clock.anchor");
}
