/*
 * Drives the program's services directly, without pages, against the one shared program and
 * database that TestProgram starts. Each test sets up accounts through its own scope and posts
 * entries through TransactionCommandService. It then reads the results back through the report,
 * history, PDF, CSV, tax, backup-encryption and login-limiter services. Names and descriptions
 * carry a random tag, so rows left by other tests in the same database never match the assertions.
 * The PDF test also needs the pdftotext and pdftoppm programs on the PATH.
 */
using System.Diagnostics;
using System.Text;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.Tests;

/// <summary>Jobs 6 and 10 through the data layer, PDF and CSV services, and the rules they rest on.</summary>
public class ServiceJobTests
{
    [Fact]
    public async Task Entry_created_through_TransactionCommandService_is_in_profit_and_loss_and_history()
    {
        // Every test awaits the same started program, so the database keeps the rows of earlier
        // tests; nothing is cleaned up between them.
        var sp = await TestProgram.ServicesAsync();
        var tag = Tag();
        var sales = await AddAccountAsync(sp, $"売上{tag}", AccountType.Revenue);
        using var scope = sp.CreateScope();
        var commands = scope.ServiceProvider.GetRequiredService<TransactionCommandService>();

        // Account id 1 is used as the debit side, so the test relies on that account already
        // existing in the fresh database. The third tuple item is not needed here.
        var (ok, message, _, created) = await commands.CreateAsync(Entry($"売上 {tag}", 54321m, debit: 1, credit: sales.Id));

        Assert.True(ok, message);
        // The entry is dated today, so a one-day range from today to today is enough to catch it
        // in the profit and loss.
        var pnl = await scope.ServiceProvider.GetRequiredService<DataService>().GetProfitAndLossAsync(DateTime.Today, DateTime.Today);
        Assert.Contains(pnl.Revenues, r => r.AccountName == sales.Name && r.Amount == 54321m);
        var history = await scope.ServiceProvider.GetRequiredService<TransactionHistoryService>().GetHistoryForTransactionAsync(created!.Id);
        // The history summary is expected to include the description, which carries the tag, so
        // this finds the Created record of this entry alone.
        Assert.Contains(history, h => h.ChangeType == "Created" && h.Summary!.Contains(tag));
    }

    [Fact]
    public async Task Invalid_entry_is_refused_with_a_message_and_not_saved()
    {
        var sp = await TestProgram.ServicesAsync();
        var tag = Tag();
        using var scope = sp.CreateScope();
        var commands = scope.ServiceProvider.GetRequiredService<TransactionCommandService>();

        // A zero amount and the same account on both sides are given at once. The message must
        // then name both the amount and the accounts being different, so the command reports both
        // problems in one message.
        var (ok, message, _, created) = await commands.CreateAsync(Entry(tag, 0m, debit: 1, credit: 1));

        Assert.False(ok);
        Assert.Contains("金額", message);
        Assert.Contains("異なる", message);
        Assert.Null(created);
        // The check goes by the tag description, because a refused entry has no id to look up.
        Assert.False(await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Transactions.AnyAsync(t => t.Description == tag));
    }

