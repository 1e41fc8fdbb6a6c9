using System.Globalization;
using AccountingSaaS.UI.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// Writes the audit trail of journal entries (Created / Updated / Deleted / Receipt / Agent rows in
/// TransactionHistories) and reads it back. Each call uses its own scope, so the database the user
/// is signed in to at that moment is the one written.
/// </summary>
public class TransactionHistoryService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public TransactionHistoryService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>One "Created" row for a saved entry.</summary>
    public Task RecordCreationAsync(Transaction transaction)
    {
        return AddAsync(new TransactionHistory
        {
            TransactionId = transaction.Id,
            ChangeType = "Created",
            Summary = $"{transaction.Date:yyyy/MM/dd} {transaction.Description} ¥{transaction.Amount:N0}",
        });
    }

    /// <summary>
    /// One "Updated" row per changed field, all with the same time; account ids are shown by name
    /// from <paramref name="accounts"/>. Nothing is written when no field changed.
    /// </summary>
    public async Task RecordEditAsync(Transaction oldTransaction, Transaction newTransaction, IEnumerable<Account> accounts)
    {
        var names = accounts.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First().Name);
        string AccountName(int id) => names.TryGetValue(id, out var n) ? n : $"ID {id}";
        string Yen(decimal v) => $"¥{v:N0}";
        string Rate(decimal v) => $"{v * 100m:0.##}%";
        string Invoice(bool q) => q ? "適格" : "非適格";

        var now = DateTime.Now;
        var rows = new List<TransactionHistory>();
        void Compare(string field, string label, string? oldRaw, string? newRaw, string? oldShown, string? newShown)
        {
            if (string.Equals(oldRaw, newRaw, StringComparison.Ordinal))
                return;
            rows.Add(new TransactionHistory
            {
                TransactionId = newTransaction.Id,
                EditedAt = now,
                ChangeType = "Updated",
                FieldName = field,
                FieldDisplayName = label,
                OldValue = oldRaw,
                NewValue = newRaw,
                OldDisplayValue = oldShown,
                NewDisplayValue = newShown,
                Summary = $"{label}: {oldShown} → {newShown}",
            });
        }

        var inv = CultureInfo.InvariantCulture;
        Compare(nameof(Transaction.Date), "日付",
            oldTransaction.Date.Date.ToString("yyyy-MM-dd", inv), newTransaction.Date.Date.ToString("yyyy-MM-dd", inv),
            oldTransaction.Date.ToString("yyyy/MM/dd"), newTransaction.Date.ToString("yyyy/MM/dd"));
        Compare(nameof(Transaction.Description), "摘要",
            oldTransaction.Description, newTransaction.Description,
            oldTransaction.Description, newTransaction.Description);
        Compare(nameof(Transaction.Amount), "金額",
            oldTransaction.Amount.ToString(inv), newTransaction.Amount.ToString(inv),
            Yen(oldTransaction.Amount), Yen(newTransaction.Amount));
        Compare(nameof(Transaction.DebitAccountId), "借方科目",
            oldTransaction.DebitAccountId.ToString(inv), newTransaction.DebitAccountId.ToString(inv),
            AccountName(oldTransaction.DebitAccountId), AccountName(newTransaction.DebitAccountId));
        Compare(nameof(Transaction.CreditAccountId), "貸方科目",
            oldTransaction.CreditAccountId.ToString(inv), newTransaction.CreditAccountId.ToString(inv),
            AccountName(oldTransaction.CreditAccountId), AccountName(newTransaction.CreditAccountId));
        Compare(nameof(Transaction.TaxRate), "税率",
            oldTransaction.TaxRate.ToString(inv), newTransaction.TaxRate.ToString(inv),
            Rate(oldTransaction.TaxRate), Rate(newTransaction.TaxRate));
        Compare(nameof(Transaction.TaxAmount), "消費税額",
            oldTransaction.TaxAmount.ToString(inv), newTransaction.TaxAmount.ToString(inv),
            Yen(oldTransaction.TaxAmount), Yen(newTransaction.TaxAmount));
        Compare(nameof(Transaction.IsQualifiedInvoice), "インボイス",
            oldTransaction.IsQualifiedInvoice.ToString(inv), newTransaction.IsQualifiedInvoice.ToString(inv),
            Invoice(oldTransaction.IsQualifiedInvoice), Invoice(newTransaction.IsQualifiedInvoice));
        Compare(nameof(Transaction.InvoiceRegistrationNumber), "登録番号",
            oldTransaction.InvoiceRegistrationNumber ?? "", newTransaction.InvoiceRegistrationNumber ?? "",
            oldTransaction.InvoiceRegistrationNumber ?? "", newTransaction.InvoiceRegistrationNumber ?? "");

        if (rows.Count == 0)
            return;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        db.TransactionHistories.AddRange(rows);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// One "Deleted" row, written before the entry is removed; the id is also kept in the summary
    /// because deleting the entry clears TransactionId.
    /// </summary>
    public Task RecordDeletionAsync(int transactionId, string description, decimal amount)
    {
        return AddAsync(new TransactionHistory
        {
            TransactionId = transactionId,
            ChangeType = "Deleted",
            Summary = $"ID {transactionId}: {description} ¥{amount:N0}",
        });
    }

    /// <summary>One "Receipt" row; action is Upload, Link or Unlink, name the file or receipt id.</summary>
    public Task RecordReceiptActionAsync(int transactionId, string action, string? name)
    {
        var label = action switch
        {
            "Upload" => "証憑をアップロード",
            "Link" => "証憑を紐付け",
            "Unlink" => "証憑の紐付けを解除",
            _ => $"証憑 {action}",
        };
        return AddAsync(new TransactionHistory
        {
            TransactionId = transactionId,
            ChangeType = "Receipt",
            FieldName = action,
            Summary = string.IsNullOrEmpty(name) ? label : $"{label}: {name}",
        });
    }

    /// <summary>One "Agent" row: the tool name in FieldName, its detail in Summary.</summary>
    public Task RecordAgentActionAsync(string action, string summary, int? transactionId = null)
    {
        return AddAsync(new TransactionHistory
        {
            TransactionId = transactionId,
            ChangeType = "Agent",
            FieldName = action,
            Summary = summary,
        });
    }

    /// <summary>The rows of one entry, newest first.</summary>
    public async Task<List<TransactionHistory>> GetHistoryForTransactionAsync(int transactionId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        return await db.TransactionHistories
            .AsNoTracking()
            .Where(h => h.TransactionId == transactionId)
            .OrderByDescending(h => h.EditedAt)
            .ThenByDescending(h => h.Id)
            .ToListAsync();
    }

    /// <summary>The newest <paramref name="count"/> rows of all entries.</summary>
    public async Task<List<TransactionHistory>> GetRecentHistoryAsync(int count)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        return await db.TransactionHistories
            .AsNoTracking()
            .OrderByDescending(h => h.EditedAt)
            .ThenByDescending(h => h.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// A TransactionId that names no entry (e.g. one just rolled back) is stored as null, so the
    /// foreign key does not refuse the row; the summaries carry the id.
    /// </summary>
    private async Task AddAsync(TransactionHistory row)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        if (row.TransactionId is int id && !await db.Transactions.AnyAsync(t => t.Id == id))
            row.TransactionId = null;
        db.TransactionHistories.Add(row);
        await db.SaveChangesAsync();
    }
}
