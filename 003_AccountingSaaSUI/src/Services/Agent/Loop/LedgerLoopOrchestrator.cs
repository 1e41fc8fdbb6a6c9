/*
 * Drives one accounting draft through the cloud authority in three calls (approve, stage the
 * receipt bytes, commit the posting) and records the case, the commit intent and the commit result
 * cache in the store after each step, so a later call can pick up from the saved state. A commit
 * whose outcome is unknown goes to ReconcileAsync. ReconcileAsync first reads the local result
 * cache and asks the cloud only when that cache holds no success. Once the authority has
 * committed, ApplyAuthoritySuccessAsync writes the result cache and then ensures a local journal
 * entry through ILoopJournalPoster. If no poster is supplied, the cloud transaction id is used as
 * the journal id. Only after that is the projection applied. LoopJournalPoster, in the same file,
 * turns a draft into a Transaction through a scoped TransactionCommandService.
 */
using AccountingSaaS.UI.Data;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>
/// Holds no state of its own besides the three dependencies, so any instance built over the same
/// store can reconcile an intent that another instance started.
/// </summary>
public sealed class LedgerLoopOrchestrator
{
    private readonly LoopStore _store;
    private readonly ICloudAuthorityClient _cloud;
    /// <summary>
    /// Optional. When it is null, EnsureLocalJournalAsync posts nothing and records the cloud
    /// transaction id as the local journal id.
    /// </summary>
    private readonly ILoopJournalPoster? _journal;

    public LedgerLoopOrchestrator(LoopStore store, ICloudAuthorityClient cloud, ILoopJournalPoster? journal = null)
    {
        _store = store;
        _cloud = cloud;
        _journal = journal;
    }

    public LoopStore Store => _store;

