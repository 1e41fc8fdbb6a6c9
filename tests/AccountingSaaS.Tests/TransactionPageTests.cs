/*
 * Renders the program's Routes component in bUnit, signed in as the paid owner through PageHost,
 * and opens pages by address. It drives their forms and dialogs through CSS selectors and input,
 * change, click and submit events. The page handlers finish asynchronously, so checks on the
 * markup go through WaitForAssertion or WaitForElement, bounded by Wait. Saved state is then read
 * back through QueryAsync in a new scope. Each test puts a random tag into names and descriptions,
 * because the database is shared with every other test.
 */
using AccountingSaaS.UI.Components;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.Tests;

/// <summary>Jobs 6, 7, 8, 9 and 13 through their pages, as the signed-in owner uses them.</summary>
public class TransactionPageTests
{
    /// <summary>
    /// This is the longest that WaitForAssertion and WaitForElement keep retrying before the test
    /// fails.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Transactions_page_adds_an_entry_through_its_form_and_lists_it()
    {
        // await using disposes the bUnit context, and with it its service provider, when the test
        // ends.
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var (cash, sales) = await TwoAccountsAsync(ctx, tag);
        var page = ctx.Open("/transactions");

        // The amount is typed with a thousands separator, so the saved 12345 shows that the form
        // parses "12,345".
        SubmitEntry(page, tag, "12,345", cash.Id, sales.Id);

        page.WaitForAssertion(() => Assert.Contains(sales.Name, Row(page, tag)!.TextContent), Wait);
        var saved = await QueryAsync(ctx, db => db.Transactions.SingleAsync(t => t.Description == tag));
        Assert.Equal((12345m, cash.Id, sales.Id), (saved.Amount, saved.DebitAccountId, saved.CreditAccountId));
    }

    [Fact]
    public async Task Transactions_page_new_account_and_template_fill_the_entry()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var (cash, _) = await TwoAccountsAsync(ctx, tag);
        var page = ctx.Open("/transactions");
        var salesName = $"新売上{tag}";

        // The link-styled button inside a label opens the new-account dialog. Its account type
        // select takes the enum name.
        page.WaitForElement("label button.btn-link").Click();
        page.WaitForElement("#new-account-name").Input(salesName);
        page.Find("#new-account-type").Change(nameof(AccountType.Revenue));
        page.Find(".modal-footer .btn-primary").Click();
        // The new account has to appear as a credit option before it can be picked, so the test
        // waits for the option to be rendered.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("#creditAccount option"), o => o.TextContent == salesName), Wait);
        var sales = await QueryAsync(ctx, db => db.Accounts.SingleAsync(a => a.Name == salesName));
        Assert.Equal(AccountType.Revenue, sales.Type);

        // In the template dialog, the success button starts a new template. Its first two text
        // inputs are name and description, and its two selects are debit and credit, taking
        // account ids.
        page.Find(".card-header button.btn-outline-secondary").Click();
        page.WaitForElement(".modal.show .btn-success").Click();
        page.FindAll(".modal.show input[type=text]")[0].Change($"型{tag}");
        page.FindAll(".modal.show input[type=text]")[1].Change($"テンプレ摘要{tag}");
        page.FindAll(".modal.show select")[0].Change(cash.Id.ToString());
        page.FindAll(".modal.show select")[1].Change(sales.Id.ToString());
        page.Find(".modal.show .btn-primary").Click();
        // The saved template shows up as an option of the picker in the card header, which
        // confirms the save before the dialog is closed.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".card-header select option"), o => o.TextContent == $"型{tag}"), Wait);
        page.Find(".modal.show .btn-close").Click();

