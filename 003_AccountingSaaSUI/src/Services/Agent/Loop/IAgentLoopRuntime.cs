/*
 * Defines the text values of five independent status fields in the agent loop: intent, processing,
 * projection, cloud authority and approval. Each group is a static class of string constants
 * rather than an enum, so code assigns and compares these exact strings.
 */
namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>
/// 処理状態の定数群。
/// DB 保存形は string のまま保つ。
/// </summary>

public static class IntentStates
{
    /// <summary>
    /// Values are lowercase snake_case text; changing one would stop it matching rows already saved
    /// with the old text.
    /// </summary>
    public const string Pending = "pending";
    public const string ReceiptStaged = "receipt_staged";
    public const string ReadyToSubmit = "ready_to_submit";
    public const string Submitted = "submitted";
    public const string ResultUnknown = "result_unknown";
    public const string Completed = "completed";
    public const string FailedFinal = "failed_final";
}

public static class ProcessingStates
{
    public const string Idle = "idle";
    public const string Claimed = "claimed";
    public const string Processing = "processing";
    public const string CommitPending = "commit_pending";
    public const string CommitUnknown = "commit_unknown";
    public const string RetryWait = "retry_wait";
    public const string Quarantined = "quarantined";
}

public static class ProjectionStatuses
{
    public const string NotApplicable = "not_applicable";
    /// <summary>
    /// The same text recurs across groups, e.g. pending here and in IntentStates, so a raw value
    /// alone does not say which field it belongs to.
    /// </summary>
    public const string Pending = "pending";
    public const string Confirmed = "confirmed";
    public const string ReconciliationRequired = "reconciliation_required";
}

public static class AuthorityStatuses
{
    public const string LocalOnly = "local_only";
    public const string CommitPending = "commit_pending";
    public const string AuthorityConfirmed = "authority_confirmed";
    public const string AuthorityRejected = "authority_rejected";
    public const string ReconciliationRequired = "reconciliation_required";
}

public static class ApprovalStatuses
{
    public const string None = "none";
    public const string ServerConfirmed = "server_confirmed";
    public const string Stale = "stale";
    public const string Revoked = "revoked";
}
