// REQ: implements_contract SPEC/IMPLEMENTATION_SPEC_LEDGER_LOOP_V3.1.1.md#4.6
using System.Collections.Concurrent;

namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>Test-only in-process authority with authoritative commit · ドメインメモリの TC 用クラウド。</summary>
public sealed class InProcessCloudAuthority : ICloudAuthorityClient
{
    /// <summary>
    /// Single lock taken by every public method for its whole body, so a slot, stage or approval
    /// lookup and the write that follows it cannot interleave with another call on the same
    /// instance.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Idempotency slots keyed by SlotKey, one per tenant, operation name and client key. Each slot
    /// keeps the request hash first seen for that key and the result to replay when the key comes
    /// back.
    /// </summary>
    private readonly ConcurrentDictionary<string, IdempotencySlot> _slots = new();
    /// <summary>
    /// Staged receipt blobs keyed by their "sr_" id. Entries are never removed; a commit flips
    /// Lifecycle instead.
    /// </summary>
    private readonly ConcurrentDictionary<string, StagedBlob> _stages = new();
    /// <summary>
    /// Final receipts keyed by "rcpt_" id. In this class they are created only when a commit
    /// promotes a staged blob, and later commits can then reference them with ReceiptRefType
    /// "final".
    /// </summary>
    private readonly ConcurrentDictionary<string, FinalReceipt> _finals = new();
    /// <summary>
    /// Approval records keyed by their "ap_" id. A successful commit marks its record consumed
    /// rather than removing it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ApprovalRec> _approvals = new();
    /// <summary>
    /// Counter shared by stage, approve and commit slots. Tokens are therefore unique and
    /// increasing across the whole instance, but not contiguous within one operation.
    /// </summary>
    private long _fencingSeq;

    /// <summary>
    /// Per-key idempotency record. State takes the values "processing", "succeeded" or
    /// "failed_final" in this class. Only the result property matching the operation named in the
    /// slot key is filled.
    /// </summary>
    private sealed class IdempotencySlot
    {
        public string RequestHash { get; set; } = "";
        public string State { get; set; } = "processing";
        public long FencingToken { get; set; }
        public string Owner { get; set; } = "";
        public CloudCommitResult? Result { get; set; }
        public CloudApproveResult? ApproveResult { get; set; }
        public CloudStageResult? StageResult { get; set; }
    }

