using System.Text.Json.Serialization;

namespace AccountingSaaS.UI.Models;

/// <summary>
/// Answer of api/receipts/upload.php: {"success":true,"receipt":{...}} or {"success":false,"error":"..."}.
/// </summary>
public class ReceiptUploadResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("receipt")]
    public Receipt? Receipt { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

/// <summary>
/// Answer of api/receipts/list.php: {"success":true,"receipts":[...]}.
/// </summary>
public class ReceiptListResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("receipts")]
    public List<Receipt> Receipts { get; set; } = new();

    /// <summary>The raw answer or the failure text, for showing why a list failed.</summary>
    [JsonIgnore]
    public string? DebugRawJson { get; set; }
}
