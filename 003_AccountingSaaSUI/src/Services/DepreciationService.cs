/*
 * Computes straight-line depreciation for fixed assets and posts it as year-end journal entries.
 * GetPendingDepreciationYearsAsync finds years that have no depreciation batch or entry.
 * PostDepreciationEntriesAsync then saves a batch for each year and runs CalculateDepreciation for
 * each active asset. For each amount it records a debit to the expense account and a credit to the
 * accumulated account, raises the asset's stored total and logs a history row. Each async method
 * opens its own DI scope and context, so returned entities outlive the context that loaded them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services;

public class DepreciationService
{
    private readonly IServiceScopeFactory _scopeFactory;

    public DepreciationService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// 指定した年度の減価償却費を算出する (定額法のみ対応)
    /// </summary>
    public decimal CalculateDepreciation(FixedAsset asset, int year)
    {
        // 耐用年数が設定されていない場合は計算しない
        if (asset.UsefulLife <= 0) return 0;

        var targetDate = new DateTime(year, 12, 31);
        
        // 取得日が対象年度より後の場合は計算しない
        if (asset.AcquisitionDate > targetDate) return 0;

        // 耐用年数（月数）を経過した年度は計算しない。取得月から数えるので、年の途中で取得した資産は
        // 耐用年数の翌年に残りの月数だけ償却する。
        var monthsBeforeYear = (year - asset.AcquisitionDate.Year) * 12 - (asset.AcquisitionDate.Month - 1);
        // Example: acquired October 2023 with a 4-year life (48 months). For 2027, 4*12 - 9 = 39 <
        // 48, so 2027 still yields months; for 2028 it is 51 and the method returns 0. In the
        // acquisition year the value is negative (-9).
        if (monthsBeforeYear >= asset.UsefulLife * 12) return 0;

        // あとどのくらい償却できるか (取得価額 - 減価償却累計額)
        // 備忘価額 1円を考慮
        var remainingToDepreciate = asset.AcquisitionCost - asset.AccumulatedDepreciation;

        // The last 1 yen stays on the books. This cap relies on AccumulatedDepreciation already
        // holding earlier years' postings.
        if (remainingToDepreciate <= 1) return 0;

        // 定額法: 取得価額 / 耐用年数
        var annualDepreciation = asset.AcquisitionCost / asset.UsefulLife;

        // 今年度の償却月数 (取得した月から12月まで)
        int months = 12;
        // In the acquisition year, months count from the acquisition month: October gives 13 - 10
        // = 3.
        if (asset.AcquisitionDate.Year == year)
        {
            months = 13 - asset.AcquisitionDate.Month;
        }
        else if (asset.AcquisitionDate.Year > year)
        {
            months = 0;
        }
        // Trims the final year to the months left in the life. In the example, 2027 gets 48 - 39 =
        // 9, so 3 + 36 + 9 = 48 months in all.
        months = Math.Min(months, asset.UsefulLife * 12 - monthsBeforeYear);

        // 月割計算（事業専用割合を掛ける）
        var actualDepreciation = Math.Floor(Math.Floor(annualDepreciation * months / 12m) * asset.BusinessRatio);

        // 残りの償却可能額 (取得価額 - 減価償却累計額 - 備忘価額1円) よりも大きくならないようにする
        var maxPossible = remainingToDepreciate - 1;

        // Example: cost 1,000,000, life 4, ratio 0.5, 3 months: floor(250,000 * 3 / 12) = 62,500,
        // then floor(62,500 * 0.5) = 31,250. Flooring happens both before and after the business
        // ratio is applied.
        return Math.Min(actualDepreciation, maxPossible);
    }

    /// <summary>
    /// Builds a report row without reading the stored AccumulatedDepreciation. It recomputes prior
    /// years as if every year since acquisition had been depreciated in full. It counts whole
    /// calendar years, not months, so an asset bought in 2023 with a 4-year life has rows for 2023
    /// to 2026 only.
    /// </summary>
    public DepreciationItem? CalculateDepreciationItem(FixedAsset asset, int year)
    {
        if (asset.AcquisitionDate.Year > year) return null;

        var yearsSinceAcquisition = year - asset.AcquisitionDate.Year;
        if (yearsSinceAcquisition >= asset.UsefulLife) return null;

        var depreciationMethod = "定額法";
        // Elapsed years are at least 0, so the null return above has already excluded a UsefulLife
        // of 0 or less before this division.
        var depreciationRate = 1.0m / asset.UsefulLife;

        var annualDepreciation = asset.AcquisitionCost * depreciationRate;

        var months = 12;
        if (asset.AcquisitionDate.Year == year)
        {
            months = 13 - asset.AcquisitionDate.Month;
        }

        var currentYearDepreciation = Math.Floor(annualDepreciation * months / 12m);
        currentYearDepreciation = Math.Floor(currentYearDepreciation * asset.BusinessRatio);

        // Example: cost 1,000,000, life 4, ratio 0.5, acquired October 2023, year 2025. The loop
        // adds 31,250 for 2023 and 125,000 for 2024, giving 156,250. The current year adds
        // 125,000, for a total of 281,250 and a book value of 718,750.
        decimal previousYearAccumulated = 0;
        
        // 簡易的な累計計算（正確には過去の償却率と月数を積み上げる必要がある）
        // ここでは過去の年度もすべて定額で償却されていたと仮定する
        for (int y = asset.AcquisitionDate.Year; y < year; y++)
        {
            var prevMonths = 12;
            if (y == asset.AcquisitionDate.Year)
            {
                prevMonths = 13 - asset.AcquisitionDate.Month;
            }

            var prevDep = Math.Floor(annualDepreciation * prevMonths / 12m);
            previousYearAccumulated += Math.Floor(prevDep * asset.BusinessRatio);
        }

        var maxRemaining = asset.AcquisitionCost - previousYearAccumulated - decimal.One; // 備忘価額1円
        // Clamped so a fully recovered cost gives a charge of 0, never a negative one.
        if (maxRemaining < 0) maxRemaining = 0;

        currentYearDepreciation = Math.Min(currentYearDepreciation, maxRemaining);

        var totalAccumulated = previousYearAccumulated + currentYearDepreciation;
        var bookValueEnd = Math.Max(1, asset.AcquisitionCost - totalAccumulated);

        return new DepreciationItem
        {
            AssetName = asset.Name,
            AcquisitionDate = asset.AcquisitionDate,
            AcquisitionCost = asset.AcquisitionCost,
            DepreciationMethod = depreciationMethod,
            UsefulLife = asset.UsefulLife,
            DepreciationRate = depreciationRate,
            BusinessRatio = asset.BusinessRatio,
            PreviousYearAccumulated = previousYearAccumulated,
            CurrentYearDepreciation = currentYearDepreciation,
            TotalAccumulated = totalAccumulated,
            BookValueEnd = bookValueEnd
        };
    }

    /// <summary>
    /// 償却が未計上の年度を探す
    /// </summary>
    public async Task<List<int>> GetPendingDepreciationYearsAsync()
    {
        var pendingYears = new List<int>();
        var today = DateTime.Today;

        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // 最も古い資産の年度から、今年の末日まで
        var firstAsset = await context.FixedAssets.OrderBy(a => a.AcquisitionDate).FirstOrDefaultAsync();
        if (firstAsset == null) return pendingYears;

        // This query does not filter on IsActive, so inactive assets also set the starting year.
        var startYear = firstAsset.AcquisitionDate.Year;
        var endYear = today.Year; // 今年度まで（決算が残っていれば含まれる）

        if (startYear > endYear) return pendingYears;

        // 全部取得しておく
        var batches = await context.TransactionBatches
            .Where(b => b.Type == "Depreciation")
            .ToListAsync();

        // A year counts as done if any depreciation batch description contains "(YYYY年度)", the
        // exact text PostDepreciationEntriesAsync writes. Failing that, it is done if a
        // transaction on that year's last day contains the posting prefix. Each year without a
        // batch costs one database query.
        for (int y = startYear; y <= endYear; y++)
        {
            // 既存のバッチを探す
            var hasBatch = batches.Any(b => b.Description.Contains($"({y}年度)"));
            if (!hasBatch)
            {
                // バッチがない場合でも、直接Transactionのみ計上されている可能性を考慮
                var transactionDate = new DateTime(y, 12, 31);
                var hasTransaction = await context.Transactions.AnyAsync(t => t.Date == transactionDate && (t.Description.Contains("減価償却費計上")));
                if (!hasTransaction)
                {
                    pendingYears.Add(y);
                }
            }
        }

        return pendingYears;
    }

    /// <summary>
    /// 指定した年度の償却仕訳を生成する
    /// </summary>
    public async Task PostDepreciationEntriesAsync(List<int> years)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // 使用中の資産のみ対象
        var assets = await context.FixedAssets.Where(a => a.IsActive).ToListAsync();
        // With no active assets, no batch is created, so the years stay pending.
        if (!assets.Any()) return;

        // 必要な科目を確実に用意・取得
        var expenseAccount = await EnsureAccount(context, "減価償却費", AccountType.Expense);
        var accumulatedAccount = await EnsureAccount(context, "減価償却累計額", AccountType.Asset);

        // Years are used as given: a year listed twice is posted twice, limited only by the
        // remaining balance. Each posting raises AccumulatedDepreciation before the next year is
        // calculated.
        foreach (var year in years)
        {
            var batch = new TransactionBatch
            {
                Type = "Depreciation",
                Description = $"固定資産減価償却 ({year}年度)",
                CreatedAt = DateTime.Now
            };
            context.TransactionBatches.Add(batch);
            // Saved first so the batch has an Id for the transactions below. The batch is kept
            // even when no asset yields an amount, and its description alone then marks the year
            // as posted.
            await context.SaveChangesAsync();

            foreach (var asset in assets)
            {
                // その年度に取得されている資産で、かつ未完了のもの
                if (asset.AcquisitionDate.Year > year || asset.IsFullyDepreciated) continue;

                var depAmount = CalculateDepreciation(asset, year);
                if (depAmount <= 0) continue;

                var transaction = new Transaction
                {
                    Date = new DateTime(year, 12, 31),
                    Description = $"減価償却費計上: {asset.Name}",
                    Amount = depAmount,
                    DebitAccountId = expenseAccount.Id,
                    CreditAccountId = accumulatedAccount.Id,
                    TaxRate = 0,
                    TaxAmount = 0,
                    Type = TransactionType.Depreciation,
                    BatchId = batch.Id,
                    Batch = batch
                };
                context.Transactions.Add(transaction);

                // Changes the tracked entity, so the save below stores the new total. The history
                // row reads BookValue and IsFullyDepreciated after this update.
                asset.AccumulatedDepreciation += depAmount;

                var history = new FixedAssetHistory
                {
                    FixedAssetId = asset.Id,
                    RecordedAt = DateTime.Now,
                    ChangeType = "Depreciation",
                    Year = year,
                    Amount = depAmount,
                    AccumulatedAfter = asset.AccumulatedDepreciation,
                    BookValueAfter = asset.BookValue,
                    Notes = asset.IsFullyDepreciated ? "償却完了（備忘価額1円）" : null
                };
                context.FixedAssetHistories.Add(history);
            }

            // One save per year commits that year's transactions, asset totals and history rows
            // together.
            await context.SaveChangesAsync();
        }
    }

    // 帳簿取り込み等でログ記録させたいとき用
    public async Task RecordAcquisitionAsync(int assetId)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var asset = await context.FixedAssets.FindAsync(assetId);
        if (asset == null) return;

        // Logs accumulated depreciation as 0 and book value as cost, whatever the asset already
        // carries; an unknown id was ignored above.
        var history = new FixedAssetHistory
        {
            FixedAssetId = asset.Id,
            RecordedAt = DateTime.Now,
            ChangeType = "Acquisition",
            Year = asset.AcquisitionDate.Year,
            Amount = asset.AcquisitionCost,
            AccumulatedAfter = 0,
            BookValueAfter = asset.AcquisitionCost,
            Notes = $"取得価額: ¥{asset.AcquisitionCost:N0}, 耐用年数: {asset.UsefulLife}年"
        };
        context.FixedAssetHistories.Add(history);
        await context.SaveChangesAsync();
    }

    // 資産の操作履歴を取得する
    public async Task<List<FixedAssetHistory>> GetAssetHistoryAsync(int? assetId = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        
        var query = context.FixedAssetHistories
            .Include(h => h.FixedAsset)
            .OrderByDescending(h => h.RecordedAt)
            .AsQueryable();

        if (assetId.HasValue)
        {
            query = query.Where(h => h.FixedAssetId == assetId.Value);
        }

        // Newest first, optionally limited to one asset, and capped at the 100 most recent rows.
        return await query.Take(100).ToListAsync();
    }

    // 償却実行画面用：資産と償却状況の一覧
    public async Task<List<FixedAsset>> GetAssetsWithDepreciationStatusAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        return await context.FixedAssets
            .Where(a => a.IsActive)
            .OrderBy(a => a.AcquisitionDate)
            .ToListAsync();
    }

    /// <summary>
    /// Matches on both exact name and type. A new account is saved at once so its Id is set before
    /// transactions reference it.
    /// </summary>
    private async Task<Account> EnsureAccount(ApplicationDbContext context, string name, AccountType type)
    {
        var account = await context.Accounts.FirstOrDefaultAsync(a => a.Name == name && a.Type == type);
        if (account == null)
        {
            account = new Account { Name = name, Type = type };
            context.Accounts.Add(account);
            await context.SaveChangesAsync();
        }
        return account;
    }
}