    [Fact]
    public async Task Profit_and_loss_pdf_holds_the_entered_accounts_and_amounts()
    {
        var sp = await TestProgram.ServicesAsync();
        var tag = Tag();
        var sales = await AddAccountAsync(sp, $"売上高{tag}", AccountType.Revenue);
        var rent = await AddAccountAsync(sp, $"地代家賃{tag}", AccountType.Expense);
        using var scope = sp.CreateScope();
        var commands = scope.ServiceProvider.GetRequiredService<TransactionCommandService>();
        // Account id 2 is the counterpart of both entries, so the revenue and expense accounts
        // each get exactly one line.
        Assert.True((await commands.CreateAsync(Entry("売上", 123456m, debit: 2, credit: sales.Id))).success);
        Assert.True((await commands.CreateAsync(Entry("家賃", 78900m, debit: rent.Id, credit: 2))).success);
        var pnl = await scope.ServiceProvider.GetRequiredService<DataService>().GetProfitAndLossAsync(DateTime.Today, DateTime.Today);

        var pdf = scope.ServiceProvider.GetRequiredService<PdfExportService>().GenerateProfitAndLossPdf(pnl);

        // A PDF file always starts with the five ASCII bytes %PDF-.
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
        var dir = Directory.CreateTempSubdirectory("pnl-pdf-").FullName;
        var file = Path.Combine(dir, "pnl.pdf");
        await File.WriteAllBytesAsync(file, pdf);
        // With "-" as the output file, pdftotext writes the text to standard output. Finding the
        // Japanese account names there shows that the glyphs came out as extractable text. Amounts
        // are expected with thousands separators, for example 123456 as 123,456.
        var (textExit, text) = await RunAsync("pdftotext", "-layout", file, "-");
        Assert.Equal(0, textExit);
        Assert.Contains(sales.Name, text);
        Assert.Contains(rent.Name, text);
        Assert.Contains("123,456", text);
        Assert.Contains("78,900", text);
        // This renders only page 1 to PNG files prefixed "page". If it fails, the captured stderr
        // becomes the assertion message.
        var (ppmExit, ppmErr) = await RunAsync("pdftoppm", "-f", "1", "-l", "1", "-png", file, Path.Combine(dir, "page"));
        Assert.True(ppmExit == 0, ppmErr);
        Assert.NotEmpty(Directory.GetFiles(dir, "page*.png"));
    }

    [Fact]
    public async Task Transactions_csv_export_imports_back_as_the_same_entries()
    {
        var sp = await TestProgram.ServicesAsync();
        var tag = Tag();
        var supplies = await AddAccountAsync(sp, $"消耗品費{tag}", AccountType.Expense);
        using var scope = sp.CreateScope();
        var commands = scope.ServiceProvider.GetRequiredService<TransactionCommandService>();
        // This is a 10% standard-rate entry whose tax of 100 matches 1100 × 10 / 110. It carries a
        // qualified invoice with its registration number, so those fields also travel through the
        // CSV.
        var standard = Entry($"{tag} 文具", 1100m, debit: supplies.Id, credit: 1);
        standard.TaxAmount = 100m;
        standard.IsQualifiedInvoice = true;
        standard.InvoiceRegistrationNumber = "T1234567890123";
        // This is a reduced-rate entry at 8%, where 1080 × 8 / 108 gives 80.
        var reduced = Entry($"{tag} 茶菓子", 1080m, debit: supplies.Id, credit: 1);
        reduced.TaxRate = 0.08m;
        reduced.TaxAmount = 80m;
        Assert.True((await commands.CreateAsync(standard)).success);
        Assert.True((await commands.CreateAsync(reduced)).success);
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The list the /transactions page exports: entries with their accounts.
        var listed = await db.Transactions.Include(t => t.DebitAccount).Include(t => t.CreditAccount).AsNoTracking()
            .Where(t => t.Description.StartsWith(tag)).OrderBy(t => t.Id).ToListAsync();

        // The export goes to bytes and is read straight back by the importer, so the column layout
        // of one service must match what the other parses.
        var csv = scope.ServiceProvider.GetRequiredService<CsvExportService>().ExportTransactions(listed);
        var result = await scope.ServiceProvider.GetRequiredService<CsvImportService>().ImportTransactionsAsync(new MemoryStream(csv));

        // On failure, the import errors are joined into the assertion message.
        Assert.True(result.Errors.Count == 0, string.Join("\n", result.Errors));
        Assert.Equal(2, result.SuccessCount);
        // The import stamps its rows with a BatchId, which separates the new copies from the
        // originals that share their descriptions.
        var imported = await db.Transactions.AsNoTracking().Where(t => t.BatchId == result.BatchId).OrderBy(t => t.Id).ToListAsync();
        // The comparison covers every field a user entered, in id order, on both sides. Ids are
        // left out because the copies get new ones.
        Assert.Equal(
            listed.Select(t => (t.Date, t.Description, t.Amount, t.DebitAccountId, t.CreditAccountId, t.TaxRate, t.TaxAmount, t.IsQualifiedInvoice, t.InvoiceRegistrationNumber)),
            imported.Select(t => (t.Date, t.Description, t.Amount, t.DebitAccountId, t.CreditAccountId, t.TaxRate, t.TaxAmount, t.IsQualifiedInvoice, t.InvoiceRegistrationNumber)));

        // Names the import has not seen yet are created with the type their name implies; receivables are assets.
        var rows = $"日付,摘要,金額,借方勘定,貸方勘定\n2010-05-01,{tag},1000,受取手形{tag},売上高{tag}\n2010-05-02,{tag},500,未収入金{tag},受取利息{tag}\n";
        // The header names date, description, amount, debit account and credit account. The 2010
        // dates keep these rows out of today's reports. All four account names are new, so the
        // importer must create them and choose their types.
        Assert.Equal(2, (await scope.ServiceProvider.GetRequiredService<CsvImportService>().ImportTransactionsAsync(new MemoryStream(Encoding.UTF8.GetBytes(rows)))).SuccessCount);
        // The tag is cut off the end to key by the bare name. For example, 受取手形 followed by an
        // 8-character tag becomes 受取手形.
        var types = await db.Accounts.AsNoTracking().Where(a => a.Name.EndsWith(tag)).ToDictionaryAsync(a => a.Name[..^tag.Length], a => a.Type);
        Assert.Equal((AccountType.Asset, AccountType.Asset, AccountType.Revenue, AccountType.Revenue), (types["受取手形"], types["未収入金"], types["売上高"], types["受取利息"]));
    }

