using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>
/// Ledger Loop の f2 確定プロファイル（Security-focused Canonical JSON Profile f2, LLOOP-001 4.8）
/// に従うクライアント側（HTTP ボディ作成側）の JSON 直列化ヘルパー。
/// </summary>
public static class CanonicalJson
{
    // "sha256:" + 64 桁小文字 16 進（LLOOP f2: codes_and_hashes.content_hash.format）
    public const string HashPrefix = "sha256:";

    /// <summary>文字列の SHA-256 を <c>sha256:</c> + 小文字 hex 64 桁で返す（対象バイト列は UTF-8）。</summary>
    public static string Sha256HexPrefixed(string utf8CanonicalJson)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(utf8CanonicalJson));
        // Convert.ToHexString returns uppercase, so it is lowercased to match the prefixed
        // 64-digit lowercase format.
        return HashPrefix + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>生バイト列（画像等）の SHA-256 を <c>sha256:</c> + 小文字 hex 64 桁で返す（f2: 生バイト列はそのままハッシュ）。</summary>
    public static string Sha256OfRawBytes(ReadOnlySpan<byte> raw)
    {
        // Raw bytes are hashed as they are, with no text encoding step, unlike Sha256HexPrefixed.
        var bytes = System.Security.Cryptography.SHA256.HashData(raw);
        return HashPrefix + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>金額（円）を <c>int64_decimal</c>（小数部 0〜2 桁）として常に小数部 2 桁で直列化する。</summary>
    public static string Decimal2(decimal value)
        => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>税率（0〜100 の百分率値。例 10m＝10%）を <c>rate2_percent</c>（小数部 2 桁）で直列化する。</summary>
    public static string TaxRate(decimal value)
        => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>f2 の文字列エスケープ規則（LLOOP-001 4.8）を適用する。</summary>
    public static string Escape(string s) => JsonEncodedText.Encode(s, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();

    /// <summary>f2 の JSON 文字列として直列化する（<c>"..."</c> の外側のダブルクォートを含む）。</summary>
    public static string Str(string s) => '"' + Escape(s) + '"';

    /// <summary>
    /// JSON literals are written by hand so output never depends on culture or serializer settings.
    /// </summary>
    public static string Bool(bool v) => v ? "true" : "false";

    /// <summary>
    /// Invariant culture keeps digits and the minus sign stable across locales.
    /// </summary>
    public static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>キー順は呼び出し側で f2 の整列行で与える（null の値は省略する）。</summary>
    public static string Object(params (string Key, string? JsonValue)[] fields)
    {
        // Output has no whitespace, so the same fields in the same order always give the same
        // bytes and the same hash.
        var sb = new StringBuilder();
        sb.Append('{');
        var first = true;
        foreach (var (key, json) in fields)
        {
            // A null value drops the whole key; to emit a JSON null, pass the string "null".
            if (json == null) continue;
            if (!first) sb.Append(',');
            first = false;
            sb.Append(Str(key));
            sb.Append(':');
            // The value is appended as given, so callers must pass already-serialized JSON such as
            // the output of Str or Decimal2.
            sb.Append(json);
        }
        sb.Append('}');
        return sb.ToString();
    }
}