        // Template options carry the template id as their value. Choosing one fills the entry
        // form, so the description is expected to be set without typing.
        var templateId = page.FindAll(".card-header select option").Single(o => o.TextContent == $"型{tag}").GetAttribute("value");
        page.Find(".card-header select").Change(templateId);
        Assert.Equal($"テンプレ摘要{tag}", page.Find("#description").GetAttribute("value"));
        page.Find("#amount").Change("3300");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.NotNull(Row(page, $"テンプレ摘要{tag}")), Wait);
        var saved = await QueryAsync(ctx, db => db.Transactions.SingleAsync(t => t.Description == $"テンプレ摘要{tag}"));
        Assert.Equal((3300m, cash.Id, sales.Id), (saved.Amount, saved.DebitAccountId, saved.CreditAccountId));
    }

    [Fact]
    public async Task Transactions_page_imports_its_own_csv_template_as_the_four_sample_entries()
    {
        await using var ctx = await PageHost.CreateAsync();
        var L = ctx.Services.GetRequiredService<LocalizationService>();
        var page = ctx.Open("/transactions");

        page.WaitForElement("input[type=file]");
        Toolbar(page, L.T("transactions.download_template")).Click();
        DotNetStreamReference template = null!;
        // Loose JS interop records the "downloadFileFromStream" call without a setup. Its second
        // argument holds the generated CSV, which the page built in memory.
        page.WaitForAssertion(() => template = (DotNetStreamReference)ctx.JSInterop.Invocations.Single(i => i.Identifier == "downloadFileFromStream").Arguments[1]!, Wait);
        // The downloaded bytes go back in through the page's own file input, under a name meaning
        // "transaction import template".
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(((MemoryStream)template.Stream).ToArray(), "取引インポートテンプレート.csv"));

        // The success text is built with the count 4, so exactly four sample rows must import. No
        // error text may appear.
        page.WaitForAssertion(() => Assert.StartsWith(L.T("transactions.import_success", 4), page.Find(".mt-2 .text-success").TextContent), Wait);
        Assert.Empty(page.FindAll(".mt-2 .text-danger"));
    }

    [Fact]
    public async Task Template_picked_after_the_amount_gives_a_taxable_owner_the_tax_of_its_rate()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var (cash, sales) = await TwoAccountsAsync(ctx, tag);
        var template = new TransactionTemplate { Name = $"軽減{tag}", Description = $"食品{tag}", DebitAccountId = cash.Id, CreditAccountId = sales.Id, TaxRate = 0.08m, IsQualifiedInvoice = false };
        await QueryAsync(ctx, db => { db.TransactionTemplates.Add(template); return db.SaveChangesAsync(); });
        // This flips IsTaxablePerson on every user row in one update without tracking. The finally
        // block turns it off again, so tests that follow see a non-taxable owner.
        Task<int> Taxable(bool taxable) => QueryAsync(ctx, db => db.Users.ExecuteUpdateAsync(u => u.SetProperty(x => x.IsTaxablePerson, taxable)));
        await Taxable(true);
        try
        {
            var page = ctx.Open("/transactions");
            page.WaitForAssertion(() => Assert.Contains(page.FindAll(".card-header select option"), o => o.TextContent == template.Name), Wait);
            // The amount is entered before the template is picked, so the template's 8% rate must
            // be applied to an amount that is already there: 5400 × 8 / 108 = 400.
            page.Find("#amount").Change("5,400");
            page.Find(".card-header select").Change(template.Id.ToString());
            page.Find("form").Submit();

            page.WaitForAssertion(() => Assert.NotNull(Row(page, template.Description)), Wait);
            var saved = await QueryAsync(ctx, db => db.Transactions.SingleAsync(t => t.Description == template.Description));
            Assert.Equal((0.08m, 400m), (saved.TaxRate, saved.TaxAmount));
        }
        finally { await Taxable(false); }
    }

    [Fact]
    public async Task Transactions_page_edits_an_entry_shows_its_history_and_deletes_it_only_when_confirmed()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var (cash, sales) = await TwoAccountsAsync(ctx, tag);
        var entry = await AddEntryAsync(ctx, tag, cash.Id, sales.Id);
        var page = ctx.Open("/transactions");
        var edited = $"{tag} 修正";

        page.WaitForAssertion(() => Assert.NotNull(Row(page, tag)), Wait);
        // In an entry row, btn-primary opens the edit dialog, btn-outline-secondary the history
        // and btn-outline-danger the delete confirmation.
        Row(page, tag)!.QuerySelector("button.btn-primary")!.Click();
        page.WaitForElement("#edit-desc").Change(edited);
        page.Find("#edit-amount").Change("2,000");
        page.Find(".modal form").Submit();
        page.WaitForAssertion(() => Assert.NotNull(Row(page, edited)), Wait);
        var saved = await QueryAsync(ctx, db => db.Transactions.SingleAsync(t => t.Id == entry.Id));
        Assert.Equal((edited, 2000m), (saved.Description, saved.Amount));

        Row(page, edited)!.QuerySelector("button.btn-outline-secondary")!.Click();
        // The history dialog shows the old description struck through and the new one in a warning
        // badge.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".modal-body del"), d => d.TextContent == tag), Wait);
        Assert.Contains(page.FindAll(".modal-body .badge.bg-warning"), b => b.TextContent == edited);
        page.Find(".modal-footer .btn-secondary").Click();

        Row(page, edited)!.QuerySelector("button.btn-outline-danger")!.Click();
        // Cancelling the confirmation must leave the row both on the page and in the database.
        page.WaitForElement(".modal-footer .btn-secondary").Click();
        Assert.NotNull(Row(page, edited));
        Assert.True(await QueryAsync(ctx, db => db.Transactions.AnyAsync(t => t.Id == entry.Id)));

        Row(page, edited)!.QuerySelector("button.btn-outline-danger")!.Click();
        page.WaitForElement(".modal-footer .btn-danger").Click();
        page.WaitForAssertion(() => Assert.Null(Row(page, edited)), Wait);
        Assert.False(await QueryAsync(ctx, db => db.Transactions.AnyAsync(t => t.Id == entry.Id)));
    }

    /// <summary>
    /// An empty amount must give the required-amount error, and "500" with the same account on both
    /// sides must give the accounts-must-differ error. Each is checked against its localized text.
    /// </summary>
    [Theory]
    [InlineData("", false, "transactions.error_amount_required")]
    [InlineData("500", true, "transactions.error_accounts_different")]
    public async Task Transactions_form_refuses_an_invalid_entry_and_shows_why(string amount, bool sameAccount, string messageKey)
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var (cash, sales) = await TwoAccountsAsync(ctx, tag);
        var page = ctx.Open("/transactions");

        // With an empty amount, SubmitEntry never touches the amount field, so the form sees it as
        // not filled in.
        SubmitEntry(page, tag, amount, cash.Id, sameAccount ? cash.Id : sales.Id);

        var message = ctx.Services.GetRequiredService<LocalizationService>().T(messageKey);
        page.WaitForAssertion(() => Assert.Equal(message, page.Find(".card-body .alert-danger").TextContent), Wait);
        Assert.Null(Row(page, tag));
        Assert.False(await QueryAsync(ctx, db => db.Transactions.AnyAsync(t => t.Description == tag)));
    }

    [Fact]
    public async Task Transaction_search_finds_an_entry_by_text_then_edits_and_deletes_it()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var (cash, sales) = await TwoAccountsAsync(ctx, tag);
        var entry = await AddEntryAsync(ctx, $"検索{tag}", cash.Id, sales.Id);
        // A second entry with another tag makes the search actually filter: exactly one row must
        // remain after the search.
        await AddEntryAsync(ctx, $"別件{Tag()}", cash.Id, sales.Id);
        var page = ctx.Open("/transaction-search");
        var edited = $"検索{tag} 修正";

        page.WaitForAssertion(() => Assert.NotNull(Row(page, $"検索{tag}")), Wait);
        page.Find(".input-group input").Input($"検索{tag}");
        page.Find(".input-group button").Click();
        // The first cell of a search result row is the entry id.
        page.WaitForAssertion(() => Assert.Equal(entry.Id.ToString(), page.Find("tbody tr td").TextContent), Wait);
        Assert.Single(page.FindAll("tbody tr"));

        Row(page, $"検索{tag}")!.QuerySelector("button.btn-primary")!.Click();
        page.WaitForElement("#edit-desc").Change(edited);
        page.Find(".modal form").Submit();
        page.WaitForAssertion(() => Assert.NotNull(Row(page, edited)), Wait);
        Assert.Equal(edited, (await QueryAsync(ctx, db => db.Transactions.SingleAsync(t => t.Id == entry.Id))).Description);
        // The edit must leave a history record whose new value is the edited description.
        Assert.True(await QueryAsync(ctx, db => db.TransactionHistories.AnyAsync(h => h.TransactionId == entry.Id && h.NewValue == edited)));

        Row(page, edited)!.QuerySelector("button.btn-outline-danger")!.Click();
        page.WaitForElement(".modal-footer .btn-danger").Click();
        page.WaitForAssertion(() => Assert.Null(Row(page, edited)), Wait);
        Assert.False(await QueryAsync(ctx, db => db.Transactions.AnyAsync(t => t.Id == entry.Id)));
        // Deleting records a Deleted history entry whose summary starts with "ID", the id and a
        // colon.
        Assert.True(await QueryAsync(ctx, db => db.TransactionHistories.AnyAsync(h => h.ChangeType == "Deleted" && h.Summary!.StartsWith($"ID {entry.Id}:"))));
    }

    [Fact]
    public async Task Spreadsheet_row_is_kept_as_a_draft_reloaded_posted_and_deleted()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var (cash, sales) = await TwoAccountsAsync(ctx, tag);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        var page = ctx.Open("/spreadsheet-input");
        var desc = $"表入力{tag}";

        // Sheet cells have ids of the form cell-row-column. Column 1 is the description, 2 and 3
        // are the debit and credit accounts, and 4 is the amount. The labels clicked here mean
        // "add row" and "apply input".
        page.WaitForElement("#cell-0-0");
        Toolbar(page, "行を追加").Click();
        var last = page.FindAll("tbody tr").Count - 1;
        page.Find($"#cell-{last}-1").Input(desc);
        page.Find($"#cell-{last}-4").Change("4,400");
        Toolbar(page, "入力を反映").Click();
        // Applying without accounts keeps the row as a draft, marked with the word for draft, and
        // stores it in SpreadsheetDraftRows.
        page.WaitForAssertion(() => Assert.Contains("下書き", SheetRow(page, desc)!.TextContent), Wait);
        Assert.True(await QueryAsync(ctx, db => db.SpreadsheetDraftRows.AnyAsync(d => d.Description == desc && d.Amount == 4400m)));

        // Leaving the page and coming back renders the sheet anew, so the row can only come back
        // from the stored draft.
        nav.NavigateTo("/transactions");
        page.WaitForElement("#description");
        nav.NavigateTo("/spreadsheet-input");
        page.WaitForAssertion(() => Assert.NotNull(SheetRow(page, desc)), Wait);
        // The first input's id, such as "cell-7-0", loses its last two characters and becomes the
        // row prefix "cell-7".
        var row = SheetRow(page, desc)!.QuerySelector("input")!.Id![..^2];
        PickAccount(page, $"#{row}-2", cash.Name);
        PickAccount(page, $"#{row}-3", sales.Name);
        // Enter on the amount posts the row once the draft save has caught up with the accounts.
        for (var i = 0; i < 50 && !await QueryAsync(ctx, db => db.SpreadsheetDraftRows.AnyAsync(d => d.Description == desc && d.CreditAccountId == sales.Id)); i++)
            await Task.Delay(100);
        // The amount typed last is posted, though Enter comes before its change event.
        page.Find($"#{row}-4").Input("5,500");
        page.Find($"#{row}-4").KeyDown(new KeyboardEventArgs { Key = "Enter" });
        // A posted row gets the class row-saved, and its draft is removed from the database.
        page.WaitForAssertion(() => Assert.Equal("row-saved", SheetRow(page, desc)!.ClassName), Wait);
        var posted = await QueryAsync(ctx, db => db.Transactions.SingleAsync(t => t.Description == desc));
        Assert.Equal((5500m, cash.Id, sales.Id), (posted.Amount, posted.DebitAccountId, posted.CreditAccountId));
        Assert.False(await QueryAsync(ctx, db => db.SpreadsheetDraftRows.AnyAsync(d => d.Description == desc)));

        SheetRow(page, desc)!.QuerySelector("button.btn-outline-danger")!.Click();
        page.WaitForElement(".modal-footer .btn-danger").Click();
        page.WaitForAssertion(() => Assert.Null(SheetRow(page, desc)), Wait);
        Assert.False(await QueryAsync(ctx, db => db.Transactions.AnyAsync(t => t.Id == posted.Id)));
    }

    [Fact]
    public async Task Receipts_page_uploads_lists_and_deletes_a_receipt()
    {
        await using var ctx = await PageHost.CreateAsync();
        var name = $"receipt-{Tag()}.pdf";
        var page = ctx.Open("/receipts");

        page.WaitForElement("input[type=file]");
        // The minimal PDF is sent with the application/pdf type and a tagged name, so the row can
        // be found by that name.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(Pdf, name, contentType: "application/pdf"));

        page.WaitForAssertion(() => Assert.NotNull(ReceiptRow(page, name)), Wait);
        // The receipt list is also read through ReceiptService, so the upload must be stored
        // beyond what the page shows.
        Assert.Contains((await ReceiptsAsync(ctx)).Receipts, r => r.OriginalFilename == name);

        ReceiptRow(page, name)!.QuerySelector("button.btn-outline-danger")!.Click();
        page.WaitForElement(".modal-footer .btn-danger").Click();
        page.WaitForAssertion(() => Assert.Null(ReceiptRow(page, name)), Wait);
        Assert.DoesNotContain((await ReceiptsAsync(ctx)).Receipts, r => r.OriginalFilename == name);
    }

    [Fact]
    public async Task Edit_dialog_links_an_unlinked_receipt_to_the_entry()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var (cash, sales) = await TwoAccountsAsync(ctx, tag);
        var entry = await AddEntryAsync(ctx, tag, cash.Id, sales.Id);
        var name = $"link-{tag}.pdf";
        using (var scope = ctx.Services.CreateScope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<ReceiptService>().UploadAsync(new MemoryStream(Pdf), name))!.Success);
        var page = ctx.Open("/transactions");

        page.WaitForAssertion(() => Assert.NotNull(Row(page, tag)), Wait);
        Row(page, tag)!.QuerySelector("button.btn-primary")!.Click();
        // The small select in the edit dialog lists receipts as options whose text starts with the
        // file name and whose value is the receipt's uuid. Choosing one links it at once.
        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".modal select.form-select-sm option"), o => o.TextContent.StartsWith(name)), Wait);
        var uuid = page.FindAll(".modal select.form-select-sm option").Single(o => o.TextContent.StartsWith(name)).GetAttribute("value");
        page.Find(".modal select.form-select-sm").Change(uuid);

        page.WaitForAssertion(() => Assert.Contains(page.FindAll(".modal .list-group-item"), i => i.TextContent.Contains(name)), Wait);
        // Filtering the list by the entry id must return the linked receipt, and the link must be
        // written to the entry's history as a Receipt change.
        Assert.Contains((await ReceiptsAsync(ctx, entry.Id)).Receipts, r => r.Uuid == uuid);
        Assert.True(await QueryAsync(ctx, db => db.TransactionHistories.AnyAsync(h => h.TransactionId == entry.Id && h.ChangeType == "Receipt")));
    }

    [Fact]
    public async Task Recurring_transaction_is_created_edited_generated_and_deleted_from_its_pages()
    {
        await using var ctx = await PageHost.CreateAsync();
        var tag = Tag();
        var (cash, sales) = await TwoAccountsAsync(ctx, tag);
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        var page = ctx.Open("/recurring-transactions/new");
        var desc = $"定期{tag}";

        // The first input of the form is the description. The first account autocomplete is the
        // debit side and the one in the second column is the credit side.
        page.WaitForElement("form div.mb-3 input").Change(desc);
        PickAccount(page, ".autocomplete-container input", sales.Name);
        PickAccount(page, ".col-md-6:nth-child(2) .autocomplete-container input", cash.Name);
        page.Find("input[type=number]").Change("5000");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.NotNull(ListRow(page, desc)), Wait);
        var created = await QueryAsync(ctx, db => db.RecurringTransactions.AsNoTracking().SingleAsync(r => r.Description == desc));
        // A new recurring entry is first due today.
        Assert.Equal((5000m, sales.Id, cash.Id, DateTime.Today), (created.Amount, created.DebitAccountId, created.CreditAccountId, created.NextDueDate));

        // The description cell's link leads to the edit page, so the test navigates by its href.
        nav.NavigateTo(ListRow(page, desc)!.QuerySelector("a")!.GetAttribute("href")!);
        page.WaitForElement("input[type=number]").Change("6000");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("6,000", ListRow(page, desc)!.TextContent), Wait);

        // Generating posts today's due entry with the edited amount and moves the next due date on
        // by one month.
        page.Find(".alert-info button.btn-success").Click();
        page.WaitForAssertion(() => Assert.Contains(DateTime.Today.AddMonths(1).ToString("yyyy/MM/dd"), ListRow(page, desc)!.TextContent), Wait);
        var generated = await QueryAsync(ctx, db => db.Transactions.SingleAsync(t => t.Description == desc));
        Assert.Equal((6000m, DateTime.Today, sales.Id, cash.Id), (generated.Amount, generated.Date, generated.DebitAccountId, generated.CreditAccountId));

        // The state a run through 31 January leaves: due on February's last day. Later months keep the 31st.
        var year = DateTime.Today.Year - 1;
        using (var scope = ctx.Services.CreateScope())
        {
            var recurring = scope.ServiceProvider.GetRequiredService<RecurringTransactionService>();
            var template = await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().RecurringTransactions.SingleAsync(r => r.Id == created.Id);
            (template.LastGeneratedDate, template.NextDueDate) = (new DateTime(year, 1, 31), new DateTime(year, 2, DateTime.DaysInMonth(year, 2)));
            // Without catch-up, only this one due date is processed.
            await recurring.ProcessTransactionsAsync([template], includeCatchUp: false);
        }
        var monthEnd = await QueryAsync(ctx, db => db.Transactions.Where(t => t.Description == desc && t.Id != generated.Id).Select(t => t.Date).SingleAsync());
        var nextDue = await QueryAsync(ctx, db => db.RecurringTransactions.Where(r => r.Id == created.Id).Select(r => r.NextDueDate).SingleAsync());
        // The day after a month-end date is always the 1st. So this checks that the generated
        // entry fell on February's last day and that the next due date is also a month end.
        Assert.Equal((1, 1), (monthEnd.AddDays(1).Day, nextDue.AddDays(1).Day));

        nav.NavigateTo($"/recurring-transactions/edit/{created.Id}");
        // The danger button on the edit page deletes the recurring entry and goes back to the
        // list.
        page.WaitForElement("button.btn-danger").Click();
        page.WaitForAssertion(() => Assert.Null(ListRow(page, desc)), Wait);
        Assert.False(await QueryAsync(ctx, db => db.RecurringTransactions.AnyAsync(r => r.Id == created.Id)));
    }

    // A one-page PDF, enough for the receipt type and size checks.
    private static readonly byte[] Pdf = "%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n"u8.ToArray();

    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    private static void SubmitEntry(IRenderedComponent<Routes> page, string description, string amount, int debit, int credit)
    {
        // The test waits until the credit select offers the wanted account id, so the account
        // lists have loaded before any field is changed.
        page.WaitForElement($"#creditAccount option[value='{credit}']", Wait);
        page.Find("#description").Change(description);
        // An empty amount is never typed, so the field keeps its initial state.
        if (amount.Length > 0) page.Find("#amount").Change(amount);
        page.Find("#debitAccount").Change(debit.ToString());
        page.Find("#creditAccount").Change(credit.ToString());
        page.Find("form").Submit();
    }

    private static void PickAccount(IRenderedComponent<Routes> page, string input, string name)
    {
        page.Find(input).Input(name);
        // The first suggestion is picked with mousedown rather than click.
        page.WaitForElement(".autocomplete-dropdown li", Wait).MouseDown();
    }

    /// <summary>
    /// Single throws unless exactly one button's text contains the label.
    /// </summary>
    private static IElement Toolbar(IRenderedComponent<Routes> page, string label) =>
        page.FindAll("button").Single(b => b.TextContent.Contains(label));

    /// <summary>
    /// This matches rows where any cell's text equals the description exactly, so an edited
    /// description no longer finds the old row. It gives null when no row matches.
    /// </summary>
    private static IElement? Row(IRenderedComponent<Routes> page, string description) =>
        page.FindAll("tbody tr").FirstOrDefault(r => r.QuerySelectorAll("td").Any(td => td.TextContent == description));

    /// <summary>
    /// In lists only the first cell is compared, because it holds the description.
    /// </summary>
    private static IElement? ListRow(IRenderedComponent<Routes> page, string description) =>
        page.FindAll("tbody tr").FirstOrDefault(r => r.QuerySelector("td")?.TextContent == description);

    /// <summary>
    /// Sheet cells are inputs, so the second column's value attribute is compared instead of the
    /// text.
    /// </summary>
    private static IElement? SheetRow(IRenderedComponent<Routes> page, string description) =>
        page.FindAll("tbody tr").FirstOrDefault(r => r.QuerySelector("td:nth-child(2) input")?.GetAttribute("value") == description);

    /// <summary>
    /// Receipt rows are found by the title attribute of a span, compared with the file name.
    /// </summary>
    private static IElement? ReceiptRow(IRenderedComponent<Routes> page, string name) =>
        page.FindAll("tbody tr").FirstOrDefault(r => r.QuerySelector("span[title]")?.GetAttribute("title") == name);

    private static async Task<T> QueryAsync<T>(BunitContext ctx, Func<ApplicationDbContext, Task<T>> query)
    {
        // Each query gets a new scope and context, so it reads what is stored rather than what any
        // other context still tracks.
        using var scope = ctx.Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    private static async Task<AccountingSaaS.UI.Models.ReceiptListResponse> ReceiptsAsync(BunitContext ctx, int? transactionId = null)
    {
        using var scope = ctx.Services.CreateScope();
        var list = await scope.ServiceProvider.GetRequiredService<ReceiptService>().GetListAsync(transactionId);
        // The list call must succeed; the null-forgiving operator lets a null response fail with
        // an exception instead.
        Assert.True(list!.Success);
        return list;
    }

    private static async Task<(Account Cash, Account Sales)> TwoAccountsAsync(BunitContext ctx, string tag)
    {
        using var scope = ctx.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // These are an asset and a revenue account tagged alike; SaveChanges assigns both ids
        // before they are returned.
        var cash = new Account { Name = $"現金{tag}", Type = AccountType.Asset };
        var sales = new Account { Name = $"売上{tag}", Type = AccountType.Revenue };
        db.Accounts.AddRange(cash, sales);
        await db.SaveChangesAsync();
        return (cash, sales);
    }

    private static async Task<Transaction> AddEntryAsync(BunitContext ctx, string description, int debit, int credit)
    {
        using var scope = ctx.Services.CreateScope();
        var entry = new Transaction { Date = DateTime.Today, Description = description, Amount = 1000m, DebitAccountId = debit, CreditAccountId = credit, IsQualifiedInvoice = false };
        // The entry is created through the command service, so history is written as for entries
        // from the page. The amount is always 1000.
        var (ok, message, _, created) = await scope.ServiceProvider.GetRequiredService<TransactionCommandService>().CreateAsync(entry, "Test");
        Assert.True(ok, message);
        return created!;
    }
}
