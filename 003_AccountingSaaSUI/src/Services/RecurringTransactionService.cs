/*
 * Turns due recurring templates into journal transactions and moves each template's next due date
 * forward. GetDueTransactionsAsync picks active templates with both accounts set whose NextDueDate
 * is today or earlier. GetGenerationCount predicts how many dates such a list would produce.
 * ProcessTransactionsAsync reloads the templates as tracked entities and puts the new transactions
 * under one new batch. Both walks share the same date stepping: PreferredDay picks the day of
 * month, and AdvanceMonthly or AdvanceYearly steps from one due date to the next.
 */
using AccountingSaaS.UI.Data;
using Microsoft.EntityFrameworkCore;

namespace AccountingSaaS.UI.Services;

public class RecurringTransactionService
{
    private readonly ApplicationDbContext _context;

    public RecurringTransactionService(ApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// 処理対象の定期取引を取得（実行日が本日以前のアクティブなもの）
    /// </summary>
    public async Task<List<RecurringTransaction>> GetDueTransactionsAsync()
    {
        var today = DateTime.Today;
        // AsNoTracking means edits to these objects are not saved, so ProcessTransactionsAsync
        // reloads them by id before changing them.
        return await _context.RecurringTransactions
            .AsNoTracking()
            .Where(rt => rt.IsActive && rt.NextDueDate <= today && rt.DebitAccountId != null && rt.CreditAccountId != null)
            .ToListAsync();
    }

    /// <summary>
    /// デバッグ用：現在のDB接続先と件数を確認
    /// </summary>
    public async Task<string> GetDebugInfoAsync()
    {
        var connectionString = _context.Database.GetDbConnection().ConnectionString;
        var count = await _context.RecurringTransactions.CountAsync();
        var first = await _context.RecurringTransactions.OrderBy(r => r.NextDueDate).FirstOrDefaultAsync();
        // Shows the connection string, the row count and the earliest NextDueDate, or "None" when
        // the table is empty.
        return $"Service Path: {connectionString} | Count: {count} | First: {first?.NextDueDate.ToString() ?? "None"}";
    }

    /// <summary>
    /// 生成されるであろう取引の件数を予測する
    /// </summary>
    public int GetGenerationCount(List<RecurringTransaction> templates)
    {
        int count = 0;
        var today = DateTime.Today;
        
        foreach (var t in templates)
        {
            // Dates before 2000 count nothing here, whereas ProcessTransactionsAsync restarts such
            // a template from today, so the prediction and the real run can differ for those rows.
            if (t.NextDueDate < new DateTime(2000, 1, 1)) continue;
            var cursor = t.NextDueDate.Date;
            int preferredDay = PreferredDay(t, cursor);
            int safety = 0;
            // The safety counter caps one template at 1000 dates even when its due date lies far
            // in the past.
            while (cursor <= today && safety < 1000)
            {
                count++;
                safety++;
                if (t.Frequency == RecurringFrequency.Monthly)
                {
                    cursor = AdvanceMonthly(cursor, preferredDay);
                }
                else if (t.Frequency == RecurringFrequency.Yearly)
                {
                    cursor = AdvanceYearly(cursor, preferredDay);
                }
                else
                {
                    break; // Manual等の場合は1回で終了
                }
            }
        }
        return count;
    }

    /// <summary>
    /// 指定された定期取引を実際の伝票として生成し、次回の実施予定日を更新する
    /// </summary>
    public async Task ProcessTransactionsAsync(List<RecurringTransaction> templates, bool includeCatchUp)
    {
        var ids = templates.Select(t => t.Id).ToList();
        var dbTemplates = await _context.RecurringTransactions
            .Where(t => ids.Contains(t.Id))
            .ToListAsync();

        // With no matching rows the method returns before a batch is created, so an empty call
        // leaves no empty batch behind.
        if (!dbTemplates.Any()) return;

        // 1. 新しいバッチを作成
        var batch = new TransactionBatch 
        { 
            Type = "Recurring",
            Description = $"定期取引の自動生成 ({DateTime.Now}) - {(includeCatchUp ? "遡及あり" : "直近のみ")}",
            CreatedAt = DateTime.Now
        };
        _context.TransactionBatches.Add(batch);
        // Saving here gives the batch its generated Id, which each new transaction copies into
        // BatchId.
        await _context.SaveChangesAsync(); // IDを確定させる
        
        var today = DateTime.Today;

        foreach (var template in dbTemplates)
        {
            var datesToProcess = new List<DateTime>();
            var cursor = template.NextDueDate.Date;
            if (cursor < new DateTime(2000, 1, 1)) cursor = DateTime.Today;
            int preferredDay = PreferredDay(template, cursor);
            int safety = 0;
            
            // Example for a monthly template due 10 January when today is 20 March: the list holds
            // 10 January, 10 February and 10 March, and the next cursor, 10 April, ends the loop.
            while (cursor <= today && safety < 1000)
            {
                datesToProcess.Add(cursor);
                safety++;
                if (template.Frequency == RecurringFrequency.Monthly)
                {
                    cursor = AdvanceMonthly(cursor, preferredDay);
                }
                else if (template.Frequency == RecurringFrequency.Yearly)
                {
                    cursor = AdvanceYearly(cursor, preferredDay);
                }
                else
                {
                    break; // 手動は「全件」＝1件だけ
                }
            }

            if (datesToProcess.Any())
            {
                // Without catch-up only the latest date is booked, 10 March in that example, yet
                // the dates it skips are never generated later because the due date still moves
                // past all of them.
                var targets = includeCatchUp ? datesToProcess : datesToProcess.TakeLast(1).ToList();
                
                foreach (var date in targets)
                {
                    var txn = new Transaction
                    {
                        Date = date.Date,
                        Description = template.Description,
                        Amount = template.Amount,
                        DebitAccountId = template.DebitAccountId!.Value,
                        CreditAccountId = template.CreditAccountId!.Value,
                        TaxRate = template.TaxRate,
                        TaxAmount = TaxHelper.CalculateInclusiveTaxAmount(template.Amount, template.TaxRate),
                        Type = TransactionType.Recurring,
                        BatchId = batch.Id,
                        Batch = batch
                    };
                    _context.Transactions.Add(txn);
                }

                template.LastGeneratedDate = datesToProcess.Last();

                // 次回の実施予定日を更新
                var nextDate = datesToProcess.Last();
                // Frequencies other than monthly and yearly keep the processed date as
                // NextDueDate, so the template stays due on the next run.
                if (template.Frequency == RecurringFrequency.Monthly)
                {
                    nextDate = AdvanceMonthly(nextDate, preferredDay);
                }
                else if (template.Frequency == RecurringFrequency.Yearly)
                {
                    nextDate = AdvanceYearly(nextDate, preferredDay);
                }
                template.NextDueDate = nextDate;
            }
        }

        // The new transactions and the template updates are written in this one call; the batch
        // row was already saved earlier.
        await _context.SaveChangesAsync();
    }

    // A monthly due date clamped to a short month's end keeps the day of the last generated date,
    // so 31 January, then 28 February, then 31 March again.
    private static int PreferredDay(RecurringTransaction template, DateTime dueDate) =>
        template.Frequency == RecurringFrequency.Monthly && template.LastGeneratedDate is DateTime last
            && last.Day > dueDate.Day && AdvanceMonthly(last.Date, last.Day) == dueDate
            ? last.Day : dueDate.Day;

    /// <summary>
    /// Steps to the same day of the next month, rolling December into January of the next year and
    /// capping the day at the month's length, so 15 December 2024 gives 15 January 2025.
    /// </summary>
    internal static DateTime AdvanceMonthly(DateTime from, int preferredDay)
    {
        int year = from.Year;
        int month = from.Month + 1;
        if (month > 12)
        {
            month = 1;
            year++;
        }
        int day = Math.Min(preferredDay, DateTime.DaysInMonth(year, month));
        return new DateTime(year, month, day);
    }

    /// <summary>
    /// Capping the day means 29 February 2024 gives 28 February 2025, and PreferredDay applies only
    /// to monthly templates, so later years stay on the 28th.
    /// </summary>
    internal static DateTime AdvanceYearly(DateTime from, int preferredDay)
    {
        int year = from.Year + 1;
        int month = from.Month;
        int day = Math.Min(preferredDay, DateTime.DaysInMonth(year, month));
        return new DateTime(year, month, day);
    }
}
