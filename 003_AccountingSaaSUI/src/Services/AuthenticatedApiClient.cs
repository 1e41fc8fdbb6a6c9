/*
 * Builds API requests that carry the current user's identity: a Bearer header from the credential
 * provider and a user_id query parameter. CreateGet builds the URL from the trimmed base URL, adds
 * a timestamp parameter, and then calls ApplyAuth.
 */
using System.Net.Http.Headers;
using AccountingSaaS.UI.Config;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// 認証済みAPIリクエストのヘルパー。
/// </summary>
public static class AuthenticatedApiClient
{
    /// <summary>
    /// Blazor が呼ぶAPIのベースURL
    /// </summary>
    public static string ApiBaseUrl => ApiConfiguration.BaseUrl.TrimEnd('/');

    /// <summary>
    /// リクエストに Authorization ヘッダー（Bearer トークン）を付与する。
    /// credentials 情報がある場合のみ付与する。
    /// </summary>
    public static void ApplyAuth(HttpRequestMessage request, ICredentialProvider credentials)
    {
        // The header is set only when credentials exist and the token is non-empty; otherwise the
        // request goes out without one.
        if (!credentials.HasCredentials) return;

        if (!string.IsNullOrEmpty(credentials.CurrentToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.CurrentToken);
        }
    }

    /// <summary>
    /// Auth付きのGETリクエストを生成する。キャッシュバスター付き。
    /// </summary>
    public static HttpRequestMessage CreateGet(string path, ICredentialProvider credentials,
        Dictionary<string, string>? query = null)
    {
        var queryParts = new List<string>();

        if (credentials.CurrentUserId != null)
        {
            // The user id is inserted as is, without escaping.
            queryParts.Add($"user_id={credentials.CurrentUserId}");
        }

        if (query != null)
        {
            // Only the values are escaped; keys are used as given.
            queryParts.AddRange(query.Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}"));
        }

        // キャッシュバスター（常時）
        queryParts.Add($"_t={DateTime.UtcNow.Ticks}");

        var url = queryParts.Count > 0
            ? $"{ApiBaseUrl}/{path.TrimStart('/')}?{string.Join("&", queryParts)}"
            : $"{ApiBaseUrl}/{path.TrimStart('/')}";

        var req = new HttpRequestMessage(HttpMethod.Get, url);
        ApplyAuth(req, credentials);
        return req;
    }
}
