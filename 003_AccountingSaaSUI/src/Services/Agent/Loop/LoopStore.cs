/*
 * Keeps agent loop workflow state as indented camelCase JSON files under one root: commit intents
 * in intents, cached commit results in results, loop cases in cases, plus an index file per
 * idempotency key holding an intent id. Each save and load method runs under one lock object, so
 * calls on the same instance don't interleave, though nothing coordinates separate instances or
 * processes. Save methods stamp UpdatedAt or CachedAt before writing, and
 * ApplySuccessfulProjection and MarkReconciliationRequired change the passed records in place
 * before persisting them, so callers see the new states afterwards.
 */
using System.Text.Json;
using AccountingSaaS.UI.Models;

namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>
/// Agent Loop 本地工作流状态存储实现（文件系统 JSON 存储）
/// </summary>
public sealed class LoopStore
{
    private readonly string _root;
    /// <summary>
    /// Monitor locks are reentrant, which lets GetIntentByIdempotencyKey call GetIntent while
    /// already holding this lock.
    /// </summary>
    private readonly object _gate = new();

    public LoopStore(string baseDirectory)
    {
        _root = baseDirectory;
        // The three subfolders are created up front; CreateDirectory does nothing for folders that
        // already exist.
        Directory.CreateDirectory(Path.Combine(_root, "intents"));
        Directory.CreateDirectory(Path.Combine(_root, "results"));
        Directory.CreateDirectory(Path.Combine(_root, "cases"));
    }

    public string Root => _root;

    public void SaveIntent(CommitIntentRecord intent)
    {
        lock (_gate)
        {
            EnsureDirs();
            intent.UpdatedAt = DateTime.UtcNow;
            // The intent file is written before the index, and a later intent with the same
            // idempotency key overwrites the index so the key points at the newest intent id.
            File.WriteAllText(IntentPath(intent.IntentId), JsonSerializer.Serialize(intent, JsonOpts));
            
            // Maintain an index for idempotency key to intent_id
            File.WriteAllText(IdempIndexPath(intent.IdempotencyKey), intent.IntentId);
        }
    }

    public CommitIntentRecord? GetIntent(string intentId)
    {
        lock (_gate)
        {
            var p = IntentPath(intentId);
            if (!File.Exists(p)) return null;
            return JsonSerializer.Deserialize<CommitIntentRecord>(File.ReadAllText(p), JsonOpts);
        }
    }

    public CommitIntentRecord? GetIntentByIdempotencyKey(string key)
    {
        lock (_gate)
        {
            var p = IdempIndexPath(key);
            if (!File.Exists(p)) return null;
            // Trim drops surrounding whitespace from the index file; if the referenced intent file
            // is gone, the lookup returns null.
            var id = File.ReadAllText(p).Trim();
            return GetIntent(id);
        }
    }

    public void SaveResultCache(CommitResultCacheRecord cache)
    {
        lock (_gate)
        {
            EnsureDirs();
            cache.CachedAt = DateTime.UtcNow;
            File.WriteAllText(ResultPath(cache.IdempotencyKey), JsonSerializer.Serialize(cache, JsonOpts));
        }
    }

    public CommitResultCacheRecord? GetResultCache(string idempotencyKey)
    {
        lock (_gate)
        {
            var p = ResultPath(idempotencyKey);
            if (!File.Exists(p)) return null;
            return JsonSerializer.Deserialize<CommitResultCacheRecord>(File.ReadAllText(p), JsonOpts);
        }
    }

    public void SaveCase(LoopCaseRecord c)
    {
        lock (_gate)
        {
            EnsureDirs();
            c.UpdatedAt = DateTime.UtcNow;
            File.WriteAllText(CasePath(c.CaseId), JsonSerializer.Serialize(c, JsonOpts));
        }
    }

    /// <summary>
    /// Called by the save methods so folders removed after construction are recreated before
    /// writing.
    /// </summary>
    private void EnsureDirs()
    {
        Directory.CreateDirectory(Path.Combine(_root, "intents"));
        Directory.CreateDirectory(Path.Combine(_root, "results"));
        Directory.CreateDirectory(Path.Combine(_root, "cases"));
    }

    public LoopCaseRecord? GetCase(string caseId)
    {
        lock (_gate)
        {
            var p = CasePath(caseId);
            if (!File.Exists(p)) return null;
            return JsonSerializer.Deserialize<LoopCaseRecord>(File.ReadAllText(p), JsonOpts);
        }
    }

