/*
 * Brings the SQLite schema up to date at startup and declares three entity classes.
 * MigrateAndPatch repairs the migration history for the e-tax user fields, applies EF Core
 * migrations, switches to WAL and runs AgentSchemaPatcher; MigrateAndPatchAsync does the same
 * without the WAL step. TransactionHistory records field-level edits, SpreadsheetDraftRow keeps
 * per-user grid drafts, and TransactionTemplate stores reusable debit/credit pairs with tax
 * defaults.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Data;

/// <summary>
/// Web / MAUI ホスト間で共有する DB 初期化ロジック。
/// </summary>
public static class DatabaseInitializer
{
    public static void MigrateAndPatch(ApplicationDbContext db)
    {
        // Runs first so that a column already present is recorded as migrated before Migrate
        // decides which migrations are still pending.
        ResolveETaxMigrationConflict(db);
        db.Database.Migrate();
        db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
        AgentSchemaPatcher.EnsureAgentAuditSchema(db);
    }

    public static async Task MigrateAndPatchAsync(
        ApplicationDbContext db,
        CancellationToken cancellationToken = default)
    {
        ResolveETaxMigrationConflict(db);
        // Only the migration receives the cancellation token; the repair before it and the schema
        // patch after it run synchronously without it.
        await db.Database.MigrateAsync(cancellationToken);
        AgentSchemaPatcher.EnsureAgentAuditSchema(db);
    }

    /// <summary>
    /// 20260731000000_AddETaxUserFields の AddColumn が settings 列既存で死亡し
    /// マイグレーションが未登録になる事態を検出し、登録を自動修復する。
    /// </summary>
    private static void ResolveETaxMigrationConflict(ApplicationDbContext db)
    {
        try
        {
            var conn = db.Database.GetDbConnection();
            // Remembers whether the caller had the connection open, so the finally block closes it
            // only when this method opened it.
            var wasOpen = conn.State == System.Data.ConnectionState.Open;
            if (!wasOpen) conn.Open();
            try
            {
                bool hasETaxColumn = false;
                using (var cmd = conn.CreateCommand())
                {
                    // table_info yields one row per column with the column name at ordinal 1; the
                    // name match ignores case.
                    cmd.CommandText = "PRAGMA table_info('AspNetUsers');";
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        if (string.Equals(reader.GetString(1), "TaxpayerIdentificationNumber", StringComparison.OrdinalIgnoreCase))
                        {
                            hasETaxColumn = true;
                            break;
                        }
                    }
                }
                // Without the column the migration can still add it, so there is nothing to
                // repair.
                if (!hasETaxColumn) return;

                bool isRegistered = false;
                using (var cmd = conn.CreateCommand())
                {
                    // Checks that the history table exists first; on a fresh database it is
                    // missing and a count against it would throw.
                    cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='__EFMigrationsHistory';";
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        using var cmd2 = conn.CreateCommand();
                        cmd2.CommandText = "SELECT COUNT(*) FROM __EFMigrationsHistory WHERE MigrationId='20260731000000_AddETaxUserFields';";
                        isRegistered = Convert.ToInt32(cmd2.ExecuteScalar()) > 0;
                    }
                }

                // CREATE TABLE IF NOT EXISTS and INSERT OR IGNORE let the repair run again
                // harmlessly: an existing history table is kept and a duplicate row is skipped.
                if (!isRegistered)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "CREATE TABLE IF NOT EXISTS __EFMigrationsHistory (\n" +
                                          "    MigrationId TEXT NOT NULL PRIMARY KEY,\n" +
                                          "    ProductVersion TEXT NOT NULL\n" +
                                          ");";
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "INSERT OR IGNORE INTO __EFMigrationsHistory (MigrationId, ProductVersion) " +
                                          "VALUES ('20260731000000_AddETaxUserFields', '9.0.0');";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                if (!wasOpen && conn.State == System.Data.ConnectionState.Open) conn.Close();
            }
        }
        catch (Exception)
        {
            // 検出ロジック自体の失敗は無視（通常マイグレーションを妨げない）
        }
    }
}
/// <summary>
/// One row per recorded change, with raw and display forms of the old and new values; EditedAt
/// defaults to local time, and TransactionId is nullable, so a row can exist without a linked
/// transaction.
/// </summary>
public class TransactionHistory
{
    public int Id { get; set; }
    public int? TransactionId { get; set; }
    public Transaction? Transaction { get; set; }
    public DateTime EditedAt { get; set; } = DateTime.Now;
    public string? FieldName { get; set; }
    public string? FieldDisplayName { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string? OldDisplayValue { get; set; }
    public string? NewDisplayValue { get; set; }
    public string? Summary { get; set; }
    /// <summary>
    /// Required rejects null and, by default, empty strings, so the "Updated" default keeps a new
    /// row valid.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    public string ChangeType { get; set; } = "Updated"; // "Created", "Updated", "Deleted"
}
/// <summary>
/// ブラウザ版 Excel 風入力グリッドの未保存ドラフトを、端末をまたいでサーバーに保持するテーブル。
/// 伝票としてサーバー保存される Transaction / JournalEntry とは独立している。
/// </summary>
public class SpreadsheetDraftRow
{
    public int Id { get; set; }
    /// <summary>
    /// UserId starts as an empty string, which Required rejects by default, so it must be set
    /// before validation passes.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.MaxLength(450)]
    public string UserId { get; set; } = "";
    public int SortOrder { get; set; }
    public DateTime Date { get; set; } = DateTime.Today;
    [System.ComponentModel.DataAnnotations.MaxLength(32)]
    public string? DateInput { get; set; }
    [System.ComponentModel.DataAnnotations.MaxLength(500)]
    public string Description { get; set; } = "";
    /// <summary>
    /// Account and amount fields are nullable, so a grid row can be saved before they are filled
    /// in.
    /// </summary>
    public int? DebitAccountId { get; set; }
    public int? CreditAccountId { get; set; }
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "decimal(18,2)")]
    public decimal? Amount { get; set; }

    // ---- 消費税/インボイス関連 ----
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "decimal(18,2)")]
    public decimal TaxRate { get; set; } = 0.10m;           // デフォルト 0.10 (10%)

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "decimal(18,2)")]
    public decimal TaxAmount { get; set; } = 0;

    public bool IsQualifiedInvoice { get; set; } = true;    // 適格請求書

    [System.ComponentModel.DataAnnotations.MaxLength(32)]
    public string? InvoiceRegistrationNumber { get; set; }  // インボイス登録番号(T+13桁)
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
public class TransactionTemplate
{
    public int Id { get; set; }

    [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "テンプレート名は必須です")]
    [System.ComponentModel.DataAnnotations.StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [System.ComponentModel.DataAnnotations.StringLength(500)]
    public string? Description { get; set; } // 取引内容 (例: 電話代)

    [System.ComponentModel.DataAnnotations.Required]
    public int DebitAccountId { get; set; } // 借方科目

    [System.ComponentModel.DataAnnotations.Required]
    public int CreditAccountId { get; set; } // 貸方科目

    /// <summary>
    /// Unlike SpreadsheetDraftRow.TaxRate, no column type is set here, so the provider's default
    /// decimal mapping applies.
    /// </summary>
    public decimal TaxRate { get; set; } = 0.10m; // デフォルト 0.10 (10%)

    public bool IsQualifiedInvoice { get; set; } = true;

    [System.ComponentModel.DataAnnotations.StringLength(20)]
    public string? InvoiceRegistrationNumber { get; set; } // 取引先登録番号

    public int SortOrder { get; set; } = 0;

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;

    // ナビゲーションプロパティ
    [System.ComponentModel.DataAnnotations.Schema.ForeignKey("DebitAccountId")]
    public virtual Account DebitAccount { get; set; } = null!;

    /// <summary>
    /// Both navigations point at Account, so each ForeignKey attribute names the ID column it uses;
    /// null! only suppresses the nullable warning.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.ForeignKey("CreditAccountId")]
    public virtual Account CreditAccount { get; set; } = null!;
}
