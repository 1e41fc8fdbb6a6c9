/*
 * Keeps the local SQLite database mirrored to a remote HTTP backup API. Database-change events are
 * debounced into automatic encrypted uploads, and a startup check decides whether to download and
 * restore the server copy instead. Automatic uploads run only after SyncOnStartAsync or a
 * successful UploadBackupAsync has marked the initial sync complete, and they are skipped while a
 * conflict block is set. Each successful upload, restore or startup check records the server's
 * file hash. Before every automatic upload that hash is compared with the current server hash, and
 * a mismatch means another device wrote first and stops automatic uploads. Status text goes out
 * through OnSyncStatusChanged, and logout clears all of this state.
 */
using AccountingSaaS.UI.Data;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// Owns its HttpClient and subscribes to a static database-change event and to the logout event in
/// the constructor. Dispose must run to detach those handlers, because the static event otherwise
/// keeps a reference to this instance and keeps calling it.
/// </summary>
public class CloudBackupService : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly DbConnectionService _dbConnection;
    private readonly ICredentialProvider _credentialProvider;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly BackupEncryptionService _encryptionService;
    private string? _apiBaseUrlOverride;
    /// <summary>
    /// Recomputed on every use, so SetApiUrl affects all later requests. An override always ends in
    /// a single slash because SetApiUrl trims trailing slashes first: an override of "api//" is
    /// stored as "api" and yields "api/". Without an override the value from AuthenticatedApiClient
    /// is used with one slash appended.
    /// </summary>
    private string _apiBaseUrl => (_apiBaseUrlOverride ?? AuthenticatedApiClient.ApiBaseUrl) + "/";

    private bool _disposed;
    /// <summary>
    /// A one-shot timer that is replaced on each database change, so only the last change within
    /// the delay window leads to an upload.
    /// </summary>
    private Timer? _debounceTimer;
    private const int DebounceDelayMs = 2000;
    /// <summary>
    /// Read and set only under _uploadGate, so overlapping timer callbacks never run two automatic
    /// uploads at once; a callback that finds it set simply returns.
    /// </summary>
    private bool _uploadInFlight;
    private readonly object _uploadGate = new();
    /// <summary>
    /// The server file hash as last seen by this client after its own upload, restore or startup
    /// check. Null means there is no baseline, and then the conflict check in TriggerAutoUpload is
    /// skipped.
    /// </summary>
    private string? _lastSyncedHash;
    /// <summary>
    /// While false, database changes never trigger an upload. It is set by SyncOnStartAsync and by
    /// a successful UploadBackupAsync, and cleared on logout.
    /// </summary>
    private bool _hasCompletedInitialSync;

    /// <summary>ローカル変更後に別端末でサーバー先行更新がある場合、自動アップロードを止める。</summary>
    private bool _uploadBlockedDueToConflict;

    /// <summary>
    /// Raised from timer callbacks on thread-pool threads as well as from callers, so handlers may
    /// run off the UI thread.
    /// </summary>
    public event Action<string, bool>? OnSyncStatusChanged; // message, isError

    /// <summary>
    /// Both event subscriptions made here are undone in Dispose.
    /// </summary>
    public CloudBackupService(ICredentialProvider credentialProvider, DbConnectionService dbConnection, IServiceScopeFactory scopeFactory, BackupEncryptionService encryptionService)
    {
        _httpClient = new HttpClient();
        _dbConnection = dbConnection;
        _credentialProvider = credentialProvider;
        _scopeFactory = scopeFactory;
        _encryptionService = encryptionService;
        ApplicationDbContext.OnDatabaseChanged += HandleDatabaseChanged;
        _credentialProvider.OnLogout += ResetSyncState;
    }

    public void Dispose()
    {
        // Guarded so that a second call does nothing; the handlers are removed before the timer
        // and client are disposed.
        if (_disposed) return;
        _disposed = true;

        ApplicationDbContext.OnDatabaseChanged -= HandleDatabaseChanged;
        _credentialProvider.OnLogout -= ResetSyncState;
        _debounceTimer?.Dispose();
        _httpClient.Dispose();
    }

    private string GetDatabasePath()
    {
        return _dbConnection.GetDatabasePath();
    }

    private void HandleDatabaseChanged()
    {
        // デバウンス: データ変更後2秒間にさらに更新があったら遅らせる
        _debounceTimer?.Dispose();
        // A due time of 2000 ms with an infinite period fires once. For example, changes at 0 s
        // and 1.5 s lead to one upload at about 3.5 s, because the first timer is disposed before
        // it fires.
        _debounceTimer = new Timer(async _ =>
        {
            await TriggerAutoUpload();
        }, null, DebounceDelayMs, Timeout.Infinite);
    }

    /// <summary>
    /// 同期状態をリセットします（ログアウト時に呼び出し）。
    /// 依存サイクル回避のため、UploadBackupAsync 等は呼ばず内部だけリセットする。
    /// </summary>
    public void ResetSyncState()
    {
        _hasCompletedInitialSync = false;
        _lastSyncedHash = null;
        _uploadBlockedDueToConflict = false;
        // Disposing the pending timer drops a debounced upload that has not fired yet, so a change
        // made before logout is not uploaded afterwards.
        _debounceTimer?.Dispose();
        _debounceTimer = null;
    }

    /// <summary>手動アップロード成功後は自動アップロードの理由付きブロックを解除。</summary>
    public void ClearConflictBlock()
    {
        _uploadBlockedDueToConflict = false;
    }

    /// <summary>
    /// Runs on a timer thread after the debounce. Each guard returns silently, so a change made
    /// while logged out, before startup sync or during a conflict block never reaches the server by
    /// this path. A change made during another upload is picked up by the next change's upload,
    /// since the whole database file is sent.
    /// </summary>
    private async Task TriggerAutoUpload()
    {
        // 未ログインならスキップ
        if (!_credentialProvider.HasCredentials) return;

        // 初回同期(SyncOnStartAsync)が未完了の場合はスキップ
        if (!_hasCompletedInitialSync) return;

        if (_uploadBlockedDueToConflict) return;

        // アップロード中の場合は次の変更に任せる（上書きしない）
        lock (_uploadGate)
        {
            if (_uploadInFlight) return;
            _uploadInFlight = true;
        }

        try
        {
            // Assumes CurrentUserId is set whenever HasCredentials is true; a null value throws
            // here and is reported through the catch below as a sync error.
            int userId = _credentialProvider.CurrentUserId!.Value;
            string token = _credentialProvider.CurrentToken;
            string password = _credentialProvider.CurrentPassword;

            // ★並行端末の上書き防止: サーバ側が先にハッシュ更新されている場合はアップロードしない
            // 競合を検出したらサイレントにブロックし、ユーザーに知らせる（競合ダイアログは出さない）
            var syncCheck = await CheckUpdateAsync(userId, token, password);
            // All three conditions must hold: the server answered, it has a hash, and this client
            // has a baseline that differs. For example, a baseline of "A" with a server hash of
            // "B" blocks the upload, while a null baseline lets it go ahead. A failed check also
            // lets the upload go ahead.
            if (syncCheck.Success && !string.IsNullOrEmpty(syncCheck.FileHash) &&
                _lastSyncedHash != null && _lastSyncedHash != syncCheck.FileHash)
            {
                // 競合検出: 自動アップロードを停止し、BackupSettingsには通知しない
                // ダイアログは競合復元の選択のみで行う（ユーザー主導の原則）
                _uploadBlockedDueToConflict = true;
                OnSyncStatusChanged?.Invoke("競合を検出: 他の端末でデータが更新されています。自動アップロードを停止しました。設定からクラウド復元または手動アップロードで解決してください。", true);
                return;
            }

            OnSyncStatusChanged?.Invoke("同期中...", false);

            var result = await UploadBackupAsync(userId, token, password);
            if (result.Success)
            {
                OnSyncStatusChanged?.Invoke("クラウドに保存しました。", false);
                // 直近のサーバー側ハッシュを記録（比較用）
                var updated = await CheckUpdateAsync(userId, token, password);
                if (updated.Success)
                {
                    _lastSyncedHash = updated.FileHash;
                }
            }
            else
            {
                OnSyncStatusChanged?.Invoke($"同期エラー: {result.Message}", true);
            }
        }
        catch (Exception ex)
        {
            OnSyncStatusChanged?.Invoke($"同期エラー: {ex.Message}", true);
        }
        finally
        {
            // Cleared in finally, so an exception or an early return, including the conflict
            // return, never leaves the flag set, which would stop all later automatic uploads.
            lock (_uploadGate)
            {
                _uploadInFlight = false;
            }
        }
    }

    public void SetApiUrl(string url)
    {
        _apiBaseUrlOverride = url.TrimEnd('/');
    }

    /// <summary>
    /// Posts the email and password as JSON. A non-success HTTP status, a success:false body and
    /// exceptions from the request or parsing all come back as Success false with a message instead
    /// of throwing.
    /// </summary>
    public async Task<(bool Success, string Message, int? UserId)> LoginAsync(string email, string password)
    {
        var url = $"{_apiBaseUrl}login.php";
        var data = new { email, password };
        
        try 
        {
            var response = await _httpClient.PostAsJsonAsync(url, data);
            if (!response.IsSuccessStatusCode)
            {
                return (false, $"HTTP Error: {response.StatusCode}", null);
            }

            var result = await response.Content.ReadFromJsonAsync<LoginResponse>();
            // A body that parses to null counts as failure with the generic message.
            return result?.Success == true 
                ? (true, "Success", result.UserId) 
                : (false, result?.Message ?? "Unknown API error", null);
        }
        catch (Exception ex)
        {
            return (false, $"Exception: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Same request and result shape as LoginAsync against the register endpoint; only the failure
    /// texts differ.
    /// </summary>
    public async Task<(bool Success, string Message, int? UserId)> RegisterAsync(string email, string password)
    {
        var url = $"{_apiBaseUrl}register.php";
        var data = new { email, password };
        
        try 
        {
            var response = await _httpClient.PostAsJsonAsync(url, data);
            if (!response.IsSuccessStatusCode)
            {
                return (false, $"HTTP Error: {response.StatusCode} (Check URL or Server Log)", null);
            }

            var result = await response.Content.ReadFromJsonAsync<LoginResponse>();
            return result?.Success == true 
                ? (true, "Success", result.UserId) 
                : (false, result?.Message ?? "Server returned failure without message", null);
        }
        catch (Exception ex)
        {
             return (false, $"Connection Error: {ex.Message}", null);
        }
    }

    /// <summary>
    /// JSON names are snake_case on the wire; UserId stays null when the server omits user_id.
    /// </summary>
    private class LoginResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }
        
        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;
        
        [JsonPropertyName("user_id")]
        public int? UserId { get; set; }

        [JsonPropertyName("token")]
        public string? Token { get; set; }
    }

    private class ApiResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }
        
        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Uploads a snapshot of the live database. The file is copied through SqliteOnlineBackup into
    /// a temp file, read, encrypted with the current key, and posted as multipart form data with
    /// user_id plus either the token or, failing that, the password. On server success it lifts the
    /// conflict block, marks the initial sync complete and refreshes _lastSyncedHash. The temp file
    /// is deleted in finally on every path, including the early return when no key is present.
    /// </summary>
    public async Task<(bool Success, string Message)> UploadBackupAsync(int userId, string? token = null, string? password = null)
    {
        var dbPath = GetDatabasePath();
        if (!System.IO.File.Exists(dbPath))
            return (false, "Local database file not found.");

        var url = $"{_apiBaseUrl}upload.php";
        
        // Use a temporary copy made with the SQLite online backup for consistency
        var tempPath = System.IO.Path.GetTempFileName();
        try 
        {
            // Runs the copy through Task.Run so it does not occupy the calling thread.
            await Task.Run(() => SqliteOnlineBackup.CopyTo(dbPath, tempPath));

            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(userId.ToString()), "user_id");
            
            // The token wins over the password; when both are empty, only user_id is sent.
            if (!string.IsNullOrEmpty(token))
            {
                content.Add(new StringContent(token), "token");
            }
            else if (!string.IsNullOrEmpty(password))
            {
                content.Add(new StringContent(password), "password");
            }
            
            // Encrypt (v2: key-based) then upload
            var plain = await System.IO.File.ReadAllBytesAsync(tempPath);
            // Without an encryption key nothing is sent, and the caller gets a specific message
            // instead of an exception.
            if (!_credentialProvider.HasEncryptionKey)
                return (false, "暗号化キーが未取得のためバックアップをアップロードできません。再ログインしてから同期してください。");
            var encrypted = _encryptionService.EncryptWithKey(
                plain,
                _credentialProvider.CurrentEncryptionKey);

            var fileContent = new ByteArrayContent(encrypted);
            // The file part is named backup_file with the file name backup.dat; both are written
            // with explicit quotes in the Content-Disposition header.
            fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
            {
                Name = "\"backup_file\"",
                FileName = "\"backup.dat\""
            };
            content.Add(fileContent);

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = content;

            // With a token, it is sent both as a form field and as a Bearer header.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return (false, $"HTTP Error: {response.StatusCode}");

            var result = await response.Content.ReadFromJsonAsync<ApiResponse>();
            
            if (result?.Success == true)
            {
                // ★成功したらブロック解除＆状態を初期化する
                _uploadBlockedDueToConflict = false;
                // Setting this here means a manual upload enables automatic uploads even when
                // SyncOnStartAsync did not complete.
                _hasCompletedInitialSync = true;
                // Update local state after successful sync
                var check = await CheckUpdateAsync(userId, token, password);
                if (check.Success) _lastSyncedHash = check.FileHash;
            }
            // A success:false body or a null body returns false with the server's message or the
            // generic text.
            return (result?.Success == true, result?.Message ?? "Unknown upload error");
        }
        catch (Exception ex)
        {
            return (false, $"Upload Exception: {ex.Message}");
        }
        finally
        {
            if (System.IO.File.Exists(tempPath)) 
            {
                // Delete errors are swallowed so that cleanup never replaces the method's result.
                try { System.IO.File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// updated_at is kept as the raw string and parsed later by TryParseServerTimeUtc.
    /// </summary>
    private class SyncCheckResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("updated_at")]
        public string UpdatedAt { get; set; } = "";

        [JsonPropertyName("file_hash")]
        public string FileHash { get; set; } = "";

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Asks the server for the update time and file hash of the stored backup. Success means the
    /// server reported success, not that its copy is newer. Failure covers HTTP errors, exceptions
    /// and success:false bodies, and SyncOnStartAsync inspects the returned message to tell missing
    /// cloud data from a real error.
    /// </summary>
    public async Task<(bool Success, string Message, string? UpdatedAt, string? FileHash)> CheckUpdateAsync(int userId, string? token = null, string? password = null)
    {
        var url = $"{_apiBaseUrl}sync_check.php";
        var content = new List<KeyValuePair<string, string>> { new("user_id", userId.ToString()) };
        
        if (!string.IsNullOrEmpty(token))
        {
            content.Add(new("token", token));
        }
        else if (!string.IsNullOrEmpty(password))
        {
            content.Add(new("password", password));
        }
        
        var data = new FormUrlEncodedContent(content);

        try 
        {
            var response = await _httpClient.PostAsync(url, data);
            if (!response.IsSuccessStatusCode)
                return (false, $"HTTP Error: {response.StatusCode}", null, null);

            var result = await response.Content.ReadFromJsonAsync<SyncCheckResponse>();
            if (result?.Success == true)
                return (true, "Update found", result.UpdatedAt, result.FileHash);
            
            return (false, result?.Message ?? "No update found", null, null);
        }
        catch (Exception ex)
        {
            return (false, $"Connection Error: {ex.Message}", null, null);
        }
    }

    /// <summary>
    /// Replaces the local database with the server copy. It downloads, decrypts when the payload is
    /// in the encrypted format, writes to a temp file, clears pooled SQLite connections, copies the
    /// current file to dbPath plus ".bak", overwrites, then runs EF Core migrations. If migration
    /// fails, the .bak copy is put back, so a backup whose schema cannot be migrated leaves the
    /// previous data in place. Here only the conflict block and the hash baseline are updated;
    /// _hasCompletedInitialSync is left to the caller.
    /// </summary>
    public async Task<(bool Success, string Message)> DownloadAndRestoreAsync(int userId, string? token = null, string? password = null)
    {
        var url = $"{_apiBaseUrl}download.php";
        var content = new List<KeyValuePair<string, string>> { new ("user_id", userId.ToString()) };
        
        if (!string.IsNullOrEmpty(token))
        {
            content.Add(new("token", token));
        }
        else if (!string.IsNullOrEmpty(password))
        {
            content.Add(new("password", password));
        }

        var data = new FormUrlEncodedContent(content);

        try 
        {
            var response = await _httpClient.PostAsync(url, data);
            if (!response.IsSuccessStatusCode)
                return (false, $"Download Error: {response.StatusCode}");

            var bytes = await response.Content.ReadAsByteArrayAsync();
            if (bytes.Length == 0)
                return (false, "Downloaded file is empty");

            // Decrypt if encrypted
            byte[] decryptedBytes;
            // Unencrypted payloads are restored as they are. Encrypted ones need the key, and
            // format version 1 is refused rather than decrypted.
            if (_encryptionService.IsEncrypted(bytes))
            {
                if (!_credentialProvider.HasEncryptionKey)
                    return (false, "暗号化キーが取得できていません。再ログインしてください。");
                var version = _encryptionService.GetFormatVersion(bytes);
                if (version == 1)
                    return (false, "このバックアップは旧方式で暗号化されています。再アップロードが必要です。");
                try
                {
                    decryptedBytes = _encryptionService.DecryptWithKey(bytes, _credentialProvider.CurrentEncryptionKey);
                }
                catch (InvalidOperationException ex)
                {
                    // Decryption err: likely wrong key
                    return (false, "復号化エラー: " + ex.Message);
                }
            }
            else
            {
                decryptedBytes = bytes;
            }

            var tempPath = System.IO.Path.GetTempFileName();
            await System.IO.File.WriteAllBytesAsync(tempPath, decryptedBytes);

            var dbPath = GetDatabasePath();
            
            // 確実にファイルロック（EF Core の接続プール）を解放
            SqliteConnection.ClearAllPools();
            await Task.Delay(200); // ファイルバッファをディスクへフラッシュする猶時間

            // The .bak file is overwritten on each restore, so only the state before the latest
            // restore is kept. When no local database exists, none is made, and a failed migration
            // then has nothing to roll back to.
            var backupPath = dbPath + ".bak";
            if (System.IO.File.Exists(dbPath))
            {
                await Task.Run(() => SqliteOnlineBackup.CopyTo(dbPath, backupPath));
            }

            // 3. Overwrite (クラウドのバックアップで上書き)
            System.IO.File.Copy(tempPath, dbPath, true);
            
            // 4. Cleanup temp file
            if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath);
            
            // 5. Run Migrations on the restored (copied) database
            try 
            {
                // A fresh scope yields a new DbContext, which opens its connection after the pools
                // were cleared and so sees the copied file.
                using var scope = _scopeFactory.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                // Brings an older backup's schema up to the current model.
                await context.Database.MigrateAsync();
            }
            catch (Exception migrateEx)
            {
                // 復元したDBのマイグレーションに失敗した場合
                // 【対策】接続を破棄してから退避したファイルを戻し、以前の状態に戻す
                try 
                {
                    SqliteConnection.ClearAllPools();
                    await Task.Delay(100);
                    // When no .bak file exists, control falls through to the final message of this
                    // block, and the restored but unmigrated file stays in place.
                    if (System.IO.File.Exists(backupPath))
                    {
                        System.IO.File.Copy(backupPath, dbPath, true); // ロールバック
                        return (false, "復元後のマイグレーションに失敗したため、以前のローカルDBへ戻しました: " + migrateEx.Message);
                    }
                }
                catch (Exception rollbackEx)
                {
                    return (false, $"マイグレーション失敗 ({migrateEx.Message})。ロールバックも失敗: {rollbackEx.Message}");
                }
                return (false, "Restore succeeded but Migration failed: " + migrateEx.Message);
            }
            
            // ★復元に成功したらブロック解除
            _uploadBlockedDueToConflict = false;
            // Records the hash of the copy just restored as the baseline for the next automatic
            // upload's conflict check.
            var restoredCheck = await CheckUpdateAsync(userId, token, password);
            if (restoredCheck.Success) _lastSyncedHash = restoredCheck.FileHash;

            return (true, "Restore successful");
        }
        catch (Exception ex)
        {
            return (false, $"Restore Exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes the startup decision between keeping the local database and restoring the cloud copy.
    /// A failed check whose message says no backup or no update exists counts as success and
    /// enables automatic upload; any other failure leaves it off. Otherwise it downloads when local
    /// data has no transactions, or when the server time parses and the local file is missing or
    /// more than a minute older; else it keeps the local data and marks the sync complete.
    /// </summary>
    public async Task<(bool Success, string Message)> SyncOnStartAsync(int userId, string? token = null, string? password = null)
    {
        OnSyncStatusChanged?.Invoke("更新を確認中...", false);
        var check = await CheckUpdateAsync(userId, token, password);
        
        if (!check.Success)
        {
            // クラウドにデータが無い（空）の場合は「準備完了」とし、成功扱い
            bool isNoData = check.Message.Contains("No backup found") || check.Message.Contains("No update found");
            if (isNoData) _hasCompletedInitialSync = true;
            OnSyncStatusChanged?.Invoke(isNoData ? "準備完了" : $"確認エラー: {check.Message}", !isNoData);
            return (isNoData, check.Message);
        }

        // 同期ステータスを更新
        _lastSyncedHash = check.FileHash;

        // ローカルに有効なデータがあるか確認
        // データが空（トランザクション 0件）の場合はクラウドの方が新しくなくても同期（復元）を試みる
        bool shouldDownload = false;
        
        bool isLocalDataEmpty = false;
        try 
        {
            using var scope = _scopeFactory.CreateScope();
            var dataService = scope.ServiceProvider.GetRequiredService<DataService>();
            // Fetching a single recent transaction is enough to tell empty from non-empty.
            var recentTxs = await dataService.GetRecentTransactionsAsync(1);
            isLocalDataEmpty = !recentTxs.Any();
        }
        catch (Exception)
        {
            // DBロック中や未初期化時は空とはみなさない
            isLocalDataEmpty = false;
        }

        if (TryParseServerTimeUtc(check.UpdatedAt, out var serverTime))
        {
            var localDbPath = GetDatabasePath();
            if (File.Exists(localDbPath))
            {
                // The file's last write time stands in for the local change time, in UTC to match
                // serverTime.
                var localLastMod = File.GetLastWriteTimeUtc(localDbPath);
                // サーバー側が明確に新しい（1分以上の差）
                if (isLocalDataEmpty || serverTime > localLastMod.AddMinutes(1))
                {
                    shouldDownload = true;
                }
            }
            else
            {
                shouldDownload = true; // ローカルがない
            }
        }
        else if (isLocalDataEmpty)
        {
            // 日付比較が出来なくても、ローカルが空ならダウンロード
            shouldDownload = true;
        }

        if (shouldDownload)
        {
            OnSyncStatusChanged?.Invoke("更新をダウンロード中...", false);
            var restore = await DownloadAndRestoreAsync(userId, token, password);
            // On failure _hasCompletedInitialSync stays false, so automatic uploads stay off until
            // a later successful sync or manual upload.
            if (restore.Success) { _hasCompletedInitialSync = true; _uploadBlockedDueToConflict = false; }
            OnSyncStatusChanged?.Invoke(restore.Success ? "クラウドデータを復元しました。" : $"復元に失敗しました: {restore.Message}", !restore.Success);
            return restore;
        }

        // 初回同期完了を記録
        _hasCompletedInitialSync = true;
        // 同期確認できたのでブロック解除
        _uploadBlockedDueToConflict = false;
        OnSyncStatusChanged?.Invoke("最新の状態です。", false);
        return (true, "Local is up to date");
    }

    /// <summary>サーバーの日時文字列を UTC として解釈します（タイムゾーン指定がなければ UTC とみなす）。</summary>
    private static bool TryParseServerTimeUtc(string? value, out DateTime utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(value)) return false;

        // Tries invariant culture with AssumeUniversal first; the fallback uses the current
        // culture with no style flags.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) &&
            !DateTime.TryParse(value, out parsed))
            return false;

        // With AssumeUniversal alone, .NET returns a zoneless string converted to local time with
        // Kind Local, so the Local branch converts it back. Unspecified, which comes from the
        // fallback parse of a zoneless string, is taken as UTC.
        utc = parsed.Kind switch
        {
            DateTimeKind.Utc => parsed,
            DateTimeKind.Local => parsed.ToUniversalTime(),
            _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
        };
        return true;
    }

    /// <summary>
    /// Resolves credentials for DownloadAndRestoreAsync and reduces its result to a bool. The
    /// stored token is preferred, and a differing non-empty argument replaces it. With no stored
    /// token, the argument is sent as the password, or else the stored password is.
    /// </summary>
    public async Task<bool> RestoreBackupAsync(int userId, string? tokenOrPassword = null)
    {
        // 旧来の呼び出し（トークンまたはパスワードを1引数で渡す形式）との互換用
        string? token = _credentialProvider.CurrentToken;
        string? password = null;

        if (string.IsNullOrEmpty(token))
        {
            // トークンがない場合、引数をパスワードとして扱ってみる（古い挙動）
            password = !string.IsNullOrEmpty(tokenOrPassword) ? tokenOrPassword : _credentialProvider.CurrentPassword;
        }
        else if (!string.IsNullOrEmpty(tokenOrPassword) && tokenOrPassword != token)
        {
            // トークンは取れているが、引数に別のトークン（トークン更新後など）が渡されたらそちらを優先
            token = tokenOrPassword;
        }

        var result = await DownloadAndRestoreAsync(userId, token, password);
        return result.Success;
    }
}