    [Fact]
    public async Task Reports_follow_the_debit_and_credit_sign_rules()
    {
        var sp = await TestProgram.ServicesAsync();
        var tag = Tag();
        var bank = await AddAccountAsync(sp, $"預金{tag}", AccountType.Asset);
        var sales = await AddAccountAsync(sp, $"売上{tag}", AccountType.Revenue);
        var fees = await AddAccountAsync(sp, $"手数料{tag}", AccountType.Expense);
        using var scope = sp.CreateScope();
        var commands = scope.ServiceProvider.GetRequiredService<TransactionCommandService>();
        var data = scope.ServiceProvider.GetRequiredService<DataService>();
        // Traced through the three entries: sales is credited 10000 and then debited 3000 for the
        // return, which gives revenue 7000. The bank gets +10000 − 3000 − 2000 = 5000. Fees are
        // debited 2000.
        Assert.True((await commands.CreateAsync(Entry("売上", 10000m, debit: bank.Id, credit: sales.Id))).success);
        Assert.True((await commands.CreateAsync(Entry("返品", 3000m, debit: sales.Id, credit: bank.Id))).success);
        Assert.True((await commands.CreateAsync(Entry("手数料", 2000m, debit: fees.Id, credit: bank.Id))).success);

        var pnl = await data.GetProfitAndLossAsync(DateTime.Today, DateTime.Today);
        var bs = await data.GetBalanceSheetAsync(DateTime.Today);

        Assert.Equal(7000m, pnl.Revenues.Single(r => r.AccountName == sales.Name).Amount);
        Assert.Equal(2000m, pnl.Expenses.Single(e => e.AccountName == fees.Name).Amount);
        Assert.Equal(5000m, bs.Assets.Single(a => a.AccountName == bank.Name).Amount);
        // Revenue and expense accounts belong in profit and loss only, so neither may appear on
        // any side of the balance sheet.
        Assert.DoesNotContain(bs.Assets.Concat(bs.Liabilities).Concat(bs.Equity), a => a.AccountName == sales.Name || a.AccountName == fees.Name);
    }

