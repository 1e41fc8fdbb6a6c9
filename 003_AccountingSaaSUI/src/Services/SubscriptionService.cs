/*
 * Fetches the user's subscription status from the server and caches it for five minutes within
 * this instance. The access, lock, trial and days-remaining checks all go through GetStatusAsync,
 * so they share that cache. ClearCache forces the next check to call the server. The checkout and
 * portal methods post the current token and return a URL from the JSON reply. Every failure, from
 * a missing login to a bad reply or network error, is returned as a status object or result tuple
 * rather than thrown.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AccountingSaaS.UI.Services;

public class SubscriptionService
{
    private readonly HttpClient _httpClient;
    private readonly ICredentialProvider _credentialProvider;
    
    // キャッシュ（5分間有効）
    private SubscriptionStatus? _cachedStatus;
    /// <summary>
    /// MinValue makes the first call always miss the cache.
    /// </summary>
    private DateTime _cacheExpiry = DateTime.MinValue;
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
    
    
    /// <summary>
    /// The trailing slash lets endpoint file names be appended directly.
    /// </summary>
    private string _apiBaseUrl => $"{AuthenticatedApiClient.ApiBaseUrl}/";
    
    public SubscriptionService(HttpClient httpClient, ICredentialProvider credentialProvider)
    {
        _httpClient = httpClient;
        _credentialProvider = credentialProvider;
    }
    
    /// <summary>
    /// サブスクリプション状態を取得（キャッシュあり）
    /// </summary>
    public async Task<SubscriptionStatus> GetStatusAsync(bool forceRefresh = false)
    {
        // キャッシュが有効なら返す
        if (!forceRefresh && _cachedStatus != null && DateTime.Now < _cacheExpiry)
        {
            return _cachedStatus;
        }
        
        // Returned without caching, so the next call checks credentials again.
        if (!_credentialProvider.HasCredentials)
        {
            return new SubscriptionStatus
            {
                Success = false,
                Status = "UNKNOWN",
                CanAccess = false,
                Message = "認証が必要です"
            };
        }
        
        try
        {
            var req = AuthenticatedApiClient.CreateGet("subscription_status.php", _credentialProvider);
            var response = await _httpClient.SendAsync(req);
            var content = await response.Content.ReadAsStringAsync();
            // Error results are not cached; an older cached status stays in the field but is past
            // expiry, so it is not served.
            if (!response.IsSuccessStatusCode)
            {
                return new SubscriptionStatus
                {
                    Success = false,
                    Status = "ERROR",
                    CanAccess = false,
                    Message = $"サーバーエラー: {response.StatusCode}"
                };
            }

            // Case-insensitive matching backs up the JsonPropertyName attributes on
            // SubscriptionStatus.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            var status = JsonSerializer.Deserialize<SubscriptionStatus>(content, options);
            
            // Only a non-null result refreshes the cache; a JSON null body yields an ERROR status
            // instead.
            if (status != null)
            {
                _cachedStatus = status;
                _cacheExpiry = DateTime.Now.Add(CacheDuration);
            }
            
            return status ?? new SubscriptionStatus { Success = false, Status = "ERROR", CanAccess = false };
        }
        catch (Exception ex)
        {
            // Network failures and malformed JSON both end here as an ERROR status that denies
            // access.
            return new SubscriptionStatus
            {
                Success = false,
                Status = "ERROR",
                CanAccess = false,
                Message = $"接続エラー: {ex.Message}"
            };
        }
    }
    
    /// <summary>
    /// アクセス可能かどうかを簡易チェック
    /// </summary>
    public async Task<bool> CanAccessAsync()
    {
        var status = await GetStatusAsync();
        return status.CanAccess;
    }
    
    /// <summary>
    /// 課題期間切れ（ロック状態）かどうか
    /// </summary>
    public async Task<bool> IsLockedAsync()
    {
        var status = await GetStatusAsync();
        // Both conditions must hold, so a LOCKED status that still allows access counts as
        // unlocked.
        return !status.CanAccess && status.Status == "LOCKED";
    }
    
    /// <summary>
    /// 試用期間中かどうか
    /// </summary>
    public async Task<bool> IsTrialAsync()
    {
        var status = await GetStatusAsync();
        // Only the status string is checked here, not CanAccess.
        return status.Status == "TRIAL";
    }
    
    /// <summary>
    /// 残り日数を取得（トライアルまたは契約期間）
    /// </summary>
    public async Task<int?> GetDaysRemainingAsync()
    {
        var status = await GetStatusAsync();
        // Null when the server omits days_remaining or the status came from an error path.
        return status.DaysRemaining;
    }
    
    /// <summary>
    /// キャッシュをクリア
    /// </summary>
    public void ClearCache()
    {
        _cachedStatus = null;
        // Resetting the expiry as well keeps the next GetStatusAsync call from reading a stale
        // timestamp.
        _cacheExpiry = DateTime.MinValue;
    }

    /// <summary>
    /// 決済用 URL を取得する（月額または年額のプランタイプを指定）
    /// </summary>
    public async Task<(bool Success, string? Url, string Message)> CreateCheckoutAsync(string planType = "monthly")
    {
        // Checks HasToken, not HasCredentials as GetStatusAsync does, since only the token is
        // sent.
        if (!_credentialProvider.HasToken)
            return (false, null, "ログインが必要です。");

        // The comparison is exact and case-sensitive, so "Monthly" is rejected.
        if (planType != "monthly" && planType != "yearly")
            return (false, null, "プランは monthly または yearly を指定してください。");

        try
        {
            var payload = new
            {
                plan_type = planType, // "monthly" or "yearly"
                auth_token = _credentialProvider.CurrentToken
            };
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}create_checkout.php")
            {
                Content = JsonContent.Create(payload)
            };
            // The token travels both in the JSON body and as a Bearer header.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _credentialProvider.CurrentToken);

            var response = await _httpClient.SendAsync(req);
            var content = await response.Content.ReadAsStringAsync();

            // The body is parsed whatever the HTTP status; non-JSON text or a non-boolean success
            // value throws and is reported as a connection error.
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;

            if (root.TryGetProperty("success", out var ok) && ok.GetBoolean() &&
                root.TryGetProperty("checkout_url", out var urlEl))
            {
                return (true, urlEl.GetString(), "OK");
            }

            // Without a message property the raw response text becomes the error message.
            var message = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : content;
            return (false, null, message ?? "決済セッションの作成に失敗しました。");
        }
        catch (Exception ex)
        {
            return (false, null, "接続エラー: " + ex.Message);
        }
    }

    /// <summary>
    /// 契約管理用 Stripe ポータル URL を取得する
    /// </summary>
    public async Task<(bool Success, string? Url, string Message)> CreatePortalSessionAsync()
    {
        if (!_credentialProvider.HasToken)
        {
            return (false, null, "ログインが必要です。");
        }

        try
        {
            var payload = new { auth_token = _credentialProvider.CurrentToken };
            var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}create_portal_session.php")
            {
                Content = JsonContent.Create(payload)
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _credentialProvider.CurrentToken);
            
            var response = await _httpClient.SendAsync(req);
            var content = await response.Content.ReadAsStringAsync();
            
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;
            
            if (root.TryGetProperty("success", out var successProp) && successProp.GetBoolean())
            {
                string? url = null;
                // "url" is preferred over "portal_url"; an empty or missing URL falls through to
                // the failure path even when success is true.
                if (root.TryGetProperty("url", out var urlProp))
                    url = urlProp.GetString();
                else if (root.TryGetProperty("portal_url", out var altUrlProp))
                    url = altUrlProp.GetString();
                
                if (!string.IsNullOrEmpty(url))
                {
                    return (true, url, "OK");
                }
            }
            
            // Same fallback as checkout: server message, then raw body, then a fixed text.
            var message = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() : content;
            return (false, null, message ?? "ポータルを開けませんでした。");
        }
        catch (Exception ex)
        {
            return (false, null, $"接続エラー: {ex.Message}");
        }
    }
}

/// <summary>
/// サブスクリプション状態
/// </summary>
public class SubscriptionStatus
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    
    [JsonPropertyName("status")]
    public string Status { get; set; } = "UNKNOWN";
    
    [JsonPropertyName("plan_type")]
    public string? PlanType { get; set; } = "FREE";
    
    [JsonPropertyName("can_access")]
    public bool CanAccess { get; set; }
    
    [JsonPropertyName("days_remaining")]
    public int? DaysRemaining { get; set; }
    
    /// <summary>
    /// Dates are kept as the server's strings and not parsed.
    /// </summary>
    [JsonPropertyName("trial_ends_at")]
    public string? TrialEndsAt { get; set; }
    
    [JsonPropertyName("plan_expires_at")]
    public string? PlanExpiresAt { get; set; }
    
    [JsonPropertyName("scheduled_deletion_at")]
    public string? ScheduledDeletionAt { get; set; }
    
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}
