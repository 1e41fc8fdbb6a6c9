/*
 * Copies a SQLite database file to a new path with the online backup API. The source is opened
 * read-only, any file already at the destination is replaced, and pooling is off so the
 * connections close once the copy ends.
 */
using Microsoft.Data.Sqlite;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// Copies a SQLite database using the SQLite online backup API.
/// </summary>
public static class SqliteOnlineBackup
{
    public static void CopyTo(string sourceDbPath, string destinationPath)
    {
        if (string.IsNullOrWhiteSpace(sourceDbPath) || !File.Exists(sourceDbPath))
            throw new FileNotFoundException("Source SQLite database not found.", sourceDbPath);

        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Deleting first makes the backup write into a new empty file instead of an existing
        // database.
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);

        var sourceCs = new SqliteConnectionStringBuilder
        {
            DataSource = sourceDbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString();
        var destCs = new SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Pooling = false
        }.ToString();

        using var src = new SqliteConnection(sourceCs);
        using var dst = new SqliteConnection(destCs);
        src.Open();
        dst.Open();
        src.BackupDatabase(dst);
        dst.Close();
        src.Close();
        // Clearing every pool releases any handles still open, so the copied file can be moved or
        // deleted right after the call.
        SqliteConnection.ClearAllPools();
    }
}
