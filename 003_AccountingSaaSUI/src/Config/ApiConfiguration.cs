/*
 * Resolves the backend API base URL: a value set through SetBaseUrl wins, then the
 * TELVOTO_API_BASE_URL environment variable, then a built-in default.
 */
using System;

namespace AccountingSaaS.UI.Config;

public static class ApiConfiguration
{
    private static string? _baseUrl;

    /// <summary>
    /// バックエンドAPIのベースURL
    /// 本番（XSERVER）向け初期値
    /// 環境変数 TELVOTO_API_BASE_URL があれば優先
    /// SetBaseUrl() でランタイム書き換え可能（テスト用）
    /// </summary>
    public static string BaseUrl => _baseUrl ?? Environment.GetEnvironmentVariable("TELVOTO_API_BASE_URL") ?? "https://accounting-api.example/api";

    /// <summary>
    /// ベースURLをランタイムで設定（テスト・デバッグ用）
    /// </summary>
    public static void SetBaseUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("API base URL cannot be empty.", nameof(url));
        // Only this runtime value has trailing slashes trimmed; the environment value and the
        // default are returned as they are.
        _baseUrl = url.TrimEnd('/');
    }
}
