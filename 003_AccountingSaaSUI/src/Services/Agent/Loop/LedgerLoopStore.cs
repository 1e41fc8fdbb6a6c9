using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AccountingSaaS.UI.Services.Agent.Loop;

#if LEGACY_LEDGER_LOOP_STORE // duplicate of the LoopStore in LoopStore.cs that the build uses; kept out of the build
/// <summary>
/// Each method opens its own SQLite connection. Only ApplySuccessfulProjection and
/// MarkReconciliationRequired group their writes in one transaction.
/// </summary>
public sealed class LoopStore
{
    private readonly string _connectionString;

    public LoopStore(string dbPath)
    {
        _connectionString = $"Data Source={dbPath}";
    }

    /// <summary>
    /// Depends on the connection string being exactly "Data Source=" followed by the path, as the
    /// constructor builds it.
    /// </summary>
    public string DbPath => _connectionString["Data Source=".Length..];

    /// <summary>
    /// Creates the tables if they are missing. The unique index allows only one intent per tenant,
    /// ledger and idempotency key.
    /// </summary>
    public void EnsureSchema()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS commit_intent (
              intent_id TEXT PRIMARY KEY NOT NULL,
              schema_version TEXT NOT NULL DEFAULT 'commit-intent/1',
              tenant_id TEXT NOT NULL,
              ledger_id TEXT NOT NULL,
              case_id TEXT NOT NULL,
              draft_id TEXT NOT NULL,
              idempotency_key TEXT NOT NULL,
              commit_intent_hash TEXT NOT NULL,
              commit_contract_version TEXT NOT NULL DEFAULT 'ledger-loop-commit/3.1.1',
              draft_version INTEGER NOT NULL,
              draft_content_hash TEXT NOT NULL,
              source_snapshot_hash TEXT NOT NULL DEFAULT '',
              displayed_walkthrough_hash TEXT NOT NULL,
              receipt_ref_type TEXT NOT NULL,
              approval_record_id TEXT,
              staged_receipt_id TEXT,
              staged_receipt_verified_hash TEXT,
              final_receipt_id TEXT,
              canonical_request_hash TEXT,
              duplicate_override_binding TEXT NOT NULL DEFAULT 'none',
              attempt_count INTEGER NOT NULL DEFAULT 0,
              last_error_code TEXT,
              last_error_at TEXT,
              state TEXT NOT NULL,
              cloud_transaction_id TEXT,
              link_id TEXT,
              created_at TEXT NOT NULL,
              updated_at TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS idx_commit_intent_idem ON commit_intent(tenant_id, ledger_id, idempotency_key);

            CREATE TABLE IF NOT EXISTS loop_case (
              case_id TEXT PRIMARY KEY NOT NULL,
              business_state TEXT NOT NULL,
              processing_state TEXT NOT NULL,
              authority_status TEXT NOT NULL,
              approval_status TEXT NOT NULL,
              projection_status TEXT NOT NULL,
              cloud_transaction_id TEXT,
              local_journal_id TEXT,
              final_receipt_id TEXT,
              link_id TEXT,
              next_actor TEXT,
              next_action TEXT,
              last_error_code TEXT,
              updated_at TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS commit_result_cache (
              idempotency_key TEXT PRIMARY KEY NOT NULL,
              canonical_request_hash TEXT NOT NULL,
              status TEXT NOT NULL,
              transaction_id TEXT,
              local_journal_id TEXT,
              final_receipt_id TEXT,
              link_id TEXT,
              accounting_audit_event_id TEXT,
              error_code TEXT,
              error_message TEXT,
              committed_at TEXT,
              projection_applied INTEGER NOT NULL DEFAULT 0,
              cached_at TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public void SaveCase(LoopCaseRecord c)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // ApprovalRecordId is not a column, so it is never persisted and comes back null on read.
        cmd.CommandText = """
            INSERT INTO loop_case (case_id, business_state, processing_state, authority_status, approval_status, projection_status,
              cloud_transaction_id, local_journal_id, final_receipt_id, link_id, next_actor, next_action, last_error_code, updated_at)
            VALUES ($id,$bs,$ps,$as,$as2,$pst,$ctx,$lj,$fr,$li,$na,$nav,$le,$u)
            ON CONFLICT(case_id) DO UPDATE SET
              business_state=excluded.business_state,
              processing_state=excluded.processing_state,
              authority_status=excluded.authority_status,
              approval_status=excluded.approval_status,
              projection_status=excluded.projection_status,
              cloud_transaction_id=excluded.cloud_transaction_id,
              local_journal_id=excluded.local_journal_id,
              final_receipt_id=excluded.final_receipt_id,
              link_id=excluded.link_id,
              next_actor=excluded.next_actor,
              next_action=excluded.next_action,
              last_error_code=excluded.last_error_code,
              updated_at=excluded.updated_at
            """;
        cmd.Parameters.AddWithValue("$id", c.CaseId);
        cmd.Parameters.AddWithValue("$bs", c.BusinessState);
        cmd.Parameters.AddWithValue("$ps", c.ProcessingState);
        cmd.Parameters.AddWithValue("$as", c.AuthorityStatus);
        cmd.Parameters.AddWithValue("$as2", c.ApprovalStatus);
        cmd.Parameters.AddWithValue("$pst", c.ProjectionStatus);
        cmd.Parameters.AddWithValue("$ctx", (object?)c.CloudTransactionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lj", (object?)c.LocalJournalId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fr", (object?)c.FinalReceiptId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$li", (object?)c.LinkId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$na", (object?)c.NextActor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nav", (object?)c.NextAction ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$le", (object?)c.LastErrorCode ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public LoopCaseRecord? GetCase(string caseId)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM loop_case WHERE case_id=$id";
        cmd.Parameters.AddWithValue("$id", caseId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadCase(r) : null;
    }

    public void SaveIntent(CommitIntentRecord i)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // On conflict only the hash, state, ids and timestamp are updated. Attempt count, error
        // code, staged receipt fields and DraftContentJson are written only when the row is first
        // inserted; DraftContentJson is not a column at all.
        cmd.CommandText = """
            INSERT INTO commit_intent (
              intent_id, schema_version, tenant_id, ledger_id, case_id, draft_id, idempotency_key, commit_intent_hash,
              commit_contract_version, draft_version, draft_content_hash, source_snapshot_hash, displayed_walkthrough_hash,
              receipt_ref_type, approval_record_id, staged_receipt_id, staged_receipt_verified_hash, final_receipt_id,
              canonical_request_hash, duplicate_override_binding, attempt_count, last_error_code, last_error_at, state,
              cloud_transaction_id, link_id, created_at, updated_at
            ) VALUES ($id,$sv,$tid,$lid,$cid,$did,$ik,$cih,$ccv,$dv,$dch,$ssh,$wh,$rrt,$ari,$sri,$srvh,$fri,$crh,$dob,$ac,$lec,$lea,$state,$ctx,$link,$ca,$ua)
            ON CONFLICT(intent_id) DO UPDATE SET
              canonical_request_hash=excluded.canonical_request_hash,
              state=excluded.state,
              cloud_transaction_id=excluded.cloud_transaction_id,
              link_id=excluded.link_id,
              final_receipt_id=excluded.final_receipt_id,
              updated_at=excluded.updated_at
            """;
        cmd.Parameters.AddWithValue("$id", i.IntentId);
        cmd.Parameters.AddWithValue("$sv", i.SchemaVersion);
        cmd.Parameters.AddWithValue("$tid", i.TenantId);
        cmd.Parameters.AddWithValue("$lid", i.LedgerId);
        cmd.Parameters.AddWithValue("$cid", i.CaseId);
        cmd.Parameters.AddWithValue("$did", i.DraftId);
        cmd.Parameters.AddWithValue("$ik", i.IdempotencyKey);
        cmd.Parameters.AddWithValue("$cih", i.CommitIntentHash);
        cmd.Parameters.AddWithValue("$ccv", i.CommitContractVersion);
        cmd.Parameters.AddWithValue("$dv", i.DraftVersion);
        cmd.Parameters.AddWithValue("$dch", i.DraftContentHash);
        cmd.Parameters.AddWithValue("$ssh", i.SourceSnapshotHash);
        cmd.Parameters.AddWithValue("$wh", i.DisplayedWalkthroughHash);
        cmd.Parameters.AddWithValue("$rrt", i.ReceiptRefType);
        cmd.Parameters.AddWithValue("$ari", (object?)i.ApprovalRecordId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sri", (object?)i.StagedReceiptId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$srvh", (object?)i.StagedReceiptVerifiedHash ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fri", (object?)i.FinalReceiptId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$crh", (object?)i.CanonicalRequestHash ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$dob", i.DuplicateOverrideBinding);
        cmd.Parameters.AddWithValue("$ac", i.AttemptCount);
        cmd.Parameters.AddWithValue("$lec", (object?)i.LastErrorCode ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lea", i.LastErrorAt != null ? (object)i.LastErrorAt.Value.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$state", i.State);
        cmd.Parameters.AddWithValue("$ctx", (object?)i.CloudTransactionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$link", (object?)i.LinkId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ca", i.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$ua", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public CommitIntentRecord? GetIntent(string intentId)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM commit_intent WHERE intent_id=$id";
        cmd.Parameters.AddWithValue("$id", intentId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadIntent(r) : null;
    }

    public CommitIntentRecord? GetIntentByIdempotency(string tenantId, string ledgerId, string idempotencyKey)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM commit_intent WHERE tenant_id=$t AND ledger_id=$l AND idempotency_key=$k";
        cmd.Parameters.AddWithValue("$t", tenantId);
        cmd.Parameters.AddWithValue("$l", ledgerId);
        cmd.Parameters.AddWithValue("$k", idempotencyKey);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadIntent(r) : null;
    }

    public void SaveResultCache(CommitResultCacheRecord cache)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // On conflict error_code, error_message and canonical_request_hash are not updated, so a
        // later save cannot change or clear them in the database.
        cmd.CommandText = """
            INSERT INTO commit_result_cache (
              idempotency_key, canonical_request_hash, status, transaction_id, local_journal_id, final_receipt_id, link_id,
              accounting_audit_event_id, error_code, error_message, committed_at, projection_applied, cached_at
            ) VALUES ($ik,$crh,$st,$tx,$lj,$fr,$li,$aa,$ec,$em,$ca,$pa,$ua)
            ON CONFLICT(idempotency_key) DO UPDATE SET
              status=excluded.status,
              transaction_id=excluded.transaction_id,
              local_journal_id=excluded.local_journal_id,
              final_receipt_id=excluded.final_receipt_id,
              link_id=excluded.link_id,
              projection_applied=excluded.projection_applied,
              cached_at=excluded.cached_at
            """;
        cmd.Parameters.AddWithValue("$ik", cache.IdempotencyKey);
        cmd.Parameters.AddWithValue("$crh", cache.CanonicalRequestHash);
        cmd.Parameters.AddWithValue("$st", cache.Status);
        cmd.Parameters.AddWithValue("$tx", (object?)cache.TransactionId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$lj", (object?)cache.LocalJournalId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$fr", (object?)cache.FinalReceiptId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$li", (object?)cache.LinkId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$aa", (object?)cache.AccountingAuditEventId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ec", (object?)cache.ErrorCode ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$em", (object?)cache.ErrorMessage ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ca", cache.CommittedAt != null ? (object)cache.CommittedAt.Value.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$pa", cache.ProjectionApplied ? 1 : 0);
        cmd.Parameters.AddWithValue("$ua", cache.CachedAt.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public CommitResultCacheRecord? GetResultCache(string idempotencyKey)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM commit_result_cache WHERE idempotency_key=$ik";
        cmd.Parameters.AddWithValue("$ik", idempotencyKey);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadCache(r) : null;
    }

    /// <summary>
    /// Writes the case, the cache and the finalized intent in one transaction, so a crash cannot
    /// leave some of them updated and others not.
    /// </summary>
    public void ApplySuccessfulProjection(
        CommitResultCacheRecord cache,
        CommitIntentRecord intent,
        LoopCaseRecord loopCase,
        string? projectionFailureCode = null,
        string? projectionFailureMessage = null)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            Execute(tx, SaveCaseSql, LoopCaseParams(loopCase));
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO commit_result_cache (
                      idempotency_key, canonical_request_hash, status, transaction_id, local_journal_id, final_receipt_id, link_id,
                      accounting_audit_event_id, error_code, error_message, committed_at, projection_applied, cached_at
                    ) VALUES ($ik,$crh,$st,$tx,$lj,$fr,$li,$aa,$ec,$em,$ca,$pa,$ua)
                    ON CONFLICT(idempotency_key) DO UPDATE SET
                      status=excluded.status,
                      transaction_id=excluded.transaction_id,
                      local_journal_id=excluded.local_journal_id,
                      final_receipt_id=excluded.final_receipt_id,
                      link_id=excluded.link_id,
                      projection_applied=excluded.projection_applied,
                      cached_at=excluded.cached_at
                    """;
                Bind(cmd, CacheParams(cache));
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO commit_intent (
                      intent_id, schema_version, tenant_id, ledger_id, case_id, draft_id, idempotency_key, commit_intent_hash,
                      commit_contract_version, draft_version, draft_content_hash, source_snapshot_hash, displayed_walkthrough_hash,
                      receipt_ref_type, approval_record_id, staged_receipt_id, staged_receipt_verified_hash, final_receipt_id,
                      canonical_request_hash, duplicate_override_binding, attempt_count, last_error_code, last_error_at, state,
                      cloud_transaction_id, link_id, created_at, updated_at
                    ) VALUES ($id,$sv,$tid,$lid,$cid,$did,$ik,$cih,$ccv,$dv,$dch,$ssh,$wh,$rrt,$ari,$sri,$srvh,$fri,$crh,$dob,$ac,$lec,$lea,$state,$ctx,$link,$ca,$ua)
                    ON CONFLICT(intent_id) DO UPDATE SET
                      canonical_request_hash=excluded.canonical_request_hash,
                      state=excluded.state,
                      cloud_transaction_id=excluded.cloud_transaction_id,
                      link_id=excluded.link_id,
                      final_receipt_id=excluded.final_receipt_id,
                      last_error_code=excluded.last_error_code,
                      last_error_at=excluded.last_error_at,
                      updated_at=excluded.updated_at
                    """;
                // These fields are set on the caller's object before the write, so they stay
                // changed even if the transaction rolls back.
                intent.State = "finalized";
                intent.LastErrorCode = projectionFailureCode;
                intent.LastErrorAt = projectionFailureCode != null ? DateTime.UtcNow : null;
                Bind(cmd, IntentParams(intent));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// In one transaction, marks the case and intent for reconciliation and keeps the cache row as
    /// succeeded with projection_applied set to 0.
    /// </summary>
    public void MarkReconciliationRequired(CommitIntentRecord intent, LoopCaseRecord loopCase, CommitResultCacheRecord? cache, string errorCode)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            loopCase.ProjectionStatus = "reconciliation_required";
            loopCase.ProcessingState = "commit_unknown";
            Execute(tx, SaveCaseSql, LoopCaseParams(loopCase));

            intent.State = "result_unknown";
            intent.LastErrorCode = errorCode;
            intent.LastErrorAt = DateTime.UtcNow;
            using var cmdI = conn.CreateCommand();
            cmdI.Transaction = tx;
            cmdI.CommandText = """
                UPDATE commit_intent SET state=$st, last_error_code=$ec, last_error_at=$ea, updated_at=$ua WHERE intent_id=$id
                """;
            cmdI.Parameters.AddWithValue("$st", intent.State);
            cmdI.Parameters.AddWithValue("$ec", errorCode);
            cmdI.Parameters.AddWithValue("$ea", intent.LastErrorAt.Value.ToString("O"));
            cmdI.Parameters.AddWithValue("$ua", DateTime.UtcNow.ToString("O"));
            cmdI.Parameters.AddWithValue("$id", intent.IntentId);
            cmdI.ExecuteNonQuery();

            if (cache != null)
            {
                using var cmdC = conn.CreateCommand();
                cmdC.Transaction = tx;
                // Status is forced to succeeded because this is only called after the authority
                // has committed.
                cmdC.CommandText = "UPDATE commit_result_cache SET error_code=$ec, error_message=$em, projection_applied=0, status='succeeded' WHERE idempotency_key=$ik";
                cmdC.Parameters.AddWithValue("$ec", errorCode);
                cmdC.Parameters.AddWithValue("$em", errorCode);
                cmdC.Parameters.AddWithValue("$ik", cache.IdempotencyKey);
                cmdC.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    private static readonly string SaveCaseSql = """
        INSERT INTO loop_case (case_id, business_state, processing_state, authority_status, approval_status, projection_status,
          cloud_transaction_id, local_journal_id, final_receipt_id, link_id, next_actor, next_action, last_error_code, updated_at)
        VALUES ($id,$bs,$ps,$as,$as2,$pst,$ctx,$lj,$fr,$li,$na,$nav,$le,$u)
        ON CONFLICT(case_id) DO UPDATE SET
          business_state=excluded.business_state,
          processing_state=excluded.processing_state,
          authority_status=excluded.authority_status,
          approval_status=excluded.approval_status,
          projection_status=excluded.projection_status,
          cloud_transaction_id=excluded.cloud_transaction_id,
          local_journal_id=excluded.local_journal_id,
          final_receipt_id=excluded.final_receipt_id,
          link_id=excluded.link_id,
          next_actor=excluded.next_actor,
          next_action=excluded.next_action,
          last_error_code=excluded.last_error_code,
          updated_at=excluded.updated_at
        """;

    private static void Execute(SqliteTransaction tx, string sql, SqliteParameter[] parameters)
    {
        using var cmd = tx.Connection!.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        Bind(cmd, parameters);
        cmd.ExecuteNonQuery();
    }

    private static void Bind(SqliteCommand cmd, SqliteParameter[] ps)
    {
        foreach (var p in ps)
            cmd.Parameters.Add(p);
    }

    private static SqliteParameter[] LoopCaseParams(LoopCaseRecord c) =>
    [
        new("$id", c.CaseId),
        new("$bs", c.BusinessState),
        new("$ps", c.ProcessingState),
        new("$as", c.AuthorityStatus),
        new("$as2", c.ApprovalStatus),
        new("$pst", c.ProjectionStatus),
        new("$ctx", (object?)c.CloudTransactionId ?? DBNull.Value),
        new("$lj", (object?)c.LocalJournalId ?? DBNull.Value),
        new("$fr", (object?)c.FinalReceiptId ?? DBNull.Value),
        new("$li", (object?)c.LinkId ?? DBNull.Value),
        new("$na", (object?)c.NextActor ?? DBNull.Value),
        new("$nav", (object?)c.NextAction ?? DBNull.Value),
        new("$le", (object?)c.LastErrorCode ?? DBNull.Value),
        new("$u", DateTime.UtcNow.ToString("O")),
    ];

    private static SqliteParameter[] CacheParams(CommitResultCacheRecord cache) =>
    [
        new("$ik", cache.IdempotencyKey),
        new("$crh", cache.CanonicalRequestHash),
        new("$st", cache.Status),
        new("$tx", (object?)cache.TransactionId ?? DBNull.Value),
        new("$lj", (object?)cache.LocalJournalId ?? DBNull.Value),
        new("$fr", (object?)cache.FinalReceiptId ?? DBNull.Value),
        new("$li", (object?)cache.LinkId ?? DBNull.Value),
        new("$aa", (object?)cache.AccountingAuditEventId ?? DBNull.Value),
        new("$ec", (object?)cache.ErrorCode ?? DBNull.Value),
        new("$em", (object?)cache.ErrorMessage ?? DBNull.Value),
        new("$ca", cache.CommittedAt != null ? (object)cache.CommittedAt.Value.ToString("O") : DBNull.Value),
        new("$pa", cache.ProjectionApplied ? 1 : 0),
        new("$ua", cache.CachedAt.ToString("O")),
    ];

    private static SqliteParameter[] IntentParams(CommitIntentRecord i) =>
    [
        new("$id", i.IntentId),
        new("$sv", i.SchemaVersion),
        new("$tid", i.TenantId),
        new("$lid", i.LedgerId),
        new("$cid", i.CaseId),
        new("$did", i.DraftId),
        new("$ik", i.IdempotencyKey),
        new("$cih", i.CommitIntentHash),
        new("$ccv", i.CommitContractVersion),
        new("$dv", i.DraftVersion),
        new("$dch", i.DraftContentHash),
        new("$ssh", i.SourceSnapshotHash),
        new("$wh", i.DisplayedWalkthroughHash),
        new("$rrt", i.ReceiptRefType),
        new("$ari", (object?)i.ApprovalRecordId ?? DBNull.Value),
        new("$sri", (object?)i.StagedReceiptId ?? DBNull.Value),
        new("$srvh", (object?)i.StagedReceiptVerifiedHash ?? DBNull.Value),
        new("$fri", (object?)i.FinalReceiptId ?? DBNull.Value),
        new("$crh", (object?)i.CanonicalRequestHash ?? DBNull.Value),
        new("$dob", i.DuplicateOverrideBinding),
        new("$ac", i.AttemptCount),
        new("$lec", (object?)i.LastErrorCode ?? DBNull.Value),
        new("$lea", i.LastErrorAt != null ? (object)i.LastErrorAt.Value.ToString("O") : DBNull.Value),
        new("$state", i.State),
        new("$ctx", (object?)i.CloudTransactionId ?? DBNull.Value),
        new("$link", (object?)i.LinkId ?? DBNull.Value),
        new("$ca", i.CreatedAt.ToString("O")),
        new("$ua", DateTime.UtcNow.ToString("O")),
    ];

    /// <summary>
    /// Columns are read by position, so the SELECT * column order must match the CREATE TABLE
    /// order.
    /// </summary>
    private static LoopCaseRecord ReadCase(SqliteDataReader r) => new()
    {
        CaseId = r.GetString(0),
        BusinessState = r.GetString(1),
        ProcessingState = r.GetString(2),
        AuthorityStatus = r.GetString(3),
        ApprovalStatus = r.GetString(4),
        ProjectionStatus = r.GetString(5),
        CloudTransactionId = Get(r, 6),
        LocalJournalId = Get(r, 7),
        FinalReceiptId = Get(r, 8),
        LinkId = Get(r, 9),
        NextActor = Get(r, 10),
        NextAction = Get(r, 11),
        LastErrorCode = Get(r, 12),
        UpdatedAt = DateTime.Parse(r.GetString(13)),
    };

    private static CommitIntentRecord ReadIntent(SqliteDataReader r) => new()
    {
        IntentId = r.GetString(0),
        SchemaVersion = r.GetString(1),
        TenantId = r.GetString(2),
        LedgerId = r.GetString(3),
        CaseId = r.GetString(4),
        DraftId = r.GetString(5),
        IdempotencyKey = r.GetString(6),
        CommitIntentHash = r.GetString(7),
        CommitContractVersion = r.GetString(8),
        DraftVersion = r.GetInt32(9),
        DraftContentHash = r.GetString(10),
        SourceSnapshotHash = r.GetString(11),
        DisplayedWalkthroughHash = r.GetString(12),
        ReceiptRefType = r.GetString(13),
        ApprovalRecordId = Get(r, 14),
        StagedReceiptId = Get(r, 15),
        StagedReceiptVerifiedHash = Get(r, 16),
        FinalReceiptId = Get(r, 17),
        CanonicalRequestHash = Get(r, 18),
        DuplicateOverrideBinding = r.GetString(19),
        AttemptCount = r.GetInt32(20),
        LastErrorCode = Get(r, 21),
        LastErrorAt = r.IsDBNull(22) ? null : DateTime.Parse(r.GetString(22)),
        State = r.GetString(23),
        CloudTransactionId = Get(r, 24),
        LinkId = Get(r, 25),
        CreatedAt = DateTime.Parse(r.GetString(26)),
        UpdatedAt = DateTime.Parse(r.GetString(27)),
    };

    private static CommitResultCacheRecord ReadCache(SqliteDataReader r) => new()
    {
        IdempotencyKey = r.GetString(0),
        CanonicalRequestHash = r.GetString(1),
        Status = r.GetString(2),
        TransactionId = Get(r, 3),
        LocalJournalId = Get(r, 4),
        FinalReceiptId = Get(r, 5),
        LinkId = Get(r, 6),
        AccountingAuditEventId = Get(r, 7),
        ErrorCode = Get(r, 8),
        ErrorMessage = Get(r, 9),
        CommittedAt = r.IsDBNull(10) ? null : DateTime.Parse(r.GetString(10)),
        ProjectionApplied = r.GetInt32(11) != 0,
        CachedAt = DateTime.Parse(r.GetString(12)),
    };

    private static string? Get(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
}
#endif

public sealed class LoopCaseRecord
{
    public string CaseId { get; set; } = "";
    public string BusinessState { get; set; } = "drafted";
    public string ProcessingState { get; set; } = "idle";
    public string AuthorityStatus { get; set; } = "local_only";
    public string ApprovalStatus { get; set; } = "none";
    public string ProjectionStatus { get; set; } = "not_applicable";
    public string? ApprovalRecordId { get; set; }
    public string? CloudTransactionId { get; set; }
    public string? LocalJournalId { get; set; }
    public string? FinalReceiptId { get; set; }
    public string? LinkId { get; set; }
    public string? NextActor { get; set; }
    public string? NextAction { get; set; }
    public string? LastErrorCode { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class CommitIntentRecord
{
    public string IntentId { get; set; } = "";
    public string SchemaVersion { get; set; } = "commit-intent/1";
    public string TenantId { get; set; } = "";
    public string LedgerId { get; set; } = "";
    public string CaseId { get; set; } = "";
    public string DraftId { get; set; } = "";
    public string IdempotencyKey { get; set; } = "";
    public string CommitIntentHash { get; set; } = "";
    public string CommitContractVersion { get; set; } = "ledger-loop-commit/3.1.1";
    public int DraftVersion { get; set; }
    public string DraftContentHash { get; set; } = "";
    public string SourceSnapshotHash { get; set; } = "";
    public string DisplayedWalkthroughHash { get; set; } = "";
    public string ReceiptRefType { get; set; } = "staged";
    public string? ApprovalRecordId { get; set; }
    public string? StagedReceiptId { get; set; }
    public string? StagedReceiptVerifiedHash { get; set; }
    public string? FinalReceiptId { get; set; }
    public string? CanonicalRequestHash { get; set; }
    public string DuplicateOverrideBinding { get; set; } = "none";
    public int AttemptCount { get; set; }
    public string? LastErrorCode { get; set; }
    public DateTime? LastErrorAt { get; set; }
    public string State { get; set; } = "pending";
    public string? CloudTransactionId { get; set; }
    public string? LinkId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>サーバーへ送る明細（ローカル reconcile 用）。</summary>
    public string? DraftContentJson { get; set; }
}

public sealed class CommitResultCacheRecord
{
    public string IdempotencyKey { get; set; } = "";
    public string CanonicalRequestHash { get; set; } = "";
    public string Status { get; set; } = "";
    public string? TransactionId { get; set; }
    public string? LocalJournalId { get; set; }
    public string? FinalReceiptId { get; set; }
    public string? LinkId { get; set; }
    public string? AccountingAuditEventId { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? CommittedAt { get; set; }
    public bool ProjectionApplied { get; set; }
    public DateTime CachedAt { get; set; } = DateTime.UtcNow;
}
