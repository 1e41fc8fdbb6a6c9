/*
 * Request and result shapes for three cloud endpoints: staging receipt bytes, approving an agent
 * draft, and committing it. Every request carries TenantId, LedgerId and IdempotencyKey, and every
 * result reports Success with ErrorCode and Error. The field names line up across steps: the
 * staged receipt id and verified hash from staging, and the approval record id from approving,
 * have matching fields on the commit request.
 */
namespace AccountingSaaS.UI.Services.Agent.Loop;

// ----- /receipts/stage -----

public sealed class CloudStageRequest
{
    /// <summary>
    /// String fields default to empty rather than null, so an unset value is sent as "" and not
    /// omitted.
    /// </summary>
    public string TenantId { get; set; } = "";
    public string LedgerId { get; set; } = "";
    public string IdempotencyKey { get; set; } = "";
    /// <summary>
    /// The hash the caller expects for Content, which the server can check against the uploaded
    /// bytes.
    /// </summary>
    public string ExpectedContentHash { get; set; } = "";
    public byte[] Content { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Used as the upload file name when the caller does not set one.
    /// </summary>
    public string Filename { get; set; } = "receipt.bin";
}

public sealed class CloudStageResult
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Null unless staging succeeded; this id and VerifiedHash are what the commit request's staged
    /// receipt fields take.
    /// </summary>
    public string? StagedReceiptId { get; set; }
    public string? VerifiedHash { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

// ----- /agent-drafts/{draft_id}/approve -----

public sealed class CloudApproveRequest
{
    public string TenantId { get; set; } = "";
    public string LedgerId { get; set; } = "";
    public string IdempotencyKey { get; set; } = "";
    public string DraftId { get; set; } = "";
    /// <summary>
    /// ExpectedDraftVersion and the expected hashes tie the approval to the exact draft state the
    /// user saw.
    /// </summary>
    public int ExpectedDraftVersion { get; set; }
    public string ExpectedDraftContentHash { get; set; } = "";
    public string ExpectedSourceSnapshotHash { get; set; } = "";
    public string DisplayedWalkthroughHash { get; set; } = "";
    public DraftContentInput DraftContent { get; set; } = new();
    public WalkthroughInput Walkthrough { get; set; } = new();
}

public sealed class CloudApproveResult
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// This id is the value later placed in CloudCommitRequest.ApprovalRecordId.
    /// </summary>
    public string? ApprovalRecordId { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
}

// ----- /commit -----

public sealed class CloudCommitRequest
{
    public string TenantId { get; set; } = "";
    public string LedgerId { get; set; } = "";
    public string IdempotencyKey { get; set; } = "";
    public string CanonicalRequestHash { get; set; } = "";
    public string CommitIntentHash { get; set; } = "";
    /// <summary>
    /// Default contract identifier sent unless the caller overrides it.
    /// </summary>
    public string CommitContractVersion { get; set; } = "ledger-loop-commit/3.1.1";
    public string DraftId { get; set; } = "";
    public int ExpectedDraftVersion { get; set; }
    public string ExpectedDraftContentHash { get; set; } = "";
    public string ExpectedSourceSnapshotHash { get; set; } = "";
    public string DisplayedWalkthroughHash { get; set; } = "";
    public DraftContentInput DraftContent { get; set; } = new();
    public string ApprovalRecordId { get; set; } = "";
    /// <summary>
    /// Defaults to "staged", pairing with StagedReceiptId and StagedReceiptVerifiedHash; the Final
    /// fields cover the other reference form.
    /// </summary>
    public string ReceiptRefType { get; set; } = "staged";
    public string? StagedReceiptId { get; set; }
    public string? StagedReceiptVerifiedHash { get; set; }
    public string? FinalReceiptId { get; set; }
    public string? FinalExpectedContentHash { get; set; }
    public DuplicateOverrideInput? DuplicateOverride { get; set; }
    /// <summary>
    /// Defaults to "none", the value that goes with a null DuplicateOverride.
    /// </summary>
    public string DuplicateOverrideBinding { get; set; } = "none";
    /// <summary>テスト用: commit 成功後に応答喪失（unknown_or_lost）を模擬</summary>
    public bool SimulateUnknownAfterSuccess { get; set; }
}

public sealed class CloudCommitResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Status is a free string, distinct from Success, so a caller can tell apart outcomes that
    /// Success alone does not.
    /// </summary>
    public string Status { get; set; } = "";
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Retryable tells the caller whether resending with the same idempotency key is meaningful
    /// after a failure.
    /// </summary>
    public bool Retryable { get; set; }
    public string? TransactionId { get; set; }
    public string? FinalReceiptId { get; set; }
    public string? LinkId { get; set; }
    public string? AccountingAuditEventId { get; set; }
    public DateTime? CommittedAt { get; set; }
    public string? CanonicalRequestHash { get; set; }
    public string? IdempotencyKey { get; set; }
}
