/*
 * Brings the SQLite schema up to date with raw SQL outside migrations. It always creates the
 * spreadsheet draft table and index if they are absent. It rebuilds TransactionHistories only when
 * its TransactionId column is still NOT NULL. SQLite cannot change a column's nullability in
 * place, so the table is copied into a new one, dropped and renamed. EnsureCallCount counts those
 * rebuilds.
 */
using Microsoft.EntityFrameworkCore;

namespace AccountingSaaS.UI.Data;

public static class AgentSchemaPatcher
{
    /// <summary>TransactionHistories を再作成して nullable TransactionId を反映した回数（テスト用）。</summary>
    public static int EnsureCallCount { get; private set; }

    public static void ResetCallCount() => EnsureCallCount = 0;

    public static void EnsureAgentAuditSchema(ApplicationDbContext db)
    {
        // The draft table runs first and on every call, even when the history table needs no
        // rebuild.
        EnsureSpreadsheetDraftSchema(db);

        // After one successful rebuild the column reads as nullable, so later calls stop here.
        if (IsTransactionIdNullable(db))
            return;

        // Incremented before the rebuild runs, so a rebuild that fails partway still counts.
        EnsureCallCount++;

        // Foreign-key enforcement is off for the drop and rename, and is switched back on at the
        // end.
        db.Database.ExecuteSqlRaw("PRAGMA foreign_keys=OFF;");

        db.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS TransactionHistories_agent_tmp (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                TransactionId INTEGER NULL,
                EditedAt TEXT NOT NULL,
                ChangeType TEXT NOT NULL,
                FieldName TEXT NULL,
                FieldDisplayName TEXT NULL,
                OldValue TEXT NULL,
                NewValue TEXT NULL,
                OldDisplayValue TEXT NULL,
                NewDisplayValue TEXT NULL,
                Summary TEXT NULL
            );
            """);

        // Ids are copied as they are, so existing history rows keep their keys.
        db.Database.ExecuteSqlRaw("""
            INSERT INTO TransactionHistories_agent_tmp
                (Id, TransactionId, EditedAt, ChangeType, FieldName, FieldDisplayName,
                 OldValue, NewValue, OldDisplayValue, NewDisplayValue, Summary)
            SELECT Id, TransactionId, EditedAt, ChangeType, FieldName, FieldDisplayName,
                   OldValue, NewValue, OldDisplayValue, NewDisplayValue, Summary
            FROM TransactionHistories;
            """);

        db.Database.ExecuteSqlRaw("DROP TABLE TransactionHistories;");
        db.Database.ExecuteSqlRaw(
            "ALTER TABLE TransactionHistories_agent_tmp RENAME TO TransactionHistories;");
        db.Database.ExecuteSqlRaw("""
            CREATE INDEX IF NOT EXISTS IX_TransactionHistories_TransactionId
            ON TransactionHistories (TransactionId);
            """);
        // This is only reached when every statement above succeeded; a failure throws before it
        // and leaves enforcement off on this connection.
        db.Database.ExecuteSqlRaw("PRAGMA foreign_keys=ON;");
    }

    /// <summary>スプレッド下書き（`agent_UI_SPEC.md` §1.4）テーブルを作成する。</summary>
    public static void EnsureSpreadsheetDraftSchema(ApplicationDbContext db)
    {
        db.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS SpreadsheetDraftRows (
                Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                UserId TEXT NOT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                Date TEXT NOT NULL,
                DateInput TEXT NULL,
                Description TEXT NOT NULL DEFAULT '',
                DebitAccountId INTEGER NULL,
                CreditAccountId INTEGER NULL,
                Amount TEXT NULL,
                TaxRate TEXT NOT NULL DEFAULT '0.1',
                TaxAmount TEXT NOT NULL DEFAULT '0',
                IsQualifiedInvoice INTEGER NOT NULL DEFAULT 1,
                InvoiceRegistrationNumber TEXT NULL,
                UpdatedAt TEXT NOT NULL
            );
            """);

        db.Database.ExecuteSqlRaw("""
            CREATE INDEX IF NOT EXISTS IX_SpreadsheetDraftRows_UserId
            ON SpreadsheetDraftRows (UserId);
            """);
    }

    private static bool IsTransactionIdNullable(ApplicationDbContext db)
    {
        var conn = db.Database.GetDbConnection();
        // The connection is opened here only if it was closed, and the finally block closes it
        // again only in that case.
        var wasClosed = conn.State != System.Data.ConnectionState.Open;
        if (wasClosed)
            conn.Open();

        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info('TransactionHistories')";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // table_info returns one row per column, with the column name at ordinal 1.
                if (reader.GetString(1) != "TransactionId")
                    continue;

                // Ordinal 3 is the notnull flag, where 0 means the column accepts NULL.
                return reader.GetInt32(3) == 0;
            }

            // A missing column, or a missing table with no rows, counts as nullable, so no rebuild
            // is attempted.
            return true;
        }
        finally
        {
            if (wasClosed && conn.State == System.Data.ConnectionState.Open)
                conn.Close();
        }
    }
}
