/*
 * Drives the program's pages through bUnit with the program's services. Each test seeds data
 * through TransactionCommandService or the DbContext, opens an address in Routes, fills and
 * submits elements, waits for rendered text, and then checks the database, the downloaded bytes or
 * the JS interop calls the page made. Names carry a random tag so a test finds its own rows among
 * those other tests wrote into the same books. Events go through Fire, which finds the element and
 * fires the event in one dispatcher turn. Wait retries an assertion for up to 15 s. Tests that
 * change the console, HOME, PATH, an environment variable or the language restore it in finally
 * blocks.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AccountingSaaS.Agent.Api;
using AccountingSaaS.UI.Components;
using AccountingSaaS.UI.Components.Pages.TaxReports;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace AccountingSaaS.Tests;

/// <summary>Jobs 2, 4, 5, 10–12, 14, 15, 17–19 through the program's pages, and the rules they rest on.</summary>
public class ReportPageTests
{
    [Fact]
    public async Task Register_page_goes_to_verify_email_where_the_printed_code_verifies()
    {
        // Registering needs no session, so the context starts signed out.
        await using var ctx = await PageHost.CreateAsync(signedIn: false);
        var email = $"reg-{Tag()}@example.com";
        var r = ctx.Open("/register");
        r.WaitForElement("#register-email");
        await Change(r, "#register-email", email);
        await Change(r, "#register-password", TestProgram.Password);
        await Change(r, "#register-terms", true);
        await Change(r, "#register-privacy", true);
        // Console output is redirected while the form is submitted so that the printed
        // verification code can be read. The original writer is put back even if the submit
        // throws.
        var console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try { await Submit(r, "form"); }
        finally { Console.SetOut(console); }
        // Takes the digits after "verification code for <email>: "; Regex.Escape keeps the dots in
        // the address literal. With no match the group is empty and the length check fails.
        var code = Regex.Match(printed.ToString(), $@"verification code for {Regex.Escape(email)}: (\d+)").Groups[1].Value;

        Assert.Equal(6, code.Length);
        Wait(r, () => Assert.Contains(email, r.Find(".instruction-text").TextContent));
        Assert.Contains("/verify-email?email=", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        // The wrong code is always different from the real one: 000000, or 111111 if the real code
        // happens to be 000000.
        await TypeCodeAsync(r, code == "000000" ? "111111" : "000000");
        Wait(r, () => Assert.NotEmpty(r.Find(".alert-danger").TextContent));
        // After a rejected code every digit box must be empty again, so the real code is typed
        // into clean boxes.
        Assert.All(r.FindAll("input.code-digit"), i => Assert.Equal("", i.GetAttribute("value") ?? ""));
        // Typing the sixth digit submits the code, as TypeCodeAsync describes; no button is
        // clicked.
        await TypeCodeAsync(r, code);
        Wait(r, () => Assert.Contains("確認が完了しました", r.Find(".verified-section").TextContent));
    }

    [Fact]
    public async Task Activation_page_shows_the_licence_refusal()
    {
        await using var ctx = await PageHost.CreateAsync();
        var r = ctx.Open("/activation");
        r.WaitForElement("#licenseKey");

        // Type raises an input event, which is the event the licence box is bound to, rather than
        // a change event.
        await Type(r, "#licenseKey", "ABCD-EFGH-IJKL-MNOP");
        await Fire(r, () => r.Find("button.btn-activate"), Click);

        Wait(r, () => Assert.Contains("ライセンスを認証できませんでした", r.Find(".activation-card .alert-danger").TextContent));
        // The refusal must leave the shared LicenseService unlicensed as well as show the message.
        Assert.False(ctx.Services.GetRequiredService<LicenseService>().IsLicensed);
    }

    [Fact]
    public async Task Dashboard_shows_kpis_and_charts_saves_fiscal_settings_shows_goals_and_writes_the_monthly_pdf()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        // An old month no other test writes to, so the KPIs are exactly these entries.
        var day = new DateTime(2011, 3, 15);
        // Together these two entries give the KPIs below 70000 income and 25000 expense in March
        // 2011.
        await CreateAsync(ctx, Entry($"売上 {tag}", 70000m, debit: 1, credit: 31, day));
        await CreateAsync(ctx, Entry($"文具 {tag}", 25000m, debit: 46, credit: 1, day));
        var r = ctx.Open("/");
        // The first draw comes after the last render of the load, so it is polled for.
        for (var n = 0; n < 300 && !ctx.JSInterop.Invocations.Any(i => i.Identifier == "chartHelper.renderOrUpdate"); n++)
            await Task.Delay(50);
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "chartHelper.renderOrUpdate" && Equals(i.Arguments[0], "incomeExpenseChart"));

        // The gear icon sits inside the element that carries the click handler, so its parent is
        // clicked to open the settings modal.
        await Fire(r, () => r.Find(".bi-gear-fill").ParentElement!, Click);
        // Sets the fiscal year to start in month 4; the saved-settings check below expects 4.
        await Change(r, ".modal-body select", "4");
        // Entered the wrong way round: Apply puts them in order.
        await Change(r, ".modal-body input[type=date]", "2011-03-31");
        // Index 1 is the second date input; together these set March 2011 as 31st to 1st, the
        // reverse order.
        await Change(r, ".modal-body input[type=date]", "2011-03-01", 1);
        await Fire(r, () => r.Find(".modal-footer .btn-primary"), Click);

        // The KPI fronts read profit, income and expense, in that order: 70000 − 25000 = 45000. C0
        // formats in the current culture, as the page does.
        Wait(r, () => Assert.Equal(new[] { 45000m.ToString("C0"), 70000m.ToString("C0"), 25000m.ToString("C0") },
            r.FindAll(".flip-container .front h2").Select(h => h.TextContent)));
        // The range is shown in ascending order, although it was entered end date first.
        Assert.Contains("2011/03/01 – 2011/03/31", r.Find(".bi-calendar3").ParentElement!.TextContent);
        var charts = ctx.JSInterop.Invocations.Where(i => i.Identifier == "chartHelper.renderOrUpdate").ToList();
        // The chart data argument is serialised to JSON so that the amounts can be searched as
        // text.
        Assert.Contains(charts, c => (string)c.Arguments[0]! == "incomeExpenseChart" && Json(c.Arguments[2]).Contains("70000") && Json(c.Arguments[2]).Contains("25000"));
        Assert.Contains(charts, c => (string)c.Arguments[0]! == "assetsChart");
        Assert.Contains(charts, c => (string)c.Arguments[0]! == "expenseBreakdownChart" && Json(c.Arguments[2]).Contains("25000"));
        using (var scope = ctx.Services.CreateScope())
        {
            // A new scope reloads the settings from storage, which shows they were saved and not
            // only held by the page.
            var saved = scope.ServiceProvider.GetRequiredService<UserSettingsService>();
            await saved.LoadSettingsAsync();
            Assert.Equal((4, new DateTime(2011, 3, 1), new DateTime(2011, 3, 31)),
                (saved.Settings.FiscalYearStartMonth, saved.Settings.DashboardStartDate, saved.Settings.DashboardEndDate));
        }

        // A target of 200 with a current value of 100 should show as 50%.
        var goals = new BusinessGoalsDocument { Goals = { new BusinessGoalItem { Key = "k" + tag, Label = $"目標{tag}", Metric = "custom", Target = 200m, CurrentOverride = 100m } } };
        Assert.True((await ctx.Services.GetRequiredService<BusinessGoalsService>().SaveAsync(goals)).ok);
        // The goals are saved through the service while the page is open, and the page is expected
        // to show them without being opened again.
        Wait(r, () => Assert.Contains($"目標{tag}", r.Find(".col-md-7 .card-body").TextContent));
        Assert.Contains("50%", r.Find(".col-md-7 .card-body").TextContent);

        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME points to a new temporary directory while the PDF is written, so the file goes to
        // its Downloads folder. HOME is restored in finally.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("home-").FullName);
        try
        {
            await Fire(r, () => r.Find(".col-md-5 .card-body button"), Click);
            var message = r.Find(".col-md-5 .card-body .text-success").TextContent;
            // The saved path is taken from the first directory separator in the success message to
            // its end.
            var path = message[(message.IndexOf(Path.DirectorySeparatorChar))..].Trim();
            Assert.StartsWith(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Downloads"), path);
            // Every PDF file starts with the ASCII header "%PDF-".
            Assert.Equal("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 5));
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    [Fact]
    public async Task Reports_page_shows_profit_and_loss_and_balance_sheet_draws_charts_and_downloads_csv_and_pdf()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var bank = await AddAccountAsync(ctx, $"預金{tag}", AccountType.Asset);
        // New accounts named with the tag let the CSV checks find this test's rows by name.
        var sales = await AddAccountAsync(ctx, $"売上{tag}", AccountType.Revenue);
        await CreateAsync(ctx, Entry($"売上 {tag}", 86420m, debit: bank.Id, credit: sales.Id, DateTime.Today));
        ProfitAndLossReport pnl;
        BalanceSheetReport bs;
        // The expected totals come from DataService for the calendar year before the page renders,
        // so the page is compared with the same figures whatever other tests have posted.
        using (var scope = ctx.Services.CreateScope())
        {
            var data = scope.ServiceProvider.GetRequiredService<DataService>();
            pnl = await data.GetProfitAndLossAsync(new DateTime(DateTime.Today.Year, 1, 1), new DateTime(DateTime.Today.Year, 12, 31));
            bs = await data.GetBalanceSheetAsync(DateTime.Today);
        }
        var r = ctx.Open("/reports");

        Wait(r, () =>
        {
            // The "C" format uses the current culture, as the page's currency text does.
            Assert.Contains(pnl.TotalRevenue.ToString("C"), r.Markup);
            Assert.Contains(pnl.NetIncome.ToString("C"), r.Markup);
            Assert.Contains(bs.TotalAssets.ToString("C"), r.Markup);
        });
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "chartHelper.renderOrUpdate" && (string)i.Arguments[0]! == "monthlyTrendsChart");
        Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "chartHelper.renderOrUpdate" && (string)i.Arguments[0]! == "waterfallChart");
        // Both report sections have CSV and PDF buttons; index 0 picks the profit and loss section
        // and index 1 the balance sheet.
        var (pnlCsvName, pnlCsv) = await DownloadAsync(ctx, r, () => Button(r, "CSV", 0));
        var (_, pnlPdf) = await DownloadAsync(ctx, r, () => Button(r, "PDF", 0));
        var (bsCsvName, bsCsv) = await DownloadAsync(ctx, r, () => Button(r, "CSV", 1));
        var (_, bsPdf) = await DownloadAsync(ctx, r, () => Button(r, "PDF", 1));

        Assert.StartsWith("pnl_", pnlCsvName);
        Assert.Contains(sales.Name, Encoding.UTF8.GetString(pnlCsv));
        Assert.StartsWith("bs_", bsCsvName);
        Assert.Contains(bank.Name, Encoding.UTF8.GetString(bsCsv));
        // Single fails if the balance sheet CSV has no line or several lines starting with the
        // equity-total label.
        var equityTotal = Encoding.UTF8.GetString(bsCsv).Split('\n').Single(l => l.StartsWith("純資産合計,"));
        // The CSV's equity total includes the period's net income. For example, equity 500000 and
        // net income 86420 must print 586420. The amount is parsed with the invariant culture.
        Assert.Equal(bs.TotalEquity + bs.NetIncome, decimal.Parse(equityTotal.Split(',')[1], CultureInfo.InvariantCulture));
        Assert.All(new[] { pnlPdf, bsPdf }, pdf => Assert.Equal("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5)));
    }

    [Fact]
    public async Task Blue_return_page_shows_the_report_writes_the_pdf_and_exports_xtx_with_the_chosen_mapping()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var special = await AddAccountAsync(ctx, $"特別費{tag}", AccountType.Expense);
        await CreateAsync(ctx, Entry($"特別 {tag}", 12345m, debit: special.Id, credit: 1, DateTime.Today));
        // Both entries debit the new expense account, 12345 + 4000 = 16345 in all.
        await CreateAsync(ctx, Entry($"立替 {tag}", 4000m, debit: special.Id, credit: 24, DateTime.Today));
        BlueReturnReport report;
        using (var scope = ctx.Services.CreateScope())
            report = await scope.ServiceProvider.GetRequiredService<BlueReturnService>().GetBlueReturnReportAsync(DateTime.Today.Year);
        var r = ctx.Open("/reports/blue-return");

        // The highlighted value on the page is the profit and loss net income.
        Wait(r, () => Assert.Equal(report.PL.NetIncome.ToString("C"), r.Find(".highlight-card .value").TextContent));
        Assert.Contains(report.BS.TotalAssets.ToString("C"), r.Find(".bs-card").TextContent);
        var (pdfName, pdf) = await DownloadAsync(ctx, r, () => Button(r, "PDF作成"));
        Assert.Equal($"青色申告決算書_{DateTime.Today.Year}年.pdf", pdfName);
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));

        // Opens the e-Tax mapping modal that lists the accounts needing a mapping choice.
        await Click(r, "e-Tax出力");
        // Re-queried on every call because renders replace the row elements; the row is matched by
        // the exact account name in its strong element.
        IElement Row() => r.FindAll(".modal.show tbody tr").Single(tr => tr.QuerySelector("strong")!.TextContent == special.Name);
        Assert.Contains(Row().QuerySelectorAll("option"), o => o.GetAttribute("value") == "消耗品費" && o.TextContent == "消耗品費 に合算");
        // Choosing 消耗品費 merges the new account into that standard line in the export.
        await Fire(r, () => Row().QuerySelector("select")!, e => e.ChangeAsync(new ChangeEventArgs { Value = "消耗品費" }));
        var (xtxName, xtx) = await DownloadAsync(ctx, r, () => r.Find(".modal.show .modal-footer .btn-primary"));

        Assert.Equal($"青色申告決算書_{DateTime.Today.Year}年.xtx", xtxName);
        var doc = XDocument.Parse(Encoding.UTF8.GetString(xtx));
        var etax = ctx.Services.GetRequiredService<EtaxConfigService>();
        // The line code that 消耗品費 maps to in the Expenses section names the merged element in the
        // XTX.
        var code = etax.MapAccountName("消耗品費", "Expenses");
        // The expected line is the sum of every expense that is either the new account or already
        // maps to the same code, each amount floored before summing, since the XTX values parse as
        // whole numbers.
        var merged = report.PL.Expenses.Where(e => e.AccountName == special.Name || etax.MapAccountName(e.AccountName, "Expenses") == code).Sum(e => (long)Math.Floor(e.Amount));
        // Once merged, the new account's name must appear nowhere in the exported document.
        Assert.DoesNotContain(doc.Descendants(), e => e.Value == special.Name);
        // Matches on LocalName so the lookup works whatever namespace the element carries; Single
        // fails on a missing or repeated element.
        long Line(string name) => long.Parse(doc.Descendants().Single(e => e.Name.LocalName == name).Value);
        Assert.Equal(merged, Line(code));
        Assert.Equal((long)Math.Floor(report.BS.Equity.Single(e => e.AccountName == "事業主借").Amount), Line("KOA2420080"));
        // The element checked here must hold the floored sum of liabilities, equity and net
        // income.
        Assert.Equal((long)Math.Floor(report.BS.TotalLiabilities + report.BS.TotalEquity + report.BS.NetIncome), Line("KOA2420990"));
        using var check = ctx.Services.CreateScope();
        var user = await check.ServiceProvider.GetRequiredService<ApplicationDbContext>().Users.AsNoTracking().SingleAsync(u => u.Id == UserId(ctx));
        // The chosen merge is stored on the user as JSON keyed by account name, so the choice is
        // kept for later exports.
        Assert.Equal("消耗品費", JsonSerializer.Deserialize<Dictionary<string, string>>(user.CustomAccountMappingsJson!)![special.Name]);
    }

    [Fact]
    public async Task Fixed_assets_are_added_edited_depreciated_from_the_list_and_deleted()
    {
        await using var ctx = await PageHost.CreateAsync();
        var name = $"PC{Tag()}";
        // An acquisition two years back gives a past fiscal year whose depreciation the list
        // offers to post.
        var year = DateTime.Today.Year - 2;
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        var r = ctx.Open("/fixed-assets/new");
        r.WaitForElement("form input");
        // The five form inputs are filled by position, in the order the new-asset form lays them
        // out.
        string[] values = [name, $"{year}-01-01", "400000", "4", "1"];
        for (var i = 0; i < values.Length; i++)
            await Change(r, "form input", values[i], i);
        await Submit(r, "form");

        Wait(r, () => Assert.EndsWith("/fixed-assets", nav.Uri));
        var asset = Row(r, name);
        Assert.Contains(400000m.ToString("C"), asset.TextContent);
        await Click(r, $"{year}年度を計上");
        Wait(r, () => Assert.Contains($"{year}年度の減価償却費を計上しました", r.Find(".alert-success").TextContent));
        // A cost of 400000 over 4 years gives 400000 / 4 = 100000 for the first full year,
        // acquired on 1 January.
        Assert.Contains(100000m.ToString("C"), Row(r, name).TextContent);
        using (var scope = ctx.Services.CreateScope())
            Assert.True(await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Transactions
                .AnyAsync(t => t.Description == $"減価償却費計上: {name}" && t.Amount == 100000m && t.Date == new DateTime(year, 12, 31)));

        // The row's link leads to the edit form for that asset.
        nav.NavigateTo(Row(r, name).QuerySelector("a")!.GetAttribute("href")!);
        // The form counts as loaded once its first input holds the current name.
        Wait(r, () => Assert.Equal(name, r.FindAll("form input")[0].GetAttribute("value")));
        await Change(r, "form input", name + "改");
        await Submit(r, "form");
        // Renaming the asset keeps the 100000 already depreciated.
        Wait(r, () => Assert.Contains(100000m.ToString("C"), Row(r, name + "改").TextContent));

        nav.NavigateTo(Row(r, name + "改").QuerySelector("a")!.GetAttribute("href")!);
        // Button throws while no delete button is rendered yet, and Wait retries until one
        // appears.
        Wait(r, () => Button(r, "削除"));
        await Click(r, "削除");
        Wait(r, () => Assert.EndsWith("/fixed-assets", nav.Uri));
        // After deletion the list no longer names the asset.
        Wait(r, () => Assert.DoesNotContain(name, r.Find("table").TextContent));
    }

    [Fact]
    public async Task Apportionment_rule_is_saved_once_per_account_calculated_and_posted()
    {
        await using var ctx = await PageHost.CreateAsync();
        var phone = await AddAccountAsync(ctx, $"通信費{Tag()}", AccountType.Expense);
        await CreateAsync(ctx, Entry("電話代", 10000m, debit: phone.Id, credit: 1, DateTime.Today));
        var r = ctx.Open("/apportionment");
        r.WaitForElement($"form select option[value='{phone.Id}']");

        // The same account is submitted twice, with 60 and then 70; the list must keep a single
        // rule holding the later ratio.
        foreach (var ratio in new[] { "60", "70" })
        {
            await Change(r, "form select", phone.Id.ToString());
            await Change(r, "form input", ratio);
            await Submit(r, "form");
        }
        var rule = Assert.Single(r.FindAll("ul.list-group li"), li => li.TextContent.Contains(phone.Name));
        Assert.Contains("事業 70", rule.TextContent);

        await Click(r, "計算・プレビュー");
        var preview = Assert.Single(r.FindAll("tbody tr"), tr => tr.TextContent.Contains(phone.Name));
        // With 70% business use, the private share of the 10000 expense is 10000 × 30% = 3000.
        Assert.Contains(3000m.ToString("C"), preview.TextContent);
        await Click(r, "仕訳を登録する");

        Wait(r, () => Assert.EndsWith("/transactions", ctx.Services.GetRequiredService<NavigationManager>().Uri));
        using var scope = ctx.Services.CreateScope();
        var posted = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Transactions.Include(t => t.Batch).Include(t => t.DebitAccount)
            .SingleAsync(t => t.CreditAccountId == phone.Id && t.Type == TransactionType.Adjustment);
        // The posted adjustment credits the expense, debits 事業主貸 with 3000, belongs to an
        // Apportionment batch and is dated 31 December of this year.
        Assert.Equal((3000m, "事業主貸", "Apportionment", new DateTime(DateTime.Today.Year, 12, 31)), (posted.Amount, posted.DebitAccount!.Name, posted.Batch!.Type, posted.Date));

        // Calculated again for the same year, the posted transfer leaves nothing more to move.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/apportionment");
        r.WaitForElement($"form select option[value='{phone.Id}']");
        await Click(r, "計算・プレビュー");
        // This second run calculates for the same year after the transfer was posted.
        Assert.DoesNotContain(r.FindAll("tbody tr"), tr => tr.TextContent.Contains(phone.Name));
    }

    [Fact]
    public async Task Depreciation_ends_with_the_useful_life_counted_in_months_from_acquisition()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        using var scope = ctx.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Years that no other test posts or reads up to.
        db.FixedAssets.Add(new FixedAsset { Name = $"半分{tag}", AcquisitionDate = new DateTime(2012, 1, 1), AcquisitionCost = 120000m, UsefulLife = 2, BusinessRatio = 0.5m });
        // Acquired in October 2012, the 24-month life runs to September 2014. 2012 gets 3/24 of
        // 120000 = 15000, 2013 gets 60000, and 2014 stops at 44999, one below the 45000 left of
        // the cost.
        db.FixedAssets.Add(new FixedAsset { Name = $"十月{tag}", AcquisitionDate = new DateTime(2012, 10, 1), AcquisitionCost = 120000m, UsefulLife = 2, BusinessRatio = 1m });
        await db.SaveChangesAsync();

        // All four years are posted in one call; 2015 must add nothing for either asset.
        await scope.ServiceProvider.GetRequiredService<DepreciationService>().PostDepreciationEntriesAsync(new List<int> { 2012, 2013, 2014, 2015 });

        Task<decimal[]> Posted(string name) =>
            db.Transactions.Where(t => t.Description == $"減価償却費計上: {name}{tag}").OrderBy(t => t.Date).Select(t => t.Amount).ToArrayAsync();
        Assert.Equal([30000m, 30000m], await Posted("半分"));
        Assert.Equal([15000m, 60000m, 44999m], await Posted("十月"));
    }

    [Fact]
    public async Task Generation_history_shows_edits_and_assets_exports_and_undoes_a_depreciation_batch()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var year = DateTime.Today.Year - 4;
        // The entry is created and then renamed, so the edit history holds both the before and
        // after descriptions.
        var created = await CreateAsync(ctx, Entry($"{tag} 前", 1000m, debit: 46, credit: 1, DateTime.Today));
        using (var scope = ctx.Services.CreateScope())
        {
            created.Description = $"{tag} 後";
            Assert.True((await scope.ServiceProvider.GetRequiredService<TransactionCommandService>().UpdateAsync(created)).success);
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // 100000 over 5 years gives 20000 for the year posted below.
            db.FixedAssets.Add(new FixedAsset { Name = $"車{tag}", AcquisitionDate = new DateTime(year, 1, 1), AcquisitionCost = 100000m, UsefulLife = 5, BusinessRatio = 1m });
            await db.SaveChangesAsync();
            // Posting one year makes a single depreciation batch for that year, the one the
            // history later undoes.
            await scope.ServiceProvider.GetRequiredService<DepreciationService>().PostDepreciationEntriesAsync(new List<int> { year });
        }
        var r = ctx.Open("/generation-history");

        Wait(r, () => Assert.Contains($"{tag} 前", r.Find("table").TextContent));
        Assert.Contains($"{tag} 後", r.Find("table").TextContent);
        // The edits CSV must carry the renamed description.
        var (_, editsCsv) = await DownloadAsync(ctx, r, () => Button(r, "CSV"));
        Assert.Contains($"{tag} 後", Encoding.UTF8.GetString(editsCsv));

        await Click(r, "固定資産履歴");
        // The asset history shows the 20000 posted for the year.
        Wait(r, () => Assert.Contains("¥20,000", Row(r, $"車{tag}").TextContent));
        await Click(r, "自動生成履歴");
        var batch = $"固定資産減価償却 ({year}年度)";
        // The batch lists its single depreciation entry.
        Wait(r, () => Assert.Contains("1 件", Row(r, batch).TextContent));
        var (_, batchPdf) = await DownloadAsync(ctx, r, () => Button(r, "PDF"));
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(batchPdf, 0, 5));

        // Cancelling the confirmation keeps the batch; confirming removes it and its entries.
        var cancelled = Fire(r, () => Row(r, batch).QuerySelector("button")!, Click);
        await Click(r, "キャンセル");
        await cancelled;
        Assert.Contains(batch, r.Find("table").TextContent);
        var confirmed = Fire(r, () => Row(r, batch).QuerySelector("button")!, Click);
        await Click(r, "削除する");
        await confirmed;
        Wait(r, () => Assert.DoesNotContain(batch, r.Markup));

        using (var scope = ctx.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            Assert.False(await db.Transactions.AnyAsync(t => t.Description == $"減価償却費計上: 車{tag}"));
            // Undoing the batch deletes its entry and sets the asset's accumulated depreciation
            // back to 0.
            Assert.Equal(0m, (await db.FixedAssets.SingleAsync(a => a.Name == $"車{tag}")).AccumulatedDepreciation);
        }
        await Click(r, "固定資産履歴");
        // The undo appears in the asset history as a Rollback row for minus the 20000 posted.
        Wait(r, () => Assert.Contains(r.FindAll("tr"), tr => tr.TextContent.Contains($"車{tag}") && tr.TextContent.Contains("Rollback") && tr.TextContent.Contains("¥-20,000")));
    }

    [Fact]
    public async Task Profile_shows_details_and_agent_token_saves_the_memo_opens_the_stand_in_billing_pages_and_backs_up()
    {
        // The token file as the gateway writes it on a first run without TELVOTO_AGENT_TOKEN.
        var envToken = Environment.GetEnvironmentVariable("TELVOTO_AGENT_TOKEN");
        // With the variable cleared, LocalAgentApiServer gives the token kept in its token file,
        // which the profile page is expected to show. The variable is restored in finally.
        Environment.SetEnvironmentVariable("TELVOTO_AGENT_TOKEN", null);
        string agentToken;
        try { agentToken = new LocalAgentApiServer(await TestProgram.ServicesAsync()).ApiToken; }
        finally { Environment.SetEnvironmentVariable("TELVOTO_AGENT_TOKEN", envToken); }
        // A stand-in for the browser that records the addresses the page opens.
        var bin = Directory.CreateTempSubdirectory("browser-").FullName;
        var opened = Path.Combine(bin, "opened.txt");
        // The script appends its first argument as a line to opened.txt, so each address the page
        // opens is recorded in order.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        // The owner-execute bit lets the script run when it is found through PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        await using var ctx = await PageHost.CreateAsync();
        var memo = $"営業部{Tag()}";
        var r = ctx.Open("/profile");

        // The disabled input shows the signed-in user's name.
        Wait(r, () => Assert.Equal(UserName(ctx), r.Find(".card-body input[disabled]").GetAttribute("value")));
        Assert.Equal(agentToken, r.Find("input.font-monospace").GetAttribute("value"));
        // The signed-in owner's plan shows as ACTIVE on the profile.
        Wait(r, () => Assert.Equal("ACTIVE", r.Find(".card-title + p strong").TextContent));
        await Type(r, "input[placeholder=自由記入欄]", memo);
        await Click(r, "保存");
        Assert.Contains("サーバー同期完了", r.Find(".alert-success").TextContent);
        using (var scope = ctx.Services.CreateScope())
            Assert.Equal(memo, (await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Users.AsNoTracking().SingleAsync(u => u.Id == UserId(ctx))).Department);

        // The temporary directory is put first in PATH so that its xdg-open is found before any
        // other, and only for the two billing clicks.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            await Click(r, "月額で契約する");
            Assert.Contains("決済ページをブラウザで開きます", r.Find(".alert.py-2").TextContent);
            await Click(r, "カード変更・解約");
            Assert.Contains("請求ポータルを開きました", r.Find(".alert.py-2").TextContent);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // Waits until both addresses are recorded, or up to 100 × 50 ms, about 5 s.
        var urls = await WaitForLinesAsync(opened, 2);
        // Checkout for the monthly plan is opened first, then the billing portal, in click order.
        Assert.Equal(new[] { TestProgram.CloudUrl + "/billing/checkout?plan=monthly", TestProgram.CloudUrl + "/billing/portal" }, urls);
        using var http = new HttpClient();
        foreach (var url in urls)
            Assert.Contains("CloudApi stand-in", await http.GetStringAsync(url));

        await Click(r, "今すぐバックアップ");
        Wait(r, () => Assert.Contains("バックアップが完了しました", r.Find(".card-body .alert-success.mt-3").TextContent));
        await Click(r, "更新を確認");
        // After checking for updates, the page must show when the last cloud backup was made.
        Wait(r, () => Assert.Contains("クラウドの最終バックアップ", r.Markup));
    }

    [Fact]
    public async Task Signed_in_on_the_login_page_the_next_pages_save_into_the_users_books()
    {
        // Starts signed out, so that the only sign-in is the one made through the login form.
        await using var first = await PageHost.CreateAsync(signedIn: false);
        var login = first.Open("/login");
        await Type(login, "input[type=email]", await TestProgram.OwnerEmailAsync());
        await Change(login, "input[type=password]", TestProgram.Password);
        await Submit(login, "form");
        var nav = first.Services.GetRequiredService<NavigationManager>();
        // A successful login returns to the base address.
        Wait(login, () => Assert.Equal(nav.BaseUri, nav.Uri));

        // If the login ended with a forced page load, GoOnAsync continues in a new context that
        // carries the chosen database and the sign-in; otherwise it navigates in this one.
        var (ctx, r) = await first.GoOnAsync(login, "/profile");
        await using var session = ctx;
        var memo = $"青色申告メモ{Tag()}";
        Wait(r, () => Assert.Equal(UserName(ctx), r.Find(".card-body input[disabled]").GetAttribute("value")));
        await Type(r, "input[placeholder=自由記入欄]", memo);
        await Click(r, "保存");
        Assert.Contains("サーバー同期完了", r.Find(".alert-success").TextContent);
        var books = ctx.Services.GetRequiredService<DbConnectionService>().GetDatabasePath();
        // After login the books are the user's own file, named with their user id.
        Assert.EndsWith($"accounting_{UserId(ctx)}.db", books);
        using var scope = ctx.Services.CreateScope();
        Assert.Equal(memo, (await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Users.AsNoTracking().SingleAsync(u => u.Id == UserId(ctx))).Department);
    }

    [Fact]
    public async Task App_settings_change_language_and_theme_and_save_the_user_settings()
    {
        await using var ctx = await PageHost.CreateAsync();
        var fullName = $"山田 {Tag()}";
        using (var scope = ctx.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            (await db.Users.SingleAsync(u => u.Id == UserId(ctx))).FullName = "前の名前";
            await db.SaveChangesAsync();
        }
        var r = ctx.Open("/app-settings");
        try
        {
            Wait(r, () => Assert.Equal("前の名前", r.Find("input[placeholder='例: 山田 太郎']").GetAttribute("value")));
            Assert.Contains("設定", r.Find("h3").TextContent);
            await Change(r, "input[placeholder='例: 山田 太郎']", fullName);
            await Change(r, "#languageSelect", "en");
            // A change to "on" on the dark theme control selects the dark theme.
            await Change(r, "#darkTheme", "on");
            await Click(r, "Save");

            // The heading switches to English as soon as the settings are saved, without opening
            // the page again.
            Assert.Contains("Settings", r.Find("h3").TextContent);
            Assert.Contains("Settings saved.", r.Find(".alert-success").TextContent);
            // The theme is both kept in localStorage and applied through the setTheme script call.
            Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "localStorage.setItem" && Equals(i.Arguments[1], "dark"));
            Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "setTheme" && Equals(i.Arguments[0], "dark"));
            using var scope = ctx.Services.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<UserSettingsService>();
            await settings.LoadSettingsAsync();
            Assert.Equal("en", settings.Settings.Language);
            Assert.Equal(fullName, (await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Users.AsNoTracking().SingleAsync(u => u.Id == UserId(ctx))).FullName);
        }
        finally { await r.InvokeAsync(() => ctx.Services.GetRequiredService<LocalizationService>().SetLanguageAsync("ja")); }
    }

    [Fact]
    public async Task Announcements_page_shows_the_stand_in_announcements_and_version()
    {
        using var http = new HttpClient();
        // The expected titles are read from the cloud API's announcements endpoint, as served.
        var served = JsonDocument.Parse(await http.GetStringAsync(TestProgram.CloudUrl + "/get_announcements.php"))
            .RootElement.GetProperty("data").EnumerateArray().Select(a => a.GetProperty("title").GetString()!).ToList();
        await using var ctx = await PageHost.CreateAsync();
        var r = ctx.Open("/announcements");

        // A leading 重要 or 注意 badge is removed from each heading before it is compared with the
        // served title.
        Wait(r, () => Assert.Equal(served, r.FindAll(".list-group-item h5").Select(h => Regex.Replace(h.TextContent, "^(重要|注意)", ""))));
        Assert.Contains("バージョン: 1.1.0", r.Markup);
    }

    [Fact]
    public async Task Etax_mapping_blocks_export_while_free_slots_are_over_the_limit_and_sends_only_merges()
    {
        // The modal is rendered on its own, without Routes, so no sign-in is needed.
        await using var ctx = await PageHost.CreateAsync(signedIn: false);
        Dictionary<string, string>? exported = null;
        var modal = ctx.Render<EtaxMappingModal>(p => p
            .Add(m => m.IsVisible, true)
            .Add(m => m.MaxFreeSlots, 1)
            .Add(m => m.UnmappedAccounts, new List<AccountBalance> { new() { AccountName = "A", Amount = 1 }, new() { AccountName = "B", Amount = 2 } })
            .Add(m => m.StandardExpenseNames, new List<string> { "消耗品費" })
            .Add(m => m.OnExport, (Dictionary<string, string> d) => exported = d));

        // Each account starts with a choice shown as its select value: A as FREE and B as 雑費.
        Assert.Equal(new[] { "FREE", "雑費" }, modal.FindAll("select").Select(s => s.GetAttribute("value")));
        // Setting B to FREE as well makes two free slots, over the limit of 1.
        await modal.FindAll("select")[1].ChangeAsync(new ChangeEventArgs { Value = "FREE" });
        Assert.NotNull(modal.Find(".alert-danger"));
        Assert.True(modal.Find(".modal-footer .btn-primary").HasAttribute("disabled"));
        // The disabled button's click must not call OnExport.
        await modal.Find(".modal-footer .btn-primary").ClickAsync(new MouseEventArgs());
        Assert.Null(exported);

        // Merging A into 消耗品費 leaves only B on a free slot, within the limit.
        await modal.FindAll("select")[0].ChangeAsync(new ChangeEventArgs { Value = "消耗品費" });
        await modal.Find(".modal-footer .btn-primary").ClickAsync(new MouseEventArgs());
        // Only the merge is passed to OnExport; B's free slot is left out of the dictionary.
        Assert.Equal(new Dictionary<string, string> { ["A"] = "消耗品費" }, exported);
    }

    /// <summary>
    /// The first 8 hex characters of a new Guid, used to make names unique.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    private static void Wait(IRenderedComponent<Routes> r, Action assertion) => r.WaitForAssertion(assertion, TimeSpan.FromSeconds(15));

    /// <summary>
    /// ElementAt throws when fewer matching buttons exist, which lets Wait keep retrying.
    /// </summary>
    private static IElement Button(IRenderedComponent<Routes> r, string text, int index = 0) =>
        r.FindAll("button").Where(b => b.TextContent.Contains(text)).ElementAt(index);

    /// <summary>
    /// First throws while no row contains the text yet, so it also works inside Wait.
    /// </summary>
    private static IElement Row(IRenderedComponent<Routes> r, string text) =>
        r.FindAll("tbody tr").First(tr => tr.TextContent.Contains(text));

    private static string Json(object? value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Blocks on the authentication state; this helper is used only from test code, outside the
    /// renderer's dispatcher.
    /// </summary>
    private static ClaimsPrincipal User(BunitContext ctx) =>
        ctx.Services.GetRequiredService<AuthenticationStateProvider>().GetAuthenticationStateAsync().Result.User;

    private static string UserId(BunitContext ctx) => User(ctx).FindFirst(ClaimTypes.NameIdentifier)!.Value;

    private static string UserName(BunitContext ctx) => User(ctx).Identity!.Name!;

    /// <summary>Types the code into the six boxes; the last digit submits it.</summary>
    private static async Task TypeCodeAsync(IRenderedComponent<Routes> r, string code)
    {
        // One digit per box, the i-th digit going into the i-th box.
        for (var i = 0; i < code.Length; i++)
            await Type(r, "input.code-digit", code[i].ToString(), i);
    }

    /// <summary>Finds the element and fires on it in one dispatcher turn, so no render in between replaces its handler.</summary>
    private static Task Fire(IRenderedComponent<Routes> r, Func<IElement> find, Func<IElement, Task> fire) => r.InvokeAsync(() => fire(find()));

    /// <summary>
    /// Clicks with an empty MouseEventArgs.
    /// </summary>
    private static Task Click(IElement e) => e.ClickAsync(new MouseEventArgs());

    private static Task Click(IRenderedComponent<Routes> r, string text) => Fire(r, () => Button(r, text), Click);

    /// <summary>
    /// Raises a change event, for elements the pages bind on change.
    /// </summary>
    private static Task Change(IRenderedComponent<Routes> r, string selector, object value, int index = 0) =>
        Fire(r, () => r.FindAll(selector)[index], e => e.ChangeAsync(new ChangeEventArgs { Value = value }));

    /// <summary>
    /// Raises an input event, for elements the pages bind on input.
    /// </summary>
    private static Task Type(IRenderedComponent<Routes> r, string selector, string value, int index = 0) =>
        Fire(r, () => r.FindAll(selector)[index], e => e.InputAsync(new ChangeEventArgs { Value = value }));

    /// <summary>
    /// Submits the first element that matches the selector.
    /// </summary>
    private static Task Submit(IRenderedComponent<Routes> r, string selector) => Fire(r, () => r.Find(selector), e => e.SubmitAsync(new EventArgs()));

    /// <summary>Clicks and returns the file the page handed to the download script.</summary>
    private static async Task<(string Name, byte[] Bytes)> DownloadAsync(BunitContext ctx, IRenderedComponent<Routes> r, Func<IElement> button)
    {
        // Calls made before this click are counted and skipped, so only the download this click
        // causes is read.
        var before = ctx.JSInterop.Invocations.Count(IsDownload);
        await Fire(r, button, Click);
        // Single fails if the click caused no download or more than one.
        var call = ctx.JSInterop.Invocations.Where(IsDownload).Skip(before).Single();
        // A stream download is read from its MemoryStream; a base64 download is decoded from the
        // string argument.
        var bytes = call.Arguments[1] is DotNetStreamReference s ? ((MemoryStream)s.Stream).ToArray() : Convert.FromBase64String((string)call.Arguments[1]!);
        return ((string)call.Arguments[0]!, bytes);
    }

    /// <summary>
    /// These are the two download script functions the pages call.
    /// </summary>
    private static bool IsDownload(JSRuntimeInvocation i) => i.Identifier is "downloadFileFromStream" or "downloadFileFromBase64";

    private static async Task<string[]> WaitForLinesAsync(string file, int count)
    {
        // Polls every 50 ms for at most 100 rounds, about 5 s, and then returns whatever lines
        // exist, so the caller's assertion reports any shortfall.
        for (var i = 0; i < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < count); i++)
            await Task.Delay(50);
        return File.ReadAllLines(file);
    }

    /// <summary>
    /// Builds one debit and credit entry, not marked as a qualified invoice.
    /// </summary>
    private static Transaction Entry(string description, decimal amount, int debit, int credit, DateTime date) => new()
    {
        Date = date, Description = description, Amount = amount,
        DebitAccountId = debit, CreditAccountId = credit, IsQualifiedInvoice = false,
    };

    private static async Task<Transaction> CreateAsync(BunitContext ctx, Transaction entry)
    {
        using var scope = ctx.Services.CreateScope();
        // The entry goes through the same command service the pages use. A failure stops the test
        // with the service's message.
        var (ok, message, _, created) = await scope.ServiceProvider.GetRequiredService<TransactionCommandService>().CreateAsync(entry);
        Assert.True(ok, message);
        return created!;
    }

    private static async Task<Account> AddAccountAsync(BunitContext ctx, string name, AccountType type)
    {
        using var scope = ctx.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var account = new Account { Name = name, Type = type };
        db.Accounts.Add(account);
        // SaveChangesAsync assigns the new account's Id, which callers use as debit or credit
        // account.
        await db.SaveChangesAsync();
        return account;
    }
}