    /// <summary>
    /// A verified upload awaiting commit. Lifecycle goes from "staged" to "finalized" once a commit
    /// consumes it, after which the commit path rejects it.
    /// </summary>
    private sealed class StagedBlob
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string LedgerId { get; set; } = "";
        public string VerifiedHash { get; set; } = "";
        public byte[] Content { get; set; } = Array.Empty<byte>();
        public string Lifecycle { get; set; } = "staged";
        public DateTime ExpiresAt { get; set; }
    }

    private sealed class FinalReceipt
    {
        public string Id { get; set; } = "";
        public string ContentHash { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string LedgerId { get; set; } = "";
    }

    /// <summary>
    /// Approval pinned to one draft version and three hashes. Status stays "active" until a
    /// successful commit sets "consumed".
    /// </summary>
    private sealed class ApprovalRec
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string DraftId { get; set; } = "";
        public int DraftVersion { get; set; }
        public string DraftContentHash { get; set; } = "";
        public string SourceSnapshotHash { get; set; } = "";
        public string WalkthroughHash { get; set; } = "";
        public string Status { get; set; } = "active";
        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>
    /// Scopes keys by tenant and operation, so the same client key used for stage and commit never
    /// collides. For example, tenant "t1", operation "commit_posting" and key "k1" give
    /// "t1|commit_posting|k1".
    /// </summary>
    private static string SlotKey(string tenantId, string op, string key) => $"{tenantId}|{op}|{key}";

    /// <summary>
    /// Verifies the uploaded bytes, then either replays the stored stage result for the key or
    /// creates a new staged blob valid for 72 hours.
    /// </summary>
    public Task<CloudStageResult> StageAsync(CloudStageRequest request, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // The request identity leaves out the bytes. That is sound because the next check
            // forces the bytes to hash to ExpectedContentHash, so equal ledger and expected hash
            // imply equal content.
            var requestHash = LedgerLoopHashes.StageRequestHash(request.LedgerId, request.ExpectedContentHash);
            var verified = CanonicalJson.Sha256OfRawBytes(request.Content);
            // Returned before any slot lookup and without storing anything. A retry with the
            // correct bytes can therefore reuse the same idempotency key.
            if (!string.Equals(verified, request.ExpectedContentHash, StringComparison.Ordinal))
            {
                return Task.FromResult(new CloudStageResult
                {
                    Success = false,
                    ErrorCode = "SOURCE_HASH_MISMATCH",
                    Error = "Received bytes do not match expectedContentHash."
                });
            }

            var sk = SlotKey(request.TenantId, "upload_receipt_stage", request.IdempotencyKey);
            // Same key with a different ledger or expected hash is refused. The existing slot is
            // left untouched.
            if (_slots.TryGetValue(sk, out var slot) && slot.RequestHash != requestHash)
            {
                return Task.FromResult(new CloudStageResult
                {
                    Success = false,
                    ErrorCode = "IDEMPOTENCY_KEY_REUSED_WITH_DIFFERENT_REQUEST",
                    Error = "Idempotency key reused with different request hash."
                });
            }

            // Replay returns the stored result object itself, with the same staged id, and no
            // second blob is created.
            if (slot is { StageResult: not null })
                return Task.FromResult(slot.StageResult);

            var id = "sr_" + Guid.NewGuid().ToString("N");
            // Content is copied with ToArray, so later changes to the caller's buffer do not alter
            // the stored bytes.
            var blob = new StagedBlob
            {
                Id = id,
                TenantId = request.TenantId,
                LedgerId = request.LedgerId,
                VerifiedHash = verified,
                Content = request.Content.ToArray(),
                Lifecycle = "staged",
                ExpiresAt = DateTime.UtcNow.AddHours(72)
            };
            _stages[id] = blob;
            var result = new CloudStageResult
            {
                Success = true,
                StagedReceiptId = id,
                VerifiedHash = verified,
                ExpiresAt = blob.ExpiresAt
            };
            // The slot is written directly as succeeded and consumes a fencing token, even though
            // staging never checks fencing.
            _slots[sk] = new IdempotencySlot
            {
                RequestHash = requestHash,
                State = "succeeded",
                FencingToken = Interlocked.Increment(ref _fencingSeq),
                StageResult = result
            };
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Recomputes the draft and walkthrough hashes from the content actually sent. An approval can
    /// only pin hashes that match what the client claims to have shown.
    /// </summary>
    public Task<CloudApproveResult> ApproveAsync(CloudApproveRequest request, CancellationToken ct = default)
    {
        lock (_gate)
        {
            var draftHash = LedgerLoopHashes.DraftContentHash(request.DraftContent);
            // Hash checks run before the idempotency lookup, so a replay with altered content gets
            // HASH_MISMATCH rather than the stored approval. These failures are not stored.
            if (!string.Equals(draftHash, request.ExpectedDraftContentHash, StringComparison.Ordinal))
            {
                return Task.FromResult(new CloudApproveResult
                {
                    Success = false,
                    ErrorCode = "HASH_MISMATCH",
                    Error = "draftContent hash mismatch."
                });
            }

            var walkHash = LedgerLoopHashes.WalkthroughHash(request.Walkthrough);
            if (!string.Equals(walkHash, request.DisplayedWalkthroughHash, StringComparison.Ordinal))
            {
                return Task.FromResult(new CloudApproveResult
                {
                    Success = false,
                    ErrorCode = "HASH_MISMATCH",
                    Error = "walkthrough hash mismatch."
                });
            }

            // Built from the expected values in the request. The tenant is left out because it is
            // already part of the slot key.
            var requestHash = LedgerLoopHashes.ApproveRequestHash(
                request.LedgerId,
                request.DraftId,
                request.ExpectedDraftVersion,
                request.ExpectedDraftContentHash,
                request.ExpectedSourceSnapshotHash,
                request.DisplayedWalkthroughHash);
            var sk = SlotKey(request.TenantId, "approve_draft", request.IdempotencyKey);
            if (_slots.TryGetValue(sk, out var slot))
            {
                if (slot.RequestHash != requestHash)
                {
                    return Task.FromResult(new CloudApproveResult
                    {
                        Success = false,
                        ErrorCode = "IDEMPOTENCY_KEY_REUSED_WITH_DIFFERENT_REQUEST",
                        Error = "Approve idempotency key reused with different hash."
                    });
                }

                // Replay returns the same approval record id; no new record is created.
                if (slot.ApproveResult != null)
                    return Task.FromResult(slot.ApproveResult);
            }

            // New approvals expire 24 hours after creation. Commit rejects them after that point
            // with APPROVAL_EXPIRED.
            var recId = "ap_" + Guid.NewGuid().ToString("N");
            var rec = new ApprovalRec
            {
                Id = recId,
                TenantId = request.TenantId,
                DraftId = request.DraftId,
                DraftVersion = request.ExpectedDraftVersion,
                DraftContentHash = draftHash,
                SourceSnapshotHash = request.ExpectedSourceSnapshotHash,
                WalkthroughHash = walkHash,
                Status = "active",
                ExpiresAt = DateTime.UtcNow.AddHours(24)
            };
            _approvals[recId] = rec;
            var result = new CloudApproveResult
            {
                Success = true,
                ApprovalRecordId = recId,
                ApprovedAt = DateTime.UtcNow,
                ExpiresAt = rec.ExpiresAt
            };
            _slots[sk] = new IdempotencySlot
            {
                RequestHash = requestHash,
                State = "succeeded",
                FencingToken = Interlocked.Increment(ref _fencingSeq),
                ApproveResult = result
            };
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Order is: check the client's bindings and hash, resolve idempotency, publish a processing
    /// slot, validate the approval, validate or promote the receipt, recheck fencing, then commit.
    /// Failures before the slot exists are returned unstored through FailFinal. Failures after it
    /// exists are recorded through StoreFailed and replayed for the same key.
    /// </summary>
    public Task<CloudCommitResult> CommitPostingAsync(CloudCommitRequest request, CancellationToken ct = default)
    {
        lock (_gate)
        {
            string receiptBinding;
            // Any ReceiptRefType other than "final" takes the staged path, both here and in
            // receipt validation below. Null ids and hashes become "" inside the binding string.
            if (request.ReceiptRefType == "final")
            {
                receiptBinding = LedgerLoopHashes.ReceiptBindingFinal(
                    request.FinalReceiptId ?? "",
                    request.FinalExpectedContentHash ?? "");
            }
            else
            {
                receiptBinding = LedgerLoopHashes.ReceiptBindingStaged(
                    request.StagedReceiptId ?? "",
                    request.StagedReceiptVerifiedHash ?? "");
            }

            // Always the human form "human:<approvalRecordId>".
            var approvalBinding = LedgerLoopHashes.ApprovalBindingHuman(request.ApprovalRecordId);
            var dupBinding = LedgerLoopHashes.DuplicateOverrideBinding(request.DuplicateOverride);
            // The binding is recomputed from the override the server received. A request with no
            // override or a blank reason code must therefore send the literal "none".
            if (!string.Equals(dupBinding, request.DuplicateOverrideBinding, StringComparison.Ordinal))
            {
                return Task.FromResult(FailFinal(request, "HASH_MISMATCH",
                    "duplicateOverrideBinding mismatch."));
            }

            // Uses the client's CommitIntentHash as given, combined with receipt and approval
            // bindings built here from the request's own ids and hashes.
            var recomputed = LedgerLoopHashes.CanonicalRequestHash(new CanonicalRequestHashInput
            {
                CommitIntentHash = request.CommitIntentHash,
                ReceiptBinding = receiptBinding,
                ApprovalBinding = approvalBinding,
                DuplicateOverrideBinding = request.DuplicateOverrideBinding,
                CommitContractVersion = request.CommitContractVersion
            });
            if (!string.Equals(recomputed, request.CanonicalRequestHash, StringComparison.Ordinal))
            {
                return Task.FromResult(FailFinal(request, "HASH_MISMATCH",
                    "canonicalRequestHash mismatch with server recompute."));
            }

            var sk = SlotKey(request.TenantId, "commit_posting", request.IdempotencyKey);
            // A replayed key is resolved purely from the stored slot. Approvals and receipts are
            // not consulted again on this branch.
            if (_slots.TryGetValue(sk, out var existing))
            {
                // Different request under a used key fails without overwriting the slot. The
                // original outcome stays replayable.
                if (existing.RequestHash != recomputed)
                {
                    return Task.FromResult(new CloudCommitResult
                    {
                        Success = false,
                        Status = "failed_final",
                        ErrorCode = "IDEMPOTENCY_KEY_REUSED_WITH_DIFFERENT_REQUEST",
                        Error = "Idempotency key reused with different request.",
                        Retryable = false,
                        IdempotencyKey = request.IdempotencyKey
                    });
                }

                // Stored outcomes are replayed as copies. A recorded failed_final comes back
                // unchanged even if the approval or stage has since become valid.
                if (existing.State == "succeeded" && existing.Result != null)
                    return Task.FromResult(Clone(existing.Result));
                if (existing.State == "failed_final" && existing.Result != null)
                    return Task.FromResult(Clone(existing.Result));
                // Another attempt holds the key; the caller is told to retry or poll
                // GetCommitResultAsync.
                if (existing.State == "processing")
                {
                    return Task.FromResult(new CloudCommitResult
                    {
                        Success = false,
                        Status = "processing",
                        ErrorCode = "IDEMPOTENCY_IN_PROGRESS",
                        Retryable = true,
                        IdempotencyKey = request.IdempotencyKey,
                        CanonicalRequestHash = recomputed
                    });
                }
            }

            // Example: if the counter stands at 4, this attempt gets token 5 and owner "worker-5".
            // Both are compared again just before committing.
            var fencing = Interlocked.Increment(ref _fencingSeq);
            var owner = $"worker-{fencing}";
            var slot = new IdempotencySlot
            {
                RequestHash = recomputed,
                State = "processing",
                FencingToken = fencing,
                Owner = owner
            };
            // Published as processing before any approval or receipt is checked. Each later
            // failure records its outcome on this same slot object.
            _slots[sk] = slot;

            // §4.8.1 — fencing re-prepare before posting TX
            if (slot.FencingToken != fencing || slot.Owner != owner)
            {
                return Task.FromResult(new CloudCommitResult
                {
                    Success = false,
                    Status = "processing",
                    ErrorCode = "FENCING_LOST",
                    Retryable = true
                });
            }

            // "consumed" counts as not active. A second commit that reuses an approval under a new
            // idempotency key fails here as APPROVAL_STALE.
            if (!_approvals.TryGetValue(request.ApprovalRecordId, out var approval) ||
                approval.Status != "active")
            {
                return Task.FromResult(StoreFailed(slot, request, recomputed, "APPROVAL_STALE",
                    "Approval missing or not active."));
            }

            // Strictly earlier than now; an approval is still usable at the exact instant it
            // expires.
            if (approval.ExpiresAt < DateTime.UtcNow)
            {
                return Task.FromResult(StoreFailed(slot, request, recomputed, "APPROVAL_EXPIRED",
                    "Approval expired."));
            }

            // The approval must pin exactly what this commit claims. For example, an approval
            // issued for draft version 3 rejects a commit for version 4 even when all hashes
            // match.
            if (!string.Equals(approval.DraftContentHash, request.ExpectedDraftContentHash, StringComparison.Ordinal) ||
                !string.Equals(approval.SourceSnapshotHash, request.ExpectedSourceSnapshotHash, StringComparison.Ordinal) ||
                !string.Equals(approval.WalkthroughHash, request.DisplayedWalkthroughHash, StringComparison.Ordinal) ||
                approval.DraftVersion != request.ExpectedDraftVersion)
            {
                return Task.FromResult(StoreFailed(slot, request, recomputed, "APPROVAL_STALE",
                    "Approval pins do not match draft."));
            }

            // validate receipt pins
            string finalReceiptId;
            string contentHash;
            if (request.ReceiptRefType == "final")
            {
                // A missing final receipt reports STAGED_RECEIPT_INVALID, the same code the staged
                // path uses.
                if (string.IsNullOrEmpty(request.FinalReceiptId) ||
                    !_finals.TryGetValue(request.FinalReceiptId, out var fr))
                {
                    return Task.FromResult(StoreFailed(slot, request, recomputed, "STAGED_RECEIPT_INVALID",
                        "Final receipt not found."));
                }

                // The stored hash must equal both the hash the client expects for this receipt and
                // the source snapshot hash the approval was pinned to.
                if (!string.Equals(fr.ContentHash, request.FinalExpectedContentHash, StringComparison.Ordinal) ||
                    !string.Equals(fr.ContentHash, request.ExpectedSourceSnapshotHash, StringComparison.Ordinal))
                {
                    return Task.FromResult(StoreFailed(slot, request, recomputed, "FINAL_RECEIPT_HASH_MISMATCH",
                        "Final receipt hash triple mismatch."));
                }

                finalReceiptId = fr.Id;
                contentHash = fr.ContentHash;
            }
            else
            {
                // The stage must exist and still be "staged". A blob finalized by an earlier
                // commit fails here.
                if (string.IsNullOrEmpty(request.StagedReceiptId) ||
                    !_stages.TryGetValue(request.StagedReceiptId, out var stage) ||
                    stage.Lifecycle != "staged")
                {
                    return Task.FromResult(StoreFailed(slot, request, recomputed, "STAGED_RECEIPT_INVALID",
                        "Stage not available."));
                }

                if (stage.ExpiresAt < DateTime.UtcNow)
                {
                    return Task.FromResult(StoreFailed(slot, request, recomputed, "STAGED_RECEIPT_EXPIRED",
                        "Stage expired."));
                }

                // The verified hash must match both the client's binding and the approved source
                // snapshot, and the stage must belong to the same ledger.
                if (!string.Equals(stage.VerifiedHash, request.StagedReceiptVerifiedHash, StringComparison.Ordinal) ||
                    !string.Equals(stage.VerifiedHash, request.ExpectedSourceSnapshotHash, StringComparison.Ordinal) ||
                    !string.Equals(stage.LedgerId, request.LedgerId, StringComparison.Ordinal))
                {
                    return Task.FromResult(StoreFailed(slot, request, recomputed, "STAGED_RECEIPT_INVALID",
                        "Stage hash/ledger mismatch."));
                }

                // Promotion: the stage is marked finalized and a final receipt with a fresh id and
                // the same content hash is recorded. Both happen before the fencing recheck below.
                finalReceiptId = "rcpt_" + Guid.NewGuid().ToString("N");
                contentHash = stage.VerifiedHash;
                stage.Lifecycle = "finalized";
                _finals[finalReceiptId] = new FinalReceipt
                {
                    Id = finalReceiptId,
                    ContentHash = contentHash,
                    TenantId = request.TenantId,
                    LedgerId = request.LedgerId
                };
            }

            // Compares against the token and owner captured when this attempt created the slot.
            // ForceExpireProcessingLease replaces both, so this returns FENCING_LOST and leaves
            // the slot in processing.
            if (slot.FencingToken != fencing || slot.Owner != owner || slot.State != "processing")
            {
                return Task.FromResult(new CloudCommitResult
                {
                    Success = false,
                    Status = "processing",
                    ErrorCode = "FENCING_LOST",
                    Retryable = true
                });
            }

            var txId = "tx_" + Guid.NewGuid().ToString("N");
            var linkId = "rlnk_" + Guid.NewGuid().ToString("N");
            var auditId = "ae_" + Guid.NewGuid().ToString("N");
            // Consuming the approval makes any later commit that names it fail as APPROVAL_STALE,
            // unless the same key is replayed.
            approval.Status = "consumed";

            var committed = new CloudCommitResult
            {
                Success = true,
                Status = "succeeded",
                TransactionId = txId,
                FinalReceiptId = finalReceiptId,
                LinkId = linkId,
                AccountingAuditEventId = auditId,
                CommittedAt = DateTime.UtcNow,
                CanonicalRequestHash = recomputed,
                IdempotencyKey = request.IdempotencyKey
            };
            // The slot owns this result. Callers only ever receive clones of it.
            slot.State = "succeeded";
            slot.Result = committed;

            // The commit is already recorded as succeeded. A retry with the same key, or
            // GetCommitResultAsync, therefore returns the committed result even though this call
            // reports COMMIT_RESULT_UNKNOWN.
            if (request.SimulateUnknownAfterSuccess)
            {
                return Task.FromResult(new CloudCommitResult
                {
                    Success = false,
                    Status = "not_found",
                    ErrorCode = "COMMIT_RESULT_UNKNOWN",
                    Error = "Simulated transport loss after authority commit.",
                    Retryable = true,
                    IdempotencyKey = request.IdempotencyKey,
                    CanonicalRequestHash = recomputed
                });
            }

            return Task.FromResult(Clone(committed));
        }
    }

    /// <summary>
    /// Looks up the commit slot by tenant and idempotency key only. The reply is "not_found",
    /// "processing", or a copy of whatever outcome was stored.
    /// </summary>
    public Task<CloudCommitResult> GetCommitResultAsync(string tenantId, string ledgerId, string idempotencyKey,
        CancellationToken ct = default)
    {
        lock (_gate)
        {
            var sk = SlotKey(tenantId, "commit_posting", idempotencyKey);
            if (!_slots.TryGetValue(sk, out var slot))
            {
                return Task.FromResult(new CloudCommitResult
                {
                    Success = false,
                    Status = "not_found",
                    ErrorCode = "NOT_FOUND",
                    IdempotencyKey = idempotencyKey
                });
            }

            // The hash reported is the one recorded when the slot was created, not one recomputed
            // from a request.
            if (slot.State == "processing")
            {
                return Task.FromResult(new CloudCommitResult
                {
                    Success = false,
                    Status = "processing",
                    ErrorCode = "IDEMPOTENCY_IN_PROGRESS",
                    Retryable = true,
                    IdempotencyKey = idempotencyKey,
                    CanonicalRequestHash = slot.RequestHash
                });
            }

            if (slot.Result != null)
                return Task.FromResult(Clone(slot.Result));

            // Reached only when a slot exists with no stored result and is not processing. Unlike
            // the missing-slot case, no ErrorCode is set.
            return Task.FromResult(new CloudCommitResult
            {
                Success = false,
                Status = "not_found",
                IdempotencyKey = idempotencyKey
            });
        }
    }

    /// <summary>Test hook: simulate stale worker re-prepare after takeover · fencing 前に別 worker が取得した状態</summary>
    public void ForceExpireProcessingLease(string tenantId, string idempotencyKey)
    {
        lock (_gate)
        {
            // Acts only on a processing commit slot. It takes a fresh token and a foreign owner,
            // so the fencing recheck of the attempt that created the slot no longer matches.
            var sk = SlotKey(tenantId, "commit_posting", idempotencyKey);
            if (_slots.TryGetValue(sk, out var slot) && slot.State == "processing")
            {
                slot.FencingToken = Interlocked.Increment(ref _fencingSeq);
                slot.Owner = "stolen-owner";
            }
        }
    }

    /// <summary>
    /// Builds a failure without touching any slot, echoing the client's own CanonicalRequestHash.
    /// </summary>
    private static CloudCommitResult FailFinal(CloudCommitRequest request, string code, string msg) => new()
    {
        Success = false,
        Status = "failed_final",
        ErrorCode = code,
        Error = msg,
        Retryable = false,
        IdempotencyKey = request.IdempotencyKey,
        CanonicalRequestHash = request.CanonicalRequestHash
    };

    /// <summary>
    /// Records a final failure on the slot, so replays with the same key return the same error
    /// without re-running the checks. The caller gets a copy, not the stored object.
    /// </summary>
    private CloudCommitResult StoreFailed(IdempotencySlot slot, CloudCommitRequest request, string recomputed,
        string code, string msg)
    {
        var r = FailFinal(request, code, msg);
        r.CanonicalRequestHash = recomputed;
        slot.State = "failed_final";
        slot.Result = r;
        return Clone(r);
    }

    /// <summary>
    /// Field-by-field copy that keeps callers from mutating stored results. A property added to
    /// CloudCommitResult is dropped from replays unless it is also copied here.
    /// </summary>
    private static CloudCommitResult Clone(CloudCommitResult r) => new()
    {
        Success = r.Success,
        Status = r.Status,
        ErrorCode = r.ErrorCode,
        Error = r.Error,
        Retryable = r.Retryable,
        TransactionId = r.TransactionId,
        FinalReceiptId = r.FinalReceiptId,
        LinkId = r.LinkId,
        AccountingAuditEventId = r.AccountingAuditEventId,
        CommittedAt = r.CommittedAt,
        CanonicalRequestHash = r.CanonicalRequestHash,
        IdempotencyKey = r.IdempotencyKey
    };
}
