/*
 * Builds accounting reports, tax estimates and dashboard figures from double-entry transactions,
 * and also validates, creates, updates and deletes those transactions. Each transaction moves one
 * amount from a credit account to a debit account. Each account's type decides whether debits or
 * credits raise its balance. Every database method opens its own dependency-injection scope,
 * resolves a fresh ApplicationDbContext and disposes it on return, so the class keeps no mutable
 * state between calls. Inclusive date ranges become half-open ranges through TaxHelper.StartOfDay
 * and TaxHelper.ExclusiveEnd. The write methods run ValidateTransactionAsync before saving and
 * hand each change to TransactionHistoryService.
 */
using AccountingSaaS.UI.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// The only fields are the three injected services, set once in the constructor. Every public
/// method can therefore run on its own, because each one loads what it needs through a new scope.
/// </summary>
public class DataService
{
    /// <summary>
    /// Used in place of a directly injected DbContext: each method creates a scope, resolves
    /// ApplicationDbContext from it, and the using declaration disposes both when the method
    /// returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DbConnectionService _dbConnectionService;
    private readonly TaxConfigService _taxConfigService;

    public DataService(IServiceScopeFactory scopeFactory, DbConnectionService dbConnectionService, TaxConfigService taxConfigService)
    {
        _scopeFactory = scopeFactory;
        _dbConnectionService = dbConnectionService;
        _taxConfigService = taxConfigService;
    }

    // --- Database File Operations ---
    public string GetDatabasePath()
    {
        // Delegates to DbConnectionService, so the backup and restore methods below work on the
        // same file the contexts connect to.
        return _dbConnectionService.GetDatabasePath();
    }

    /// <summary>
    /// Fails fast with FileNotFoundException when the live database file is missing. The copy then
    /// runs on a thread-pool thread so the caller's thread is not blocked.
    /// </summary>
    public async Task BackupDatabaseAsync(string destinationPath)
    {
        string dbPath = GetDatabasePath();
        if (!File.Exists(dbPath)) throw new FileNotFoundException("Database file not found.", dbPath);
        
        await Task.Run(() => SqliteOnlineBackup.CopyTo(dbPath, destinationPath));
    }

    /// <summary>
    /// Only the source file is checked; the target path may not exist yet, since File.Copy with
    /// overwrite creates or replaces it.
    /// </summary>
    public async Task RestoreDatabaseAsync(string sourcePath)
    {
        string dbPath = GetDatabasePath();
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("Source backup file not found.", sourcePath);

        // 接続を切断
        await Task.Run(() => Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools());
        
        // ファイルを上書き
        await Task.Run(() => File.Copy(sourcePath, dbPath, overwrite: true));
    }


    // --- Accounting Logic ---

    public async Task<ProfitAndLossReport> GetProfitAndLossAsync(DateTime startDate, DateTime endDate)
    {
        // Loads every account, plus the transactions dated from the start of startDate up to, but
        // excluding, the end boundary that ExclusiveEnd gives for endDate. Per-account sums are
        // then done in memory.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var accounts = await context.Accounts.ToListAsync();
        var rangeStart = TaxHelper.StartOfDay(startDate);
        // The upper bound is exclusive, so a transaction at any time on endDate is still included
        // while nothing from the following day is.
        var rangeEndExclusive = TaxHelper.ExclusiveEnd(endDate);
        var transactions = await context.Transactions
            .Where(t => t.Date >= rangeStart && t.Date < rangeEndExclusive)
            .ToListAsync();

        var report = new ProfitAndLossReport();

        // Revenue = Credits - Debits
        foreach (var account in accounts.Where(a => a.Type == AccountType.Revenue))
        {
            // Revenue accounts grow on the credit side. For example, 120,000 credited and 20,000
            // debited to one revenue account (say, a return) gives a balance of 100,000.
            var credits = transactions.Where(t => t.CreditAccountId == account.Id).Sum(t => t.Amount);
            var debits = transactions.Where(t => t.DebitAccountId == account.Id).Sum(t => t.Amount);
            var balance = credits - debits;

            // Accounts whose net for the period is exactly zero are left out of the line items;
            // they would add nothing to the totals anyway.
            if (balance != 0)
            {
                report.Revenues.Add(new AccountBalance { AccountName = account.Name, Amount = balance });
            }
        }
        // Totals are summed from the kept line items only. This is equal to summing every account,
        // because the dropped items are all zero.
        report.TotalRevenue = report.Revenues.Sum(x => x.Amount);

        // Expense = Debits - Credits
        foreach (var account in accounts.Where(a => a.Type == AccountType.Expense))
        {
            var debits = transactions.Where(t => t.DebitAccountId == account.Id).Sum(t => t.Amount);
            var credits = transactions.Where(t => t.CreditAccountId == account.Id).Sum(t => t.Amount);
            var balance = debits - credits;

            if (balance != 0)
            {
                report.Expenses.Add(new AccountBalance { AccountName = account.Name, Amount = balance });
            }
        }
        report.TotalExpense = report.Expenses.Sum(x => x.Amount);

        // With revenue 1,000,000 and expenses 400,000, NetIncome is 600,000; it is negative when
        // expenses exceed revenue.
        report.NetIncome = report.TotalRevenue - report.TotalExpense;

        return report;
    }

    /// <summary>
    /// There is no start bound, so every transaction up to the end of asOfDate is included and each
    /// balance is cumulative from the first entry.
    /// </summary>
    public async Task<BalanceSheetReport> GetBalanceSheetAsync(DateTime asOfDate)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var accounts = await context.Accounts.ToListAsync();
        // Uses the same exclusive end as the profit and loss report, so the whole of asOfDate
        // counts.
        var asOfExclusive = TaxHelper.ExclusiveEnd(asOfDate);
        var transactions = await context.Transactions
            .Where(t => t.Date < asOfExclusive)
            .ToListAsync();

        // Calculate Net Income (Accumulated Profit)
        decimal totalEverRevenue = 0;
        decimal totalEverExpense = 0;

        foreach (var t in transactions)
        {
            // Each transaction's debit and credit account ids must exist in the loaded account
            // list; First throws InvalidOperationException when no account matches.
            var debitAcc = accounts.First(a => a.Id == t.DebitAccountId);
            var creditAcc = accounts.First(a => a.Id == t.CreditAccountId);

            // A debit to an expense and a credit to a revenue are the normal directions. The two
            // checks below subtract the reverse entries, so a 1,000 sale followed by a 1,000
            // return leaves revenue at 0.
            if (debitAcc.Type == AccountType.Expense) totalEverExpense += t.Amount;
            if (creditAcc.Type == AccountType.Revenue) totalEverRevenue += t.Amount;
            
            // 逆仕訳も考慮
            if (debitAcc.Type == AccountType.Revenue) totalEverRevenue -= t.Amount;
            if (creditAcc.Type == AccountType.Expense) totalEverExpense -= t.Amount;
        }

        // This cumulative profit is stored on the report as NetIncome. It is not added into any
        // equity line below.
        decimal netIncome = totalEverRevenue - totalEverExpense;

        // Calculate Balances
        var report = new BalanceSheetReport();
        report.NetIncome = netIncome;

