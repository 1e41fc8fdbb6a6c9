namespace AccountingSaaS.UI.Services;

/// <summary>
/// Centralised service for all privacy-critical data file paths.
/// 
/// PRIMARY path:  %APPDATA%\Telvoto\
/// 
/// On first startup the service automatically migrates files from the
/// old Documents path to the new one (copy-on-write, non-destructive).
/// </summary>
public static class AppDataPathService
{
    /// <summary>
    /// When set, this overrides the real path for every caller of AppDataPath; it has no effect on
    /// the migration, which runs once in the static constructor against the real path.
    /// </summary>
    private static string? _testOverridePath = null;

    private static readonly string _resolvedAppDataPath;

    /// <summary>The primary AppData path exposed to the rest of the application.</summary>
    public static string AppDataPath => _testOverridePath ?? _resolvedAppDataPath;

    /// <summary>The old Documents path, kept for migration reads.</summary>
    public static string LegacyDocumentsPath { get; }
    private static readonly string _appName = "Telvoto";

    /// <summary>True when a migration was just performed at startup.</summary>
    public static bool MigrationPerformed { get; private set; } = false;

    /// <summary>
    /// Runs once per process on first use. It resolves both folders, creates the new one and tries
    /// a one-time copy from the Documents folder.
    /// </summary>
    static AppDataPathService()
    {
        // Resolve the new primary path
        _resolvedAppDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), _appName);

        // Keep legacy path for migration reads
        LegacyDocumentsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), _appName);

        // Ensure directories exist
        Directory.CreateDirectory(_resolvedAppDataPath);

        // Migrate from legacy Documents path if needed
        MigrateFromLegacyPath();
    }

    /// <summary>
    /// The marker file makes this a one-time check: once it is written, later starts skip the
    /// migration even if the legacy folder gains files.
    /// </summary>
    private static void MigrateFromLegacyPath()
    {
        // Only migrate if the legacy directory exists and hasn't been migrated yet
        if (!Directory.Exists(LegacyDocumentsPath)) return;

        string migrationMarker = Path.Combine(_resolvedAppDataPath, ".migrated_from_documents");
        if (File.Exists(migrationMarker)) return; // Already migrated

        try
        {
            // Files to migrate (copy, never delete from source)
            string[] filesToMigrate =
            [
                "accounting.db",
                "accounting.db-shm",
                "accounting.db-wal",
                "user-settings.json",
                "license.json",
                "device_id.txt",
            ];

            bool anyMigrated = false;
            foreach (var fileName in filesToMigrate)
            {
                var srcFile = Path.Combine(LegacyDocumentsPath, fileName);
                var dstFile = Path.Combine(_resolvedAppDataPath, fileName);

                // Each file is copied only when the destination is missing, so data already in the
                // new folder is never overwritten; the legacy copies are left in place.
                if (File.Exists(srcFile) && !File.Exists(dstFile)) // Copy-on-write: never overwrite existing
                {
                    File.Copy(srcFile, dstFile);
                    anyMigrated = true;
                }
            }

            // Migrate Backups directory
            var srcBackups = Path.Combine(LegacyDocumentsPath, "Backups");
            var dstBackups = Path.Combine(_resolvedAppDataPath, "Backups");
            // Backups are copied only when the destination folder does not exist yet, so a partial
            // earlier copy is never merged.
            if (Directory.Exists(srcBackups) && !Directory.Exists(dstBackups))
            {
                // Simple recursive copy
                CopyDirectory(srcBackups, dstBackups);
                anyMigrated = true;
            }

            // A marker is written in both cases; a thrown exception skips it, so a failed
            // migration is tried again on the next start.
            if (anyMigrated)
            {
                // Write migration marker
                File.WriteAllText(migrationMarker,
                    $"Migrated from {LegacyDocumentsPath} on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                MigrationPerformed = true;
            }
            else
            {
                // Mark as checked so we don't scan again
                File.WriteAllText(migrationMarker,
                    $"No migration needed (checked on {DateTime.Now:yyyy-MM-dd HH:mm:ss})");
            }
        }
        catch (Exception)
        {
            // Migration failure is non-fatal: the app continues with the new path.
        }
    }

    /// <summary>
    /// Recursive copy that never overwrites; an existing destination file throws, which ends the
    /// whole migration through the outer catch.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var fileName = Path.GetFileName(file);
            var dest = Path.Combine(destDir, fileName);
            File.Copy(file, dest, overwrite: false);
        }
        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var dirName = Path.GetFileName(subDir);
            CopyDirectory(subDir, Path.Combine(destDir, dirName));
        }
    }

    // ---- Public helpers ---------------------------------------------------

    public static string GetDatabasePath(string dbFileName = "accounting.db")
        => Path.Combine(AppDataPath, dbFileName);

    /// <summary>
    /// Creates the folder on each call, so callers always get a directory that exists.
    /// </summary>
    public static string GetBackupsPath()
    {
        var dir = Path.Combine(AppDataPath, "Backups");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Test-only hook.</summary>
    internal static void OverrideAppDataPathForTesting(string path)
    {
        _testOverridePath = path;
        Directory.CreateDirectory(path);
    }

    /// <summary>Test-only hook.</summary>
    internal static void ResetAppDataPathOverride()
    {
        _testOverridePath = null;
    }
}
