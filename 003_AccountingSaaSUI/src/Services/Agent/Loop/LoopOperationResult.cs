/*
 * Carries the outcome of one orchestrator call back to the caller. AuthorityCommitted and
 * LocalProjectionOk show how far the work got, so a failure after the authority committed can be
 * told apart from one before. Fail creates a bare error result, and With attaches records to it.
 */
namespace AccountingSaaS.UI.Services.Agent.Loop;

public sealed class LoopOperationResult
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
    public bool Retryable { get; set; }
    public CommitIntentRecord? Intent { get; set; }
    public LoopCaseRecord? Case { get; set; }
    public CommitResultCacheRecord? ResultCache { get; set; }
    public string? ApprovalRecordId { get; set; }
    public string? StagedReceiptId { get; set; }
    public string? TransactionId { get; set; }
    public string? LocalJournalId { get; set; }
    public bool AuthorityCommitted { get; set; }
    public bool LocalProjectionOk { get; set; }

    /// <summary>
    /// Retryable defaults to false, so callers must opt in when a later retry can succeed.
    /// </summary>
    public static LoopOperationResult Fail(string code, string message, bool retryable = false) =>
        new() { Success = false, ErrorCode = code, Error = message, Retryable = retryable };

    public static LoopOperationResult Ok() => new() { Success = true };

    /// <summary>
    /// Only non-null arguments overwrite properties. The same instance is returned, so it can be
    /// chained after Fail.
    /// </summary>
    public LoopOperationResult With(CommitIntentRecord? intent = null, LoopCaseRecord? caseRec = null, CommitResultCacheRecord? cache = null,
        string? approvalRecordId = null, string? stagedReceiptId = null, string? transactionId = null)
    {
        if (intent != null) Intent = intent;
        if (caseRec != null) Case = caseRec;
        if (cache != null) ResultCache = cache;
        if (approvalRecordId != null) ApprovalRecordId = approvalRecordId;
        if (stagedReceiptId != null) StagedReceiptId = stagedReceiptId;
        if (transactionId != null) TransactionId = transactionId;
        return this;
    }
}