    /// <summary>
    /// The "N" GUID format is 32 hex digits with no hyphens, so NewPrefixedId("intent_") gives
    /// "intent_" followed by 32 characters. The mock cloud uses the same helper for its approval,
    /// staged, txn, rcpt, link and aud ids.
    /// </summary>
    public static string NewPrefixedId(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Returns the stored case if there is one; otherwise it saves a new record that has only
    /// CaseId set, so all other fields keep the LoopCaseRecord defaults. A repeated call with the
    /// same id returns the stored record and creates no second one.
    /// </summary>
    public LoopCaseRecord EnsureCase(string caseId)
    {
        var c = _store.GetCase(caseId);
        if (c != null) return c;
        c = new LoopCaseRecord { CaseId = caseId };
        _store.SaveCase(c);
        return c;
    }

    /// <summary>
    /// Every state change is saved before the next cloud call, so if the process stops partway, the
    /// store shows the last step that was reached. The commit idempotency key from the request is
    /// also the key that ReconcileAsync and the result cache use later.
    /// </summary>
    public async Task<LoopOperationResult> RunHappyPathAsync(LedgerLoopRunRequest req, CancellationToken ct = default)
    {
        // These status fields are overwritten even when the case already exists, so a rerun on an
        // old case starts again from drafted.
        var caseRec = EnsureCase(req.CaseId);
        caseRec.BusinessState = "drafted";
        caseRec.ProcessingState = "commit_pending";
        caseRec.AuthorityStatus = "local_only";
        caseRec.ApprovalStatus = "none";
        caseRec.ProjectionStatus = "pending";
        _store.SaveCase(caseRec);

        // The draft hash and the snapshot hash are written into req.Walkthrough before the
        // walkthrough hash is taken, so wtHash covers both. The mock's ApproveAsync hashes the
        // Walkthrough it receives again, and the two values must match.
        var draftHash = LedgerLoopHashes.DraftContentHash(req.DraftContent);
        req.Walkthrough.DraftContentHash = draftHash;
        req.Walkthrough.SourceSnapshotHash = req.SourceSnapshotHash;
        var wtHash = LedgerLoopHashes.WalkthroughHash(req.Walkthrough);

        var approve = await _cloud.ApproveAsync(new CloudApproveRequest
        {
            TenantId = req.TenantId,
            LedgerId = req.LedgerId,
            IdempotencyKey = req.ApproveIdempotencyKey,
            DraftId = req.DraftId,
            ExpectedDraftVersion = req.DraftVersion,
            ExpectedDraftContentHash = draftHash,
            ExpectedSourceSnapshotHash = req.SourceSnapshotHash,
            DisplayedWalkthroughHash = wtHash,
            DraftContent = req.DraftContent,
            Walkthrough = req.Walkthrough
        }, ct);

        // An empty ApprovalRecordId counts as a failure even when Success is true. No intent
        // exists yet, so only the case records the error.
        if (!approve.Success || string.IsNullOrEmpty(approve.ApprovalRecordId))
        {
            caseRec.LastErrorCode = approve.ErrorCode;
            caseRec.BusinessState = "awaiting_user";
            _store.SaveCase(caseRec);
            return LoopOperationResult.Fail(approve.ErrorCode ?? "APPROVE_FAILED", approve.Error ?? "Approve failed.", retryable: false);
        }

        caseRec.ApprovalStatus = "server_confirmed";
        caseRec.BusinessState = "approved";
        caseRec.ApprovalRecordId = approve.ApprovalRecordId;
        _store.SaveCase(caseRec);

        // This hash ties the intent to tenant, ledger, draft id and version, and to the three
        // content hashes. It is later folded into the canonical request hash.
        var intentHash = LedgerLoopHashes.CommitIntentHash(new CommitIntentHashInput
        {
            TenantId = req.TenantId,
            LedgerId = req.LedgerId,
            DraftId = req.DraftId,
            DraftVersion = req.DraftVersion,
            DraftContentHash = draftHash,
            SourceSnapshotHash = req.SourceSnapshotHash,
            DisplayedWalkthroughHash = wtHash
        });

        // The draft is stored as JSON with DraftJsonOpts, so TryDeserializeDraft can rebuild it if
        // ReconcileAsync is called without a draft.
        var intent = new CommitIntentRecord
        {
            IntentId = string.IsNullOrWhiteSpace(req.IntentId) ? NewPrefixedId("intent_") : req.IntentId,
            TenantId = req.TenantId,
            LedgerId = req.LedgerId,
            CaseId = req.CaseId,
            DraftId = req.DraftId,
            IdempotencyKey = req.CommitIdempotencyKey,
            CommitIntentHash = intentHash,
            DraftVersion = req.DraftVersion,
            DraftContentHash = draftHash,
            SourceSnapshotHash = req.SourceSnapshotHash,
            DisplayedWalkthroughHash = wtHash,
            DraftContentJson = JsonSerializer.Serialize(req.DraftContent, DraftJsonOpts),
            ApprovalRecordId = approve.ApprovalRecordId,
            State = "pending",
            DuplicateOverrideBinding = LedgerLoopHashes.DuplicateOverrideBinding(req.DuplicateOverride)
        };
        // The intent is saved as pending before the receipt is staged, so a staging failure is
        // recorded against it.
        _store.SaveIntent(intent);

        // ExpectedContentHash is the source snapshot hash, so the snapshot hash must be the hash
        // of ReceiptBytes. The mock compares it with Sha256Bytes of the content and rejects the
        // request otherwise.
        var stage = await _cloud.StageAsync(new CloudStageRequest
        {
            TenantId = req.TenantId,
            LedgerId = req.LedgerId,
            IdempotencyKey = req.StageIdempotencyKey,
            ExpectedContentHash = req.SourceSnapshotHash,
            Content = req.ReceiptBytes,
            Filename = req.Filename
        }, ct);

        // A staged response with no id or no verified hash is treated the same as an explicit
        // failure.
        if (!stage.Success || stage.StagedReceiptId == null || stage.VerifiedHash == null)
        {
            intent.LastErrorCode = stage.ErrorCode;
            intent.State = "failed_final";
            _store.SaveIntent(intent);
            return LoopOperationResult.Fail(stage.ErrorCode ?? "STAGE_FAILED", stage.Error ?? "Stage failed.", retryable: false)
                .With(intent, caseRec, approvalRecordId: approve.ApprovalRecordId);
        }

        // The comparison is ordinal, so hex strings that differ only in letter case do not match.
        if (!string.Equals(stage.VerifiedHash, req.SourceSnapshotHash, StringComparison.Ordinal))
            return LoopOperationResult.Fail("SOURCE_HASH_MISMATCH", "Stage verified hash != source snapshot.", retryable: false);

        intent.StagedReceiptId = stage.StagedReceiptId;
        intent.StagedReceiptVerifiedHash = stage.VerifiedHash;
        intent.ReceiptRefType = "staged";
        intent.State = "receipt_staged";
        _store.SaveIntent(intent);

        // The canonical hash binds the intent hash to this staged receipt, this approval and the
        // duplicate override binding. The cloud stores it per commit idempotency key and refuses a
        // later commit with the same key but a different canonical hash.
        var receiptBinding = LedgerLoopHashes.ReceiptBindingStaged(stage.StagedReceiptId, stage.VerifiedHash);
        var approvalBinding = LedgerLoopHashes.ApprovalBindingHuman(approve.ApprovalRecordId);
        var canonical = LedgerLoopHashes.CanonicalRequestHash(new CanonicalRequestHashInput
        {
            CommitIntentHash = intentHash,
            ReceiptBinding = receiptBinding,
            ApprovalBinding = approvalBinding,
            DuplicateOverrideBinding = intent.DuplicateOverrideBinding
        });
        intent.CanonicalRequestHash = canonical;
        intent.State = "ready_to_submit";
        _store.SaveIntent(intent);

        // AttemptCount is incremented and saved before the commit call, so an attempt still counts
        // if the call never returns.
        intent.State = "submitted";
        intent.AttemptCount++;
        _store.SaveIntent(intent);
        caseRec.AuthorityStatus = "commit_pending";
        _store.SaveCase(caseRec);

        var commit = await _cloud.CommitPostingAsync(new CloudCommitRequest
        {
            TenantId = req.TenantId,
            LedgerId = req.LedgerId,
            IdempotencyKey = req.CommitIdempotencyKey,
            CanonicalRequestHash = canonical,
            CommitIntentHash = intentHash,
            DraftId = req.DraftId,
            ExpectedDraftVersion = req.DraftVersion,
            ExpectedDraftContentHash = draftHash,
            ExpectedSourceSnapshotHash = req.SourceSnapshotHash,
            DisplayedWalkthroughHash = wtHash,
            DraftContent = req.DraftContent,
            ApprovalRecordId = approve.ApprovalRecordId,
            ReceiptRefType = "staged",
            StagedReceiptId = stage.StagedReceiptId,
            StagedReceiptVerifiedHash = stage.VerifiedHash,
            DuplicateOverrideBinding = intent.DuplicateOverrideBinding,
            DuplicateOverride = req.DuplicateOverride,
            SimulateUnknownAfterSuccess = req.SimulateUnknownAfterCommitSuccess
        }, ct);

        // A "not_found" status or a COMMIT_RESULT_UNKNOWN error means the authority may already
        // have committed. The code therefore reconciles right away with the same key instead of
        // reporting a failure. The mock returns this error for SimulateUnknownAfterCommitSuccess
        // after it has already stored the success.
        if (commit.Status == "not_found" || commit.ErrorCode == "COMMIT_RESULT_UNKNOWN")
        {
            intent.State = "result_unknown";
            _store.SaveIntent(intent);
            caseRec.AuthorityStatus = "reconciliation_required";
            caseRec.ProjectionStatus = "reconciliation_required";
            caseRec.ProcessingState = "commit_unknown";
            caseRec.NextAction = "get_commit_result";
            caseRec.NextActor = "system";
            _store.SaveCase(caseRec);
            return await ReconcileAsync(req.TenantId, req.LedgerId, req.CommitIdempotencyKey, intent.IntentId, applyProjection: !req.SkipLocalProjection, req.DraftContent, ct);
        }

        // Only failed_final changes the intent and the case. Any other unsuccessful status returns
        // commit.Retryable and leaves the intent in "submitted".
        if (!commit.Success || commit.Status != "succeeded")
        {
            if (commit.Status == "failed_final")
            {
                intent.State = "failed_final";
                intent.LastErrorCode = commit.ErrorCode;
                _store.SaveIntent(intent);
                caseRec.AuthorityStatus = "authority_rejected";
                caseRec.LastErrorCode = commit.ErrorCode;
                caseRec.BusinessState = "awaiting_user";
                _store.SaveCase(caseRec);
            }
            return LoopOperationResult.Fail(commit.ErrorCode ?? "COMMIT_FAILED", commit.Error ?? "Commit failed.", retryable: commit.Retryable)
                .With(intent, caseRec);
        }

        return await ApplyAuthoritySuccessAsync(intent, caseRec, commit, req.DraftContent, req.SkipLocalProjection, ct);
    }

    /// <summary>
    /// Refuses to run unless the intent is stored and its idempotency key equals
    /// commitIdempotencyKey. It checks the local cache first, so no cloud call is needed when the
    /// success is already recorded.
    /// </summary>
    public async Task<LoopOperationResult> ReconcileAsync(string tenantId, string ledgerId, string commitIdempotencyKey, string intentId,
        bool applyProjection = true, DraftContentInput? draft = null, CancellationToken ct = default)
    {
        var intent = _store.GetIntent(intentId);
        if (intent == null) return LoopOperationResult.Fail("INTENT_NOT_FOUND", "CommitIntent not found.", false);
        if (intent.IdempotencyKey != commitIdempotencyKey)
            return LoopOperationResult.Fail("IDEM_KEY_MISMATCH", "Reconcile key must match intent.", false);

        var cached = _store.GetResultCache(commitIdempotencyKey);
        // A cached status of succeeded with a transaction id means the authority has committed,
        // and only the local steps can still be missing.
        if (cached is { Status: "succeeded", TransactionId: not null })
        {
            var caseRec = EnsureCase(intent.CaseId);
            draft ??= TryDeserializeDraft(intent.DraftContentJson);

            // The journal and the projection are both already done, so the stored records are
            // returned unchanged; repeated reconciles are no-ops.
            if (cached.ProjectionApplied && !string.IsNullOrEmpty(cached.LocalJournalId))
            {
                return new LoopOperationResult
                {
                    Success = true,
                    AuthorityCommitted = true,
                    LocalProjectionOk = true,
                    Intent = _store.GetIntent(intentId),
                    Case = _store.GetCase(intent.CaseId),
                    ResultCache = cached,
                    TransactionId = cached.TransactionId,
                    LocalJournalId = cached.LocalJournalId
                };
            }

            // The authority is confirmed, but the projection stays marked reconciliation_required
            // for a later call that has applyProjection set.
            if (!applyProjection)
            {
                caseRec.AuthorityStatus = "authority_confirmed";
                caseRec.ProjectionStatus = "reconciliation_required";
                caseRec.CloudTransactionId = cached.TransactionId;
                _store.SaveCase(caseRec);
                return new LoopOperationResult
                {
                    Success = true,
                    AuthorityCommitted = true,
                    LocalProjectionOk = false,
                    Intent = intent,
                    Case = caseRec,
                    ResultCache = cached,
                    TransactionId = cached.TransactionId,
                    LocalJournalId = cached.LocalJournalId
                };
            }

            // A journal failure returns Retryable true with AuthorityCommitted true: the commit
            // must not be sent again; the caller should run reconcile again, for example with a
            // draft.
            if (!await EnsureLocalJournalAsync(cached, intent, draft, ct).ConfigureAwait(false))
            {
                _store.MarkReconciliationRequired(intent, caseRec, cached, cached.ErrorCode ?? "JOURNAL_POST_FAILED");
                return new LoopOperationResult
                {
                    Success = false,
                    ErrorCode = cached.ErrorCode ?? "JOURNAL_POST_FAILED",
                    Error = cached.ErrorMessage ?? "Local journal required before projection.",
                    Retryable = true,
                    AuthorityCommitted = true,
                    LocalProjectionOk = false,
                    Intent = _store.GetIntent(intentId),
                    Case = _store.GetCase(intent.CaseId),
                    ResultCache = _store.GetResultCache(commitIdempotencyKey),
                    TransactionId = cached.TransactionId,
                    LocalJournalId = cached.LocalJournalId
                };
            }

            _store.ApplySuccessfulProjection(cached, intent, caseRec);
            return new LoopOperationResult
            {
                Success = true,
                AuthorityCommitted = true,
                LocalProjectionOk = true,
                Intent = _store.GetIntent(intentId),
                Case = _store.GetCase(intent.CaseId),
                ResultCache = _store.GetResultCache(commitIdempotencyKey),
                TransactionId = cached.TransactionId,
                LocalJournalId = cached.LocalJournalId
            };
        }

        // The cache holds no success, so the cloud is asked for the outcome of the commit key.
        var commitResult = await _cloud.GetCommitResultAsync(tenantId, ledgerId, commitIdempotencyKey, ct);
        if (commitResult.Status == "succeeded" && commitResult.Success)
        {
            var caseRec = EnsureCase(intent.CaseId);
            return await ApplyAuthoritySuccessAsync(intent, caseRec, commitResult, draft, skipProjection: !applyProjection, ct);
        }

        // Only the intent is marked failed_final here; the case keeps its current status.
        if (commitResult.Status == "failed_final")
        {
            intent.State = "failed_final";
            intent.LastErrorCode = commitResult.ErrorCode;
            _store.SaveIntent(intent);
            return LoopOperationResult.Fail(commitResult.ErrorCode ?? "COMMIT_FAILED_FINAL", commitResult.Error ?? "failed_final", false)
                .With(intent);
        }

        // Any other answer, such as not_found or pending, leaves the outcome open and is reported
        // as retryable.
        intent.State = "result_unknown";
        _store.SaveIntent(intent);
        var cr = EnsureCase(intent.CaseId);
        cr.AuthorityStatus = "reconciliation_required";
        cr.ProjectionStatus = "reconciliation_required";
        cr.ProcessingState = "commit_unknown";
        _store.SaveCase(cr);
        return LoopOperationResult.Fail(commitResult.ErrorCode ?? "NOT_FOUND", "Commit result not yet available.", retryable: true)
            .With(intent, cr);
    }

    /// <summary>
    /// Reuses an existing cache row with status succeeded, which keeps any journal id and
    /// ProjectionApplied already recorded; otherwise it builds a fresh row with ProjectionApplied
    /// false. It then copies the ids to the case and the intent. Last, it either defers the
    /// projection or ensures the journal and applies the projection.
    /// </summary>
    private async Task<LoopOperationResult> ApplyAuthoritySuccessAsync(CommitIntentRecord intent, LoopCaseRecord caseRec,
        CloudCommitResult commit, DraftContentInput? draft, bool skipProjection, CancellationToken ct)
    {
        var existing = _store.GetResultCache(intent.IdempotencyKey);
        var cache = existing is { Status: "succeeded" }
            ? existing
            : new CommitResultCacheRecord
            {
                IdempotencyKey = intent.IdempotencyKey,
                CanonicalRequestHash = intent.CanonicalRequestHash ?? commit.CanonicalRequestHash ?? "",
                Status = "succeeded",
                TransactionId = commit.TransactionId,
                FinalReceiptId = commit.FinalReceiptId,
                LinkId = commit.LinkId,
                AccountingAuditEventId = commit.AccountingAuditEventId,
                CommittedAt = commit.CommittedAt,
                ProjectionApplied = false
            };
        // These fill only blank fields, so ids already in a reused cache row are not replaced by
        // the values from this response.
        if (string.IsNullOrEmpty(cache.TransactionId)) cache.TransactionId = commit.TransactionId;
        if (string.IsNullOrEmpty(cache.FinalReceiptId)) cache.FinalReceiptId = commit.FinalReceiptId;
        if (string.IsNullOrEmpty(cache.LinkId)) cache.LinkId = commit.LinkId;
        _store.SaveResultCache(cache);

        caseRec.CloudTransactionId = cache.TransactionId;
        caseRec.FinalReceiptId = cache.FinalReceiptId;
        caseRec.LinkId = cache.LinkId;
        caseRec.AuthorityStatus = "authority_confirmed";
        caseRec.ProjectionStatus = "pending";
        _store.SaveCase(caseRec);

        intent.CloudTransactionId = cache.TransactionId;
        intent.FinalReceiptId = cache.FinalReceiptId;
        intent.LinkId = cache.LinkId;
        _store.SaveIntent(intent);

        // The call reports Success because the authority has committed, but LocalProjectionOk is
        // false and the intent is marked with LOCAL_PROJECTION_SKIPPED.
        if (skipProjection)
        {
            _store.MarkReconciliationRequired(intent, caseRec, cache, "LOCAL_PROJECTION_SKIPPED");
            return new LoopOperationResult
            {
                Success = true,
                AuthorityCommitted = true,
                LocalProjectionOk = false,
                Intent = _store.GetIntent(intent.IntentId),
                Case = _store.GetCase(caseRec.CaseId),
                ResultCache = _store.GetResultCache(intent.IdempotencyKey),
                TransactionId = cache.TransactionId,
                LocalJournalId = cache.LocalJournalId,
                ApprovalRecordId = intent.ApprovalRecordId,
                StagedReceiptId = intent.StagedReceiptId
            };
        }

        // The cache has already been saved as succeeded, so a later ReconcileAsync on this key
        // takes the cache branch and retries only the journal step.
        if (!await EnsureLocalJournalAsync(cache, intent, draft, ct))
        {
            _store.MarkReconciliationRequired(intent, caseRec, cache, cache.ErrorCode ?? "JOURNAL_POST_FAILED");
            return new LoopOperationResult
            {
                Success = false,
                ErrorCode = cache.ErrorCode ?? "JOURNAL_POST_FAILED",
                Error = cache.ErrorMessage ?? "Local journal post failed after authority success.",
                Retryable = true,
                AuthorityCommitted = true,
                LocalProjectionOk = false,
                Intent = _store.GetIntent(intent.IntentId),
                Case = _store.GetCase(caseRec.CaseId),
                ResultCache = _store.GetResultCache(intent.IdempotencyKey),
                TransactionId = cache.TransactionId,
                LocalJournalId = cache.LocalJournalId,
                ApprovalRecordId = intent.ApprovalRecordId,
                StagedReceiptId = intent.StagedReceiptId
            };
        }

        // The returned records are read back from the store, so the caller sees what was
        // persisted, not the in-memory objects.
        _store.ApplySuccessfulProjection(cache, intent, caseRec);
        return new LoopOperationResult
        {
            Success = true,
            AuthorityCommitted = true,
            LocalProjectionOk = true,
            Intent = _store.GetIntent(intent.IntentId),
            Case = _store.GetCase(caseRec.CaseId),
            ResultCache = _store.GetResultCache(intent.IdempotencyKey),
            TransactionId = cache.TransactionId,
            LocalJournalId = cache.LocalJournalId,
            ApprovalRecordId = intent.ApprovalRecordId,
            StagedReceiptId = intent.StagedReceiptId
        };
    }

    /// <summary>
    /// Returns true at once if the cache already has a journal id, which makes repeated calls post
    /// at most one journal. On failure the error goes into the cache and the method returns false.
    /// On success the errors are cleared; for example, journal Id 42 is stored as LocalJournalId
    /// "42".
    /// </summary>
    private async Task<bool> EnsureLocalJournalAsync(CommitResultCacheRecord cache, CommitIntentRecord intent, DraftContentInput? draft, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(cache.LocalJournalId))
            return true;

        draft ??= TryDeserializeDraft(intent.DraftContentJson);
        if (_journal == null)
        {
            cache.LocalJournalId = cache.TransactionId;
            _store.SaveResultCache(cache);
            return true;
        }

        if (draft == null)
        {
            cache.ErrorCode = "DRAFT_REQUIRED_FOR_JOURNAL";
            cache.ErrorMessage = "Draft content required to post local journal. Pass draft on reconcile or re-run with intent that stored DraftContentJson.";
            _store.SaveResultCache(cache);
            return false;
        }

        // The commit idempotency key is passed as the correlation tag. LoopJournalPoster only
        // checks whether the tag is blank to decide on the "[Loop] " prefix.
        var tag = intent.IdempotencyKey;
        var (ok, journalId, err) = await _journal.TryCreateAsync(draft, tag, ct).ConfigureAwait(false);
        if (!ok || journalId == null)
        {
            cache.ErrorCode = "JOURNAL_POST_FAILED";
            cache.ErrorMessage = err;
            _store.SaveResultCache(cache);
            return false;
        }

        cache.LocalJournalId = journalId.Value.ToString();
        cache.ErrorCode = null;
        cache.ErrorMessage = null;
        _store.SaveResultCache(cache);
        return true;
    }

