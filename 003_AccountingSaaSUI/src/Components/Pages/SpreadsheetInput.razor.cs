/*
 * Runs an authorized journal-entry grid: each row becomes either a posted transaction or a draft
 * that is stored per user. Razor rendering in BuildRenderTree and BuildGrid binds each cell
 * straight to an InputRow in Rows, and the change handlers parse the input, recompute tax and call
 * ScheduleDraftSave. Each save rewrites all of the user's drafts 400 ms after the last edit.
 * SaveAll and the Enter key go through SaveRowAsync, which posts complete rows via
 * TransactionCommandService and keeps incomplete rows as drafts. OnInitializedAsync must resolve
 * the user before loading drafts, because both draft loading and draft saving are keyed by
 * CurrentUserId.
 */
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using AccountingSaaS.UI.Components.Shared;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// Only authenticated users can reach the page. Write access is checked separately by the
/// AuthorizeView "CanWrite" policy in BuildRenderTree.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize]
[Route("/spreadsheet-input")]
public class SpreadsheetInput : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// EnsureEmptyRows keeps at least this many unposted, contentless rows at the bottom so there
    /// is always space to type.
    /// </summary>
    private const int MinEmptyRows = 8;

    // --- サービス ---
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private UiDataRefreshService DataRefresh { get; set; } = default!;
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    [Inject] private TransactionCommandService TransactionCommands { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private LocalizationService L { get; set; } = default!;
    /// <summary>
    /// This component-lifetime context serves accounts, recent transactions, the balance,
    /// DiscardAllDrafts and DeleteDraftRecordAsync. Draft loading and persisting instead use fresh
    /// contexts from ScopeFactory.
    /// </summary>
    [Inject] private ApplicationDbContext DbContext { get; set; } = default!;

    // --- データ ---
    private List<InputRow> Rows = [];
    private List<Account> AllAccounts = [];
    /// <summary>
    /// Holds the newest 1000 transactions, newest first. Description suggestions and account
    /// ordering are drawn from it, and SaveRowAsync puts each newly posted transaction at index 0.
    /// </summary>
    private List<Transaction> RecentTransactions = [];
    /// <summary>
    /// Suggestions the user deleted in this component instance. Nothing here persists them, so they
    /// only stay hidden while the page is open.
    /// </summary>
    private HashSet<string> ExcludedDescriptions = [];
    /// <summary>
    /// Net of all asset-account debits minus credits, shown in the header and recomputed after
    /// every post or delete.
    /// </summary>
    private decimal CurrentAssetBalance;
    private bool IsTaxablePerson;
    private string OwnInvoiceNumber = "";
    private string StatusMessage = "";
    /// <summary>
    /// Keys the draft table. Taken from the nameidentifier claim or the user name, then from the
    /// first user row, and otherwise set to "local".
    /// </summary>
    private string? CurrentUserId;
    /// <summary>
    /// Set while SaveAll runs. It disables the toolbar buttons and makes a second SaveAll return at
    /// once.
    /// </summary>
    private bool IsBusy;

    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, so it is only usable after the first
    /// render; the delete and discard handlers depend on it.
    /// </summary>
    private ConfirmationModal ConfirmModal = default!;

    // 下書きの自動保存（デバウンス）
    private Timer? _draftDebounce;

    // --- 画面構築 ---
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per call site so Blazor's diff can match elements
        // across renders; branches use distinct numbers rather than reusing them.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("spreadsheet.title"))));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid p-0");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex justify-content-between align-items-center mb-2 p-2 bg-body-tertiary flex-wrap gap-2");
        builder.OpenElement(7, "h3");
        builder.AddAttribute(8, "class", "m-0");
        builder.AddContent(9, L.T("spreadsheet.title"));
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex align-items-center gap-3 flex-wrap");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "d-flex align-items-center");
        builder.AddMarkupContent(14, "<span class=\"me-2\">預金残高:</span>");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "fw-bold text-success");
        builder.AddContent(17, CurrentAssetBalance.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        if (!string.IsNullOrEmpty(StatusMessage))
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "badge bg-primary");
            builder.AddContent(20, StatusMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Only users meeting the "CanWrite" policy get the grid and toolbar; everyone else sees
        // the read-only notice, though the header and balance render for both.
        builder.OpenComponent<AuthorizeView>(21);
        builder.AddComponentParameter(22, "Policy", "CanWrite");
        builder.AddAttribute(23, "Authorized", (RenderFragment<AuthenticationState>)(_ => BuildGrid));
        builder.AddAttribute(24, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => denied =>
            denied.AddMarkupContent(0, "<div class=\"alert alert-warning m-4\"><i class=\"bi bi-lock-fill\"></i> 閲覧専用モードのため、スプレッドシート入力は使用できません。</div>")));
        builder.CloseComponent();

        builder.AddMarkupContent(25,
            "<div class=\"p-2 text-muted small\">" +
            "<span class=\"me-3\"><kbd>Tab</kbd> 移動</span>\n" +
            "<span class=\"me-3\"><kbd>Enter</kbd> 次へ</span>\n" +
            "<span class=\"me-3\"><kbd>Ctrl</kbd>+<kbd>R</kbd> 直前行コピー</span>\n" +
            "<span class=\"me-3\"><kbd>Ctrl</kbd>+<kbd>S</kbd> 入力を反映</span>\n" +
            "<span class=\"me-3\">薄い行＝本登録済み（編集不可）／「下書き」＝未完成（集計外・リロード後も復帰）</span></div>");
        builder.CloseElement();

        // The modal is rendered once here and driven imperatively through
        // ConfirmModal.ShowAsync/ShowDeleteAsync.
        builder.OpenComponent<ConfirmationModal>(26);
        builder.AddComponentReferenceCapture(27, reference => ConfirmModal = (ConfirmationModal)reference);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the toolbar and table. Tax, qualified-invoice and registration-number columns appear
    /// only when IsTaxablePerson is true, so the column set changes after RefreshUserFlagsAsync.
    /// </summary>
    private void BuildGrid(RenderTreeBuilder builder)
    {
        // ツールバー
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-center gap-2 px-2 mb-2 flex-wrap");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAll));
        builder.AddAttribute(6, "disabled", IsBusy);
        builder.AddMarkupContent(7, "<i class=\"bi bi-save\"></i> 入力を反映");
        builder.CloseElement();

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNewRow));
        builder.AddAttribute(12, "disabled", IsBusy);
        builder.AddMarkupContent(13, "<i class=\"bi bi-plus-lg\"></i> 行を追加");
        builder.CloseElement();

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyPreviousIntoFocusedOrLast));
        builder.AddAttribute(18, "disabled", IsBusy);
        builder.AddMarkupContent(19, "<i class=\"bi bi-files\"></i> 直前行をコピー");
        builder.CloseElement();

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "btn btn-outline-danger btn-sm");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardAllDrafts));
        builder.AddAttribute(24, "disabled", IsBusy);
        builder.AddMarkupContent(25, "<i class=\"bi bi-trash\"></i> 下書きをすべて破棄");
        builder.CloseElement();

        // The hint text switches with the taxable flag. Either way, posting needs only amount,
        // debit and credit (see InputRow.CanPost).
        if (!IsTaxablePerson)
        {
            builder.AddMarkupContent(26,
                "<span class=\"text-muted small ms-2\">\n" +
                "インボイス列（税・適格・登録番号）は <a href=\"app-settings\">設定</a> の「課税事業者である」をオンにして保存すると表示されます。\n" +
                "本登録の必須ではありません（金額＋借方＋貸方で登録可）。\n" +
                "</span>");
        }
        else
        {
            builder.AddMarkupContent(27,
                "<span class=\"text-muted small ms-2\">\n" +
                "税・適格・登録番号は任意です。未入力でも金額＋借方＋貸方が揃えば本登録されます。\n" +
                "</span>");
        }
        builder.CloseElement();

        // 表
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "table-responsive");
        builder.OpenElement(30, "table");
        builder.AddAttribute(31, "class", "table table-bordered table-hover spreadsheet-table");

        builder.OpenElement(32, "thead");
        builder.OpenElement(33, "tr");
        builder.AddMarkupContent(34, "<th style=\"width: 52px;\">日付</th>");
        builder.AddMarkupContent(35, "<th style=\"width: 220px;\">摘要</th>");
        if (IsTaxablePerson)
        {
            builder.AddMarkupContent(36, "<th class=\"text-center\" style=\"width: 60px;\">税</th>");
            builder.AddMarkupContent(37, "<th class=\"text-center\" style=\"width: 50px;\">適格</th>");
            builder.AddMarkupContent(38, "<th class=\"text-center\" style=\"width: 130px;\" title=\"取引先または自社のT番号\">登録番号</th>");
        }
        builder.AddMarkupContent(39, "<th style=\"width: 180px;\">借方科目</th>");
        builder.AddMarkupContent(40, "<th style=\"width: 180px;\">貸方科目</th>");
        builder.AddMarkupContent(41, "<th style=\"width: 110px;\">金額</th>\n<th style=\"width: 70px;\"></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(42, "tbody");
        for (int i = 0; i < Rows.Count; i++)
        {
            // A for-loop variable is shared across iterations, so closures must capture this copy;
            // capturing i would make every row's handler see Rows.Count.
            var rowIndex = i;
            var row = Rows[i];
            var posted = row.IsPosted;

            builder.OpenElement(43, "tr");
            builder.AddAttribute(44, "class", RowCss(row));

            // 日付
            builder.OpenElement(45, "td");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "type", "text");
            builder.AddAttribute(48, "class", "form-control form-control-sm spreadsheet-input");
            builder.AddAttribute(49, "value", row.DateInput);
            builder.AddAttribute(50, "disabled", posted);
            // Cell ids follow "cell-{row}-{col}" with date 0, description 1, debit 2, credit 3,
            // amount 4; FocusCell and Enter navigation build the same ids. The tax cell uses
            // "-tax" and is therefore skipped by Enter.
            builder.AddAttribute(51, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnDateChanged(row, e.Value?.ToString())));
            builder.AddAttribute(52, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleKeyDown(e, rowIndex, 0)));
            builder.AddAttribute(53, "id", $"cell-{rowIndex}-0");
            builder.CloseElement();
            builder.CloseElement();

            // 摘要
            builder.OpenElement(54, "td");
            builder.OpenComponent<DescriptionAutocomplete>(55);
            builder.AddComponentParameter(56, "Id", $"cell-{rowIndex}-1");
            builder.AddComponentParameter(57, "Value", row.Description);
            builder.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnDescriptionChanged(row, v)));
            // The same suggestion list is computed per row on every render from RecentTransactions
            // minus ExcludedDescriptions.
            builder.AddComponentParameter(59, "Suggestions", GetDescriptionSuggestions());
            builder.AddComponentParameter(60, "OnSuggestionDeleted", EventCallback.Factory.Create<string>(this, OnSuggestionDeleted));
            builder.AddComponentParameter(61, "Disabled", posted);
            builder.AddComponentParameter(62, "OnEnter", EventCallback.Factory.Create(this, () => FocusCell(rowIndex, 2)));
            builder.CloseComponent();
            // Warns that a row able to post has no description; SaveRowAsync would then store a
            // placeholder description.
            if (!posted && string.IsNullOrWhiteSpace(row.Description) && row.CanPost)
            {
                builder.AddMarkupContent(63, "<div class=\"text-warning small\">摘要なし</div>");
            }
            builder.CloseElement();

            if (IsTaxablePerson)
            {
                // 税率
                builder.OpenElement(64, "td");
                builder.OpenElement(65, "select");
                builder.AddAttribute(66, "class", "form-select form-select-sm spreadsheet-input");
                builder.AddAttribute(67, "disabled", posted);
                builder.AddAttribute(68, "id", $"cell-{rowIndex}-tax");
                builder.AddAttribute(69, "value", BindConverter.FormatValue(row.TaxRate));
                // CreateBinder parses the option value ("0.10", "0.08", "0.00") into a decimal.
                // Changing the rate recomputes TaxAmount immediately, so the stored tax always
                // matches the chosen rate.
                builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) =>
                {
                    row.TaxRate = value;
                    CalculateTax(row);
                }, row.TaxRate));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(71, "option");
                builder.AddAttribute(72, "value", "0.10");
                builder.AddContent(73, "10%");
                builder.CloseElement();
                builder.OpenElement(74, "option");
                builder.AddAttribute(75, "value", "0.08");
                builder.AddContent(76, "8%");
                builder.CloseElement();
                builder.OpenElement(77, "option");
                builder.AddAttribute(78, "value", "0.00");
                builder.AddContent(79, "0%");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // 適格
                builder.OpenElement(80, "td");
                builder.AddAttribute(81, "class", "text-center");
                builder.OpenElement(82, "input");
                builder.AddAttribute(83, "type", "checkbox");
                builder.AddAttribute(84, "class", "form-check-input");
                builder.AddAttribute(85, "disabled", posted);
                builder.AddAttribute(86, "checked", BindConverter.FormatValue(row.IsQualifiedInvoice));
                builder.AddAttribute(87, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => row.IsQualifiedInvoice = value, row.IsQualifiedInvoice));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.CloseElement();

                // 登録番号
                builder.OpenElement(88, "td");
                builder.OpenElement(89, "input");
                builder.AddAttribute(90, "class", "form-control form-control-sm spreadsheet-input");
                builder.AddAttribute(91, "disabled", posted);
                builder.AddAttribute(92, "placeholder", string.IsNullOrEmpty(OwnInvoiceNumber) ? "T..." : OwnInvoiceNumber);
                builder.AddAttribute(93, "value", BindConverter.FormatValue(row.InvoiceRegistrationNumber));
                builder.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => row.InvoiceRegistrationNumber = value, row.InvoiceRegistrationNumber));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            // 借方
            builder.OpenElement(95, "td");
            builder.OpenComponent<AccountAutocomplete>(96);
            builder.AddComponentParameter(97, "Id", $"cell-{rowIndex}-2");
            // Accounts are reordered by this row's description so the accounts most used with that
            // description come first; both debit and credit get the same ordering.
            builder.AddComponentParameter(98, "Accounts", SortedAccounts(row.Description));
            builder.AddComponentParameter(99, "Disabled", posted);
            builder.AddComponentParameter(100, "OnEnter", EventCallback.Factory.Create(this, () => FocusCell(rowIndex, 3)));
            builder.AddComponentParameter(101, "SelectedAccountId", row.DebitAccountId);
            builder.AddComponentParameter(102, "SelectedAccountIdChanged", EventCallback.Factory.Create<int?>(this, value =>
            {
                row.DebitAccountId = value;
                ScheduleDraftSave();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // 貸方
            builder.OpenElement(103, "td");
            builder.OpenComponent<AccountAutocomplete>(104);
            builder.AddComponentParameter(105, "Id", $"cell-{rowIndex}-3");
            builder.AddComponentParameter(106, "Accounts", SortedAccounts(row.Description));
            builder.AddComponentParameter(107, "Disabled", posted);
            builder.AddComponentParameter(108, "OnEnter", EventCallback.Factory.Create(this, () => FocusCell(rowIndex, 4)));
            builder.AddComponentParameter(109, "SelectedAccountId", row.CreditAccountId);
            builder.AddComponentParameter(110, "SelectedAccountIdChanged", EventCallback.Factory.Create<int?>(this, value =>
            {
                row.CreditAccountId = value;
                ScheduleDraftSave();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // 金額
            builder.OpenElement(111, "td");
            builder.OpenElement(112, "input");
            builder.AddAttribute(113, "type", "text");
            builder.AddAttribute(114, "inputmode", "decimal");
            builder.AddAttribute(115, "class", "form-control form-control-sm spreadsheet-input text-end");
            builder.AddAttribute(116, "value", row.Amount?.ToString());
            builder.AddAttribute(117, "disabled", posted);
            builder.AddAttribute(118, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ParseAmount(row, e.Value?.ToString())));
            builder.AddAttribute(119, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleKeyDown(e, rowIndex, 4)));
            builder.AddAttribute(120, "id", $"cell-{rowIndex}-4");
            // oninput keeps the raw text in AmountInput before onchange fires, so HandleKeyDown
            // can apply an amount typed and confirmed with Enter in the same keystroke.
            builder.AddAttribute(134, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => row.AmountInput = e.Value?.ToString()));
            builder.CloseElement();
            builder.CloseElement();

            // 状態・削除
            builder.OpenElement(121, "td");
            builder.AddAttribute(122, "class", "text-center");
            // Status icon precedence is posted, then draft, then error, so an error icon shows
            // only on rows not marked as drafts; RowCss uses a different order for the row colour.
            if (row.IsPosted)
            {
                builder.AddMarkupContent(123, "<i class=\"bi bi-check-lg text-success\" title=\"登録済み\"></i>");
            }
            else if (row.IsDraft)
            {
                builder.AddMarkupContent(124, "<span class=\"badge text-bg-secondary\" title=\"下書き（集計対象外）\">下書き</span>");
            }
            else if (row.HasError)
            {
                builder.OpenElement(125, "i");
                builder.AddAttribute(126, "class", "bi bi-exclamation-triangle-fill text-warning");
                builder.AddAttribute(127, "title", row.ErrorMessage);
                builder.CloseElement();
            }
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "class", "btn btn-outline-danger btn-sm border-0");
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRowAsync(row)));
            builder.AddAttribute(131, "tabindex", "-1");
            builder.AddAttribute(132, "title", row.IsPosted ? "帳簿からこの仕訳を削除" : "この行を削除");
            builder.AddMarkupContent(133, "<i class=\"bi bi-trash\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // --- 初期化 ---
    protected override async Task OnInitializedAsync()
    {
        // Both handlers are removed in DisposeAsync; these events outlive the component.
        DataRefresh.OnRefreshRequested += OnDataRefreshRequested;
        Nav.LocationChanged += OnLocationChanged;
        // The draft schema is ensured on the component's context here and again on each scoped
        // context before draft reads and writes.
        AgentSchemaPatcher.EnsureSpreadsheetDraftSchema(DbContext);
        // Runs first so CurrentUserId is known when drafts load and IsTaxablePerson is set before
        // AddNewRow picks each new row's default tax rate.
        await RefreshUserFlagsAsync();

        AllAccounts = await DbContext.Accounts.AsNoTracking().ToListAsync();
        RecentTransactions = await DbContext.Transactions
            .AsNoTracking()
            .OrderByDescending(t => t.Date)
            .Take(1000)
            .ToListAsync();

        // Needs AllAccounts loaded above to know which accounts are assets.
        await CalculateAssetBalance();
        // LoadDraftsIntoGridAsync clears Rows, so the empty filler rows must be added after it.
        await LoadDraftsIntoGridAsync();
        EnsureEmptyRows();
    }

    /// <summary>このページへ遷移したらユーザー設定（税区分等）を再読込して反映。</summary>
    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        // Only navigations to this page's route trigger a reload of the user settings. The
        // callback arrives off the renderer context, so the work is marshalled through
        // InvokeAsync.
        if (!e.Location.Contains("spreadsheet-input", StringComparison.OrdinalIgnoreCase))
            return;
        _ = InvokeAsync(async () =>
        {
            await RefreshUserFlagsAsync();
            StateHasChanged();
        });
    }

    private void OnDataRefreshRequested(string reason)
    {
        // Other refresh reasons are ignored. For these three, the page re-renders only when the
        // taxable flag actually changed, which avoids redrawing the grid on every poll.
        if (reason is "settings" or "manual" or "poll")
        {
            _ = InvokeAsync(async () =>
            {
                var before = IsTaxablePerson;
                await RefreshUserFlagsAsync();
                if (before != IsTaxablePerson)
                    StateHasChanged();
            });
        }
    }

    private async Task RefreshUserFlagsAsync()
    {
        // Resolution order: the nameidentifier claim, then Identity.Name; if both are missing, the
        // first user by Id below, and finally "local".
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // nameidentifier クレームを優先し、無ければユーザー名を使う。
        CurrentUserId = authState.User.FindFirst(
            "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
            ?? authState.User.Identity?.Name;

        using var scope = ScopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        ApplicationUser? user = null;
        if (!string.IsNullOrEmpty(CurrentUserId))
            user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == CurrentUserId);
        // With no matching user, the first user ordered by Id supplies the taxable flag and
        // invoice number.
        user ??= await db.Users.AsNoTracking().OrderBy(u => u.Id).FirstOrDefaultAsync();

        if (user is not null)
        {
            if (string.IsNullOrEmpty(CurrentUserId))
                CurrentUserId = user.Id;
            IsTaxablePerson = user.IsTaxablePerson;
            OwnInvoiceNumber = user.InvoiceRegistrationNumber ?? "";
        }
        else
        {
            IsTaxablePerson = false;
            OwnInvoiceNumber = "";
            // ??= keeps a claim-derived id even when no user row matched; "local" is used only
            // when no id came from the claims.
            CurrentUserId ??= "local";
        }
    }

    public async ValueTask DisposeAsync()
    {
        DataRefresh.OnRefreshRequested -= OnDataRefreshRequested;
        Nav.LocationChanged -= OnLocationChanged;
        // Disposing the pending debounce timer stops a late callback; the final persist below
        // saves the latest rows instead, and any failure is swallowed because the page is already
        // leaving.
        _draftDebounce?.Dispose();
        // 離脱時は保存済みでも最終保存を試みる
        try { await PersistAllDraftsAsync(); }
        catch { /* 無視 */ }
    }

    /// <summary>
    /// Colour precedence is posted over error over draft; rows with none of these get no class.
    /// </summary>
    private static string RowCss(InputRow row)
    {
        if (row.IsPosted) return "row-saved";
        if (row.HasError) return "row-error";
        if (row.IsDraft) return "row-draft";
        return "";
    }

    private async Task CalculateAssetBalance()
    {
        // Balance = sum of amounts debited to any asset account minus sum credited to any asset
        // account. Example: debits 500,000 and credits 120,000 give 380,000. A transaction moving
        // money between two asset accounts adds to both sums and nets to zero.
        var assetIds = AllAccounts.Where(a => a.Type == AccountType.Asset).Select(a => a.Id).ToList();
        if (assetIds.Count == 0)
        {
            CurrentAssetBalance = 0;
            return;
        }

        var debit = await DbContext.Transactions
            .AsNoTracking()
            .Where(t => assetIds.Contains(t.DebitAccountId))
            .SumAsync(t => (decimal?)t.Amount) ?? 0;

        var credit = await DbContext.Transactions
            .AsNoTracking()
            .Where(t => assetIds.Contains(t.CreditAccountId))
            .SumAsync(t => (decimal?)t.Amount) ?? 0;

        CurrentAssetBalance = debit - credit;
    }

    // --- 行操作 ---
    private void AddNewRow()
    {
        // New rows default to today (DateInput like "3/5") and a 10% rate only when taxable, so
        // TaxRate is 0 for other users.
        Rows.Add(new InputRow
        {
            Date = DateTime.Today,
            DateInput = DateTime.Today.ToString("M/d"),
            TaxRate = this.IsTaxablePerson ? 0.10m : 0
        });
        ScheduleDraftSave();
    }

    private void EnsureEmptyRows()
    {
        // 下書きで中身のある行は空行補充の対象外（下書きで画面を埋めない）。
        var needed = MinEmptyRows - Rows.Count(r => !r.IsPosted && r.IsEffectivelyEmpty);
        // needed is MinEmptyRows minus the unposted empty rows already present. Example: 3 empty
        // rows gives 5 added; 8 or more gives zero or a negative value, and the loop doesn't run.
        // Draft rows with content don't count as empty.
        for (int i = 0; i < needed; i++) AddNewRow();
    }

    private List<Account> SortedAccounts(string description)
    {
        // A blank description, or one never seen in RecentTransactions, leaves the original
        // account order.
        if (string.IsNullOrWhiteSpace(description))
            return AllAccounts;

        var matched = RecentTransactions.Where(t => t.Description == description).ToList();
        if (!matched.Any())
            return AllAccounts;

        // The account used most often as debit (and separately as credit) with this exact
        // description wins; among equal counts GroupBy order decides, so the first group in
        // newest-first transaction order wins.
        var preferredDebit = matched.GroupBy(t => t.DebitAccountId)
            .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        var preferredCredit = matched.GroupBy(t => t.CreditAccountId)
            .OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

        // OrderByDescending on a bool puts the preferred debit and credit accounts first and sorts
        // everything else by Id. Example: preferred 12 and 3 give 3, 12, then 1, 2, 4….
        return AllAccounts
            .OrderByDescending(a => a.Id == preferredDebit || a.Id == preferredCredit)
            .ThenBy(a => a.Id)
            .ToList();
    }

    private List<string> GetDescriptionSuggestions()
    {
        // Because RecentTransactions is newest first, these are the 30 most recently used distinct
        // descriptions, after dropping blank and excluded ones.
        return RecentTransactions
            .Select(t => t.Description)
            .Where(d => !string.IsNullOrWhiteSpace(d) && !ExcludedDescriptions.Contains(d))
            .Distinct()
            .Take(30)
            .ToList();
    }

    private void OnSuggestionDeleted(string description)
    {
        // A HashSet, so deleting the same suggestion twice has no further effect.
        ExcludedDescriptions.Add(description);
    }

    private void OnDescriptionChanged(InputRow row, string? v)
    {
        // Posted rows are immutable in the grid; their inputs are disabled and edits are dropped
        // here too.
        if (row.IsPosted) return;
        row.Description = v ?? "";
        ScheduleDraftSave();
    }

    // --- 日付パース ---
    private void OnDateChanged(InputRow row, string? input)
    {
        if (row.IsPosted) return;
        ParseDate(row, input);
        ScheduleDraftSave();
    }

    private void ParseDate(InputRow row, string? input)
    {
        // The raw text is kept first so that unparseable input stays visible and Date keeps its
        // previous value.
        row.DateInput = input;
        if (string.IsNullOrWhiteSpace(input)) return;

        try
        {
            // Accepted forms: a bare day 1–31 in the current month ("5" gives this month's 5th);
            // four digits as MMDD in the current year ("0305" gives March 5); anything else via
            // DateTime.TryParse. Successful parses normalise the display to "M/d".
            if (int.TryParse(input, out int day) && day >= 1 && day <= 31)
            {
                row.Date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, day);
                row.DateInput = row.Date.ToString("M/d");
            }
            else if (input.Length == 4 && int.TryParse(input, out int md))
            {
                // Example: "1231" gives m 12, d 31. Values such as "0230" pass the range check,
                // but the DateTime constructor throws; the catch below then leaves Date unchanged
                // and the typed text shown.
                int m = md / 100, d = md % 100;
                if (m >= 1 && m <= 12 && d >= 1 && d <= 31)
                {
                    row.Date = new DateTime(DateTime.Today.Year, m, d);
                    row.DateInput = row.Date.ToString("M/d");
                }
                else if (DateTime.TryParse(input, out var fallback))
                {
                    row.Date = fallback;
                    row.DateInput = row.Date.ToString("M/d");
                }
            }
            else if (DateTime.TryParse(input, out var parsed))
            {
                row.Date = parsed;
                row.DateInput = row.Date.ToString("M/d");
            }
        }
        catch { /* パース失敗は無視 */ }
    }

    // --- 金額入力 ---
    private void ParseAmount(InputRow row, string? input)
    {
        // Clears both fields first, so empty or unparseable text leaves Amount null and the row
        // unable to post.
        if (row.IsPosted) return;
        row.AmountInput = null;
        row.Amount = null;
        // Thousands separators are stripped: "1,200" parses as 1200.
        if (input != null && decimal.TryParse(input.Replace(",", "").Trim(), out decimal result))
        {
            row.Amount = result;
        }
        CalculateTax(row);
        ScheduleDraftSave();
    }

    // --- 税計算 ---
    private void CalculateTax(InputRow row)
    {
        // For non-taxable users TaxAmount is left as it was, and SaveRowAsync stores 0 tax for
        // them anyway.
        if (!IsTaxablePerson) return;
        if (row.TaxRate > 0 && row.Amount.HasValue)
        {
            // Amounts are treated as tax-inclusive, and the tax part is rounded down. Example:
            // 11,000 at 0.10 gives floor(1,000) = 1,000; 1,080 at 0.08 gives 80; 1,000 at 0.10
            // gives floor(90.9) = 90.
            row.TaxAmount = Math.Floor(row.Amount.Value * row.TaxRate / (1 + row.TaxRate));
        }
        else
        {
            row.TaxAmount = 0;
        }
        ScheduleDraftSave();
    }

    // --- キーボードナビゲーション ---
    private async Task HandleKeyDown(KeyboardEventArgs e, int rowIndex, int colIndex)
    {
        // Enter on columns 0–3 moves right by one cell id. On the amount column (4) it commits the
        // row, adds a row when it was the last, and moves to the next row's date.
        if (e.Key == "Enter")
        {
            if (colIndex < 4)
            {
                await FocusCell(rowIndex, colIndex + 1);
            }
            else
            {
                // Applies text still pending from oninput, because the change event may not have
                // run ParseAmount yet.
                if (Rows[rowIndex].AmountInput is { } typed) ParseAmount(Rows[rowIndex], typed);
                await SaveRowAsync(Rows[rowIndex]);
                if (rowIndex == Rows.Count - 1) AddNewRow();
                await FocusCell(rowIndex + 1, 0);
            }
        }
        else if (e.CtrlKey && (e.Key == "r" || e.Key == "R"))
        {
            // Ctrl+R copies into the row that has focus; the toolbar button picks its target
            // differently.
            CopyPreviousRow(rowIndex);
        }
        else if (e.CtrlKey && (e.Key == "s" || e.Key == "S"))
        {
            await SaveAll();
        }
    }

    private void CopyPreviousRow(int rowIndex)
    {
        // Row 0 has no predecessor, and posted rows are never overwritten. The date is not copied,
        // so the target keeps its own.
        if (rowIndex <= 0) return;
        var prev = Rows[rowIndex - 1];
        var row = Rows[rowIndex];
        if (row.IsPosted) return;
        row.Description = prev.Description;
        row.DebitAccountId = prev.DebitAccountId;
        row.CreditAccountId = prev.CreditAccountId;
        row.Amount = prev.Amount;
        row.AmountInput = null;
        row.TaxRate = prev.TaxRate;
        row.IsQualifiedInvoice = prev.IsQualifiedInvoice;
        row.InvoiceRegistrationNumber = prev.InvoiceRegistrationNumber;
        CalculateTax(row);
        ScheduleDraftSave();
    }

    /// <summary>ツールバーの「直前行をコピー」ボタン用。</summary>
    private void CopyPreviousIntoFocusedOrLast()
    {
        // Target is the last unposted row with content, else the first unposted row, with 1 as the
        // floor. Example: rows 0–2 posted, row 3 filled, rows 4–11 empty gives target 3, which
        // receives row 2's values.
        var target = Rows.FindLastIndex(r => !r.IsPosted && !r.IsEffectivelyEmpty);
        if (target < 0)
            target = Rows.FindIndex(r => !r.IsPosted);
        if (target <= 0)
            target = 1;
        if (target > 0 && target < Rows.Count)
            CopyPreviousRow(target);
    }

    private async Task FocusCell(int rowIndex, int colIndex)
    {
        try
        {
            // focusElement is a page-level JS function; failures such as the script not being
            // loaded yet are ignored, so navigation just doesn't move focus.
            await JSRuntime.InvokeVoidAsync("focusElement", $"cell-{rowIndex}-{colIndex}");
        }
        catch { /* JS未ロード時は無視 */ }
    }

    // --- 保存（スプレッドシート = 明示的な本登録操作） ---
    /// <summary>
    /// スプレッドシートの保存ボタンは「明示的な本登録」。仕訳条件
    /// （金額・借方・貸方）が揃った行は帳簿へ確定登録し、足りない行は
    /// 保存時点の入力状態のまま下書きに残す。
    /// </summary>
    private async Task SaveAll()
    {
        // Re-entry guard. IsBusy is reset in finally, so an exception still re-enables the
        // buttons.
        if (IsBusy) return;
        IsBusy = true;
        int posted = 0, drafted = 0, skipped = 0;
        try
        {
            // Iterates a snapshot because other handlers can run during the awaits and change
            // Rows.
            foreach (var row in Rows.ToList())
            {
                var result = await SaveRowAsync(row);
                switch (result)
                {
                    case SaveResult.Posted: posted++; break;
                    case SaveResult.Drafted: drafted++; break;
                    case SaveResult.Skipped: skipped++; break;
                }
            }
            // Rewrites the draft table once after all rows, so it reflects posted rows dropping
            // out and incomplete rows kept.
            await PersistAllDraftsAsync();
            EnsureEmptyRows();
            // Failed rows are not counted in the message; they show their error icon and title
            // instead.
            StatusMessage = $"本登録 {posted} / 下書き {drafted}" + (skipped > 0 ? $" / 空行 {skipped}" : "");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Posted, Drafted and Skipped are the outcomes SaveAll tallies; Failed marks a row that kept
    /// its error.
    /// </summary>
    private enum SaveResult { Skipped, Drafted, Posted, Failed }

    private async Task<SaveResult> SaveRowAsync(InputRow row)
    {
        // Already-posted and contentless rows return Skipped before any database work.
        if (row.IsPosted) return SaveResult.Skipped;
        if (row.IsEffectivelyEmpty) return SaveResult.Skipped;

        // CanPost guarantees the three non-null values dereferenced with ! below.
        if (row.CanPost)
        {
            try
            {
                // A missing date becomes today and a blank description gets a placeholder. All
                // invoice fields are zeroed or cleared unless the user is taxable, whatever the
                // row holds.
                var transaction = new Transaction
                {
                    Date = row.Date == default ? DateTime.Today : row.Date,
                    Description = string.IsNullOrWhiteSpace(row.Description) ? "(未記入)" : row.Description,
                    DebitAccountId = row.DebitAccountId!.Value,
                    CreditAccountId = row.CreditAccountId!.Value,
                    Amount = row.Amount!.Value,
                    Type = TransactionType.Manual,
                    TaxRate = this.IsTaxablePerson ? row.TaxRate : 0,
                    TaxAmount = this.IsTaxablePerson ? row.TaxAmount : 0,
                    IsQualifiedInvoice = this.IsTaxablePerson && row.IsQualifiedInvoice,
                    InvoiceRegistrationNumber = this.IsTaxablePerson ? row.InvoiceRegistrationNumber : null
                };
                // The service's ok flag and created entity both have to be present; either missing
                // marks the row failed with the service's message.
                var (ok, error, _, created) = await this.TransactionCommands.CreateAsync(transaction, "Spreadsheet");
                if (!ok || created is null)
                {
                    row.HasError = true;
                    row.ErrorMessage = error ?? "登録に失敗しました";
                    return SaveResult.Failed;
                }

                row.TransactionId = created.Id;
                row.IsPosted = true;
                row.IsDraft = false;
                row.HasError = false;
                // Makes the new description and its accounts available to suggestions and
                // SortedAccounts at once.
                this.RecentTransactions.Insert(0, created);
                // 登録済みになった下書きは下書きテーブルから消す。
                await DeleteDraftRecordAsync(row);
                // Recomputed per posted row because the balance shown depends on every asset
                // posting.
                await CalculateAssetBalance();
                return SaveResult.Posted;
            }
            catch (Exception ex)
            {
                // Exceptions from posting are kept on the row, so SaveAll carries on with the
                // remaining rows.
                row.HasError = true;
                row.ErrorMessage = ex.Message;
                return SaveResult.Failed;
            }
        }

        // 行が未完成のまま保存 → 下書きにする（リロード後も復帰）
        await UpsertDraftAsync(row);
        // An incomplete row reaches here only after the draft table was rewritten for every
        // unposted row.
        row.IsDraft = true;
        row.HasError = false;
        return SaveResult.Drafted;
    }

    private async Task DeleteRowAsync(InputRow row)
    {
        // Posted rows need confirmation and a service delete, and they leave the grid only if the
        // delete succeeded; on failure the row stays and the error shows in the status.
        if (row.IsPosted)
        {
            if (row.TransactionId is int tid)
            {
                // Without a description the confirmation names the row by its amount, for example
                // "¥12,000".
                var desc = string.IsNullOrWhiteSpace(row.Description) ? $"¥{row.Amount:N0}" : row.Description;
                if (!await ConfirmModal.ShowDeleteAsync("を帳簿から削除します。よろしいですか？", desc))
                    return;
                // Deletion goes through the same command service as creation, with the same
                // "Spreadsheet" source tag.
                var (deleted, deleteError) = await TransactionCommands.DeleteAsync(tid, "Spreadsheet");
                if (!deleted)
                {
                    StatusMessage = deleteError ?? "削除に失敗しました";
                    return;
                }
                // The row is removed only after the delete succeeded, then the balance is
                // recomputed and empty rows refilled.
                Rows.Remove(row);
                await CalculateAssetBalance();
                EnsureEmptyRows();
                StatusMessage = "仕訳を削除しました";
                return;
            }
        }

        // 未登録行は下書きごと削除（確認なし・クリック即削除）
        await DeleteDraftRecordAsync(row);
        // Unposted rows are removed without confirmation. The debounced save then rewrites the
        // draft table without this row.
        Rows.Remove(row);
        EnsureEmptyRows();
        ScheduleDraftSave();
    }

    /// <summary>未登録（下書き）行をすべて破棄（確認つき）。</summary>
    private async Task DiscardAllDrafts()
    {
        // Counts unposted rows that are stored drafts or have content, so purely empty filler rows
        // don't trigger the prompt.
        var drafts = Rows.Where(r => !r.IsPosted && (r.IsDraft || !r.IsEffectivelyEmpty)).ToList();
        if (drafts.Count == 0) return;
        if (!await ConfirmModal.ShowAsync($"未登録の下書き {drafts.Count} 行をすべて破棄しますか？（本登録済みの仕訳は消えません）", "下書きを破棄", "破棄する", "キャンセル", ConfirmationModal.ConfirmationType.Default))
            return;

        // DB上の下書きを全消し
        if (!string.IsNullOrEmpty(CurrentUserId))
        {
            // Deletes every draft record under the current user id, including rows not on screen.
            var rows = await DbContext.SpreadsheetDraftRows.Where(d => d.UserId == CurrentUserId).ToListAsync();
            DbContext.SpreadsheetDraftRows.RemoveRange(rows);
            await DbContext.SaveChangesAsync();
        }
        // All unposted rows go, empty ones included, and EnsureEmptyRows then rebuilds the filler.
        Rows.RemoveAll(r => !r.IsPosted);
        EnsureEmptyRows();
        StatusMessage = "下書きを破棄しました";
    }

    // ========== 下書き（SpreadsheetDraftRow）永続化 ==========

    /// <summary>ページ表示時に DB の下書きを一覧へ復元する。</summary>
    private async Task LoadDraftsIntoGridAsync()
    {
        // Cleared up front, so a load failure leaves an empty grid that EnsureEmptyRows then
        // fills.
        Rows.Clear();
        try
        {
            // CurrentUserId may still be null if OnInitializedAsync didn't resolve it; the refresh
            // fills it, with "local" as the last fallback.
            if (string.IsNullOrEmpty(CurrentUserId))
                await RefreshUserFlagsAsync();
            var uid = CurrentUserId ?? "local";
            // 下書きは短命スコープの DB 文脈から読む
            // （コンポーネントの DB 文脈のキャッシュに依存しない）。
            using var scope = ScopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            AgentSchemaPatcher.EnsureSpreadsheetDraftSchema(db);
            // SortOrder restores the saved on-screen order, and Id breaks ties.
            var drafts = await db.SpreadsheetDraftRows
                .AsNoTracking()
                .Where(d => d.UserId == uid)
                .OrderBy(d => d.SortOrder)
                .ThenBy(d => d.Id)
                .ToListAsync();
            // "local" で保存された下書きが残っていれば引き取る
            if (drafts.Count == 0 && uid != "local")
            {
                // Used only when the real user has no drafts. The adopted rows stay marked "local"
                // in the database until the next persist writes copies under the current user id.
                drafts = await db.SpreadsheetDraftRows
                    .AsNoTracking()
                    .Where(d => d.UserId == "local")
                    .OrderBy(d => d.SortOrder)
                    .ThenBy(d => d.Id)
                    .ToListAsync();
            }
            // Every restored row is marked IsDraft and keeps its stored DateInput text, falling
            // back to formatting Date when it is blank.
            foreach (var d in drafts)
            {
                Rows.Add(new InputRow
                {
                    DraftId = d.Id,
                    Date = d.Date,
                    DateInput = string.IsNullOrWhiteSpace(d.DateInput) ? d.Date.ToString("M/d") : d.DateInput,
                    Description = d.Description ?? "",
                    DebitAccountId = d.DebitAccountId,
                    CreditAccountId = d.CreditAccountId,
                    Amount = d.Amount,
                    TaxRate = d.TaxRate,
                    TaxAmount = d.TaxAmount,
                    IsQualifiedInvoice = d.IsQualifiedInvoice,
                    InvoiceRegistrationNumber = d.InvoiceRegistrationNumber,
                    IsDraft = true
                });
            }
            // Nothing is reported when there were no drafts, so a clean start leaves the status
            // empty.
            if (drafts.Count > 0)
                StatusMessage = $"下書き {drafts.Count} 行を復元しました";
        }
        catch (Exception ex)
        {
            StatusMessage = $"下書きの読み込みに失敗: {ex.Message}";
        }
    }

    private void ScheduleDraftSave()
    {
        // Each call cancels the pending timer and starts a new one-shot 400 ms timer (period
        // Timeout.Infinite). A burst of edits therefore triggers one save, 400 ms after the last.
        _draftDebounce?.Dispose();
        // Timer のコールバックはスレッドプール上で動くため、
        // InvokeAsync でレンダラの同期コンテキストに戻してから保存する。
        _draftDebounce = new Timer(
            _ => _ = InvokeAsync(async () =>
            {
                // Save errors are only shown in the status badge and never thrown, since nothing
                // awaits this callback.
                try { await PersistAllDraftsAsync(); }
                catch (Exception ex)
                {
                    StatusMessage = $"下書き保存エラー: {ex.Message}";
                    StateHasChanged();
                }
            }),
            null, 400, Timeout.Infinite);
    }

    /// <summary>
    /// 未登録の入力行を DB の下書きへ保存する。ユーザーの既存下書きを
    /// すべて削除してから、中身のある未登録行を並び順どおりに追加し直し、
    /// 保存後の Id を各行の DraftId に反映する。
    /// 短命スコープの DB 文脈を使う。
    /// </summary>
    private async Task PersistAllDraftsAsync()
    {
        // Guarantees a non-empty user id: a fresh lookup first, then "local", so drafts are never
        // stored under null.
        if (string.IsNullOrEmpty(CurrentUserId))
            await RefreshUserFlagsAsync();
        if (string.IsNullOrEmpty(CurrentUserId))
            CurrentUserId = "local";

        using var scope = ScopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        AgentSchemaPatcher.EnsureSpreadsheetDraftSchema(db);
        // Delete-then-insert in one SaveChangesAsync replaces the user's whole draft set, so every
        // earlier DraftId becomes stale and is reassigned below.
        var existing = await db.SpreadsheetDraftRows
            .Where(d => d.UserId == CurrentUserId)
            .ToListAsync();
        db.SpreadsheetDraftRows.RemoveRange(existing);

        var order = 0;
        // Only unposted rows with content are stored; SortOrder counts them 0, 1, 2… in grid
        // order, skipping empty and posted rows.
        foreach (var r in Rows.Where(r => !r.IsPosted && !r.IsEffectivelyEmpty))
        {
            db.SpreadsheetDraftRows.Add(new SpreadsheetDraftRow
            {
                UserId = CurrentUserId!,
                SortOrder = order++,
                Date = r.Date == default ? DateTime.Today : r.Date,
                DateInput = r.DateInput,
                Description = r.Description ?? "",
                DebitAccountId = r.DebitAccountId,
                CreditAccountId = r.CreditAccountId,
                Amount = r.Amount,
                TaxRate = r.TaxRate,
                TaxAmount = r.TaxAmount,
                IsQualifiedInvoice = r.IsQualifiedInvoice,
                InvoiceRegistrationNumber = r.InvoiceRegistrationNumber,
                UpdatedAt = DateTime.UtcNow
            });
            r.IsDraft = true;
        }
        await db.SaveChangesAsync();
        // Re-reads the new records in SortOrder to learn their database Ids.
        var saved = await db.SpreadsheetDraftRows
            .AsNoTracking()
            .Where(d => d.UserId == CurrentUserId)
            .OrderBy(d => d.SortOrder)
            .ToListAsync();
        // Pairs records with rows by position, which relies on Rows having the same unposted,
        // non-empty sequence as when they were inserted. The loop stops at the shorter list.
        var unposted = Rows.Where(r => !r.IsPosted && !r.IsEffectivelyEmpty).ToList();
        for (int i = 0; i < unposted.Count && i < saved.Count; i++)
        {
            unposted[i].DraftId = saved[i].Id;
            unposted[i].IsDraft = true;
        }
    }

    private Task UpsertDraftAsync(InputRow row)
    {
        // 1行ずつではなく、常に全行の下書きを作り直す。
        row.IsDraft = true;
        // There is no per-row upsert: the row's flag is set and the full rewrite stores it along
        // with the others.
        return PersistAllDraftsAsync();
    }

    private async Task DeleteDraftRecordAsync(InputRow row)
    {
        // Rows that were never stored as drafts have no DraftId and are left untouched.
        if (row.DraftId is not int id || string.IsNullOrEmpty(CurrentUserId)) return;
        // Uses the component's context, so this works on the Id most recently assigned by
        // PersistAllDraftsAsync.
        var rec = await DbContext.SpreadsheetDraftRows.FindAsync(id);
        if (rec is not null)
        {
            DbContext.SpreadsheetDraftRows.Remove(rec);
            await DbContext.SaveChangesAsync();
        }
        // Cleared even when no record was found, so the row stops counting as a draft.
        row.DraftId = null;
        row.IsDraft = false;
    }

    // --- 行データクラス ---
    public class InputRow
    {
        /// <summary>下書きレコードのSpreadsheetDraftRow.Id（null=未保存）。</summary>
        public int? DraftId { get; set; }
        /// <summary>
        /// Set only after a successful post; DeleteRowAsync needs it to delete the ledger entry.
        /// </summary>
        public int? TransactionId { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// The text shown in the date cell. It can differ from Date when the parse failed, and it
        /// is saved with drafts so that typed input survives a reload.
        /// </summary>
        public string? DateInput { get; set; }
        public string Description { get; set; } = "";
        public int? DebitAccountId { get; set; }
        public int? CreditAccountId { get; set; }
        public decimal? Amount { get; set; }
        /// <summary>金額セルに入力中でまだ反映されていない文字列（null=なし）。</summary>
        public string? AmountInput { get; set; }
        /// <summary>
        /// These defaults apply to rows created outside AddNewRow; AddNewRow overrides TaxRate for
        /// non-taxable users.
        /// </summary>
        public decimal TaxRate { get; set; } = 0.10m;
        public decimal TaxAmount { get; set; }
        public bool IsQualifiedInvoice { get; set; } = true;
        public string? InvoiceRegistrationNumber { get; set; }
        public bool IsPosted { get; set; }
        /// <summary>下書き状態（DB保存済み・集計対象外・再読込後も復帰）。</summary>
        public bool IsDraft { get; set; }
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; } = "";

        /// <summary>
        /// Posting needs a non-zero amount (negative is allowed) and both accounts. Date,
        /// description and invoice fields are optional.
        /// </summary>
        public bool CanPost => Amount.HasValue && Amount.Value != 0 && DebitAccountId.HasValue && CreditAccountId.HasValue;
        /// <summary>中身が全く入っていない空行（空行補充の対象）。</summary>
        public bool IsEffectivelyEmpty =>
            string.IsNullOrWhiteSpace(Description) && DebitAccountId is null && CreditAccountId is null
            && (Amount is null || Amount == 0) && string.IsNullOrWhiteSpace(InvoiceRegistrationNumber);
    }
}
