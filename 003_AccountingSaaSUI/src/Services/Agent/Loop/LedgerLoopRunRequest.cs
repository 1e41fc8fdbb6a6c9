/*
 * Carries every input for one RunHappyPathAsync call: ids, three separate idempotency keys for
 * approve, stage and commit, the draft and walkthrough, the receipt bytes and their expected hash,
 * and flags that control the commit simulation and the local projection.
 */
namespace AccountingSaaS.UI.Services.Agent.Loop;

public sealed class LedgerLoopRunRequest
{
    public string TenantId { get; set; } = "t_test";
    public string LedgerId { get; set; } = "l_test";
    public string CaseId { get; set; } = "";
    public string DraftId { get; set; } = "";
    public int DraftVersion { get; set; } = 1;
    public string IntentId { get; set; } = "";
    public string ApproveIdempotencyKey { get; set; } = "";
    public string StageIdempotencyKey { get; set; } = "";
    /// <summary>
    /// Also serves as the reconcile key and as the result cache key.
    /// </summary>
    public string CommitIdempotencyKey { get; set; } = "";
    public DraftContentInput DraftContent { get; set; } = new();
    public WalkthroughInput Walkthrough { get; set; } = new();
    /// <summary>
    /// Must equal the hash that staging computes over ReceiptBytes, or the run stops with
    /// SOURCE_HASH_MISMATCH.
    /// </summary>
    public string SourceSnapshotHash { get; set; } = "";
    public byte[] ReceiptBytes { get; set; } = Array.Empty<byte>();
    public string Filename { get; set; } = "receipt.bin";
    public DuplicateOverrideInput? DuplicateOverride { get; set; }
    /// <summary>
    /// Forwarded to the cloud commit request.
    /// </summary>
    public bool SimulateUnknownAfterCommitSuccess { get; set; }
    /// <summary>When set (authority already committed), reconcile caches but defers local journal and marks reconciliation required.</summary>
    public bool SkipLocalProjection { get; set; }
}
