/*
 * Wraps a receipts HTTP API: it checks file types and sizes locally, and it uploads, lists,
 * downloads, deletes and links receipts. Each request method first reads credentials through
 * GetCredentials and sends nothing unless a user id and either a token or a password are present.
 * When a token is present it is preferred over the password, and it is also sent as a Bearer
 * header. Failures do not throw: upload and list return response objects with Success false,
 * download returns null, and delete and link return false, with DeleteAsync also setting
 * LastErrorMessage. UploadAsync does not call IsAllowedFile or IsAllowedSize, so callers run those
 * checks before uploading.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using AccountingSaaS.UI.Models;
using Microsoft.Extensions.Logging;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// 領収書API クライアントサービス
/// </summary>
public class ReceiptService
{
    /// <summary>
    /// Injected client shared by every request; this class never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read afresh on every call through GetCredentials, so a change of login takes effect on the
    /// next request.
    /// </summary>
    private readonly ICredentialProvider _credentialProvider;
    private readonly ILogger<ReceiptService> _logger;

    /// <summary>
    /// Matched by exact, case-sensitive string equality in IsAllowedFile, so "image/JPEG" is
    /// rejected while "image/jpeg" passes.
    /// </summary>
    private static readonly string[] AllowedMimeTypes = 
    {
        "image/jpeg", "image/png", "image/webp", "image/heic", "image/heif", "application/pdf"
    };
    
    /// <summary>
    /// Lowercase with leading dot; compared against the lowercased Path.GetExtension result, so
    /// "SCAN.PDF" yields ".pdf" and passes.
    /// </summary>
    private static readonly string[] AllowedExtensions =
    {
        ".jpg", ".jpeg", ".png", ".webp", ".heic", ".heif", ".pdf"
    };
    
    /// <summary>
    /// 20 × 1024 × 1024 = 20,971,520 bytes; IsAllowedSize applies it to every extension except
    /// .pdf, including ones outside AllowedExtensions.
    /// </summary>
    private const int MaxImageSizeBytes = 20 * 1024 * 1024; // 20MB
    /// <summary>
    /// 3 × 1024 × 1024 = 3,145,728 bytes.
    /// </summary>
    private const int MaxPdfSizeBytes = 3 * 1024 * 1024;    // 3MB

    /// <summary>
    /// Only DeleteAsync sets this, and it clears it first, so afterwards it is null on success or
    /// describes that call's failure.
    /// </summary>
    public string? LastErrorMessage { get; private set; }

    public ReceiptService(HttpClient httpClient, ICredentialProvider credentialProvider, ILogger<ReceiptService> logger)
    {
        _httpClient = httpClient;
        _credentialProvider = credentialProvider;
        _logger = logger;
    }

    /// <summary>
    /// Upload, delete, link and the download URL append "/api/receipts/...", so a base with a
    /// trailing slash would produce a double slash.
    /// </summary>
    private string BaseUrl => AuthenticatedApiClient.ApiBaseUrl;

    /// <summary>
    /// 認証情報を取得
    /// </summary>
    private (int? userId, string? token, string? password) GetCredentials()
    {
        // When HasCredentials is false, all three values are null, so every caller's userId ==
        // null guard rejects. When it is true, token or password may still be empty, which is why
        // callers check those too.
        if (_credentialProvider.HasCredentials)
        {
            return (_credentialProvider.CurrentUserId, _credentialProvider.CurrentToken, _credentialProvider.CurrentPassword);
        }
        return (null, null, null);
    }

    /// <summary>
    /// 認証情報を MultipartFormDataContent に追加
    /// </summary>
    private void AddAuthParams(MultipartFormDataContent content, int userId, string? token, string? password)
    {
        // user_id is always sent, plus at most one secret with the token preferred; with both
        // empty neither is added, which callers rule out beforehand.
        content.Add(new StringContent(userId.ToString()), "user_id");
        if (!string.IsNullOrEmpty(token))
        {
            content.Add(new StringContent(token), "token");
        }
        else if (!string.IsNullOrEmpty(password))
        {
            content.Add(new StringContent(password), "password");
        }
    }

    /// <summary>
    /// ファイルタイプが許可されているかチェック
    /// </summary>
    public bool IsAllowedFile(string filename, string? mimeType)
    {
        // Only the last extension counts: "a.pdf.exe" gives ".exe" and is rejected, and a name
        // with no extension gives "", which is also rejected.
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        if (!AllowedExtensions.Contains(ext))
            return false;
        // A null or empty MIME type skips this check, so the extension alone decides.
        if (!string.IsNullOrEmpty(mimeType) && !AllowedMimeTypes.Contains(mimeType))
            return false;
        return true;
    }

    /// <summary>
    /// ファイルサイズが制限内かチェック
    /// </summary>
    public bool IsAllowedSize(string filename, long size)
    {
        // The limit is chosen by extension alone and the comparison is inclusive: 5,000,000 bytes
        // fails for "r.pdf" (over 3,145,728) but passes for "r.png".
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        var maxSize = ext == ".pdf" ? MaxPdfSizeBytes : MaxImageSizeBytes;
        return size <= maxSize;
    }

    /// <summary>
    /// 領収書をアップロード
    /// </summary>
    public async Task<ReceiptUploadResponse?> UploadAsync(Stream fileStream, string filename, string? description = null, int? transactionId = null)
    {
        // The outer catch turns any exception, such as a network failure, into a failure response
        // carrying ex.Message, so callers never see a throw.
        try
        {
            var (userId, token, password) = GetCredentials();
            if (userId == null || (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(password)))
            {
                return new ReceiptUploadResponse { Success = false, Error = "認証が必要です" };
            }

            // Disposing this at the end of the method also disposes the nested StreamContent and,
            // with it, the caller's fileStream, so the stream cannot be reused after the upload.
            using var content = new MultipartFormDataContent();
            
            // 認証情報
            AddAuthParams(content, userId.Value, token, password);

            // ファイル
            var fileContent = new StreamContent(fileStream);
            // Content type comes from the extension through GetMimeType, not from the bytes; an
            // unknown extension is sent as application/octet-stream.
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(filename));
            
            // サーバーサイドの厳格なアップロード要件（空のファイル名や重複を含むヘッダー）を回避するため、
            // UUIDベースのファイル名を Content-Disposition に強制的にセットする
            var uuidFilename = Guid.NewGuid().ToString("N") + Path.GetExtension(filename).ToLowerInvariant();
            // The quotes are written into the values so the header carries quoted tokens.
            var disposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"file\"",
                FileName = "\"" + uuidFilename + "\""
            };
            fileContent.Headers.ContentDisposition = disposition;
            
            // 明示的に重複を防ぐ
            fileContent.Headers.ContentDisposition.Parameters.Clear();
            // After the Clear, only these two parameters remain, giving name="file"; filename="<32
            // hex chars><ext>", for example "3f2a...9c.png".
            fileContent.Headers.ContentDisposition.Parameters.Add(new NameValueHeaderValue("name", "\"file\""));
            fileContent.Headers.ContentDisposition.Parameters.Add(new NameValueHeaderValue("filename", "\"" + uuidFilename + "\""));
            
            // Added without a name argument, so the disposition set above is the only one on this
            // part.
            content.Add(fileContent);
            
            // 元のファイル名は別フィールドで送る
            content.Add(new StringContent(filename), "original_filename");

            // An empty description is left out rather than sent as an empty field.
            if (!string.IsNullOrEmpty(description))
                content.Add(new StringContent(description), "description");
            // A null transactionId leaves the field absent.
            if (transactionId.HasValue)
                content.Add(new StringContent(transactionId.Value.ToString()), "transaction_id");

            // The full URL is built from BaseUrl here, unlike list and download, which pass a
            // relative path to CreateGet.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/receipts/upload.php");
            request.Content = content;

            // Password-only logins send their secret only in the form body.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            // SendAsync returns normally on error statuses; the body is read first and the status
            // is checked below.
            var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            // The whole response body is logged at Debug level.
            _logger.LogDebug("Upload response: {StatusCode} - {Json}", response.StatusCode, json);

            // This check comes before the status check, so an empty 500 response reports the
            // status in this message.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new ReceiptUploadResponse
                {
                    Success = false,
                    Error = $"サーバーからの応答がありません (Status: {response.StatusCode})"
                };
            }

            // HTTPエラーステータスの場合、PHPの生HTMLエラーをパースしない
            if (!response.IsSuccessStatusCode)
            {
                // The error body is tried as a JSON object; a missing "error" key or a JSON null
                // value falls back to the status text.
                try
                {
                    var errorObj = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
                    return new ReceiptUploadResponse
                    {
                        Success = false,
                        Error = errorObj?.GetValueOrDefault("error")?.ToString() 
                                ?? $"アップロードに失敗しました ({response.StatusCode})"
                    };
                }
                catch
                {
                    // Used for a non-JSON error body such as an HTML page; only the first 200
                    // characters are kept, so a 1,500-character page shows 200 and a 50-character
                    // one shows all 50.
                    return new ReceiptUploadResponse
                    {
                        Success = false,
                        Error = $"サーバーエラー: {json.Substring(0, Math.Min(200, json.Length))}"
                    };
                }
            }

            try
            {
                // Case-insensitive matching lets a "success" key fill Success.
                var result = JsonSerializer.Deserialize<ReceiptUploadResponse>(json, 
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                
                // A literal "null" body deserializes to null and falls through to this failure.
                return result ?? new ReceiptUploadResponse { Success = false, Error = "レスポンスの解析に失敗しました" };
            }
            catch (JsonException)
            {
                // JSONパース失敗（PHPエラーテキストが返された場合）
                return new ReceiptUploadResponse
                {
                    Success = false,
                    Error = $"JSONパースエラー: {json.Substring(0, Math.Min(200, json.Length))}"
                };
            }
        }
        catch (Exception ex)
        {
            // This also catches deserialization errors that are not JsonException, as well as
            // network failures.
            _logger.LogError(ex, "Failed to upload receipt");
            return new ReceiptUploadResponse { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// 領収書一覧を取得
    /// </summary>
    public async Task<ReceiptListResponse?> GetListAsync(
        int? transactionId = null, 
        bool unlinkedOnly = false,
        int limit = 50,
        int offset = 0)
    {
        try
        {
            var (userId, token, password) = GetCredentials();
            if (userId == null || (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(password)))
            {
                // The auth failure leaves DebugRawJson null, which sets it apart from HTTP and
                // parse failures, which fill it.
                return new ReceiptListResponse { Success = false };
            }

            // limit and offset are always sent (defaults 50 and 0) and are not range-checked here.
            var queryParams = new Dictionary<string, string>
            {
                ["limit"] = limit.ToString(),
                ["offset"] = offset.ToString()
            };
            if (transactionId.HasValue)
                queryParams["transaction_id"] = transactionId.Value.ToString();
            // False omits the parameter instead of sending "false".
            if (unlinkedOnly)
                queryParams["unlinked"] = "true";

            // The request is built from the relative path, the credential provider and the query
            // dictionary; this method does not dispose it.
            var request = AuthenticatedApiClient.CreateGet("api/receipts/list.php", _credentialProvider, queryParams);
            // No-cache and no-store headers keep intermediaries from serving a stale list after an
            // upload or delete.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MustRevalidate = true
            };
            
            var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            // Unlike UploadAsync, the status is checked before emptiness, so an empty 404 yields
            // "HTTP Error: NotFound\n".
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to get receipt list: {StatusCode}, Body: {Body}", response.StatusCode, json);
                return new ReceiptListResponse { Success = false, DebugRawJson = $"HTTP Error: {response.StatusCode}\n{json}" };
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new ReceiptListResponse { Success = false, DebugRawJson = "Empty response" };
            }

            try 
            {
                // AllowReadingFromString lets numeric properties accept quoted values such as
                // "12".
                var options = new JsonSerializerOptions 
                { 
                    PropertyNameCaseInsensitive = true,
                    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
                };
                var result = JsonSerializer.Deserialize<ReceiptListResponse>(json, options);
                
                if (result != null)
                {
                    // The raw body is kept even on success.
                    result.DebugRawJson = json;
                }
                
                return result ?? new ReceiptListResponse { Success = false, DebugRawJson = json };
            }
            catch (Exception jsonEx)
            {
                _logger.LogError(jsonEx, "Failed to deserialize receipt list. JSON: {Json}", json);
                return new ReceiptListResponse { Success = false, DebugRawJson = $"Deserialization Error: {jsonEx.Message}\nJSON: {json}" };
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get receipt list");
            // The exception type, message and stack trace all go into DebugRawJson.
            return new ReceiptListResponse { Success = false, DebugRawJson = $"EXCEPTION: {ex.GetType().Name}\n{ex.Message}\n{ex.StackTrace}" };
        }
    }

    /// <summary>
    /// 領収書をダウンロード
    /// </summary>
    public async Task<byte[]?> DownloadAsync(string uuid)
    {
        try
        {
            var (userId, token, password) = GetCredentials();
            // Missing credentials, an error status and an exception all return null; only the logs
            // tell them apart.
            if (userId == null || (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(password)))
                return null;

            // GET + Bearer on Authorization — never pass credentials in the query string.
            // Logs and browser history/proxies treat URL credentials as exposed secrets.
            var request = AuthenticatedApiClient.CreateGet(
                "api/receipts/download.php",
                _credentialProvider,
                new Dictionary<string, string> { ["uuid"] = uuid });

            var response = await _httpClient.SendAsync(request);
            
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to download receipt {Uuid}: {StatusCode}", uuid, response.StatusCode);
                return null;
            }
            
            // The whole file is buffered in memory as a byte array.
            return await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download receipt {Uuid}", uuid);
            return null;
        }
    }

    /// <summary>
    /// ダウンロードURL（⚠️ user_id をクエリに含むため機密情報の取扱いに注意）。
    /// <see cref="DownloadAsync"/> は Authorization ヘッダーを使用します。
    /// </summary>
    [Obsolete("Use DownloadAsync for authenticated access; URL-only requests cannot send Bearer tokens.")]
    public string? GetDownloadUrl(string uuid)
    {
        // Only the user id goes into the URL; the token and password are not included.
        var (userId, token, password) = GetCredentials();
        if (userId == null || (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(password)))
            return null;

        // uuid is inserted without URL encoding.
        return $"{BaseUrl}/api/receipts/download.php?uuid={uuid}&user_id={userId.Value}";
    }

    /// <summary>
    /// 領収書を削除
    /// </summary>
    public async Task<bool> DeleteAsync(string uuid)
    {
        // Clearing first means a successful call leaves null behind.
        LastErrorMessage = null;
        try
        {
            var (userId, token, password) = GetCredentials();
            if (userId == null || (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(password)))
            {
                LastErrorMessage = "認証情報がありません";
                return false;
            }

            // Credentials go in the form body, and the token goes in the Bearer header as well.
            var parameters = new Dictionary<string, string>
            {
                ["user_id"] = userId.Value.ToString(),
                ["uuid"] = uuid
            };
            if (!string.IsNullOrEmpty(token))
                parameters["token"] = token;
            else if (!string.IsNullOrEmpty(password))
                parameters["password"] = password;

            // FormUrlEncodedContent escapes each value, so any characters in uuid reach the server
            // intact.
            var content = new FormUrlEncodedContent(parameters);
            // Disposing the request at the end of the method also disposes the content.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/receipts/delete.php");
            request.Content = content;
            
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var response = await _httpClient.SendAsync(request);

            var json = await response.Content.ReadAsStringAsync();
            // The raw body is included in the message along with the status.
            if (!response.IsSuccessStatusCode)
            {
                LastErrorMessage = $"HTTP Error {response.StatusCode}: {json}";
                return false;
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                // success must be a JSON boolean: "success": "true" or 1 makes GetBoolean throw,
                // which lands in the catch and gives the unparseable-response message.
                if (doc.RootElement.TryGetProperty("success", out var success) && success.GetBoolean())
                {
                    return true;
                }
                
                if (doc.RootElement.TryGetProperty("error", out var err))
                {
                    // A JSON null error leaves LastErrorMessage null even though false is
                    // returned; a non-string error throws into the catch.
                    LastErrorMessage = err.GetString();
                }
                else
                {
                    LastErrorMessage = "削除失敗: " + json;
                }
                return false;
            }
            catch 
            {
                // Also reached when the body is not JSON at all.
                LastErrorMessage = "レスポンス解析不能: " + json;
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete receipt {Uuid}", uuid);
            // The exception message is prefixed so the UI can show where the failure came from.
            LastErrorMessage = "例外発生: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 取引に関連付け
    /// </summary>
    public async Task<bool> LinkToTransactionAsync(string uuid, int? transactionId)
    {
        try
        {
            var (userId, token, password) = GetCredentials();
            if (userId == null || (string.IsNullOrEmpty(token) && string.IsNullOrEmpty(password)))
                return false;

            // A null transactionId still sends the field, as an empty string.
            var parameters = new Dictionary<string, string>
            {
                ["user_id"] = userId.Value.ToString(),
                ["uuid"] = uuid,
                ["transaction_id"] = transactionId?.ToString() ?? ""
            };
            if (!string.IsNullOrEmpty(token))
                parameters["token"] = token;
            else if (!string.IsNullOrEmpty(password))
                parameters["password"] = password;

            var content = new FormUrlEncodedContent(parameters);
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/receipts/link.php");
            request.Content = content;
            
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var response = await _httpClient.SendAsync(request);
            // Only the status is checked; the body is never read, so a 2xx response counts as
            // success whatever it contains.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to link receipt {Uuid} to transaction {TransactionId}", uuid, transactionId);
            return false;
        }
    }

    /// <summary>
    /// Covers the same extensions as AllowedExtensions, with .jpg and .jpeg both mapping to
    /// image/jpeg; anything else gets the generic octet-stream type.
    /// </summary>
    private static string GetMimeType(string filename)
    {
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".heic" => "image/heic",
            ".heif" => "image/heif",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }
}
