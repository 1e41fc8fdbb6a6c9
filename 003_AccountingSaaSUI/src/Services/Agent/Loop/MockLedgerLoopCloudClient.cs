/*
 * Imitates the cloud authority in memory, keyed by draft id for approvals and by idempotency key
 * for staging and commits. ApproveAsync checks the walkthrough hash and returns the first approval
 * made for a draft. StageAsync hashes the bytes and checks them against the expected hash.
 * CommitPostingAsync reserves a row per key, rejects a reuse of a key with a different canonical
 * hash, and replays the stored result for a repeat with a matching hash. GetCommitResultAsync
 * reads those same rows, so a commit reported as unknown can still be found as succeeded.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>In-memory cloud honoring idempotency + CanonicalRequestHash guard.</summary>
public sealed class MockLedgerLoopCloudClient : ICloudAuthorityClient
{
    /// <summary>
    /// Keyed by DraftId, not by the approve idempotency key.
    /// </summary>
    private readonly ConcurrentDictionary<string, CloudApproveResult> _approveByDraft = new();
    private readonly ConcurrentDictionary<string, CloudStageResult> _stageByIdem = new();
    private readonly ConcurrentDictionary<string, CommitRow> _commitByIdem = new();
    /// <summary>
    /// Counts commits that reserved a new key.
    /// </summary>
    private int _commitSeq;

    public Task<CloudApproveResult> ApproveAsync(CloudApproveRequest req, CancellationToken ct = default)
    {
        // The walkthrough hash check applies only when the request supplies a displayed hash.
        if (!string.IsNullOrWhiteSpace(req.DisplayedWalkthroughHash)
            && !string.Equals(req.DisplayedWalkthroughHash, LedgerLoopHashes.WalkthroughHash(req.Walkthrough), StringComparison.Ordinal))
        {
            return Task.FromResult(new CloudApproveResult(false, null, "WALKTHROUGH_HASH_MISMATCH", "DW mismatch."));
        }

        // A repeat approval for the same draft returns the first result, even if its content or
        // version has changed since.
        if (_approveByDraft.TryGetValue(req.DraftId, out var existing))
            return Task.FromResult(existing);

        var approvalRecordId = LedgerLoopOrchestrator.NewPrefixedId("approval_");
        var walkthroughHash = LedgerLoopHashes.WalkthroughHash(req.Walkthrough);
        var draftHash = LedgerLoopHashes.DraftContentHash(req.DraftContent);
        var approvedAt = DateTime.UtcNow;
        var bound = ApprovalRecord.ComputeApprovalBoundFieldsHash(
            req.TenantId, req.LedgerId, req.DraftId, req.ExpectedDraftVersion,
            draftHash, req.ExpectedSourceSnapshotHash, walkthroughHash, approvedAt);

        var approval = new ApprovalRecord(
            approvalRecordId, req.TenantId, req.LedgerId, req.DraftId, req.ExpectedDraftVersion,
            draftHash, req.ExpectedSourceSnapshotHash, walkthroughHash, bound,
            "approved", "human", "web_user:dev", null, approvedAt, null);

        var result = new CloudApproveResult(true, approvalRecordId);
        _approveByDraft[req.DraftId] = result;
        return Task.FromResult(result);
    }

    public Task<CloudStageResult> StageAsync(CloudStageRequest req, CancellationToken ct = default)
    {
        var verifiedHash = LedgerLoopHashes.Sha256Bytes(req.Content);
        // The hash check runs before the cache lookup, so a retry with the same key but different
        // bytes fails instead of replaying.
        if (!string.IsNullOrWhiteSpace(req.ExpectedContentHash) && !string.Equals(req.ExpectedContentHash, verifiedHash, StringComparison.Ordinal))
            return Task.FromResult(new CloudStageResult(false, null, null, "SOURCE_HASH_MISMATCH", null, false, 400));

        // Prefixing the key keeps stage entries apart by name from other kinds of keys.
        var key = "stage:" + req.IdempotencyKey;
        if (_stageByIdem.TryGetValue(key, out var cached))
            return Task.FromResult(cached);

        var id = LedgerLoopOrchestrator.NewPrefixedId("staged_");
        var result = new CloudStageResult(true, id, verifiedHash);
        _stageByIdem[key] = result;
        return Task.FromResult(result);
    }

    public Task<CloudCommitResult> CommitPostingAsync(CloudCommitRequest req, CancellationToken ct = default)
    {
        var row = new CommitRow
        {
            CanonicalRequestHash = req.CanonicalRequestHash,
            Result = null,
            Status = "pending",
        };

        // TryAdd reserves the key atomically, so only one caller creates the commit for a key;
        // later callers take the replay branch.
        var ok = _commitByIdem.TryAdd(req.IdempotencyKey, row);
        if (!ok)
        {
            var existing = _commitByIdem[req.IdempotencyKey];
            // The same key with a different canonical hash is a conflict: failed_final with status
            // code 409.
            if (existing.CanonicalRequestHash != req.CanonicalRequestHash)
                return Task.FromResult(new CloudCommitResult(false, "failed_final", null, null, null, null, null, null, "IDEMPOTENCY_CONFLICT", null, false, 409));

            // Waits until the first caller leaves in_progress, then returns its stored result, or
            // a STATE error if none was stored.
            while (existing.Status == "in_progress")
                Thread.SpinWait(10);

            return Task.FromResult(existing.Result ?? new CloudCommitResult(false, existing.Status, null, null, null, null, null, null, "STATE", null, false, 500));
        }

        row.Status = "in_progress";
        var seq = ++_commitSeq;
        var txn = LedgerLoopOrchestrator.NewPrefixedId("txn_");
        var receipt = LedgerLoopOrchestrator.NewPrefixedId("rcpt_");
        var link = LedgerLoopOrchestrator.NewPrefixedId("link_");
        var audit = LedgerLoopOrchestrator.NewPrefixedId("aud_");
        var at = DateTime.UtcNow;

        var ok200 = new CloudCommitResult(
            true,
            "succeeded",
            req.CanonicalRequestHash,
            txn,
            receipt,
            link,
            audit,
            at,
            null,
            null,
            false,
            200);

        // Stores the success before replying with a retryable COMMIT_RESULT_UNKNOWN error and
        // status code 503. The orchestrator then reconciles, and GetCommitResultAsync returns the
        // stored success.
        if (req.SimulateUnknownAfterSuccess)
        {
            row.Result = ok200;
            row.Status = "succeeded";
            return Task.FromResult(new CloudCommitResult(false, "unknown", null, null, null, null, null, null, "COMMIT_RESULT_UNKNOWN", null, true, 503));
        }

        row.Result = ok200;
        row.Status = "succeeded";
        return Task.FromResult(ok200);
    }

    /// <summary>
    /// not_found means the key was never committed. A stored result comes back flagged as an
    /// idempotent replay. A reserved row without a result is reported as pending.
    /// </summary>
    public Task<CloudCommitResult> GetCommitResultAsync(string tenantId, string ledgerId, string idempotencyKey, CancellationToken ct = default)
    {
        if (!_commitByIdem.TryGetValue(idempotencyKey, out var row))
            return Task.FromResult(new CloudCommitResult(false, "not_found", null, null, null, null, null, null, "NOT_FOUND", null, false, 404));

        if (row.Result != null)
            return Task.FromResult(row.Result with { IdempotentReplay = true });

        return Task.FromResult(new CloudCommitResult(false, "pending", null, null, null, null, null, null, "PENDING", null, false, 200));
    }

    private sealed class CommitRow
    {
        public string CanonicalRequestHash { get; set; } = "";
        public CloudCommitResult? Result { get; set; }
        public string Status { get; set; } = "pending";
    }
}