    /// <summary>
    /// The tax is gross × rate / (1 + rate), rounded down. For 1100 at 10% this is 100, and for
    /// 1080 at 8% it is 80. For 1000 at 10% it is 90.909…, which becomes 90. A negative gross is
    /// expected to give 0.
    /// </summary>
    [Theory]
    [InlineData(1100, 0.10, 100)]
    [InlineData(1080, 0.08, 80)]
    [InlineData(1000, 0.10, 90)]
    [InlineData(-1100, 0.10, 0)]
    public void Inclusive_tax_is_taken_out_of_the_gross_amount_and_rounded_down(decimal gross, decimal rate, decimal tax)
    {
        Assert.Equal(tax, TaxHelper.CalculateInclusiveTaxAmount(gross, rate));
    }

    [Fact]
    public async Task Backup_encrypted_with_one_key_does_not_open_with_another_or_when_altered()
    {
        var crypto = (await TestProgram.ServicesAsync()).GetRequiredService<BackupEncryptionService>();
        // Both keys are 64-character strings that differ in every character.
        var key = new string('a', 64);
        var data = System.Text.Encoding.UTF8.GetBytes("SQLite format 3");

        var sealedBytes = crypto.EncryptWithKey(data, key);

        Assert.Equal(data, crypto.DecryptWithKey(sealedBytes, key));
        Assert.Throws<InvalidOperationException>(() => crypto.DecryptWithKey(sealedBytes, new string('b', 64)));
        // Flipping a single bit 20 bytes from the end must make decryption fail with
        // InvalidOperationException, rather than return altered data.
        sealedBytes[^20] ^= 1;
        Assert.Throws<InvalidOperationException>(() => crypto.DecryptWithKey(sealedBytes, key));
    }

    [Fact]
    public async Task Login_rate_limiter_locks_an_email_after_five_failures()
    {
        var limiter = (await TestProgram.ServicesAsync()).GetRequiredService<LoginRateLimiterService>();
        var email = $"Locked-{Tag()}@example.com";

        // The first four failures leave the address unlocked.
        for (var i = 0; i < 4; i++)
            Assert.False(limiter.RecordFailedAttempt(email).isLocked);
        // The tuple is (allowed, seconds locked, attempts left): after four failures one attempt
        // remains.
        Assert.Equal((true, 0, 1), limiter.CheckLoginAllowed(email));
        // The fifth failure locks the address.
        Assert.True(limiter.RecordFailedAttempt(email).isLocked);

        // The lock is looked up with the address in lower case, so the limiter treats addresses
        // that differ only in case as one.
        var (allowed, seconds, left) = limiter.CheckLoginAllowed(email.ToLowerInvariant());
        Assert.False(allowed);
        // The lockout is about 15 minutes; the range allows for time that passes during the test.
        Assert.InRange(seconds, 14 * 60, 15 * 60);
        Assert.Equal(0, left);
        Assert.NotEmpty(limiter.GetLockoutMessage(seconds));
    }

    /// <summary>
    /// The first 8 hex characters of a new GUID are random enough to keep names apart across tests.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Every entry is dated today and built without tax fields, so the tax rate and amount keep
    /// their defaults unless a test sets them.
    /// </summary>
    private static Transaction Entry(string description, decimal amount, int debit, int credit) => new()
    {
        Date = DateTime.Today, Description = description, Amount = amount,
        DebitAccountId = debit, CreditAccountId = credit, IsQualifiedInvoice = false,
    };

    /// <summary>Adds an account as the new-account dialog does.</summary>
    private static async Task<Account> AddAccountAsync(IServiceProvider sp, string name, AccountType type)
    {
        // A separate scope saves and disposes its context, so the account is committed before any
        // other scope reads it. SaveChanges fills in the Id on the returned object.
        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var account = new Account { Name = name, Type = type };
        db.Accounts.Add(account);
        await db.SaveChangesAsync();
        return account;
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(string tool, params string[] args)
    {
        // The tool is found by name on the PATH; if it is missing, Process.Start throws and the
        // test fails.
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both pipes are read before the wait, so a child that fills one pipe cannot block while
        // the wait holds. The output returned is stdout followed by stderr.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, await stdout + await stderr);
    }
}
