/*
 * Provides a routed, authorized page that searches stored transactions by text or amount, shows
 * one page at a time, and lets writers edit or delete each row. Every data operation opens its own
 * DI scope and DbContext, then runs QueryPageAsync. That method filters, counts, orders and pages
 * the query in the database and fills TotalCount and PageItems, which the render tree reads. Edits
 * come back from TransactionEditModal through SaveTransaction, and deletions go through
 * ConfirmationModal. Both record history and then reload through LoadData. A UiDataRefreshService
 * subscription made at initialization and removed in Dispose reloads the list when other parts of
 * the app raise a refresh.
 */
using AccountingSaaS.UI.Components.Shared;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// 取引検索ページ。
///
/// 仕訳帳 (/journal) は「指定期間・指定科目の取引を帳票化する」画面で、各行には
/// 元の取引情報が残らない。一方、取引の編集・削除は Dashboard の「直近の取引一覧」
/// からしか行えなかった。このページは
/// 取引を入口とした検索画面を提供し、結果の各行から対象取引を編集・削除
/// できるようにする。
///
/// 編集ロジック(保存・履歴記録・削除)は Dashboard と同等のもの。
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize]
[Microsoft.AspNetCore.Components.Route("/transaction-search")]
public class TransactionSearch : ComponentBase, IDisposable
{
    /// <summary>
    /// Subscribed to in OnInitializedAsync and unsubscribed in Dispose, so the pair must stay
    /// together.
    /// </summary>
    [Inject] private UiDataRefreshService DataRefresh { get; set; } = default!;
    [Inject] private TransactionHistoryService HistoryService { get; set; } = default!;
    [Inject] private LocalizationService L { get; set; } = default!;
    /// <summary>
    /// Used instead of an injected DbContext so each load, search, save or delete gets a fresh
    /// short-lived context that is disposed with its scope.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;

    // 検索条件
    private string SearchTerm { get; set; } = "";

    // 全勘定科目のマスターリスト
    private List<Account> AccountsList = new();

    // 検索結果(現在のページに表示分のみ取り込む)
    private List<Transaction>? PageItems;
    /// <summary>
    /// Filtered row count across all pages, taken before Skip/Take is applied. Drives the header
    /// text and every paging property below.
    /// </summary>
    private int TotalCount;

    /// <summary>
    /// Any non-empty value renders the red alert under the heading. The catch blocks fill it with a
    /// prefix naming the failing operation.
    /// </summary>
    private string LoadError = "";

    // ----- ページング -----
    // 取引は大量に溜まるため、全件を一度に描画せず DB 側で Skip/Take する。
    // 表示件数はデフォルト 50 件で、前へ/次への移動を備える。
    private int CurrentPage = 1;
    /// <summary>
    /// Rows per page, used both for the DB Skip/Take and for the header range.
    /// </summary>
    private int PageSize = 50;
    /// <summary>
    /// Never below 1, so the Clamp in GoToPageAsync always has a valid range. For example, 120 rows
    /// give Ceiling(2.4) = 3 pages, and 0 rows give 1.
    /// </summary>
    private int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
    /// <summary>
    /// First row number shown, counted from 1. With 120 rows, page 3 starts at (3-1)*50+1 = 101.
    /// With no rows it is 0, so the header reads 0–0.
    /// </summary>
    private int PageStart => TotalCount == 0 ? 0 : (CurrentPage - 1) * PageSize + 1;
    /// <summary>
    /// Last row number shown, capped by the total. Page 3 of 120 rows ends at Min(150, 120) = 120.
    /// </summary>
    private int PageEnd => Math.Min(CurrentPage * PageSize, TotalCount);

