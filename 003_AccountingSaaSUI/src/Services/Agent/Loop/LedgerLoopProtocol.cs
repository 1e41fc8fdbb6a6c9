using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AccountingSaaS.UI.Services.Agent.Loop;

#if LEGACY_LEDGER_LOOP_HASHES // duplicate of the LedgerLoopHashes in LedgerLoopHashes.cs that the build uses; kept out of the build
/// <summary>
/// Every hash is lowercase hex SHA-256 over UTF-8 camelCase JSON. Changing the property order or
/// naming of the inputs changes every hash and breaks matching with already stored intents.
/// </summary>
public static class LedgerLoopHashes
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Sha256Utf8Lower(string serialized)
    {
        var bytes = Encoding.UTF8.GetBytes(serialized);
        var ms = new MemoryStream(bytes);
        return ComputeSha256Stream(ms);
    }

    public static string Sha256Bytes(ReadOnlySpan<byte> data)
    {
        var array = new byte[data.Length];
        data.CopyTo(array);
        var ms = new MemoryStream(array);
        return ComputeSha256Stream(ms);
    }

    private static string ComputeSha256Stream(Stream stream)
    {
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string DraftContentHash(DraftContentInput draft) => Sha256Utf8Lower(JsonSerializer.Serialize(draft, JsonOpts));

    public static string WalkthroughHash(WalkthroughInput walkthrough) => Sha256Utf8Lower(JsonSerializer.Serialize(walkthrough, JsonOpts));

    public static string CommitIntentHash(CommitIntentHashInput input) => Sha256Utf8Lower(JsonSerializer.Serialize(input, JsonOpts));

    public static string CanonicalRequestHash(CanonicalRequestHashInput input) => Sha256Utf8Lower(JsonSerializer.Serialize(input, JsonOpts));

    public static string ReceiptBindingStaged(string stagedReceiptId, string verifiedHash) => "staged:" + stagedReceiptId + ":" + verifiedHash;

    public static string ApprovalBindingHuman(string approvalRecordId) => "human:" + approvalRecordId;

    /// <summary>
    /// Returns "none" when there is no override, otherwise "reasonHash:noteHash". A blank note
    /// leaves the part after the colon empty.
    /// </summary>
    public static string DuplicateOverrideBinding(DuplicateOverrideInput? d)
    {
        if (d == null) return "none";
        var reasonHash = Sha256Utf8Lower(d.ReasonCode?.Trim() ?? "");
        var noteHash = string.IsNullOrWhiteSpace(d.Note) ? "" : Sha256Utf8Lower(d.Note);
        return $"{reasonHash}:{noteHash}";
    }
}
#endif

public sealed class CanonicalRequestHashInput
{
    public string CommitIntentHash { get; set; } = "";
    public string ReceiptBinding { get; set; } = "";
    public string ApprovalBinding { get; set; } = "";
    public string DuplicateOverrideBinding { get; set; } = "none";
    /// <summary>
    /// This version is serialized into the canonical hash, so changing it changes every canonical
    /// request hash.
    /// </summary>
    public string CommitContractVersion { get; set; } = "ledger-loop-commit/3.1.1";
}

public sealed class DuplicateOverrideInput
{
    public string ReasonCode { get; set; } = "";
    public string? Note { get; set; }
}
