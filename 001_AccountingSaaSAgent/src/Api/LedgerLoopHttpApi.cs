/*
 * Defines the HTTP-facing request bodies for running and reconciling the ledger loop, and turns
 * loop results into JSON-ready objects. ToRunRequest converts a run request into the UI loop's
 * request, filling missing values with defaults and deriving tax when none is given.
 * LoopHttpResult.From copies a loop result into a camelCase anonymous object, while Fail builds a
 * smaller error-only shape.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using UiLoop = AccountingSaaS.UI.Services.Agent.Loop;

namespace AccountingSaaS.Agent.Api;

public sealed class LedgerLoopHttpRunRequest
{
    public string? TenantId { get; set; }
    public string? LedgerId { get; set; }
    public string? CaseId { get; set; }
    public string? DraftId { get; set; }
    public int DraftVersion { get; set; } = 1;
    public string? ApproveIdempotencyKey { get; set; }
    public string? StageIdempotencyKey { get; set; }
    public string? CommitIdempotencyKey { get; set; }

    public DateTime? Date { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public int DebitAccountId { get; set; }
    public int CreditAccountId { get; set; }
    public decimal TaxRate { get; set; } = 0.10m;
    public decimal TaxAmount { get; set; }
    public bool IsQualifiedInvoice { get; set; }
    public string? InvoiceRegistrationNumber { get; set; }

    public string? DebitAccountName { get; set; }
    public string? CreditAccountName { get; set; }
    public string? RationaleCode { get; set; }
    public string? RationaleText { get; set; }
    public string? DuplicateOverrideReasonCode { get; set; }
    public string? DuplicateOverrideNote { get; set; }
    public string? SourceSnapshotHash { get; set; }
    public string? ReceiptBase64 { get; set; }
    public string? Filename { get; set; }
    public bool SimulateUnknownAfterCommitSuccess { get; set; }
    public bool SkipLocalProjection { get; set; }

    /// <summary>
    /// Builds the draft content before the walkthrough because the walkthrough's tax display reads
    /// the tax amount computed on the draft. Both are then embedded in the returned request along
    /// with ids, idempotency keys and flags.
    /// </summary>
    public UiLoop.LedgerLoopRunRequest ToRunRequest()
    {
        var date = Date ?? DateTime.Today;
        var desc = Description ?? "";
        // A positive TaxAmount is kept as given. Otherwise tax is extracted from a tax-inclusive
        // Amount, rounded to two places: Amount 1100 at rate 0.10 gives 1100 × 0.10 / 1.10 =
        // 100.00. A zero or negative amount or rate yields 0.
        var draft = new UiLoop.DraftContentInput
        {
            Date = date,
            Description = desc,
            Amount = Amount,
            DebitAccountId = DebitAccountId,
            CreditAccountId = CreditAccountId,
            TaxRate = TaxRate,
            TaxAmount = TaxAmount > 0 ? TaxAmount : (Amount > 0 && TaxRate > 0 ? Math.Round(Amount * TaxRate / (1 + TaxRate), 2) : 0),
            IsQualifiedInvoice = IsQualifiedInvoice,
            InvoiceRegistrationNumber = InvoiceRegistrationNumber,
            LedgerId = LedgerId ?? "l_local"
        };
        // Amounts are formatted with invariant culture and two decimals, so the example above
        // gives TaxDisplay "0.10/100.00". Missing account names fall back to "debit:{id}" and
        // "credit:{id}", and RequiresUserConfirm is always true.
        var wt = new UiLoop.WalkthroughInput
        {
            SummaryLine = desc,
            DebitAccountName = DebitAccountName ?? $"debit:{DebitAccountId}",
            CreditAccountName = CreditAccountName ?? $"credit:{CreditAccountId}",
            AmountDisplay = Amount.ToString("0.00", CultureInfo.InvariantCulture),
            TaxDisplay = TaxRate.ToString("0.00", CultureInfo.InvariantCulture) + "/" + draft.TaxAmount.ToString("0.00", CultureInfo.InvariantCulture),
            RationaleCode = RationaleCode ?? "USER_SELECTED",
            RationaleText = RationaleText ?? desc,
            RiskFlags = "",
            RequiresUserConfirm = true
        };
        // A duplicate override is sent only when the reason code is non-blank; a note given
        // without a reason code is dropped.
        UiLoop.DuplicateOverrideInput? dup = null;
        if (!string.IsNullOrWhiteSpace(DuplicateOverrideReasonCode))
            dup = new UiLoop.DuplicateOverrideInput { ReasonCode = DuplicateOverrideReasonCode, Note = DuplicateOverrideNote };
        // A DraftVersion of zero or below becomes 1. Missing case and draft ids, hashes and
        // idempotency keys become empty strings, and tenant and ledger fall back to "t_local" and
        // "l_local".
        return new UiLoop.LedgerLoopRunRequest
        {
            TenantId = TenantId ?? "t_local",
            LedgerId = LedgerId ?? "l_local",
            CaseId = CaseId ?? "",
            DraftId = DraftId ?? "",
            DraftVersion = DraftVersion <= 0 ? 1 : DraftVersion,
            ApproveIdempotencyKey = ApproveIdempotencyKey ?? "",
            StageIdempotencyKey = StageIdempotencyKey ?? "",
            CommitIdempotencyKey = CommitIdempotencyKey ?? "",
            DraftContent = draft,
            Walkthrough = wt,
            SourceSnapshotHash = SourceSnapshotHash ?? "",
            Filename = Filename ?? "receipt.bin",
            SimulateUnknownAfterCommitSuccess = SimulateUnknownAfterCommitSuccess,
            SkipLocalProjection = SkipLocalProjection,
            DuplicateOverride = dup
        };
    }
}

/// <summary>
/// Reconcile request body; unlike the run request, the commit idempotency key and intent id are
/// non-nullable and default to empty strings.
/// </summary>
public sealed class LedgerLoopReconcileRequest
{
    public string? TenantId { get; set; }
    public string? LedgerId { get; set; }
    public string CommitIdempotencyKey { get; set; } = "";
    public string IntentId { get; set; } = "";
    public DateTime? Date { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public int DebitAccountId { get; set; }
    public int CreditAccountId { get; set; }
    public decimal TaxRate { get; set; } = 0.10m;
    public decimal TaxAmount { get; set; }
    public bool IsQualifiedInvoice { get; set; }
    public string? InvoiceRegistrationNumber { get; set; }
    public bool? ApplyProjection { get; set; }
    public UiLoop.DraftContentInput? DraftContent { get; set; }
}

internal static class LoopHttpResult
{
    public static object From(UiLoop.LoopOperationResult r) => new
    {
        success = r.Success,
        error = r.Error,
        errorCode = r.ErrorCode,
        retryable = r.Retryable,
        authorityCommitted = r.AuthorityCommitted,
        localProjectionOk = r.LocalProjectionOk,
        transactionId = r.TransactionId,
        localJournalId = r.LocalJournalId,
        approvalRecordId = r.ApprovalRecordId,
        stagedReceiptId = r.StagedReceiptId,
        intent = r.Intent,
        @case = r.Case,
        resultCache = r.ResultCache
    };

    /// <summary>
    /// The failure shape carries only success, errorCode and error, with none of the other result
    /// fields.
    /// </summary>
    public static object Fail(string code, string message) => new { success = false, errorCode = code, error = message };
}
