/*
 * Assembles a blue-return report for one calendar year from the accounting database and the
 * signed-in user's profile. GetBlueReturnReportAsync first applies pending migrations and repairs
 * three owner equity accounts, each in its own short-lived scope. It then takes the profit and
 * loss and balance sheet from DataService and reads fixed assets, transactions and accounts
 * through a further scope. From these it derives depreciation rows and monthly sales and purchase
 * totals, reconciles the balance sheet's net income with the profit and loss figure and applies
 * the blue-return deduction. Finally ValidateReport appends warnings to the report without
 * throwing.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AccountingSaaS.UI.Data;
using System.Security.Claims;

namespace AccountingSaaS.UI.Services;

public class BlueReturnService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DataService _dataService;
    private readonly AuthenticationStateProvider _authStateProvider;
    private readonly DepreciationService _depreciationService;
    /// <summary>
    /// Optional; when it is not supplied, the deduction falls back to 650,000.
    /// </summary>
    private readonly TaxConfigService? _taxConfigService;

    public BlueReturnService(
        IServiceScopeFactory scopeFactory,
        DataService dataService,
        AuthenticationStateProvider authStateProvider,
        DepreciationService depreciationService,
        TaxConfigService? taxConfigService = null)
    {
        _scopeFactory = scopeFactory;
        _dataService = dataService;
        _authStateProvider = authStateProvider;
        _depreciationService = depreciationService;
        _taxConfigService = taxConfigService;
    }

    public async Task<BlueReturnReport> GetBlueReturnReportAsync(int year)
    {
        DateTime startDate = new DateTime(year, 1, 1);
        // endDate is midnight at the start of 31 December. It bounds the statements and the asset
        // filter, while the transaction query below uses an exclusive bound instead.
        DateTime endDate = new DateTime(year, 12, 31);

        // The migration context lives in its own scope and is disposed before any reading starts.
        using (var migrationScope = _scopeFactory.CreateScope())
        {
            var migrationContext = migrationScope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            try
            {
                await migrationContext.Database.MigrateAsync();
            }
            catch (Exception)
            {
                // 既存本番DB等でスキーマが先行している場合でもレポートは継続
            }
        }

        using (var verificationScope = _scopeFactory.CreateScope())
        {
            var verificationContext = verificationScope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Runs before the statements are fetched, so owner accounts that are missing or have
            // the wrong type are already corrected and saved when DataService reads them.
            await EnsureCriticalAccountTypesAsync(verificationContext);
        }

        var pl = await _dataService.GetProfitAndLossAsync(startDate, endDate);
        var bs = await _dataService.GetBalanceSheetAsync(endDate);

        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // An asset passes when it is active, whatever its acquisition date, or when it was
        // acquired on or before endDate; assets for which the depreciation service returns null
        // get no depreciation row.
        var fixedAssets = await context.FixedAssets
            .AsNoTracking()
            .Where(a => a.IsActive || a.AcquisitionDate <= endDate)
            .ToListAsync();

        var depreciationItems = new List<DepreciationItem>();
        foreach (var asset in fixedAssets)
        {
            DepreciationItem? item = _depreciationService.CalculateDepreciationItem(asset, year);
            if (item != null)
            {
                depreciationItems.Add(item);
            }
        }

        var monthlyData = new List<MonthlyBreakdown>();
        DateTime rangeStart = startDate.Date;
        // The exclusive next-day bound keeps transactions stamped during 31 December, such as at
        // 15:00, inside the year.
        DateTime rangeEndExclusive = endDate.Date.AddDays(1);
        List<Transaction> transactions = await context.Transactions
            .AsNoTracking()
            .Where(t => t.Date >= rangeStart && t.Date < rangeEndExclusive)
            .ToListAsync();

        // Every revenue account counts as sales, while purchases are only expense accounts whose
        // name contains 仕入; the IDs are loaded once and matched in memory for all twelve months.
        List<int> salesAccountIds = await context.Accounts
            .Where(a => a.Type == AccountType.Revenue)
            .Select(a => a.Id)
            .ToListAsync();
            
        List<int> purchaseAccountIds = await context.Accounts
            .Where(a => a.Type == AccountType.Expense && a.Name.Contains("仕入"))
            .Select(a => a.Id)
            .ToListAsync();

        for (int i = 1; i <= 12; i++)
        {
            DateTime monthStart = new DateTime(year, i, 1);
            // monthEnd is midnight of the next month's first day and is excluded, so a transaction
            // stamped later on the last day stays in its month.
            DateTime monthEnd = monthStart.AddMonths(1);

            var monthTransactions = transactions.Where(t => t.Date >= monthStart && t.Date < monthEnd).ToList();

            decimal sales = 0, purchases = 0;
            // Each side of a transaction is checked on its own. A 1,000 credit to sales adds 1,000
            // and a later 200 debit to sales subtracts 200, leaving 800 for the month, while a
            // transfer between two sales accounts nets to zero.
            foreach (var tr in monthTransactions)
            {
                // 収益は貸方（増加）
                if (salesAccountIds.Contains(tr.CreditAccountId))
                    sales += tr.Amount;
                // 収益の借方（減少）- 返品・値引きなど
                if (salesAccountIds.Contains(tr.DebitAccountId))
                    sales -= tr.Amount;

                // 仕入は借方（増加）
                if (purchaseAccountIds.Contains(tr.DebitAccountId))
                    purchases += tr.Amount;
                // 仕入の貸方（減少）- 仕入戻し・返品など
                if (purchaseAccountIds.Contains(tr.CreditAccountId))
                    purchases -= tr.Amount;
            }

            monthlyData.Add(new MonthlyBreakdown
            {
                Month = i,
                Sales = sales,
                Purchases = purchases
            });
        }

        AuthenticationState authenticationState = await _authStateProvider.GetAuthenticationStateAsync();
        // With no NameIdentifier claim, or no matching user, the first user row in the table is
        // used instead; with no users at all, every profile field falls back to its placeholder.
        string? userId = authenticationState.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        ApplicationUser? user = null;
        if (!string.IsNullOrEmpty(userId))
        {
            user = await context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId);
        }

        if (user == null)
        {
            user = await context.Users.AsNoTracking().FirstOrDefaultAsync();
        }

        decimal netIncomeFromBS = bs.NetIncome;
        decimal netIncomeFromPL = pl.NetIncome;
        // When the two net incomes differ, the gap moves into retained earnings and the balance
        // sheet's net income is replaced by the profit and loss figure. Liabilities plus equity
        // plus net income therefore stays the same. With 500,000 on the balance sheet and 480,000
        // on the profit and loss, retained earnings rises by 20,000 and net income drops by
        // 20,000.
        decimal crossCheckDifference = netIncomeFromBS - netIncomeFromPL;
        if (crossCheckDifference != 0)
        {
            List<AccountBalance> equityList = bs.Equity ?? new List<AccountBalance>();
            AccountBalance? retainedEarningsAccount =
                equityList.FirstOrDefault(e => e.AccountName == "繰越利益剰余金");
            if (retainedEarningsAccount != null)
            {
                retainedEarningsAccount.Amount += crossCheckDifference;
            }
            else
            {
                equityList.Add(new AccountBalance
                {
                    AccountName = "繰越利益剰余金",
                    Amount = crossCheckDifference
                });
            }

            bs.Equity = equityList;
            // TotalEquity is recomputed as the sum of the equity rows, replacing the total
            // DataService supplied.
            bs.TotalEquity = bs.Equity.Sum(e => e.Amount);
        }

        bs.NetIncome = netIncomeFromPL;

        decimal blueDeduction = _taxConfigService?.GetBlueReturnDeduction() ?? 650000m;
        // Income after the deduction never goes below zero: 500,000 net income with a 650,000
        // deduction gives 0, while 2,000,000 gives 1,350,000.
        decimal incomeAfterBlueDeduction = Math.Max(0, pl.NetIncome - blueDeduction);

        // CompanyName uses the trade name when it is non-blank, otherwise the full name, and
        // otherwise the placeholder. ValidateReport warns only for that exact placeholder, so
        // falling back to the full name raises no warning. A blank department becomes サービス業.
        BlueReturnReport report = new BlueReturnReport
        {
            Year = year,
            CompanyName = string.IsNullOrWhiteSpace(user?.TradeName) ? (user?.FullName ?? "屋号未設定") : user.TradeName,
            OwnerName = user?.FullName ?? "氏名未設定",
            Address = user?.Address ?? "",
            PhoneNumber = user?.PhoneNumber ?? "",
            BusinessType = string.IsNullOrWhiteSpace(user?.Department) ? "サービス業" : user!.Department!,
            PL = pl,
            BS = bs,
            MonthlyData = monthlyData,
            FixedAssets = fixedAssets,
            DepreciationItems = depreciationItems,
            BlueReturnSpecialDeduction = blueDeduction,
            IncomeAfterBlueDeduction = incomeAfterBlueDeduction,
            FilingLimitations = new List<string>
            {
                "本レポートは青色申告決算書の補助データです。e-Tax への直接送信は行いません。",
                "青色申告特別控除（最大65万円）は電子申告・複式簿記等の要件を満たす場合に限ります。",
                "所得税・住民税の確定申告書B・決算書4枚綴りの正式提出は税務署/e-Taxで行ってください。",
                "業種・専従者給与・社会保険料控除等はプロフィールや別途書類で補完してください。"
            }
        };

        // Validation runs last because its balance check depends on the reconciled equity and net
        // income set above.
        ValidateReport(report);
        return report;
    }

    private void ValidateReport(BlueReturnReport report)
    {
        // Only the first asset whose name looks like cash is checked, whereas every matching bank
        // account and payable below is checked.
        AccountBalance? cashAccount = report.BS.Assets
            .FirstOrDefault(a => a.AccountName.Contains("現金") || a.AccountName.Contains("キャッシュ"));
        if (cashAccount != null && cashAccount.Amount < 0)
        {
            report.Warnings.Add(new ValidationWarning
            {
                Severity = WarningSeverity.Critical,
                Category = "貸借対照表",
                Message = $"現金がマイナス（{cashAccount.Amount:C}）になっています",
                Suggestion = "事業用現金が不足した際に個人資金から支払った場合は「事業主借」として処理してください"
            });
        }

        foreach (AccountBalance bank in report.BS.Assets.Where(a => a.AccountName.Contains("預金") || a.AccountName.Contains("銀行")).Where(b => b.Amount < 0))
        {
            report.Warnings.Add(new ValidationWarning
            {
                Severity = WarningSeverity.Critical,
                Category = "貸借対照表",
                Message = $"預金「{bank.AccountName}」がマイナス（{bank.Amount:C}）になっています",
                Suggestion = "通帳残高と照合し、未記帳の入金がないか確認してください"
            });
        }

        foreach (AccountBalance payable in report.BS.Liabilities.Where(a => a.AccountName.Contains("未払") || a.AccountName.Contains("買掛")).Where(p => p.Amount < 0))
        {
            report.Warnings.Add(new ValidationWarning
            {
                Severity = WarningSeverity.Critical,
                Category = "貸借対照表",
                Message = $"負債「{payable.AccountName}」がマイナス（{payable.Amount:C}）になっています",
                Suggestion = "支払処理が重複していないか、または発生計上漏れがないか確認してください"
            });
        }

        decimal liabilitiesAndEquityTotal = report.BS.TotalLiabilities + report.BS.TotalEquity + report.BS.NetIncome;
        // The check compares assets with liabilities, equity and current net income together. A
        // gap of exactly 1 is tolerated, and anything larger is flagged.
        if (Math.Abs(report.BS.TotalAssets - liabilitiesAndEquityTotal) > 1m)
        {
            report.Warnings.Add(new ValidationWarning
            {
                Severity = WarningSeverity.Critical,
                Category = "貸借対照表",
                Message = $"貸借が一致していません（資産: {report.BS.TotalAssets:C} ≠ 負債+資本: {liabilitiesAndEquityTotal:C}）",
                Suggestion = "仕訳に片方のみの計上がないか確認してください"
            });
        }

        if (string.IsNullOrEmpty(report.Address))
        {
            report.Warnings.Add(new ValidationWarning
            {
                Severity = WarningSeverity.Warning,
                Category = "基本情報",
                Message = "住所が設定されていません",
                Suggestion = "プロフィール設定で納税地の住所を入力してください"
            });
        }

        if (report.CompanyName == "屋号未設定")
        {
            report.Warnings.Add(new ValidationWarning
            {
                Severity = WarningSeverity.Warning,
                Category = "基本情報",
                Message = "屋号が設定されていません",
                Suggestion = "プロフィール設定で屋号を入力してください"
            });
        }

        // The comparison is strictly greater, so revenue of exactly 10,000,000 raises no notice.
        if (report.PL.TotalRevenue > 10000000m)
        {
            report.Warnings.Add(new ValidationWarning
            {
                Severity = WarningSeverity.Info,
                Category = "消費税",
                Message = $"売上が1,000万円を超えています（{report.PL.TotalRevenue:C}）",
                Suggestion = "2年前の売上も1,000万円超、またはインボイス登録している場合は消費税の申告が必要です"
            });
        }
    }

    /// <summary>
    /// Each of the three owner accounts is looked up by exact name. An existing row has its type
    /// forced to Equity, and a missing one is added with only name and type. Changes are saved
    /// once, and any exception is discarded so the report still runs.
    /// </summary>
    private async Task EnsureCriticalAccountTypesAsync(ApplicationDbContext context)
    {
        try
        {
            var criticalAccounts = new[]
            {
                ("元入金", AccountType.Equity),
                ("事業主借", AccountType.Equity),
                ("事業主貸", AccountType.Equity),
            };

            bool changed = false;
            foreach ((string name, AccountType type) in criticalAccounts)
            {
                Account? acc = await context.Accounts.FirstOrDefaultAsync(a => a.Name == name);
                if (acc != null && acc.Type != type)
                {
                    acc.Type = type;
                    changed = true;
                }
                else if (acc == null)
                {
                    context.Accounts.Add(new Account { Name = name, Type = type });
                    changed = true;
                }
            }
            if (changed) await context.SaveChangesAsync();
        }
        catch (Exception) { }
    }
}
