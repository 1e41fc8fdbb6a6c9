// REQ: implements_contract SPEC/IMPLEMENTATION_SPEC_LEDGER_LOOP_V3.1.1.md#4.0
using System.Globalization;

namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>v3.1.1 ハッシュビルダー · READ-DRAFT4 の <c>src/loop-wiring/hashes.ts</c> MIRROR。</summary>
public static class LedgerLoopHashes
{
    /// <summary>
    /// The schema and contract strings are hashed into the objects below. Changing any of them
    /// changes every hash that embeds it, so values built with the old string fail the authority's
    /// ordinal comparisons.
    /// </summary>
    public const string DraftContentSchema = "draft-content/1";
    public const string WalkthroughSchema = "walkthrough/1";
    public const string DuplicateOverrideSchema = "duplicate-override/1";
    public const string CommitContractVersion = "ledger-loop-commit/3.1.1";
    public const string StageContractVersion = "receipt-stage/1";
    public const string ApproveContractVersion = "approve-draft/1";
    /// <summary>
    /// Used as the default OperationType for commit intents and as the operation name in commit
    /// slot keys.
    /// </summary>
    public const string OperationCommitPosting = "commit_posting";

    /// <summary>
    /// Trims, then applies Unicode NFC, so precomposed and decomposed forms of the same accented
    /// text hash identically. A null argument throws.
    /// </summary>
    public static string NormalizeDescription(string description) =>
        description.Trim().Normalize(System.Text.NormalizationForm.FormC);

