/*
 * Tracks which database file the app uses and builds a "Data Source=<path>" connection string for
 * it. It starts on a shared file under the base folder. SetUser switches to a per-user file and
 * SetOffline switches back, so connection strings must be read after the switch.
 */
using System.IO;

namespace AccountingSaaS.UI.Services;

public class DbConnectionService
{
    private string _basePath;
    private string _currentDbPath;

    public DbConnectionService() : this(null)
    {
    }

    public DbConnectionService(string? basePathOverride)
    {
        _basePath = basePathOverride ?? AppDataPathService.AppDataPath;
        Directory.CreateDirectory(_basePath);

        // 起動直後はオフラインモードに切り替える
        SetOffline();
    }

    public string GetConnectionString()
    {
        return $"Data Source={_currentDbPath}";
    }

    public string GetDatabasePath() => _currentDbPath;

    public void SetOffline()
    {
        _currentDbPath = Path.Combine(_basePath, "accounting.db");
    }

    public void SetUser(string userId)
    {
        // ファイル名に安全な文字に置換
        var safeUserId = string.Join("_", userId.Split(Path.GetInvalidFileNameChars()));
        _currentDbPath = Path.Combine(_basePath, $"accounting_{safeUserId}.db");
    }
}