        foreach (var account in accounts)
        {
            decimal balance = 0;
            var debits = transactions.Where(t => t.DebitAccountId == account.Id).Sum(t => t.Amount);
            var credits = transactions.Where(t => t.CreditAccountId == account.Id).Sum(t => t.Amount);

            // Asset and expense accounts are debit-normal; liability, equity and revenue accounts
            // are credit-normal. A cash account debited 5,000 and credited 2,000 therefore shows
            // 3,000.
            if (account.Type == AccountType.Asset || account.Type == AccountType.Expense)
            {
                balance = debits - credits;
            }
            else
            {
                balance = credits - debits;
            }

            // Show non-zero balances, and always show equity accounts.
            if (balance != 0 || account.Type == AccountType.Equity)
            {
                // Only Asset, Liability and Equity items are placed on the report. Revenue and
                // expense balances are computed in this loop but not added to any list.
                var item = new AccountBalance { AccountName = account.Name, Amount = balance };

                if (account.Type == AccountType.Asset) report.Assets.Add(item);
                else if (account.Type == AccountType.Liability) report.Liabilities.Add(item);
                else if (account.Type == AccountType.Equity) report.Equity.Add(item);
            }
        }

        // These totals come from the listed items only, so they cover just the three balance-sheet
        // categories.
        report.TotalAssets = report.Assets.Sum(x => x.Amount);
        report.TotalLiabilities = report.Liabilities.Sum(x => x.Amount);
        report.TotalEquity = report.Equity.Sum(x => x.Amount);