    /// <summary>§4.0.2 表1 · draftContentHash</summary>
    public static string DraftContentHash(DraftContentInput d)
    {
        // Null, empty or whitespace-only numbers become null instead of a string, so all three
        // hash the same. Other numbers are trimmed first.
        var invoice = string.IsNullOrWhiteSpace(d.InvoiceRegistrationNumber)
            ? null
            : CanonicalJson.Str(d.InvoiceRegistrationNumber.Trim());
        // The date is formatted as yyyy-MM-dd with the invariant culture, so the time of day and
        // the thread culture do not affect the hash. Amounts and tax rate are passed as strings
        // produced by CanonicalJson helpers, and an empty currency is hashed as "JPY".
        var obj = CanonicalJson.Object(
            ("schemaVersion", CanonicalJson.Str(DraftContentSchema)),
            ("date", CanonicalJson.Str(d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))),
            ("description", CanonicalJson.Str(NormalizeDescription(d.Description))),
            ("amount", CanonicalJson.Str(CanonicalJson.Decimal2(d.Amount))),
            ("debitAccountId", CanonicalJson.Int(d.DebitAccountId)),
            ("creditAccountId", CanonicalJson.Int(d.CreditAccountId)),
            ("taxRate", CanonicalJson.Str(CanonicalJson.TaxRate(d.TaxRate))),
            ("taxAmount", CanonicalJson.Str(CanonicalJson.Decimal2(d.TaxAmount))),
            ("isQualifiedInvoice", CanonicalJson.Bool(d.IsQualifiedInvoice)),
            ("invoiceRegistrationNumber", invoice),
            ("currency", CanonicalJson.Str(string.IsNullOrEmpty(d.Currency) ? "JPY" : d.Currency)),
            ("ledgerId", CanonicalJson.Str(d.LedgerId)));
        return CanonicalJson.Sha256HexPrefixed(obj);
    }

    /// <summary>§4.0.3 表2 · walkthroughHash</summary>
    public static string WalkthroughHash(WalkthroughInput w)
    {
        // Embeds the draft and source snapshot hashes, so any change to the draft changes this
        // hash too. Only the name, summary and rationale text are normalized; display strings and
        // the rationale code are hashed exactly as given.
        var obj = CanonicalJson.Object(
            ("schemaVersion", CanonicalJson.Str(WalkthroughSchema)),
            ("draftContentHash", CanonicalJson.Str(w.DraftContentHash)),
            ("sourceSnapshotHash", CanonicalJson.Str(w.SourceSnapshotHash)),
            ("summaryLine", CanonicalJson.Str(NormalizeDescription(w.SummaryLine))),
            ("debitAccountName", CanonicalJson.Str(NormalizeDescription(w.DebitAccountName))),
            ("creditAccountName", CanonicalJson.Str(NormalizeDescription(w.CreditAccountName))),
            ("amountDisplay", CanonicalJson.Str(w.AmountDisplay)),
            ("taxDisplay", CanonicalJson.Str(w.TaxDisplay)),
            ("rationaleCode", CanonicalJson.Str(w.RationaleCode)),
            ("rationaleText", CanonicalJson.Str(NormalizeDescription(w.RationaleText))),
            ("riskFlags", CanonicalJson.Str(w.RiskFlags ?? "")),
            ("requiresUserConfirm", CanonicalJson.Bool(w.RequiresUserConfirm)));
        return CanonicalJson.Sha256HexPrefixed(obj);
    }

    /// <summary>§4.0.4 表3 · commitIntentHash</summary>
    public static string CommitIntentHash(CommitIntentHashInput i)
    {
        // Binds tenant, ledger, draft identity and version, the three pinned hashes, and the
        // contract version into one value. Changing any field changes the result.
        var obj = CanonicalJson.Object(
            ("tenantId", CanonicalJson.Str(i.TenantId)),
            ("ledgerId", CanonicalJson.Str(i.LedgerId)),
            ("operationType", CanonicalJson.Str(i.OperationType)),
            ("draftId", CanonicalJson.Str(i.DraftId)),
            ("draftVersion", CanonicalJson.Int(i.DraftVersion)),
            ("draftContentHash", CanonicalJson.Str(i.DraftContentHash)),
            ("sourceSnapshotHash", CanonicalJson.Str(i.SourceSnapshotHash)),
            ("displayedWalkthroughHash", CanonicalJson.Str(i.DisplayedWalkthroughHash)),
            ("contractVersion", CanonicalJson.Str(i.ContractVersion)));
        return CanonicalJson.Sha256HexPrefixed(obj);
    }

    /// <summary>§4.2 表4 · duplicateOverrideBinding · 未指定 "none"</summary>
    public static string DuplicateOverrideBinding(DuplicateOverrideInput? overrideInput)
    {
        // An absent override, or one with a blank reason code, yields the literal "none" rather
        // than a hash. The note is then ignored.
        if (overrideInput == null || string.IsNullOrWhiteSpace(overrideInput.ReasonCode))
            return "none";
        // The reason code is only trimmed, while the note is trimmed and NFC-normalized. A null
        // note hashes the same as an empty one.
        var obj = CanonicalJson.Object(
            ("schemaVersion", CanonicalJson.Str(DuplicateOverrideSchema)),
            ("reasonCode", CanonicalJson.Str(overrideInput.ReasonCode.Trim())),
            ("note", CanonicalJson.Str(NormalizeDescription(overrideInput.Note ?? ""))));
        return CanonicalJson.Sha256HexPrefixed(obj);
    }

    /// <summary>staged:&lt;id&gt;:&lt;hash&gt; (§4.3 Phase A)</summary>
    public static string ReceiptBindingStaged(string stagedReceiptId, string verifiedHash) =>
        $"staged:{stagedReceiptId}:{verifiedHash}";

    /// <summary>final:&lt;id&gt;:&lt;hash&gt; (§4.3 Phase B)</summary>
    public static string ReceiptBindingFinal(string finalReceiptId, string expectedContentHash) =>
        $"final:{finalReceiptId}:{expectedContentHash}";

    /// <summary>
    /// The "human:" and "policy:" prefixes keep a human approval and a policy decision that share
    /// an id from producing the same binding.
    /// </summary>
    public static string ApprovalBindingHuman(string approvalRecordId) =>
        $"human:{approvalRecordId}";

    public static string ApprovalBindingPolicy(string policyDecisionId) =>
        $"policy:{policyDecisionId}";

    /// <summary>§4.2 表5 · canonicalRequestHash</summary>
    public static string CanonicalRequestHash(CanonicalRequestHashInput input)
    {
        // Combines five already-derived values. For example, receipt binding "staged:sr_1:h1" and
        // approval binding "human:ap_1" are hashed as plain strings here, with no re-parsing.
        var obj = CanonicalJson.Object(
            ("commitIntentHash", CanonicalJson.Str(input.CommitIntentHash)),
            ("receiptBinding", CanonicalJson.Str(input.ReceiptBinding)),
            ("approvalBinding", CanonicalJson.Str(input.ApprovalBinding)),
            ("duplicateOverrideBinding", CanonicalJson.Str(input.DuplicateOverrideBinding)),
            ("commitContractVersion", CanonicalJson.Str(input.CommitContractVersion)));
        return CanonicalJson.Sha256HexPrefixed(obj);
    }

    /// <summary>Phase A request identity (bytes are not in canonical JSON).</summary>
    public static string StageRequestHash(string ledgerId, string expectedContentHash)
    {
        // The tenant and the bytes are not included. The authority scopes slots by tenant through
        // the key and checks the bytes separately.
        var obj = CanonicalJson.Object(
            ("ledgerId", CanonicalJson.Str(ledgerId)),
            ("expectedContentHash", CanonicalJson.Str(expectedContentHash)),
            ("stageContractVersion", CanonicalJson.Str(StageContractVersion)));
        return CanonicalJson.Sha256HexPrefixed(obj);
    }

    public static string ApproveRequestHash(
        string ledgerId,
        string draftId,
        int expectedDraftVersion,
        string expectedDraftContentHash,
        string expectedSourceSnapshotHash,
        string displayedWalkthroughHash)
    {
        // The approval contract version is included, so identical pins under a different approve
        // contract produce a different idempotency identity.
        var obj = CanonicalJson.Object(
            ("ledgerId", CanonicalJson.Str(ledgerId)),
            ("draftId", CanonicalJson.Str(draftId)),
            ("expectedDraftVersion", CanonicalJson.Int(expectedDraftVersion)),
            ("expectedDraftContentHash", CanonicalJson.Str(expectedDraftContentHash)),
            ("expectedSourceSnapshotHash", CanonicalJson.Str(expectedSourceSnapshotHash)),
            ("displayedWalkthroughHash", CanonicalJson.Str(displayedWalkthroughHash)),
            ("approvalContractVersion", CanonicalJson.Str(ApproveContractVersion)));
        return CanonicalJson.Sha256HexPrefixed(obj);
    }
}

