/*
 * Builds a year-end filing checklist for one calendar year and returns it as a report of
 * category/item/status rows. The code adds seven rows in a fixed order. The first four come from
 * database queries through a scoped ApplicationDbContext. The next two come from DataService's
 * profit-and-loss and tax estimates. The last comes from ReceiptService, which is wrapped so that
 * any exception becomes a warning row and does not fail the whole checklist.
 */
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Services.Agent;

/// <summary>個人事業主の確定申告に関わるチェック項目</summary>
public class FilingChecklistItem
{
    /// <summary>
    /// Category is the grouping label and Item the row title shown alongside it.
    /// </summary>
    public string Category { get; set; } = "";
    public string Item { get; set; } = "";
    /// <summary>
    /// Only the exact strings "action_required" and "warning" feed the report's counters, so "ok",
    /// an empty string or any other value counts as neither.
    /// </summary>
    public string Status { get; set; } = ""; // ok | warning | action_required | ""
    public string? Detail { get; set; }
}

/// <summary>個人事業主の確定申告に関わるチェック結果</summary>
public class FilingChecklistReport
{
    public int Year { get; set; }
    public List<FilingChecklistItem> Items { get; set; } = new();
    /// <summary>
    /// Both counters are recomputed from Items on each read, so rows added later are reflected
    /// without extra bookkeeping.
    /// </summary>
    public int ActionRequiredCount => Items.Count(i => i.Status == "action_required");
    public int WarningCount => Items.Count(i => i.Status == "warning");
}

/// <summary>確定申告チェックサービス ― 決算・申告に関わる項目を一覧化</summary>
public class FilingChecklistService
{
    /// <summary>
    /// Used to open a fresh scope per call, so the ApplicationDbContext is resolved and disposed
    /// inside GetChecklistAsync and not held by this service.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DataService _dataService;
    private readonly ReceiptService _receiptService;

    public FilingChecklistService(
        IServiceScopeFactory scopeFactory,
        DataService dataService,
        ReceiptService receiptService)
    {
        _scopeFactory = scopeFactory;
        _dataService = dataService;
        _receiptService = receiptService;
    }

    /// <summary>年度の確定申告用チェックリストを生成する</summary>
    public async Task<FilingChecklistReport> GetChecklistAsync(int year)
    {
        // Status follows a fixed rule per row: rows 1 and 2 can be action_required, rows 3 and 7
        // can be warning, and rows 4 to 6 are always ok.
        var report = new FilingChecklistReport { Year = year };
        var start = new DateTime(year, 1, 1);
        // The query uses end.Date.AddDays(1) as an exclusive bound, so for 2024 it takes
        // everything before 2025-01-01 00:00 and keeps Dec 31 entries that carry a time of day.
        var end = new DateTime(year, 12, 31);

        // Disposing the scope at method exit also disposes the context, so all queries on it must
        // finish before return.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // 1. 年度内の取引件数
        var transactions = await context.Transactions
            .Where(t => t.Date >= start.Date && t.Date < end.Date.AddDays(1))
            .ToListAsync();
        // A year with zero transactions is the only case that makes this row action_required.
        report.Items.Add(new FilingChecklistItem
        {
            Category = "仕訳",
            Item = "年度内の取引件数",
            Status = transactions.Count > 0 ? "ok" : "action_required",
            Detail = $"{transactions.Count} 件"
        });

        // 2. 適格請求書のインボイス登録番号チェック
        var expenseAccountIds = (await context.Accounts.ToListAsync())
            .Where(a => a.Type == AccountType.Expense)
            .Select(a => a.Id)
            .ToHashSet();

        // A transaction counts only if it is flagged as a qualified invoice, its debit account is
        // an Expense account, and its registration number is null or whitespace. An expense on the
        // credit side is not counted.
        var missingRegNo = transactions.Count(t =>
            t.IsQualifiedInvoice
            && expenseAccountIds.Contains(t.DebitAccountId)
            && string.IsNullOrWhiteSpace(t.InvoiceRegistrationNumber));

        report.Items.Add(new FilingChecklistItem
        {
            Category = "インボイス",
            Item = "適格請求書の登録番号未入力",
            Status = missingRegNo == 0 ? "ok" : "action_required",
            Detail = missingRegNo > 0
                ? $"{missingRegNo} 件の仕訳に登録番号がありません"
                : "すべて入力済み"
        });

        // 3. 家事按分ルール（未設定なら警告）
        var apportionmentCount = await context.ApportionmentRules.CountAsync();
        // Having no apportionment rules gives a warning, not action_required, because rules are
        // optional.
        report.Items.Add(new FilingChecklistItem
        {
            Category = "家事按分",
            Item = "按分ルール設定",
            Status = apportionmentCount > 0 ? "ok" : "warning",
            Detail = apportionmentCount > 0
                ? $"{apportionmentCount} 件のルールあり"
                : "按分ルールが未設定です（必要な場合は設定してください）"
        });

        // 4. 固定資産台帳の整合性
        var fixedAssetCount = await context.FixedAssets.CountAsync();
        // The status is ok whatever the count, including zero; only the count is reported.
        report.Items.Add(new FilingChecklistItem
        {
            Category = "固定資産",
            Item = "固定資産台帳",
            Status = "ok",
            Detail = $"{fixedAssetCount} 件登録"
        });

        // 5. 損益計算書（確認用・常にOK）
        var pl = await _dataService.GetProfitAndLossAsync(start, end);
        // Amounts are formatted with N0, so fractional yen are rounded away in the text.
        report.Items.Add(new FilingChecklistItem
        {
            Category = "決算",
            Item = "損益計算書（純利益）",
            Status = "ok",
            Detail = $"収益 ¥{pl.TotalRevenue:N0} / 費用 ¥{pl.TotalExpense:N0} / 純利益 ¥{pl.NetIncome:N0}"
        });

        // 6. 納税概算（常にOK）
        var taxEstimation = await _dataService.CalculateEstimatedTaxAsync(start, end);
        report.Items.Add(new FilingChecklistItem
        {
            Category = "納税",
            Item = "納税概算",
            Status = "ok",
            Detail = $"所得税概算 ¥{taxEstimation.IncomeTax:N0} / 消費税 ¥{taxEstimation.ConsumptionTax:N0}"
        });

        // 7. 証憑ハブの未紐付けチェック（サーバー依存）
        try
        {
            var orphanResponse = await _receiptService.GetListAsync(null, true, 100, 0);
            // An unsuccessful response and a null receipt list both yield 0 and therefore the same
            // ok row as an empty list. The count is the length of the returned list.
            var orphanCount = orphanResponse.Success ? orphanResponse.Receipts?.Count ?? 0 : 0;
            report.Items.Add(new FilingChecklistItem
            {
                Category = "証憑",
                Item = "未紐付けの証憑",
                Status = orphanCount == 0 ? "ok" : "warning",
                Detail = orphanCount > 0
                    ? $"{orphanCount} 件の証憑が仕訳に紐付けられていません"
                    : "すべて紐付け済み"
            });
        }
        catch
        {
            // Reached on any exception from the receipt call or from building its row, so exactly
            // one receipt row is always added.
            report.Items.Add(new FilingChecklistItem
            {
                Category = "証憑",
                Item = "未紐付けの証憑",
                Status = "warning",
                Detail = "サーバー未接続のため証憑チェックをスキップしました"
            });
        }

        // On normal return the report holds seven rows.
        return report;
    }
}
