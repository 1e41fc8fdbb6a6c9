/*
 * Keeps the app's license state: a key, whether it is accepted, and when the server last confirmed
 * it. The constructor loads license.json from the app data folder and judges the key by its
 * device-bound HMAC seal and its age. A stale or unsealed file starts a background re-check.
 * VerifyAndActivateAsync and DeactivateAsync call the license server and rewrite or delete the
 * file, and EnsureVerifiedAsync lets the UI force a re-check. Both the seal and the server
 * requests use a per-install device ID stored next to the license file.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AccountingSaaS.UI.Services;

public class LicenseService
{
    private readonly HttpClient _httpClient;
    private readonly string _licenseFilePath;
    /// <summary>
    /// Endpoint names are appended after the trailing slash.
    /// </summary>
    private string _apiBaseUrl => AuthenticatedApiClient.ApiBaseUrl + "/";

    public bool IsLicensed { get; private set; }
    public string? CurrentLicenseKey { get; private set; }

    /// <summary>最終検証時刻 (UTC) と、定期再検証の間隔</summary>
    private DateTime _lastCheckedUtc = DateTime.MinValue;
    /// <summary>
    /// A file confirmed within seven days is accepted offline; older ones need a successful server
    /// check.
    /// </summary>
    private static readonly TimeSpan ReverifyInterval = TimeSpan.FromDays(7);
    /// <summary>
    /// Set while a re-check is awaiting, so overlapping calls from LoadLicense and
    /// EnsureVerifiedAsync skip instead of sending duplicate requests.
    /// </summary>
    private bool _reverifyInFlight;

    public LicenseService(HttpClient httpClient)
    {
        _httpClient = httpClient;
        _licenseFilePath = Path.Combine(AppDataPathService.AppDataPath, "license.json");
        // Loading here means IsLicensed is set as soon as the service exists, though a background
        // re-check may still change it.
        LoadLicense();
    }

    /// <summary>
    /// A missing file, an empty key or IsVerified false leaves the state unchanged, which after
    /// construction means unlicensed with no key.
    /// </summary>
    public void LoadLicense()
    {
        if (File.Exists(_licenseFilePath))
        {
            try
            {
                var json = File.ReadAllText(_licenseFilePath);
                var data = JsonSerializer.Deserialize<LicenseData>(json);
                if (data != null && !string.IsNullOrEmpty(data.Key) && data.IsVerified)
                {
                    CurrentLicenseKey = data.Key;
                    // Timestamps without a kind are read as local time here before conversion to
                    // UTC.
                    _lastCheckedUtc = data.LastChecked.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(data.LastChecked, DateTimeKind.Local).ToUniversalTime()
                        : data.LastChecked.ToUniversalTime();

                    // 改ざん検知: デバイスに封印されていないライセンスは拒否
                    if (!ValidateSeal(data))
                    {
                        // The key stays in CurrentLicenseKey so the background re-check can still
                        // send it; a server success rewrites the file with a fresh seal.
                        IsLicensed = false;
                        _ = ReverifyInBackgroundAsync();
                        return;
                    }

                    // The five-minute margin allows for small clock drift; a stored time one hour
                    // ahead locks the license.
                    if (_lastCheckedUtc > DateTime.UtcNow.AddMinutes(5))
                    {
                        // 最終検証が未来時刻 = 時刻巻き戻し改ざんの疑い。再検証が通るまで締め出す
                        IsLicensed = false;
                    }
                    else if (DateTime.UtcNow - _lastCheckedUtc <= ReverifyInterval)
                    {
                        // 鮮度内 (7日): オフラインでも継続利用を許可
                        IsLicensed = true;
                    }
                    else
                    {
                        // 鮮度切れ: 解約済みキーでの無料継続を防ぐ。再検証が通るまで無効扱い
                        IsLicensed = false;
                        // Not awaited; ReverifyInBackgroundAsync swallows its own exceptions.
                        _ = ReverifyInBackgroundAsync();
                    }
                }
            }
            catch
            {
                // An unreadable or malformed file counts as unlicensed.
                IsLicensed = false;
            }
        }
    }

    /// <summary>
    /// ロック画面の「再試行」から呼ぶ。鮮度切れ時に再検証して判定を更新する
    /// </summary>
    public async Task EnsureVerifiedAsync()
    {
        // With no key there is nothing to check, and a license that is still accepted and fresh
        // returns without a network call.
        if (string.IsNullOrEmpty(CurrentLicenseKey)) return;
        if (IsLicensed && DateTime.UtcNow - _lastCheckedUtc <= ReverifyInterval) return;
        await ReverifyCoreAsync();
    }

    private async Task ReverifyInBackgroundAsync()
    {
        // Errors are dropped because nothing awaits this task, for example a failure while writing
        // the file.
        try { await ReverifyCoreAsync(); } catch { }
    }

    private async Task ReverifyCoreAsync()
    {
        if (_reverifyInFlight || string.IsNullOrEmpty(CurrentLicenseKey)) return;
        _reverifyInFlight = true;
        try
        {
            // VerifyAndActivateAsync catches network errors itself, so an offline check also
            // counts as failure here and rewrites the file as unverified, which LoadLicense then
            // ignores until a later success.
            var (ok, _) = await VerifyAndActivateAsync(CurrentLicenseKey);
            if (!ok)
            {
                IsLicensed = false;
                SaveLicense(CurrentLicenseKey, false); // 未検証として保存
            }
        }
        finally
        {
            // Cleared in finally so a thrown save does not block later re-checks.
            _reverifyInFlight = false;
        }
    }

    public async Task<(bool success, string message)> VerifyAndActivateAsync(string key)
    {
        // The request body carries the key, this install's device ID and the machine name.
        var url = $"{_apiBaseUrl}license_check.php";
        var deviceId = GetDeviceId();
        var machineName = Environment.MachineName;
        var request = new { key = key, deviceId = deviceId, machineName = machineName };

        try
        {
            var response = await _httpClient.PostAsJsonAsync(url, request);
            if (!response.IsSuccessStatusCode)
            {
                // A non-success status returns without touching IsLicensed or the file.
                return (false, $"HTTP Error: {response.StatusCode}");
            }

            var result = await response.Content.ReadFromJsonAsync<LicenseResponse>();
            
            if (result != null && result.Success)
            {
                // State is updated before saving, so the stored timestamp and seal match the new
                // state.
                CurrentLicenseKey = key;
                IsLicensed = true;
                _lastCheckedUtc = DateTime.UtcNow;
                SaveLicense(key, true);
                return (true, "Authentication Successful");
            }
            else
            {
                IsLicensed = false;
                return (false, result?.Message ?? "Authentication Failed");
            }
        }
        catch (Exception ex)
        {
            // The exception type name is included in the message.
            return (false, "Error (" + ex.GetType().Name + "): " + ex.Message);
        }
    }

    public async Task<(bool success, string message)> DeactivateAsync()
    {
        if (string.IsNullOrEmpty(CurrentLicenseKey))
            return (false, "No license to deactivate");

        var url = $"{_apiBaseUrl}license_deactivate.php";
        var deviceId = GetDeviceId();
        var request = new { key = CurrentLicenseKey, deviceId = deviceId };

        try
        {
            var response = await _httpClient.PostAsJsonAsync(url, request);
            if (!response.IsSuccessStatusCode)
            {
                return (false, $"HTTP Error: {response.StatusCode}");
            }

            var result = await response.Content.ReadFromJsonAsync<LicenseResponse>();
            
            // Only a server-confirmed deactivation clears the key and deletes license.json; any
            // failure keeps the local license.
            if (result != null && result.Success)
            {
                CurrentLicenseKey = null;
                IsLicensed = false;
                
                // ライセンスファイルを削除
                if (File.Exists(_licenseFilePath))
                {
                  File.Delete(_licenseFilePath);
                }
                
                return (true, "License Deactivated");
            }
            else
            {
                return (false, result?.Message ?? "Deactivation Failed");
            }
        }
        catch (Exception ex)
        {
            return (false, $"Connection Error: {ex.Message}");
        }
    }

    private void SaveLicense(string key, bool verified)
    {
        // The same timestamp is stored as LastChecked and sealed, so ValidateSeal can recompute
        // the identical HMAC.
        var now = DateTime.UtcNow;
        var data = new LicenseData
        {
            Key = key,
            IsVerified = verified,
            LastChecked = now,
            Seal = ComputeSeal(key, now, verified) // デバイス束縛の署名 (改ざん検知)
        };
        var json = JsonSerializer.Serialize(data);
        File.WriteAllText(_licenseFilePath, json);
    }

    // ---------------------------------------------------------------
    // 改ざん対策: 永久ライセンス化攻撃や時刻操作による無期限無料利用の防止
    // ---------------------------------------------------------------
    private string GetDeviceId()
    {
        // Created once with a new GUID and reused afterwards; deleting this file yields a new ID,
        // and every existing seal then fails.
        var idPath = Path.Combine(Path.GetDirectoryName(_licenseFilePath)!, "device_id.txt");
        if (File.Exists(idPath))
            return File.ReadAllText(idPath).Trim();

        var id = Guid.NewGuid().ToString();
        File.WriteAllText(idPath, id);
        return id;
    }

    /// <summary>
    /// 署名/時刻が入ったライセンスファイルはデバイスに束縛した秘密で封印する。
    /// 攻撃者がライセンスファイルをコピーして他端末で使い回しても封印が一致しない
    /// (デバイスIDと秘密の合成に対するHMAC)。
    /// </summary>
    private string ComputeSeal(string key, DateTime checkedUtc, bool verified)
    {
        var deviceId = GetDeviceId();
        // The "O" round-trip format includes the DateTime kind, so the time must be UTC both when
        // sealing and when checking.
        var material = $"{key}|{checkedUtc:O}|{verified}|{deviceId}";
        // The HMAC key joins a fixed prefix with the device ID, so a file sealed under one device
        // ID fails on another.
        var secret = Encoding.UTF8.GetBytes("Telvoto.License.Seal.v1|" + deviceId);
        using var h = new HMACSHA256(secret);
        return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(material)));
    }

    private bool ValidateSeal(LicenseData data)
    {
        if (string.IsNullOrEmpty(data.Seal)) return false; // 封印なし=外部作成または改ざん

        // Timestamps with no kind are treated as UTC, matching the UtcNow value SaveLicense
        // sealed.
        var expected = ComputeSeal(data.Key,
            data.LastChecked.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(data.LastChecked, DateTimeKind.Utc)
                : data.LastChecked.ToUniversalTime(),
            data.IsVerified);

        var a = Encoding.UTF8.GetBytes(expected);
        var b = Encoding.UTF8.GetBytes(data.Seal);
        // FixedTimeEquals compares without exiting early at the first differing byte.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Shape of license.json as written by SaveLicense.
    /// </summary>
    public class LicenseData
    {
        public string Key { get; set; } = "";
        public bool IsVerified { get; set; }
        public DateTime LastChecked { get; set; }
        /// <summary>デバイスに束縛したHMAC (IsVerified/LastChecked を含む)。改ざんで不一致</summary>
        public string? Seal { get; set; }
    }

    /// <summary>
    /// Shape of the JSON reply from both license endpoints.
    /// </summary>
    public class LicenseResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }
}