/// <summary>
/// Raw draft fields hashed by DraftContentHash. The default values here become part of the hash
/// when a caller leaves them unset.
/// </summary>
public sealed class DraftContentInput
{
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public int DebitAccountId { get; set; }
    public int CreditAccountId { get; set; }
    public decimal TaxRate { get; set; } = 0.10m;
    public decimal TaxAmount { get; set; }
    public bool IsQualifiedInvoice { get; set; }
    public string? InvoiceRegistrationNumber { get; set; }
    public string Currency { get; set; } = "JPY";
    public string LedgerId { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>
/// Walkthrough fields as displayed to the user. RequiresUserConfirm defaults to true, and that
/// value is hashed.
/// </summary>
public sealed class WalkthroughInput
{
    public string DraftContentHash { get; set; } = "";
    public string SourceSnapshotHash { get; set; } = "";
    public string SummaryLine { get; set; } = "";
    public string DebitAccountName { get; set; } = "";
    public string CreditAccountName { get; set; } = "";
    public string AmountDisplay { get; set; } = "";
    public string TaxDisplay { get; set; } = "";
    public string RationaleCode { get; set; } = "";
    public string RationaleText { get; set; } = "";
    public string RiskFlags { get; set; } = "";
    public bool RequiresUserConfirm { get; set; } = true;
}

/// <summary>
/// Defaults pin the operation to commit_posting and the contract to the current commit version, so
/// callers normally set only the identity and hash fields.
/// </summary>
public sealed class CommitIntentHashInput
{
    public string TenantId { get; set; } = "";
    public string LedgerId { get; set; } = "";
    public string OperationType { get; set; } = LedgerLoopHashes.OperationCommitPosting;
    public string DraftId { get; set; } = "";
    public int DraftVersion { get; set; }
    public string DraftContentHash { get; set; } = "";
    public string SourceSnapshotHash { get; set; } = "";
    public string DisplayedWalkthroughHash { get; set; } = "";
    public string ContractVersion { get; set; } = LedgerLoopHashes.CommitContractVersion;
}