    /// <summary>
    /// Returns null for blank JSON and for any deserialization exception, and
    /// EnsureLocalJournalAsync turns that null into DRAFT_REQUIRED_FOR_JOURNAL.
    /// </summary>
    private static DraftContentInput? TryDeserializeDraft(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<DraftContentInput>(json, DraftJsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Used both to write DraftContentJson and to read it back. Names are written in camelCase and
    /// matched case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions DraftJsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

/// <summary>メイン会計 UI 向けの <see cref="ILoopJournalPoster"/> 実装。</summary>
public sealed class LoopJournalPoster : ILoopJournalPoster
{
    /// <summary>
    /// A new DI scope is created on each call and disposed when the call ends, so each
    /// TransactionCommandService lives only as long as one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public LoopJournalPoster(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<(bool Success, int? JournalId, string? Error)> TryCreateAsync(
        DraftContentInput draft,
        string correlationTag,
        CancellationToken ct = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var cmd = scope.ServiceProvider.GetRequiredService<TransactionCommandService>();
        // The tag's content never appears in the description. Trim drops trailing spaces, for
        // example "Taxi " becomes "[Loop] Taxi".
        var description = string.IsNullOrWhiteSpace(correlationTag)
            ? draft.Description
            : $"[Loop] {draft.Description}".Trim();
        // Cuts the description to at most 500 characters.
        if (description.Length > 500) description = description[..500];
        var tax = draft.TaxAmount;
        // Computes tax only when the draft gives no positive tax but has both a positive rate and
        // a positive amount. The amount is treated as tax-inclusive.
        if (tax <= 0m && draft.TaxRate > 0m && draft.Amount > 0m)
            tax = TaxHelper.CalculateInclusiveTaxAmount(draft.Amount, draft.TaxRate);

        // Date keeps only the calendar day, with the time of day dropped.
        var tx = new Transaction
        {
            Date = draft.Date.Date,
            Description = description,
            Amount = draft.Amount,
            DebitAccountId = draft.DebitAccountId,
            CreditAccountId = draft.CreditAccountId,
            TaxRate = draft.TaxRate,
            TaxAmount = tax,
            IsQualifiedInvoice = draft.IsQualifiedInvoice,
            InvoiceRegistrationNumber = draft.InvoiceRegistrationNumber
        };
        // Records "Agent" as the creator. A missing saved row counts as a failure even when ok is
        // true.
        var (ok, error, _, saved) = await cmd.CreateAsync(tx, "Agent").ConfigureAwait(false);
        if (!ok || saved == null)
            return (false, null, error ?? "仕訳の登録に失敗しました。");
        return (true, saved.Id, null);
    }

    public async Task<List<Transaction>> ListRecentAsync(
        DateTime? start,
        DateTime? end,
        int limit = 50,
        CancellationToken ct = default)
    {
        // Uses its own scope, like TryCreateAsync, and returns the command service's list
        // directly.
        using var scope = _scopeFactory.CreateScope();
        var cmd = scope.ServiceProvider.GetRequiredService<TransactionCommandService>();
        return await cmd.GetTransactionsAsync(start, end, limit).ConfigureAwait(false);
    }
}