    /// <summary>
    /// Copies the cloud transaction, final receipt and link ids from the cache onto the intent and
    /// case, clears the case's error and next step, then writes the result, intent and case files
    /// in that order; if a write throws, files written earlier keep their new content.
    /// </summary>
    public void ApplySuccessfulProjection(CommitResultCacheRecord cache, CommitIntentRecord intent, LoopCaseRecord caseRec)
    {
        lock (_gate)
        {
            // Update result cache
            cache.ProjectionApplied = true;
            cache.Status = "succeeded";

            // Update intent
            intent.State = "completed";
            intent.CloudTransactionId = cache.TransactionId;
            intent.FinalReceiptId = cache.FinalReceiptId;
            intent.LinkId = cache.LinkId;
            intent.UpdatedAt = DateTime.UtcNow;

            // Update loop case
            caseRec.BusinessState = "posted";
            caseRec.ProcessingState = "idle";
            caseRec.AuthorityStatus = "authority_confirmed";
            caseRec.ProjectionStatus = "confirmed";
            caseRec.CloudTransactionId = cache.TransactionId;
            caseRec.LocalJournalId = cache.LocalJournalId;
            caseRec.FinalReceiptId = cache.FinalReceiptId;
            caseRec.LinkId = cache.LinkId;
            caseRec.LastErrorCode = null;
            caseRec.NextAction = null;
            caseRec.NextActor = null;
            caseRec.UpdatedAt = DateTime.UtcNow;

            // Save all three records
            File.WriteAllText(ResultPath(cache.IdempotencyKey), JsonSerializer.Serialize(cache, JsonOpts));
            File.WriteAllText(IntentPath(intent.IntentId), JsonSerializer.Serialize(intent, JsonOpts));
            File.WriteAllText(CasePath(caseRec.CaseId), JsonSerializer.Serialize(caseRec, JsonOpts));
        }
    }

    /// <summary>
    /// The intent's State is left as it was and only its timestamp changes; the cache, when given,
    /// is saved with ProjectionApplied false and its Status untouched.
    /// </summary>
    public void MarkReconciliationRequired(CommitIntentRecord intent, LoopCaseRecord caseRec, CommitResultCacheRecord? cache, string errorCode)
    {
        lock (_gate)
        {
            if (cache != null)
            {
                cache.ProjectionApplied = false;
                File.WriteAllText(ResultPath(cache.IdempotencyKey), JsonSerializer.Serialize(cache, JsonOpts));
            }

            // Authority becomes reconciliation_required only when neither the case nor the cache
            // has a cloud transaction id; a case without an id and a cache holding one ends as
            // authority_confirmed, with the id copied over by the block below.
            caseRec.AuthorityStatus = string.IsNullOrEmpty(caseRec.CloudTransactionId) && cache?.TransactionId == null ? "reconciliation_required" : "authority_confirmed";
            if (cache?.TransactionId != null)
            {
                caseRec.CloudTransactionId = cache.TransactionId;
                caseRec.AuthorityStatus = "authority_confirmed";
            }

            caseRec.ProjectionStatus = "reconciliation_required";
            caseRec.ProcessingState = "retry_wait";
            // A null errorCode falls back to LOCAL_PROJECTION_FAILED.
            caseRec.LastErrorCode = errorCode ?? "LOCAL_PROJECTION_FAILED";
            caseRec.NextActor = "system";
            caseRec.NextAction = "reconcile_projection";
            caseRec.UpdatedAt = DateTime.UtcNow;
            intent.UpdatedAt = DateTime.UtcNow;

            File.WriteAllText(IntentPath(intent.IntentId), JsonSerializer.Serialize(intent, JsonOpts));
            File.WriteAllText(CasePath(caseRec.CaseId), JsonSerializer.Serialize(caseRec, JsonOpts));
        }
    }

    private string IntentPath(string id) => Path.Combine(_root, "intents", Sanitize(id) + ".json");
    private string ResultPath(string key) => Path.Combine(_root, "results", Sanitize(key) + ".json");
    private string CasePath(string id) => Path.Combine(_root, "cases", Sanitize(id) + ".json");
    private string IdempIndexPath(string key) => Path.Combine(_root, "intents", "idemp_" + Sanitize(key) + ".idx");

    /// <summary>
    /// Each character invalid in file names on the current platform becomes '_', so keys such as
    /// "a/b" and "a_b" map to the same file.
    /// </summary>
    private static string Sanitize(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
