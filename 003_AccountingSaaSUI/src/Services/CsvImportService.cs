/*
 * Imports transactions from an uploaded CSV file in one pass, checking each row and setting its
 * tax values before saving all good rows in one batch. Every row is checked for a date, an amount
 * and both account names. Account names not yet known are created as new accounts. The tax rate
 * comes from the row, or else from the debit account, the user's taxable flag and the configured
 * default rate. A bad row is counted and logged, and the import moves on to the next row. The good
 * rows are saved only at the end, under a new batch record.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.EntityFrameworkCore;
using AccountingSaaS.UI.Data;

using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Services;

public class CsvImportService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TaxConfigService _taxConfigService;

    /// <summary>
    /// The scope factory lets each import open its own database scope, so the context lives only as
    /// long as one call.
    /// </summary>
    public CsvImportService(IServiceScopeFactory scopeFactory, TaxConfigService taxConfigService)
    {
        _scopeFactory = scopeFactory;
        _taxConfigService = taxConfigService;
    }

    /// <summary>
    /// Returns counts and messages rather than throwing. Any exception is caught and added to
    /// Errors, so a caller must check Errors as well as SuccessCount.
    /// </summary>
    public async Task<ImportResult> ImportTransactionsAsync(Stream fileStream)
    {
        var result = new ImportResult();
        var transactionsToAdd = new List<Transaction>();
        
        try
        {
            // Disposing the StreamReader also closes the caller's stream, because leaveOpen is not
            // set.
            using var reader = new StreamReader(fileStream);
            // With both callbacks set to null, a missing column does not throw. Its property is
            // left null, so the row fails the required-field checks below instead.
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                AllowComments = true,
                HeaderValidated = null,
                MissingFieldFound = null
            };
            
            using var csv = new CsvReader(reader, config);
            // Records are read lazily while the loop runs, so the reader and the CSV object must
            // stay open until the loop ends.
            var records = csv.GetRecordsAsync<TransactionImportDto>();

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Optimization: Load all account names to avoid N+1 queries during import
            var allAccounts = await context.Accounts.ToListAsync();
            // Names are matched case-sensitively. If several stored accounts share a name, the
            // first one loaded wins.
            var accounts = allAccounts.GroupBy(a => a.Name).ToDictionary(g => g.Key, g => g.First());
            
            // Optimization: Load tax setting once
            var user = await context.Users.AsNoTracking().FirstOrDefaultAsync();
            // Reads the first user row with no filter. With no users at all, the default-rate
            // branch below never applies.
            bool isTaxablePerson = user?.IsTaxablePerson ?? false;

            await foreach (var record in records)
            {
                if (record == null) continue;

                // The parser's row number counts the header, so the first data row is reported as
                // row 2.
                var rowIndex = csv.Context?.Parser?.Row ?? 0;
                
                // Validation
                if (string.IsNullOrWhiteSpace(record.Date) || string.IsNullOrWhiteSpace(record.Amount))
                {
                    result.FailedCount++;
                    result.Errors.Add($"行 {rowIndex}: 必須項目が不足しています。");
                    continue;
                }

                // Dates and amounts are parsed with the current culture, not the invariant culture
                // set in the CSV configuration.
                if (!DateTime.TryParse(record.Date, out var date))
                {
                    result.FailedCount++;
                    result.Errors.Add($"行 {rowIndex}: 日付の形式が不正です ({record.Date})。");
                    continue;
                }

                if (!decimal.TryParse(record.Amount, out var amount))
                {
                    result.FailedCount++;
                    result.Errors.Add($"行 {rowIndex}: 金額の形式が不正です ({record.Amount})。");
                    continue;
                }

                // Find or Create Accounts
                if (string.IsNullOrWhiteSpace(record.DebitAccount)) 
                {
                    result.FailedCount++;
                    result.Errors.Add($"行 {rowIndex}: 借方科目名が空です。");
                    continue;
                }

                // A new account is stored in the dictionary, so later rows with the same name
                // reuse it instead of creating a second one.
                if (!accounts.TryGetValue(record.DebitAccount, out var debitAccount))
                {
                    var debitIsNonTaxable = TaxHelper.IsNonTaxableAccount(record.DebitAccount);
                    debitAccount = new Account
                    {
                        Name = record.DebitAccount,
                        Type = TaxHelper.InferAccountType(record.DebitAccount),
                        IsNonTaxable = debitIsNonTaxable,
                        DefaultTaxRate = debitIsNonTaxable ? 0m : null
                    };
                    context.Accounts.Add(debitAccount);
                    accounts[record.DebitAccount] = debitAccount;
                }

                if (string.IsNullOrWhiteSpace(record.CreditAccount))
                {
                    result.FailedCount++;
                    result.Errors.Add($"行 {rowIndex}: 貸方科目名が空です。");
                    continue;
                }

                if (!accounts.TryGetValue(record.CreditAccount, out var creditAccount))
                {
                    var creditIsNonTaxable = TaxHelper.IsNonTaxableAccount(record.CreditAccount);
                    creditAccount = new Account
                    {
                        Name = record.CreditAccount,
                        Type = TaxHelper.InferAccountType(record.CreditAccount),
                        IsNonTaxable = creditIsNonTaxable,
                        DefaultTaxRate = creditIsNonTaxable ? 0m : null
                    };
                    context.Accounts.Add(creditAccount);
                    accounts[record.CreditAccount] = creditAccount;
                }

                // --- Tax Handling ---
                // Default tax rate: Use CSV value if present, otherwise fallback to logic
                decimal taxRate = 0;
                decimal taxAmount = 0;

                // A rate text that is present but cannot be parsed, such as "abc", falls back to
                // the account rules rather than failing the row.
                if (!string.IsNullOrWhiteSpace(record.TaxRate) && TryParseTaxRate(record.TaxRate, out var parsedRate))
                {
                    taxRate = parsedRate;
                }
                else
                {
                    // Fallback to account/system logic
                    if (debitAccount.DefaultTaxRate.HasValue)
                    {
                        taxRate = debitAccount.DefaultTaxRate.Value;
                    }
                    else if (debitAccount.IsNonTaxable || TaxHelper.IsNonTaxableAccount(debitAccount.Name))
                    {
                        taxRate = 0;
                    }
                    else if (isTaxablePerson)
                    {
                        // Example: a taxable user, no rate column and an Expense debit account
                        // give the configured default rate. A non-taxable user gets 0.
                        if (creditAccount.Type == AccountType.Revenue || debitAccount.Type == AccountType.Expense || debitAccount.Type == AccountType.Asset)
                        {
                            taxRate = _taxConfigService.GetDefaultConsumptionTaxRate();
                        }
                    }
                }

                // Calculate Tax Amount if not provided
                if (!string.IsNullOrWhiteSpace(record.TaxAmount) && decimal.TryParse(record.TaxAmount, out var parsedTaxAmount))
                {
                    taxAmount = parsedTaxAmount;
                }
                else if (taxRate > 0)
                {
                    // With no tax column and a rate of 0, the tax amount stays 0.
                    taxAmount = TaxHelper.CalculateInclusiveTaxAmount(amount, taxRate);
                }

                // Determine Invoice Status
                bool isQualified = false;
                if (!string.IsNullOrWhiteSpace(record.IsQualifiedInvoice))
                {
                    // After trimming and lowercasing, only the four listed words count as
                    // qualified. Any other text, such as "no", gives false.
                    var val = record.IsQualifiedInvoice.Trim().ToLower();
                    isQualified = val == "対象" || val == "true" || val == "1" || val == "yes";
                }
                else if (taxRate == 0 || debitAccount.IsNonTaxable || TaxHelper.IsNonTaxableAccount(debitAccount.Name))
                {
                    isQualified = false;
                }

                string? registrationNumber = null;
                if (!string.IsNullOrWhiteSpace(record.InvoiceRegistrationNumber))
                {
                    registrationNumber = record.InvoiceRegistrationNumber.Trim();
                }

                var transaction = new Transaction
                {
                    Date = date,
                    Description = record.Description ?? string.Empty,
                    Amount = amount,
                    DebitAccount = debitAccount,
                    CreditAccount = creditAccount,
                    TaxRate = taxRate,
                    TaxAmount = taxAmount,
                    IsQualifiedInvoice = isQualified,
                    InvoiceRegistrationNumber = registrationNumber
                };

                transactionsToAdd.Add(transaction);
            }

            if (transactionsToAdd.Any())
            {
                 // The batch is saved first so that the key it receives on save can be copied to
                 // every transaction.
                 var batch = new TransactionBatch
                {
                    Type = "CsvImport",
                    Description = $"CSVインポート ({transactionsToAdd.Count}件)",
                    CreatedAt = DateTime.Now
                };
                context.TransactionBatches.Add(batch);
                // This first save also writes any accounts created during the loop.
                await context.SaveChangesAsync();

                foreach (var t in transactionsToAdd)
                {
                    t.BatchId = batch.Id;
                }

                context.Transactions.AddRange(transactionsToAdd);
                // If this second save throws, the batch and accounts saved above stay saved. The
                // catch then adds an error, and SuccessCount stays 0.
                await context.SaveChangesAsync();

                result.SuccessCount = transactionsToAdd.Count;
                result.BatchId = batch.Id;
            }
        }
        catch (Exception ex)
        {
            result.Errors.Add("CSV読み込みエラー: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// A rate as a fraction ("0.10"), or as CsvExportService writes 税区分 ("10%", "8%（軽減）", "非課税"),
    /// so an exported file imports with its rates.
    /// </summary>
    private static bool TryParseTaxRate(string text, out decimal rate)
    {
        text = text.Trim();
        rate = 0m;
        // The literal tax-free label counts as a parsed rate of 0, so it overrides the account
        // defaults.
        if (text == "非課税") return true;
        var percent = text.IndexOf('%');
        // A bare number is taken as a fraction without change, so "0.10" gives 0.10.
        if (percent < 0) return decimal.TryParse(text, out rate);
        // Only the text before the percent sign is parsed, so "8%（軽減）" gives 8 and then 0.08.
        if (!decimal.TryParse(text[..percent], out rate)) return false;
        rate /= 100m;
        return true;
    }

    /// <summary>
    /// FailedCount counts skipped rows. BatchId stays null when no row was saved.
    /// </summary>
    public class ImportResult
    {
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        public int? BatchId { get; set; }
        public List<string> Errors { get; set; } = new();
    }

    /// <summary>
    /// Every field is read as a string so that each row can be checked on its own, with a message
    /// for each failure. Each Name attribute lists the header names that are accepted for that
    /// column.
    /// </summary>
    public class TransactionImportDto
    {
        [CsvHelper.Configuration.Attributes.Name("日付", "Date")]
        public string Date { get; set; }

        [CsvHelper.Configuration.Attributes.Name("説明", "Description", "摘要")]
        public string? Description { get; set; }

        [CsvHelper.Configuration.Attributes.Name("金額", "Amount")]
        public string Amount { get; set; }

        [CsvHelper.Configuration.Attributes.Name("借方勘定", "DebitAccount", "借方")]
        public string DebitAccount { get; set; }

        [CsvHelper.Configuration.Attributes.Name("貸方勘定", "CreditAccount", "貸方")]
        public string CreditAccount { get; set; }

        [CsvHelper.Configuration.Attributes.Name("税率", "TaxRate", "税区分")]
        public string? TaxRate { get; set; }

        [CsvHelper.Configuration.Attributes.Name("消費税額", "TaxAmount", "税額")]
        public string? TaxAmount { get; set; }

        [CsvHelper.Configuration.Attributes.Name("適格請求書", "IsQualifiedInvoice", "インボイス")]
        public string? IsQualifiedInvoice { get; set; }

        [CsvHelper.Configuration.Attributes.Name("登録番号", "InvoiceRegistrationNumber", "T番号", "InvoiceNumber")]
        public string? InvoiceRegistrationNumber { get; set; }
    }
}

public class MonthlyPnLItem
{
    public int Month { get; set; }
    public decimal Revenue { get; set; }
    public decimal Expense { get; set; }
    /// <summary>
    /// Computed on every read from the two totals, e.g. 500 revenue and 300 expense give 200.
    /// </summary>
    public decimal NetIncome => Revenue - Expense;
}