    // ダイアログの参照
    private ConfirmationModal ConfirmModal = default!;
    /// <summary>
    /// These references are set by the reference captures at the end of BuildRenderTree. The row
    /// buttons that use them only exist after a render, by which time the references are assigned.
    /// </summary>
    private TransactionEditModal EditDialog = default!;
    private TransactionHistoryModal HistoryDialog = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Uses the same localized key as the h1 below, so the browser title and the heading match.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("search.title"))));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid p-0");

        // 見出し
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "row mb-3");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "col-12");
        builder.OpenElement(9, "h1");
        builder.AddContent(10, L.T("search.title"));
        builder.CloseElement();
        builder.AddMarkupContent(11, "<p class=\"text-muted\">全ての取引データの閲覧・検索が可能です。</p>");
        if (!string.IsNullOrEmpty(LoadError))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "alert alert-danger");
            builder.OpenElement(14, "small");
            builder.AddContent(15, LoadError);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // 検索欄
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "row mb-4");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "col-md-12");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "card");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "card-body");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "input-group");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "text");
        builder.AddAttribute(28, "class", "form-control");
        builder.AddAttribute(29, "placeholder", "説明、金額、勘定科目で検索...");
        // Only the Enter key acts (see HandleKeyUp). oninput has already pushed the typed text
        // into SearchTerm before keyup fires, so the search sees the current text.
        builder.AddAttribute(30, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyUp));
        builder.AddAttribute(31, "value", BindConverter.FormatValue(SearchTerm));
        // Two-way binding: each keystroke writes SearchTerm without querying.
        // SetUpdatesAttributeName tells the renderer this binder keeps "value" in sync.
        builder.AddAttribute(32, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => SearchTerm = value, SearchTerm));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "btn btn-primary");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchTransactions));
        builder.AddMarkupContent(36, "<i class=\"bi bi-search\"></i> 検索");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // 検索結果
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "row");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "col-md-12");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "card");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "card-header");
        // Header text reads like "全 120 件中 101–120 件を表示（ページ 3 / 3）", built from the derived paging
        // properties.
        builder.AddMarkupContent(45, "全 ");
        builder.AddContent(46, TotalCount);
        builder.AddMarkupContent(47, " 件中 ");
        builder.AddContent(48, PageStart);
        builder.AddMarkupContent(49, "–");
        builder.AddContent(50, PageEnd);
        builder.AddMarkupContent(51, " 件を表示（ページ ");
        builder.AddContent(52, CurrentPage);
        builder.AddContent(53, " / ");
        builder.AddContent(54, TotalPages);
        builder.AddMarkupContent(55, "）");
        builder.CloseElement();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "card-body p-0");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "table-responsive");
        builder.OpenElement(60, "table");
        builder.AddAttribute(61, "class", "table table-hover table-striped mb-0");
        builder.AddMarkupContent(62, "<thead><tr><th>ID</th><th>日付</th><th>説明</th><th class=\"text-end\">金額</th><th>借方</th><th>貸方</th><th>操作</th></tr></thead>");
        builder.OpenElement(63, "tbody");
        // A null PageItems means no query has assigned it yet, so the loading row shows. An empty
        // list means the query ran and matched nothing.
        if (PageItems == null)
        {
            builder.AddMarkupContent(64, "<tr><td colspan=\"7\" class=\"text-center py-3\">読み込み中...</td></tr>");
        }
        else if (PageItems.Count == 0)
        {
            builder.AddMarkupContent(65, "<tr><td colspan=\"7\" class=\"text-center py-3\">該当する取引はありません。</td></tr>");
        }
        else
        {
            // Sequence numbers repeat for every row, which is how a loop is written with
            // RenderTreeBuilder. Each iteration's lambdas capture that iteration's own t, so every
            // button acts on its own row.
            foreach (var t in PageItems)
            {
                builder.OpenElement(66, "tr");
                builder.OpenElement(67, "td");
                builder.AddContent(68, t.Id);
                builder.CloseElement();
                builder.OpenElement(69, "td");
                builder.AddContent(70, t.Date.ToString("yyyy/MM/dd"));
                builder.CloseElement();
                builder.OpenElement(71, "td");
                builder.AddContent(72, t.Description);
                builder.CloseElement();
                builder.OpenElement(73, "td");
                builder.AddAttribute(74, "class", "text-end");
                builder.AddContent(75, t.Amount.ToString("N0"));
                builder.CloseElement();
                builder.OpenElement(76, "td");
                builder.AddContent(77, t.DebitAccount?.Name);
                builder.CloseElement();
                builder.OpenElement(78, "td");
                builder.AddContent(79, t.CreditAccount?.Name);
                builder.CloseElement();

                builder.OpenElement(80, "td");

                // 編集 (書き込み権限のあるユーザーのみ)
                builder.OpenComponent<AuthorizeView>(81);
                // AuthorizeView renders its ChildContent only when the current user satisfies the
                // CanWrite policy. Other users see no edit button.
                builder.AddComponentParameter(82, "Policy", "CanWrite");
                builder.AddAttribute(83, "ChildContent", (RenderFragment<AuthenticationState>)(authState => edit =>
                {
                    edit.OpenElement(84, "button");
                    edit.AddAttribute(85, "class", "btn btn-primary btn-sm me-1");
                    // Opening the dialog only hands the row to TransactionEditModal. Persisting
                    // happens later, when the modal raises OnSave and SaveTransaction runs.
                    edit.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditModal(t)));
                    edit.AddAttribute(87, "title", "編集");
                    edit.AddMarkupContent(88, "<i class=\"bi bi-pencil-fill\"></i>");
                    edit.CloseElement();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(89, " ");

                // 編集履歴
                builder.OpenElement(90, "button");
                builder.AddAttribute(91, "class", "btn btn-outline-secondary btn-sm me-1");
                // The history button sits outside AuthorizeView, so every signed-in user can view
                // a row's edit history.
                builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowHistory(t)));
                builder.AddAttribute(93, "title", "編集履歴");
                builder.AddMarkupContent(94, "<i class=\"bi bi-clock-history\"></i>");
                builder.CloseElement();
                builder.AddMarkupContent(95, " ");

                // 削除 (書き込み権限のあるユーザーのみ)
                builder.OpenComponent<AuthorizeView>(96);
                builder.AddComponentParameter(97, "Policy", "CanWrite");
                builder.AddAttribute(98, "ChildContent", (RenderFragment<AuthenticationState>)(authState => delete =>
                {
                    delete.OpenElement(99, "button");
                    delete.AddAttribute(100, "class", "btn btn-outline-danger btn-sm");
                    delete.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTransaction(t)));
                    delete.AddAttribute(102, "title", "削除");
                    delete.AddMarkupContent(103, "<i class=\"bi bi-trash\"></i>");
                    delete.CloseElement();
                }));
                builder.CloseComponent();

                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // ページ移動
        if (TotalPages > 1)
        {
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "card-footer d-flex justify-content-center align-items-center gap-2 flex-wrap");
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "class", "btn btn-outline-secondary btn-sm");
            // A false value makes Blazor omit the disabled attribute, so Previous is clickable
            // only from page 2 onward.
            builder.AddAttribute(108, "disabled", CurrentPage <= 1);
            // The target page is computed from CurrentPage at click time and clamped again inside
            // GoToPageAsync.
            builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(CurrentPage - 1)));
            builder.AddMarkupContent(110, "前へ");
            builder.CloseElement();
            builder.OpenElement(111, "span");
            builder.AddAttribute(112, "class", "small");
            builder.AddContent(113, CurrentPage);
            builder.AddContent(114, " / ");
            builder.AddContent(115, TotalPages);
            builder.AddMarkupContent(116, " ページ");
            builder.CloseElement();
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(119, "disabled", CurrentPage >= TotalPages);
            builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(CurrentPage + 1)));
            builder.AddMarkupContent(121, "次へ");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // ダイアログ
        builder.OpenComponent<ConfirmationModal>(122);
        // The modal instance is captured here and later awaited by DeleteTransaction for the
        // user's yes/no answer.
        builder.AddComponentReferenceCapture(123, value => ConfirmModal = (ConfirmationModal)value);
        builder.CloseComponent();

        builder.OpenComponent<TransactionEditModal>(124);
        // LoadData replaces AccountsList with a new list, so the next render passes the fresh
        // reference to the edit dialog.
        builder.AddComponentParameter(125, "Accounts", AccountsList);
        // The edited copy comes back through this callback into SaveTransaction.
        builder.AddComponentParameter(126, "OnSave", EventCallback.Factory.Create<Transaction>(this, SaveTransaction));
        builder.AddComponentReferenceCapture(127, value => EditDialog = (TransactionEditModal)value);
        builder.CloseComponent();

        builder.OpenComponent<TransactionHistoryModal>(128);
        builder.AddComponentReferenceCapture(129, value => HistoryDialog = (TransactionHistoryModal)value);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Live refresh (UiDataRefreshService): transactions saved or
        // corrected elsewhere (AI entry form, OCR receipt, notification reply) show up
        // in this list without a manual reload.
        DataRefresh.OnRefreshRequested += OnDataRefreshRequested;
        // The subscription is made before the first load, so a refresh raised while the load is in
        // flight still reaches this component.
        await LoadData();
    }

    private void OnDataRefreshRequested(string reason)
    {
        // The event may be raised off the renderer's synchronization context. InvokeAsync moves
        // the reload and StateHasChanged onto it, and the returned task is deliberately discarded.
        _ = InvokeAsync(async () =>
        {
            try
            {
                await LoadData();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                // Failures here are only logged to the console, since no user action is waiting on
                // this background refresh.
                Console.WriteLine($"TransactionSearch live refresh ({reason}): {ex.Message}");
            }
        });
    }

    public void Dispose()
    {
        // Without this, the service would keep calling into a disposed component after the user
        // leaves the page.
        DataRefresh.OnRefreshRequested -= OnDataRefreshRequested;
    }

    private async Task LoadData()
    {
        try
        {
            // The scope, and the DbContext with it, is disposed when the method exits, including
            // when it exits by exception.
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // 勘定科目リストは全件ロード(件数が少ないため一括で問題ない)。
            AccountsList = await context.Accounts.AsNoTracking().ToListAsync();

            // The page query reuses the same context as the account load, so one reload costs one
            // scope.
            await QueryPageAsync(context);
        }
        catch (Exception ex)
        {
            // LoadData is the path for initial load, live refresh, save and delete, so those
            // failures all surface with this prefix.
            LoadError = $"Data Load Error: {ex.Message}";
        }
    }

    /// <summary>
    /// 検索条件(SearchTerm)を反映し、現在のページ分だけを DB から取得する。
    /// 絞り込み・並べ替え・ページングはすべて DB 側で行う。
    /// </summary>
    private async Task QueryPageAsync(ApplicationDbContext context)
    {
        // AsQueryable widens the Include result to IQueryable<Transaction> so the conditional
        // Where below can be reassigned to the same variable. Both account navigations are loaded
        // so the table can show their names.
        var query = context.Transactions
            .AsNoTracking()
            .Include(t => t.DebitAccount)
            .Include(t => t.CreditAccount)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(SearchTerm))
        {
            // EF.Functions.Like は SQLite / PostgreSQL の双方で確実に変換されるため、
            // ToLower() を使った比較の SQLite 制約を回避する。
            var term = SearchTerm.Trim();
            // Commas are stripped so "1,200" is read as 1200. If parsing fails, amountTerm stays 0
            // and the flag below keeps it from matching.
            decimal.TryParse(term.Replace(",", ""), out var amountTerm);
            // Repeats the parse only to get the success flag. For "1,200" the flag is true, and an
            // amount of exactly 1200 matches even if no text field contains the term.
            var hasAmountTerm = decimal.TryParse(term.Replace(",", ""), out _);

            // A row matches if any single clause holds. The null checks keep the LIKE calls off
            // missing descriptions or accounts, and the term is wrapped in % on both sides for a
            // substring match.
            query = query.Where(t =>
                (t.Description != null && EF.Functions.Like(t.Description, $"%{term}%")) ||
                (t.DebitAccount != null && EF.Functions.Like(t.DebitAccount.Name, $"%{term}%")) ||
                (t.CreditAccount != null && EF.Functions.Like(t.CreditAccount.Name, $"%{term}%")) ||
                (hasAmountTerm && t.Amount == amountTerm));
        }

        // The count runs on the filtered query before ordering and paging, so TotalPages reflects
        // every match.
        TotalCount = await query.CountAsync();

        // 現在ページが総ページ数を超えていたら、最終ページに戻してから取り込む
        // (検索条件で件数が減った直後などを想定).
        if (CurrentPage > TotalPages) CurrentPage = TotalPages;

        // Id breaks ties between rows with the same Date, so page boundaries stay stable between
        // requests. Page 3 skips 100 rows and takes 50.
        PageItems = await query
            .OrderByDescending(t => t.Date).ThenByDescending(t => t.Id)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();
    }

    /// <summary>検索ボタン/Enter: 1ページ目に戻してから再取得.</summary>
    private async Task SearchTransactions()
    {
        // A new search always restarts at page 1, so a narrower filter does not land past its last
        // page.
        CurrentPage = 1;
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            await QueryPageAsync(context);
        }
        catch (Exception ex)
        {
            LoadError = $"Search Error: {ex.Message}";
        }
    }

    private async Task GoToPageAsync(int page)
    {
        // Clamped against the previous TotalPages. QueryPageAsync recounts and clamps again if the
        // total has shrunk since then.
        CurrentPage = Math.Clamp(page, 1, TotalPages);
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Only the current page is refetched here. The account list is not reloaded.
            await QueryPageAsync(context);
        }
        catch (Exception ex)
        {
            LoadError = $"Page Error: {ex.Message}";
        }
    }

    private async Task OnPageSizeChanged()
    {
        CurrentPage = 1;
        await SearchTransactions();
    }

    // Enterキーで検索
    private async Task HandleKeyUp(KeyboardEventArgs e)
    {
        // Any other key is ignored, so typing alone never queries the database.
        if (e.Key == "Enter")
        {
            // Awaited, so the page re-renders once the search finishes. Errors are caught inside
            // SearchTransactions.
            await SearchTransactions();
        }
    }

    // --- 履歴表示 ---
    private async Task ShowHistory(Transaction transaction)
    {
        // The modal receives the transaction's Id and Description.
        await HistoryDialog.Open(transaction.Id, transaction.Description);
    }

    // --- 編集モーダル ---
    private void OpenEditModal(Transaction transaction)
    {
        // The row object passed here is one of the no-tracking results, so changes made in the
        // dialog touch no DbContext until SaveTransaction copies them onto a freshly found entity.
        EditDialog.Open(transaction);
    }

    private async Task SaveTransaction(Transaction updatedTransaction)
    {
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // The row is looked up again by Id in this scope's context, because the object from
            // the edit dialog came from a no-tracking query in another context. If another user
            // deleted it meanwhile, nothing is saved, but the list still reloads.
            var existing = await context.Transactions.FindAsync(updatedTransaction.Id);
            if (existing != null)
            {
                // 編集前の値をコピーして保持する (TrackGraph 問題の回避).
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

                // --- DBを更新 ---
                existing.Date = updatedTransaction.Date;
                existing.Description = updatedTransaction.Description;
                existing.Amount = updatedTransaction.Amount;
                existing.DebitAccountId = updatedTransaction.DebitAccountId;
                existing.CreditAccountId = updatedTransaction.CreditAccountId;
                existing.TaxRate = updatedTransaction.TaxRate;
                existing.TaxAmount = updatedTransaction.TaxAmount;
                existing.IsQualifiedInvoice = updatedTransaction.IsQualifiedInvoice;
                existing.InvoiceRegistrationNumber = updatedTransaction.InvoiceRegistrationNumber;

                // Only the tracked entity's changed scalar fields are written. The edit is
                // recorded in history after the save succeeds, so a failed save leaves no history
                // entry.
                await context.SaveChangesAsync();

                // --- 履歴記録 ---
                var history = scope.ServiceProvider.GetRequiredService<TransactionHistoryService>();
                // The history entry compares the pre-edit copy with the now-saved entity. The
                // account list is passed along with them.
                await history.RecordEditAsync(oldTransaction, existing, AccountsList);
            }

            // 再読み込み
            await LoadData();
        }
        catch (Exception ex)
        {
            LoadError = $"Save Error: {ex.Message}";
        }
    }

    private async Task DeleteTransaction(Transaction transaction)
    {
        // The description is the item name shown in the confirmation. When it is null, the
        // fallback "選択した取引" is used instead.
        bool isConfirmed = await ConfirmModal.ShowDeleteAsync(
            "を削除してもよろしいですか？",
            transaction.Description ?? "選択した取引");

        if (isConfirmed)
        {
            try
            {
                using var scope = ScopeFactory.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                // Fetched by Id in a new context for the same reason as in SaveTransaction. A row
                // that is already gone skips both history and removal, and the list just reloads.
                var entity = await context.Transactions.FindAsync(transaction.Id);
                if (entity != null)
                {
                    // Id, Description and Amount are read from the entity before Remove, so the
                    // history entry describes the row as stored.
                    await HistoryService.RecordDeletionAsync(entity.Id, entity.Description, entity.Amount);
                    context.Transactions.Remove(entity);
                    await context.SaveChangesAsync();
                }

                // Reloading also re-runs the page clamp, so deleting the only row on the last page
                // moves the view back one page.
                await LoadData();
            }
            catch (Exception ex)
            {
                LoadError = $"Delete Error: {ex.Message}";
            }
        }
    }
}