        return report;
    }

    public async Task<TaxEstimation> CalculateEstimatedTaxAsync(DateTime startDate, DateTime endDate)
    {
        var result = new TaxEstimation();

        // 1. Profit & Net Income
        var pnl = await GetProfitAndLossAsync(startDate, endDate);
        // Net income comes from the profit and loss report for the same inclusive range. Income,
        // resident and enterprise tax are all derived from it below.
        decimal netIncome = pnl.NetIncome;
        
        // 2. Consumption Tax -- ユーザーの課税区分に基づいて計算
        using var taxScope = _scopeFactory.CreateScope();
        var taxContext = taxScope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var user = await taxContext.Users.FirstOrDefaultAsync();
        // When there is no user row, both flags default to false, so no consumption tax is
        // charged.
        bool isTaxable = user?.IsTaxablePerson ?? false;
        bool isSimplified = user?.IsSimplifiedTax ?? false;
        
        // The transaction list is loaded only for taxable users, and only the detailed branch
        // below uses it.
        if (isTaxable)
        {
            // 課税事業者: トランザクションの税額から算出
            var txStart = TaxHelper.StartOfDay(startDate);
            // The tax range uses the same inclusive start and exclusive end as
            // GetProfitAndLossAsync, so both work on the same set of transactions.
            var txEnd = TaxHelper.ExclusiveEnd(endDate);
            var transactions = await taxContext.Transactions
                .Where(t => t.Date >= txStart && t.Date < txEnd)
                .ToListAsync();

            if (isSimplified)
            {
                // 簡易計算: 売上に含まれる消費税額の一定割合を納付額とする
                decimal simplifiedOutputTax = TaxHelper.CalculateInclusiveTaxAmount(pnl.TotalRevenue, _taxConfigService.GetDefaultConsumptionTaxRate());
                // In the simplified method, output tax is the tax contained in total revenue at
                // the configured default rate, not the per-transaction TaxAmount values.
                result.OutputTax = simplifiedOutputTax; // 課税標準額に計上
                // The payable amount is half of that output tax, rounded down. For example, if the
                // helper returns 100,000, ConsumptionTax is 50,000.
                result.ConsumptionTax = Math.Floor(simplifiedOutputTax * 0.50m);
            }
            else
            {
                // Output Tax: 収入取引（課税 売上高）のみから算出
                decimal outputTax = 0;
                // Output tax is the sum of the stored TaxAmount of every transaction whose credit
                // side is a revenue account.
                foreach (var t in transactions)
                {
                    // FindAsync looks up each account by primary key, one lookup per transaction.
                    // A missing account gives null, and that transaction is then skipped.
                    var creditAcc = await taxContext.Accounts.FindAsync(t.CreditAccountId);
                    if (creditAcc?.Type == AccountType.Revenue)
                    {
                        outputTax += t.TaxAmount;
                    }
                }
                
                // Input Tax (課対仕入): 支出取引（課税 仕入）のみから算出
                decimal inputTaxQualified = 0;
                decimal inputTaxNonQualified = 0;
                decimal inputTaxCreditApplied = 0;
                
                foreach (var t in transactions)
                {
                    var debitAcc = await taxContext.Accounts.FindAsync(t.DebitAccountId);
                    // Input tax counts purchases debited to an expense or an asset account,
                    // matching the accounts that ValidateTransactionAsync checks for tax.
                    if (debitAcc?.Type == AccountType.Expense || debitAcc?.Type == AccountType.Asset)
                    {
                        // Transactions with a qualified invoice count in full toward the credit.
                        // Others count only in proportion to the ratio for their date.
                        if (t.IsQualifiedInvoice)
                        {
                            inputTaxQualified += t.TaxAmount;
                            inputTaxCreditApplied += t.TaxAmount;
                        }
                        else
                        {
                            inputTaxNonQualified += t.TaxAmount;
                            // For example, non-qualified tax of 1,000 with a ratio of 0.8 adds 800
                            // to the credit applied, and the remaining 200 shows up in
                            // InputTaxCreditLoss.
                            decimal creditRatio = GetInputTaxCreditRatio(t.Date);
                            inputTaxCreditApplied += t.TaxAmount * creditRatio;
                        }
                    }
                }

                result.OutputTax = outputTax;
                result.InputTaxQualified = inputTaxQualified;
                result.InputTaxNonQualified = inputTaxNonQualified;
                result.InputTaxCreditApplied = inputTaxCreditApplied;
                // The loss is the input tax that could not be credited: the total of both input
                // tax kinds minus the credit actually applied.
                result.InputTaxCreditLoss = inputTaxQualified + inputTaxNonQualified - inputTaxCreditApplied;

                // When the credited input tax exceeds the output tax, the result is clamped to 0
                // instead of going negative.
                result.ConsumptionTax = Math.Max(0, outputTax - inputTaxCreditApplied);
            }
        }
        else
        {
            // The user is not a taxable business, so consumption tax is zero and the output and
            // input fields keep their defaults.
            result.ConsumptionTax = 0;
        }

        // 3. Deductions
        result.BasicDeduction = _taxConfigService.GetBasicDeduction();
        result.BlueReturnSpecialDeduction = _taxConfigService.GetBlueReturnDeduction();
        
        // A zero or negative total from the configuration service falls back to the basic
        // deduction plus the blue-return special deduction.
        decimal totalDeduction = _taxConfigService.GetTotalDeductionSimplified();
        
        // フォールバック: もし0が返ってきたら基礎控除と青色申告特別控除の合計を使う
        if (totalDeduction <= 0)
        {
            totalDeduction = result.BasicDeduction + result.BlueReturnSpecialDeduction;
        }
        
        result.TotalDeductionsApplied = totalDeduction;

        // Income tax / Resident Tax Base
        decimal taxableIncome = Math.Max(0, Math.Floor(netIncome - totalDeduction));
        // Taxable income is net income minus deductions, rounded down and never below zero. For
        // example, 3,000,000.5 minus 1,130,000 gives 1,870,000; a loss gives 0.
        result.TaxableIncome = taxableIncome;

        // IncomeTax and ResidentTax are only set when taxable income is positive; otherwise they
        // keep whatever value TaxEstimation starts with.
        if (taxableIncome > 0)
        {
            // Income (国税)
            result.IncomeTax = Math.Floor(_taxConfigService.CalculateIncomeTax(taxableIncome));

            // Resident Tax (市県民税)
            result.ResidentTax = Math.Floor(_taxConfigService.CalculateResidentTax(taxableIncome));
        }

        // Enterprise Tax（個人事業税）
        result.EnterpriseTax = Math.Floor(_taxConfigService.CalculateEnterpriseTax(netIncome));

        // 切り捨て処理
        result.ConsumptionTax = Math.Floor(result.ConsumptionTax);
        // These three figures are rounded down at the end. InputTaxCreditLoss was computed earlier
        // from the unrounded values and is not floored here.
        result.OutputTax = Math.Floor(result.OutputTax);
        result.InputTaxCreditApplied = Math.Floor(result.InputTaxCreditApplied);

        return result;
    }

    /// <summary>
    /// The credit ratio depends on the transaction date and is read from TaxConfigService.
    /// </summary>
    private decimal GetInputTaxCreditRatio(DateTime transactionDate)
    {
        return _taxConfigService.GetNonQualifiedInvoiceCreditRatio(transactionDate);
    }


    // --- Dashboard Data Helpers ---
    
    public async Task<Dictionary<string, (decimal Revenue, decimal Expense)>> GetMonthlyFinancialsAsync(int year)
    {
        // The whole calendar year, both ends inclusive. The range overload widens December 31 to
        // its exclusive end.
        var start = new DateTime(year, 1, 1);
        var end = new DateTime(year, 12, 31);
        return await GetMonthlyFinancialsAsync(start, end);
    }

    public async Task<List<AccountBalance>> GetExpenseBreakdownAsync(int year)
    {
        var start = new DateTime(year, 1, 1);
        var end = new DateTime(year, 12, 31);
        var all = await GetExpenseBreakdownAsync(start, end);
        // After the range version sorts accounts by net amount, this drops the ones whose net is
        // zero or negative. Accounts that only had corrections for the year therefore do not
        // appear.
        return all.Where(x => x.Amount > 0).ToList();
    }

    public async Task<(decimal CurrRev, decimal CurrExp, decimal LastRev, decimal LastExp)> GetYearOverYearComparisonAsync(int year)
    {
        // Current Year
        var currStart = new DateTime(year, 1, 1);
        var currEnd = new DateTime(year, 12, 31);
        // Runs two separate profit and loss queries. Each returns revenue and expense totals
        // already netted of reversing entries.
        var currentPL = await GetProfitAndLossAsync(currStart, currEnd);

        // Last Year
        var lastStart = new DateTime(year - 1, 1, 1);
        var lastEnd = new DateTime(year - 1, 12, 31);
        // year - 1 must be at least 1, since DateTime cannot represent year 0.
        var lastPL = await GetProfitAndLossAsync(lastStart, lastEnd);
        
        return (currentPL.TotalRevenue, currentPL.TotalExpense, lastPL.TotalRevenue, lastPL.TotalExpense);
    }
    
    public async Task<List<Transaction>> GetRecentTransactionsAsync(int count)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        
        // Newest first; transactions on the same date are ordered by descending Id, so the most
        // recently inserted one comes first. Include loads both account navigations for display.
        return await context.Transactions
            .Include(t => t.DebitAccount)
            .Include(t => t.CreditAccount)
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => t.Id)
            .Take(count)
            .ToListAsync();
    }

    public async Task<Dictionary<string, decimal>> GetTotalAssetsHistoryAsync(DateTime startDate, DateTime endDate)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Keys are yyyy-MM strings in month order. Each value is the total asset balance at the
        // end of that month, or at endDate for the last month.
        var data = new Dictionary<string, decimal>();

        // 1. Get the ids of all Asset accounts.
        var assetAccounts = await context.Accounts
            .Where(a => a.Type == AccountType.Asset)
            .Select(a => a.Id)
            .ToListAsync();

        // 2. Get transactions before start date to calculate initial balance
        var previousTransactions = await context.Transactions
            .Where(t => t.Date < startDate)
            .ToListAsync();

        decimal runningBalance = 0;
        // Opening balance: a debit to an asset adds and a credit to an asset subtracts. A transfer
        // between two asset accounts does both and nets to zero.
        foreach (var t in previousTransactions)
        {
            // その期間の開始前の資産合計を計算
            if (assetAccounts.Contains(t.DebitAccountId)) runningBalance += t.Amount;
            if (assetAccounts.Contains(t.CreditAccountId)) runningBalance -= t.Amount;
        }

        // 3. Group transactions by Month
        var current = new DateTime(startDate.Year, startDate.Month, 1);

        // The first month starts on day one of startDate's month. The loop continues while that
        // first day is on or before endDate.
        while (current <= endDate)
        {
            var monthEnd = current.AddMonths(1).AddDays(-1);
            // The first and last months are clipped to the requested range. A range from the 15th
            // of one month to the 10th of the month two later gives three keys: the first covers
            // only the 15th onward and the last stops at the 10th.
            var actualEnd = monthEnd > endDate ? endDate : monthEnd;
            var actualStart = current < startDate ? startDate : current;

            // One query runs per month. The running balance carries over, so each key holds a
            // cumulative figure, not a monthly change.
            var transactionsInMonth = await context.Transactions
                .Where(t => t.Date >= actualStart && t.Date < TaxHelper.ExclusiveEnd(actualEnd))
                .ToListAsync();

            foreach (var t in transactionsInMonth)
            {
                if (assetAccounts.Contains(t.DebitAccountId)) runningBalance += t.Amount;
                if (assetAccounts.Contains(t.CreditAccountId)) runningBalance -= t.Amount;
            }

            data[current.ToString("yyyy-MM")] = runningBalance;

            // AddMonths moves to the first day of the next month, because current is always a
            // first-of-month date.
            current = current.AddMonths(1);
        }

        return data;
    }

    // Detailed versions
    public async Task<Dictionary<string, (decimal Revenue, decimal Expense)>> GetMonthlyFinancialsAsync(DateTime startDate, DateTime endDate)
    {
        // Returns net revenue and net expense per month as yyyy-MM keys covering every month the
        // range touches.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Include is needed because the classification below reads DebitAccount and CreditAccount
        // types; null navigations would make those checks skip the transaction.
        var rangeStart = TaxHelper.StartOfDay(startDate);
        var rangeEndExclusive = TaxHelper.ExclusiveEnd(endDate);
        var transactions = await context.Transactions
            .Include(t => t.DebitAccount)
            .Include(t => t.CreditAccount)
            .Where(t => t.Date >= rangeStart && t.Date < rangeEndExclusive)
            .ToListAsync();

        var monthlyData = new Dictionary<string, (decimal, decimal)>();

        // Initialize all months in the range
        var current = new DateTime(startDate.Year, startDate.Month, 1);
        // Every month in the range is seeded with zeros first, so months without transactions
        // still appear in the chart data.
        while (current <= endDate)
        {
            monthlyData[current.ToString("yyyy-MM")] = (0, 0);
            current = current.AddMonths(1);
        }

        foreach (var t in transactions)
        {
            var key = t.Date.ToString("yyyy-MM");
            // Transactions are already limited to the range, so their month keys are normally
            // among those seeded above.
            if (!monthlyData.ContainsKey(key)) continue; // Should not happen if query is correct

            // The tuple is a value copy, so the updated pair has to be written back into the
            // dictionary at the end of the loop.
            var (rev, exp) = monthlyData[key];

            // If Credit Account is Revenue type -> Revenue Up (+)
            // If Debit Account is Expense type -> Expense Up (+)
            
            if (t.CreditAccount?.Type == AccountType.Revenue)
            {
                // A single transaction can change both figures. For example, a 10,000 sale
                // credited to revenue followed by a 2,000 return debited to revenue gives rev
                // 8,000 for that month.
                rev += t.Amount;
            }
            // Assets correction (e.g. Sales return) -> Debit Revenue
            if (t.DebitAccount?.Type == AccountType.Revenue)
            {
                rev -= t.Amount;
            }

            if (t.DebitAccount?.Type == AccountType.Expense)
            {
                // Expenses use the opposite sides: a debit adds and a credit, such as a refund,
                // subtracts.
                exp += t.Amount;
            }
             // Liability correction or Expense correction -> Credit Expense
            if (t.CreditAccount?.Type == AccountType.Expense)
            {
                exp -= t.Amount;
            }

            // Writes the updated pair back under the same key.
            monthlyData[key] = (rev, exp);
        }

        return monthlyData;
    }

    public async Task<List<AccountBalance>> GetExpenseBreakdownAsync(DateTime startDate, DateTime endDate)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var rangeStart = TaxHelper.StartOfDay(startDate);
        var rangeEndExclusive = TaxHelper.ExclusiveEnd(endDate);
        var transactions = await context.Transactions
            .Include(t => t.DebitAccount)
            .Include(t => t.CreditAccount)
            .Where(t => t.Date >= rangeStart && t.Date < rangeEndExclusive)
            .ToListAsync();

        // Keyed by account name, so two expense accounts with the same name are merged into one
        // entry.
        var expenseMap = new Dictionary<string, decimal>();

        // 借方で費用が発生している項目をすべて集計
        foreach (var t in transactions)
        {
            // A debit to an expense account raises that account's entry. The credit check below
            // lowers it, and a credit-only account can end up negative.
            if (t.DebitAccount?.Type == AccountType.Expense)
            {
                // Creates the entry at zero on first sight so the += and -= below always find a
                // key.
                if (!expenseMap.ContainsKey(t.DebitAccount.Name)) expenseMap[t.DebitAccount.Name] = 0;
                expenseMap[t.DebitAccount.Name] += t.Amount;
            }
             // 貸方の修正仕訳（支払い取消など）
            if (t.CreditAccount?.Type == AccountType.Expense)
            {
                if (!expenseMap.ContainsKey(t.CreditAccount.Name)) expenseMap[t.CreditAccount.Name] = 0;
                expenseMap[t.CreditAccount.Name] -= t.Amount;
            }
        }

        // Sorted by net amount, largest first, so the year wrapper can filter and the chart gets
        // its biggest categories first.
        return expenseMap
            .Select(x => new AccountBalance { AccountName = x.Key, Amount = x.Value })
            .OrderByDescending(x => x.Amount)
            .ToList();
    }

    // --- Advanced Features ---

    /// <summary>
    /// デバッグ情報を取得（仕訳の総数と指定期間内の件数）
    /// </summary>
    public async Task<(int TotalTransactions, int TransactionsInYear)> GetDebugInfoAsync(DateTime startDate, DateTime endDate)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // The first count covers all transactions regardless of date. The second uses the same
        // inclusive start and exclusive end as the reports.
        var totalCount = await context.Transactions.CountAsync();
        var rangeStart = TaxHelper.StartOfDay(startDate);
        var rangeEndExclusive = TaxHelper.ExclusiveEnd(endDate);
        // Both counts are done in the database with CountAsync; no transactions are loaded into
        // memory.
        var yearCount = await context.Transactions
            .Where(t => t.Date >= rangeStart && t.Date < rangeEndExclusive)
            .CountAsync();
        
        return (totalCount, yearCount);
    }

    /// <summary>
    /// 月別の損益データを取得
    /// </summary>
    public async Task<List<MonthlyPnLItem>> GetMonthlyPnLAsync(int year)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var start = new DateTime(year, 1, 1);
        // The year runs from midnight January 1 to the exclusive end of December 31.
        var endExclusive = TaxHelper.ExclusiveEnd(new DateTime(year, 12, 31));
        
        // AsNoTracking suits this read-only load. Include is still needed so the account types can
        // be read in memory.
        var transactions = await context.Transactions
            .AsNoTracking()
            .Include(t => t.DebitAccount)
            .Include(t => t.CreditAccount)
            .Where(t => t.Date >= start && t.Date < endExclusive)
            .ToListAsync();

        var result = new List<MonthlyPnLItem>();
        
        // Always returns exactly twelve items, months 1 to 12, with zeros for months without
        // transactions.
        for (int month = 1; month <= 12; month++)
        {
            // Grouping uses only the month number, which is safe because every loaded transaction
            // falls within the one year.
            var monthTransactions = transactions.Where(t => t.Date.Month == month).ToList();
            
            var item = new MonthlyPnLItem
            {
                Month = month,
                Revenue = monthTransactions
                    .Where(t => t.CreditAccount?.Type == AccountType.Revenue)
                    .Sum(t => t.Amount) - 
                    monthTransactions
                    .Where(t => t.DebitAccount?.Type == AccountType.Revenue)
                    .Sum(t => t.Amount),
                Expense = monthTransactions
                    .Where(t => t.DebitAccount?.Type == AccountType.Expense)
                    .Sum(t => t.Amount) -
                    monthTransactions
                    .Where(t => t.CreditAccount?.Type == AccountType.Expense)
                    .Sum(t => t.Amount)
            };
            
            result.Add(item);
        }
        
        return result;
    }

    /// <summary>
    /// 取引バッチ（AI投稿など）の履歴を取得
    /// </summary>
    public async Task<List<TransactionBatch>> GetTransactionBatchesAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // Batches come with their transactions, newest CreatedAt first.
        return await context.TransactionBatches
            .Include(b => b.Transactions)
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// バッチをまとめて削除（実際にテーブルから削除）
    /// </summary>
    public async Task DeleteTransactionBatchAsync(int batchId)
    {
        // Loads the batch with its transactions so that both the rows and the batch can be removed
        // in one save.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var batch = await context.TransactionBatches
            .Include(b => b.Transactions)
            .FirstOrDefaultAsync(b => b.Id == batchId);

        // An unknown batchId does nothing and raises no error.
        if (batch != null)
        {
            // The transactions are marked for removal before the batch, and a single
            // SaveChangesAsync deletes them together.
            context.Transactions.RemoveRange(batch.Transactions);
            context.TransactionBatches.Remove(batch);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// 現在の現金・預金残高を計算
    /// </summary>
    public async Task<decimal> GetCashBalanceAsync()
    {
        // Cash accounts are found only by name: an asset account counts as cash when its name
        // contains one of the listed keywords.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // 資産科目で「現金」「預金」「銀行」などを名前に含むもの
        var cashAccounts = await context.Accounts
            .Where(a => a.Type == AccountType.Asset && 
                       (a.Name.Contains("現金") || a.Name.Contains("預金") || 
                        a.Name.Contains("銀行") || a.Name.Contains("ゆうちょ") ||
                        a.Name.Contains("Cash") || a.Name.Contains("Bank")))
            .ToListAsync();

        // Keeps only the ids, which the two sum queries below match with Contains.
        var cashIds = cashAccounts.Select(a => a.Id).ToList();

        // With no matching accounts the balance is 0 and no transaction query runs.
        if (cashIds.Count == 0) return 0;

        // Casting to decimal? makes SumAsync return null rather than fail on an empty set, and ??
        // turns that into 0. The balance covers all time, debits minus credits.
        var debits = await context.Transactions
            .Where(t => cashIds.Contains(t.DebitAccountId))
            .SumAsync(t => (decimal?)t.Amount) ?? 0;
            
        var credits = await context.Transactions
            .Where(t => cashIds.Contains(t.CreditAccountId))
            .SumAsync(t => (decimal?)t.Amount) ?? 0;

        return debits - credits;
    }

    /// <summary>
    /// 過去3ヶ月の平均月間支出を取得
    /// </summary>
    public async Task<decimal> GetAverageMonthlyExpenseAsync(int months = 3)
    {
        // Averages net expense over a window from the same day `months` months ago up to the end
        // of today.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // 対象期間の計算
        var expenseAccounts = await context.Accounts
            .Where(a => a.Type == AccountType.Expense)
            .ToListAsync();
        // The ids are matched in memory against each transaction's debit and credit account.
        var expenseIds = expenseAccounts.Select(a => a.Id).ToList();

        // For example, with months = 3 the window starts exactly three months before today, at
        // midnight.
        var startDate = DateTime.Today.AddMonths(-months).Date;
        var endExclusive = TaxHelper.ExclusiveEnd(DateTime.Today);
        
        var transactions = await context.Transactions
            .Where(t => t.Date >= startDate && t.Date < endExclusive)
            .ToListAsync();
        
        decimal totalExpense = 0;

        // Debits to expense accounts add and credits subtract, so refunds and returns reduce the
        // total.
        foreach (var t in transactions)
        {
            // 借方側が支出科目
            if (expenseIds.Contains(t.DebitAccountId))
                totalExpense += t.Amount;
                
            // 貸方側が支出科目（返品等の修正）
            if (expenseIds.Contains(t.CreditAccountId))
                totalExpense -= t.Amount;
        }
        
        // For example, a net expense of 90,000 over 3 months gives 30,000. A months value of 0 or
        // less returns 0 instead of dividing.
        return months > 0 ? totalExpense / months : 0;
    }

    /// <summary>
    /// 現金の残り生存月数（ランウェイ）を計算
    /// </summary>
    public async Task<CashRunwayResult> CalculateCashRunwayAsync()
    {
        // Combines the all-time cash balance with the three-month average expense.
        var cashBalance = await GetCashBalanceAsync();
        var avgExpense = await GetAverageMonthlyExpenseAsync(3);
        
        // RunwayMonths is -1 when there is no positive average expense, because dividing would be
        // meaningless. For example, 600,000 cash with a 150,000 average gives 4.
        var result = new CashRunwayResult
        {
            CashBalance = cashBalance,
            AverageMonthlyExpense = avgExpense,
            RunwayMonths = avgExpense > 0 ? cashBalance / avgExpense : -1
        };
        
        // No spending with positive cash is Safe. Otherwise, under 3 months is Critical and under
        // 6 is Warning. The -1 runway for zero expense and no positive cash falls into Critical,
        // and 4 months gives Warning.
        if (avgExpense <= 0 && cashBalance > 0)
            result.AlertLevel = CashRunwayAlertLevel.Safe;
        else if (result.RunwayMonths < 3)
            result.AlertLevel = CashRunwayAlertLevel.Critical;
        else if (result.RunwayMonths < 6)
            result.AlertLevel = CashRunwayAlertLevel.Warning;
        else
            result.AlertLevel = CashRunwayAlertLevel.Safe;
            
        return result;
    }

    /// <summary>
    /// 成長指標を取得（売上集中度・時給換算など）
    /// </summary>
    public async Task<GrowthIndicators> GetGrowthIndicatorsAsync(int? workHours = null)
    {
        // Measures how concentrated revenue is in the current calendar year, plus this month's
        // profit and an optional hourly rate.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        var startOfYear = new DateTime(DateTime.Today.Year, 1, 1);
        var endOfYearExclusive = TaxHelper.ExclusiveEnd(new DateTime(DateTime.Today.Year, 12, 31));

        var revenueAccountIds = await context.Accounts
            .Where(a => a.Type == AccountType.Revenue)
            .Select(a => a.Id)
            .ToListAsync();

        // Only transactions crediting a revenue account count, grouped by Description as the
        // client name; blank descriptions share one placeholder group. The account filter runs in
        // memory after the year's transactions are loaded.
        var groupedTransactions = (await context.Transactions
            .Where(t => t.Date >= startOfYear && t.Date < endOfYearExclusive)
            .ToListAsync())
            .Where(t => revenueAccountIds.Contains(t.CreditAccountId))
            .GroupBy(t => string.IsNullOrEmpty(t.Description) ? "(未記入)" : t.Description)
            .Select(g => new { ClientName = g.Key, Amount = g.Sum(t => t.Amount) })
            .OrderByDescending(x => x.Amount)
            .ToList();
        
        decimal totalRevenue = groupedTransactions.Sum(x => x.Amount);
        
        var result = new GrowthIndicators 
        { 
            TotalRevenue = totalRevenue,
            TopClients = new List<RevenueByClient>()
        };
        
        // cumulative is a running percentage over the sorted groups; the loop below uses it to
        // find how many clients make up 80% of revenue.
        decimal cumulative = 0;
        int clientCount80 = 0;
        bool found80 = false;

        // Only the ten largest groups are listed. The 80% threshold is also looked for only among
        // these ten.
        foreach (var item in groupedTransactions.Take(10))
        {
            // When total revenue is 0, every percentage is 0 and no division takes place.
            decimal percentage = totalRevenue > 0 ? item.Amount / totalRevenue * 100 : 0;
            cumulative += percentage;
            
            result.TopClients.Add(new RevenueByClient
            {
                ClientName = item.ClientName,
                Amount = item.Amount,
                Percentage = percentage,
                CumulativePercentage = cumulative
            });
            
            // For example, groups of 500, 300 and 200 out of 1,000 reach 50% and then 80%, so the
            // count is 2.
            if (!found80 && cumulative >= 80)
            {
                clientCount80 = result.TopClients.Count;
                found80 = true;
            }
        }
        
        // If the ten largest groups never reach 80%, the count falls back to the number of all
        // groups.
        result.ClientCount80Percent = found80 ? clientCount80 : groupedTransactions.Count;

        // 今月の利益
        var startOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var endOfMonth = startOfMonth.AddMonths(1).AddDays(-1);
        // The month is passed as its first and last day; the profit and loss report widens the
        // last day to its exclusive end.
        var pl = await GetProfitAndLossAsync(startOfMonth, endOfMonth);
        result.CurrentMonthProfit = pl.NetIncome;
        
        // 時給換算
        if (workHours.HasValue && workHours.Value > 0)
        {
            // Only set when a positive number of hours is given; otherwise HourlyRate keeps its
            // default.
            result.HourlyRate = pl.NetIncome / workHours.Value;
        }
        
        return result;
    }

    /// <summary>
    /// 固定費比率と使いすぎアラートを取得
    /// </summary>
    public async Task<HealthCheckResult> GetHealthCheckAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

        // The result combines this year's fixed-cost ratio with alerts for expense accounts whose
        // spending this month jumped well above their recent average.
        var result = new HealthCheckResult();

        // 今年度の損益データ
        var startOfYear = new DateTime(DateTime.Today.Year, 1, 1);
        var endOfYearExclusive = TaxHelper.ExclusiveEnd(new DateTime(DateTime.Today.Year, 12, 31));

        // 科目一覧を取得（Accountのメソッドを呼ばない、名称判定はここで行う）
        var expenseAccounts = await context.Accounts
            .Where(a => a.Type == AccountType.Expense)
            .ToListAsync();

        // 今年度の取引取得
        var transactions = await context.Transactions
            .Where(t => t.Date >= startOfYear && t.Date < endOfYearExclusive)
            .ToListAsync();

        // 月の固定キーワード
        var fixedKeywords = new[] { "家賃", "サブスク", "サーバー", "保険", "リース", "ドメイン", "ホスティング", "通信", "インターネット" };

        // 科目ごとの残高を計算（IsFixedCategory()を使わない）
        foreach (var account in expenseAccounts)
        {
            // Net balance per expense account for the current year. Accounts with a zero or
            // negative net are skipped and are counted as neither fixed nor variable.
            decimal balance = transactions.Where(t => t.DebitAccountId == account.Id).Sum(t => t.Amount)
                            - transactions.Where(t => t.CreditAccountId == account.Id).Sum(t => t.Amount);
            
            if (balance <= 0) continue;

            // An account is fixed if its name contains any keyword, ignoring case; every other
            // expense account counts as variable.
            bool isFixed = fixedKeywords.Any(k => account.Name.Contains(k, StringComparison.OrdinalIgnoreCase));
            
            if (isFixed)
            {
                result.FixedCosts += balance;
            }
            else
            {
                result.VariableCosts += balance;
            }
        }

        // 売上科目の貸方合計を売上とする
        var revenueAccountIds = await context.Accounts
            .Where(a => a.Type == AccountType.Revenue)
            .Select(a => a.Id)
            .ToListAsync();
        // Revenue here is gross credits to revenue accounts; debits to revenue are not subtracted.
        result.TotalRevenue = transactions
            .Where(t => revenueAccountIds.Contains(t.CreditAccountId))
            .Sum(t => t.Amount);

        // A percentage. For example, fixed costs of 600,000 against revenue of 1,000,000 give 60,
        // which is above 50 and raises the danger flag.
        result.FixedCostRatio = result.TotalRevenue > 0 
            ? (result.FixedCosts / result.TotalRevenue) * 100 
            : 0;
        result.IsFixedCostDanger = result.FixedCostRatio > 50;

        // 今月 vs 過去6ヶ月平均の異常値検知
        var startOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var endOfMonth = startOfMonth.AddMonths(1).AddDays(-1);
        // The comparison window is the six whole months before the current month.
        var sixMonthsAgo = startOfMonth.AddMonths(-6);

        // 今月の取引と過去6ヶ月の取引
        var currentMonthTransactions = transactions
            .Where(t => t.Date >= startOfMonth && t.Date < TaxHelper.ExclusiveEnd(endOfMonth))
            .ToList();
        // Queried separately because the year's list starts on January 1, while the six-month
        // window can reach back into the previous year.
        var healthAvgTransactions = await context.Transactions
            .Where(t => t.Date >= sixMonthsAgo && t.Date < startOfMonth)
            .ToListAsync();

        foreach (var account in expenseAccounts)
        {
            // Only debits count for the current month; credits such as refunds are not subtracted
            // here.
            decimal currentAmount = currentMonthTransactions
                .Where(t => t.DebitAccountId == account.Id)
                .Sum(t => t.Amount);
            
            // Accounts with no spending this month are skipped, so they raise no alert.
            if (currentAmount <= 0) continue;

            var avgTransactions = healthAvgTransactions
                .Where(t => t.DebitAccountId == account.Id)
                .ToList();
            
            // Six months span about 181 to 184 days, and integer division by 30 gives 6. Math.Max
            // keeps the divisor at least 1.
            int monthCount = Math.Max(1, (int)((startOfMonth - sixMonthsAgo).TotalDays / 30));
            // The average includes the empty months, so an account used in only one of the six
            // months has a low average.
            decimal avg = avgTransactions.Sum(t => t.Amount) / monthCount;

            if (avg > 0)
            {
                decimal increasePercent = ((currentAmount - avg) / avg) * 100;
                
                // The alert threshold is a 30% rise. For example, 13,000 this month against an
                // average of 10,000 is exactly 30% and raises an alert.
                if (increasePercent >= 30)
                {
                    result.OverspendingAlerts.Add(new OverspendingAlert
                    {
                        AccountName = account.Name,
                        CurrentMonthAmount = currentAmount,
                        AverageAmount = avg,
                        IncreasePercent = increasePercent
                    });
                }
            }
        }
        
        // Only the five largest increases are kept, largest first.
        result.OverspendingAlerts = result.OverspendingAlerts
            .OrderByDescending(a => a.IncreasePercent)
            .Take(5)
            .ToList();

        return result;
    }

    /// <summary>
    /// ウォーターフォールデータの算出
    /// </summary>
    public async Task<WaterfallData> GetWaterfallDataAsync()
    {
        var startOfYear = new DateTime(DateTime.Today.Year, 1, 1);
        var endOfYear = new DateTime(DateTime.Today.Year, 12, 31);
        // Runs the profit and loss report and the tax estimate over the same calendar year. The
        // tax estimate runs its own profit and loss query internally.
        var pnl = await GetProfitAndLossAsync(startOfYear, endOfYear);
        var tax = await CalculateEstimatedTaxAsync(startOfYear, endOfYear);

        // NetProfit is net income after deducting the total estimated tax.
        var data = new WaterfallData
        {
            Revenue = pnl.TotalRevenue,
            EstimatedTax = tax.TotalEstimatedTax,
            NetProfit = pnl.NetIncome - tax.TotalEstimatedTax
        };

        // 主要な経費のウォーターフォール（上位5つ）
        var sortedExpenses = pnl.Expenses.OrderByDescending(e => e.Amount).ToList();
        // The waterfall starts at total revenue. Each step ends where the next one begins.
        decimal runningTotal = pnl.TotalRevenue;
        
        // The five largest expense accounts each become a step. For example, revenue 1,000 with
        // expenses 300 and 200 gives steps from 1,000 to 700 and from 700 to 500.
        foreach (var expense in sortedExpenses.Take(5))
        {
            var item = new WaterfallItem
            {
                Label = expense.AccountName,
                Amount = expense.Amount,
                StartValue = runningTotal,
                EndValue = runningTotal - expense.Amount
            };
            data.ExpenseBreakdown.Add(item);
            runningTotal = item.EndValue;
        }

        // Any expenses beyond the top five are merged into one final expense step.
        var otherExpensesSum = sortedExpenses.Skip(5).Sum(e => e.Amount);
        if (otherExpensesSum > 0)
        {
            data.ExpenseBreakdown.Add(new WaterfallItem
            {
                Label = "その他経費",
                Amount = otherExpensesSum,
                StartValue = runningTotal,
                EndValue = runningTotal - otherExpensesSum
            });
            runningTotal -= otherExpensesSum;
        }

        // The tax step is added last and only when tax is positive. runningTotal is not advanced
        // after it, because no step follows.
        if (tax.TotalEstimatedTax > 0)
        {
            data.ExpenseBreakdown.Add(new WaterfallItem
            {
                Label = "税金(概算)",
                Amount = tax.TotalEstimatedTax,
                StartValue = runningTotal,
                EndValue = runningTotal - tax.TotalEstimatedTax
            });
        }
        
        return data;
    }

    /// <summary>
    /// 全勘定科目を取得
    /// </summary>
    public async Task<List<Account>> GetAccountsAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        
        // Sorting by Type uses the enum's numeric order and then the name, so accounts of the same
        // type are listed together.
        return await context.Accounts
            .OrderBy(a => a.Type)
            .ThenBy(a => a.Name)
            .ToListAsync();
    }

    /// <summary>
    /// 取引日付・金額・科目をバリデーション
    /// </summary>
    public async Task<(bool IsValid, List<string> Errors, List<string> Warnings)> ValidateTransactionAsync(Transaction transaction)
    {
        // Errors block saving and warnings do not. A call can also change the transaction: it
        // fills in TaxAmount when that is 0 and a positive rate applies.
        var errors = new List<string>();
        var warnings = new List<string>();
        
        // 金額チェック
        if (transaction.Amount <= 0)
        {
            errors.Add("金額を入力してください。");
        }
        
        // 同一科目チェック
        if (transaction.DebitAccountId == transaction.CreditAccountId)
        {
            errors.Add("借方と貸方の勘定科目は異なる必要があります。");
        }
        
        // 科目選択チェック
        if (transaction.DebitAccountId == 0 || transaction.CreditAccountId == 0)
        {
            // An id of 0 means no account was chosen. The database lookups below then also report
            // that account as not found.
            errors.Add("借方と貸方の勘定科目を選択してください。");
        }

        // 摘要チェック
        if (string.IsNullOrWhiteSpace(transaction.Description))
        {
            errors.Add("摘要を入力してください。");
        }
        
        // The context is opened only after the checks that need no database.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        
        // The account lookups run even when earlier checks have already failed, so all basic
        // errors are reported together.
        var debitAcc = await context.Accounts.FindAsync(transaction.DebitAccountId);
        var creditAcc = await context.Accounts.FindAsync(transaction.CreditAccountId);

        if (debitAcc == null)
        {
            errors.Add($"借方勘定科目 (ID: {transaction.DebitAccountId}) が見つかりません。");
        }
        if (creditAcc == null)
        {
            errors.Add($"貸方勘定科目 (ID: {transaction.CreditAccountId}) が見つかりません。");
        }

        // Basic errors return before the tax checks, which need both accounts to exist.
        if (errors.Count > 0)
        {
            return (false, errors, warnings);
        }

        // 課税事業者設定の確認（税率・税額のバリデーション）
        var user = await context.Users.FirstOrDefaultAsync();
        // Without a user row the user counts as not taxable, so the rate and amount checks are
        // skipped.
        bool isTaxable = user?.IsTaxablePerson ?? false;

        // 経費科目または購入元資産科目に関する費用発生である場合の税額チェック
        bool isExpenseOrPurchaseAsset = debitAcc?.Type == AccountType.Expense || debitAcc?.Type == AccountType.Asset;
        // Tax checks apply to purchases debited to expense or asset accounts and to sales credited
        // to revenue, the same sides CalculateEstimatedTaxAsync reads.
        bool isRevenueCredit = creditAcc?.Type == AccountType.Revenue;
        
        // The rate must be a fraction between 0 and 0.10 inclusive, so 10% is entered as 0.10, not
        // 10.
        if (isTaxable && (isExpenseOrPurchaseAsset || isRevenueCredit))
        {
            // 税率チェック（0%〜10%のみ）
            if (transaction.TaxRate < 0 || transaction.TaxRate > 0.10m)
            {
                errors.Add("税率は0%〜10%の範囲で指定してください。");
            }
            
            // 税率が0以外の場合、税額とのバリデーション
            if (transaction.TaxRate > 0)
            {
                // The tax amount is compared with the tax contained in the tax-inclusive Amount at
                // the given rate.
                var calculatedTax = TaxHelper.CalculateInclusiveTaxAmount(transaction.Amount, transaction.TaxRate);
                
                // A zero TaxAmount is filled with the calculated value. The caller's object is
                // changed, and the create and update methods then save that value.
                if (transaction.TaxAmount == 0)
                {
                    // 税額が0の場合、税率から自動計算
                    transaction.TaxAmount = calculatedTax;
                }
                else if (Math.Abs(transaction.TaxAmount - calculatedTax) > 1m)
                {
                    // A difference of up to 1 is allowed for rounding. For example, a calculated
                    // 909 accepts 910 but warns on 911.
                    warnings.Add($"税額 ({transaction.TaxAmount:N0}) が税率から計算した値 ({calculatedTax:N0}) と異なります。");
                }
            }
        }
        
        // 適格請求書として登録する場合、インボイス番号が必要
        if (transaction.IsQualifiedInvoice && isExpenseOrPurchaseAsset)
        {
            // A qualified-invoice purchase needs an invoice registration number. This is an error,
            // not a warning, so it blocks saving.
            if (string.IsNullOrWhiteSpace(transaction.InvoiceRegistrationNumber))
            {
                errors.Add("適格請求書として登録する場合、インボイス登録番号が必須です。");
            }
        }

        // 非課税科目の注意喚起
        if (debitAcc != null && (debitAcc.IsNonTaxable || TaxHelper.IsNonTaxableAccount(debitAcc.Name)))
        {
            // Only a positive rate on a debit account marked non-taxable, by its flag or by its
            // name, gives a warning.
            if (transaction.TaxRate > 0)
            {
                warnings.Add($"勘定科目 '{debitAcc.Name}' は非課税対象の可能性があります。");
            }
        }

        // At this point the errors can only come from the tax and invoice checks.
        return (errors.Count == 0, errors, warnings);
    }

    /// <summary>
    /// 取引一覧をフィルター付きで取得（Agent用）
    /// </summary>
    public async Task<List<Transaction>> GetTransactionsAsync(DateTime? startDate, DateTime? endDate, int limit = 50)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        
        // Include loads both account navigations so callers can read account names without further
        // queries.
        var query = context.Transactions
            .Include(t => t.DebitAccount)
            .Include(t => t.CreditAccount)
            .AsQueryable();
        
        // Each bound is optional. The start bound is inclusive from midnight and the end bound
        // covers the whole of endDate.
        if (startDate.HasValue)
        {
            var rangeStart = TaxHelper.StartOfDay(startDate.Value);
            query = query.Where(t => t.Date >= rangeStart);
        }
        
        if (endDate.HasValue)
        {
            var rangeEndExclusive = TaxHelper.ExclusiveEnd(endDate.Value);
            query = query.Where(t => t.Date < rangeEndExclusive);
        }
        
        // Newest first, capped at 200 whatever the caller asks for: for example, a limit of 500
        // returns at most 200.
        return await query
            .OrderByDescending(t => t.Date)
            .ThenByDescending(t => t.Id)
            .Take(Math.Min(limit, 200))
            .ToListAsync();
    }

    // --- History Write Methods (Agent向け) ---

    /// <summary>
    /// 新規取引を追加する（Agent/手動共通）
    /// </summary>
    public async Task<(bool Success, string? Error, List<string> Warnings, Transaction? Transaction)> CreateTransactionAsync(
        Transaction transaction, string source = "Manual")
    {
        // Validation runs first and may fill in TaxAmount on the same object that is saved below.
        var (isValid, errors, warnings) = await ValidateTransactionAsync(transaction);
        if (!isValid)
        {
            // All error messages are joined with "; " into one string, and no transaction is
            // returned.
            return (false, string.Join("; ", errors), warnings, null);
        }

        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var historyService = scope.ServiceProvider.GetRequiredService<TransactionHistoryService>();

        // The time of day is removed, so the stored date is midnight of that day.
        transaction.Date = transaction.Date.Date;
        // Type is set to Manual whatever the source, including Agent.
        transaction.Type = TransactionType.Manual;

        context.Transactions.Add(transaction);
        // Saving first assigns the database Id, which the history records below use.
        await context.SaveChangesAsync();

        // 履歴記録
        await historyService.RecordCreationAsync(transaction);

        // Agent-sourced changes get an extra agent-action record besides the normal creation
        // history; any other source string gets only the creation record.
        if (source == "Agent")
        {
            await historyService.RecordAgentActionAsync(
                "create_transaction",
                $"仕訳登録: {transaction.Description} ¥{transaction.Amount:N0}",
                transaction.Id);
        }

        // Returns the saved entity with its new Id, along with any validation warnings.
        return (true, null, warnings, transaction);
    }

    /// <summary>
    /// 既存取引を更新する（Agent/手動共通）
    /// </summary>
    public async Task<(bool Success, string? Error, List<string> Warnings)> UpdateTransactionAsync(
        Transaction updated, string source = "Manual")
    {
        // The updated object is validated before the existing row is loaded, so a missing Id is
        // reported only after validation succeeds.
        var (isValid, errors, warnings) = await ValidateTransactionAsync(updated);
        if (!isValid)
        {
            return (false, string.Join("; ", errors), warnings);
        }

        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var historyService = scope.ServiceProvider.GetRequiredService<TransactionHistoryService>();

        // FindAsync returns a tracked entity, so the field changes below are saved by
        // SaveChangesAsync without calling Update.
        var existing = await context.Transactions.FindAsync(updated.Id);
        // If no row has that Id, nothing is written and no history is recorded.
        if (existing == null)
        {
            return (false, $"取引 ID {updated.Id} が見つかりません。", warnings);
        }

        // 変更前のスナップショット（履歴用）
        var oldTransaction = new Transaction
        {
            Id = existing.Id,
            Date = existing.Date,
            Description = existing.Description,
            Amount = existing.Amount,
            DebitAccountId = existing.DebitAccountId,
            CreditAccountId = existing.CreditAccountId,
            TaxRate = existing.TaxRate,
            TaxAmount = existing.TaxAmount,
            IsQualifiedInvoice = existing.IsQualifiedInvoice,
            InvoiceRegistrationNumber = existing.InvoiceRegistrationNumber
        };

        // 更新
        existing.Date = updated.Date.Date;
        // Only these fields are copied. Fields that are not copied, such as Type, keep their
        // stored values.
        existing.Description = updated.Description;
        existing.Amount = updated.Amount;
        existing.DebitAccountId = updated.DebitAccountId;
        existing.CreditAccountId = updated.CreditAccountId;
        existing.TaxRate = updated.TaxRate;
        existing.TaxAmount = updated.TaxAmount;
        existing.IsQualifiedInvoice = updated.IsQualifiedInvoice;
        existing.InvoiceRegistrationNumber = updated.InvoiceRegistrationNumber;

        // Accounts are loaded for the edit history, which receives the full list alongside the old
        // and new values.
        var accounts = await context.Accounts.ToListAsync();
        // The snapshot above was taken before the tracked entity was changed, so it still holds
        // the old values after this save.
        await context.SaveChangesAsync();

        // 履歴記録
        await historyService.RecordEditAsync(oldTransaction, existing, accounts);

        if (source == "Agent")
        {
            await historyService.RecordAgentActionAsync(
                "update_transaction",
                $"仕訳更新 ID {updated.Id}: {updated.Description}",
                updated.Id);
        }

        return (true, null, warnings);
    }

    /// <summary>
    /// 取引を削除する（Agent/手動共通）
    /// </summary>
    public async Task<(bool Success, string? Error)> DeleteTransactionAsync(int id, string source = "Manual")
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var historyService = scope.ServiceProvider.GetRequiredService<TransactionHistoryService>();

        // An unknown id returns an error, and nothing is recorded or deleted.
        var existing = await context.Transactions.FindAsync(id);
        if (existing == null)
        {
            return (false, $"取引 ID {id} が見つかりません。");
        }

        // Description and amount are copied first so the history entries can describe the row
        // after it is gone.
        var description = existing.Description;
        var amount = existing.Amount;

        // 履歴記録（削除前に記録）
        await historyService.RecordDeletionAsync(id, description, amount);

        // The agent-action entry is also written before the delete, the same way as the deletion
        // history.
        if (source == "Agent")
        {
            await historyService.RecordAgentActionAsync(
                "delete_transaction",
                $"仕訳削除 ID {id}: {description} ¥{amount:N0}",
                id);
        }

        // Remove only marks the entity; the row is deleted when SaveChangesAsync runs.
        context.Transactions.Remove(existing);
        await context.SaveChangesAsync();

        return (true, null);
    }
}
