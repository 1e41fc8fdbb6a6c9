/*
 * Renders the transactions page as a hand-built render tree with four parts: a new-entry form, a
 * CSV import and export card, a list of the newest 100 transactions, and a set of modal dialogs.
 * OnInitializedAsync loads the tax rates and reads the signed-in user's taxable flag, then fills
 * the account list, the transaction list and the templates. Each database read or write opens its
 * own DI scope and context. Form state lives in NewTransaction plus the separate AmountInput,
 * which ParseAmount and RecalculateTaxAmount keep in step with the tax preview until
 * HandleValidSubmit copies the amount over. Creates, updates, deletes and imports go through
 * services and are followed by LoadData, and language and refresh events re-render the page until
 * Dispose unsubscribes them.
 */
using AccountingSaaS.UI.Components.Shared;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using System.Text;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// [Authorize] requires an authenticated user for the whole route. Write rights are checked
/// separately in the markup through AuthorizeView with the CanWrite policy, which controls the
/// submit, edit, delete and import controls.
/// </summary>
[Authorize]
[Route("/transactions")]
public class Transactions : ComponentBase, IDisposable
{
    /// <summary>
    /// Every injected service is set by dependency injection before OnInitializedAsync runs; the
    /// default! initializers only silence nullable warnings for the time before that.
    /// </summary>
    [Inject] private TaxConfigService TaxConfigService { get; set; } = default!;
    [Inject] private TransactionHistoryService HistoryService { get; set; } = default!;
    [Inject] private CsvErrorStateService CsvErrorState { get; set; } = default!;
    [Inject] private CsvExportService CsvExportService { get; set; } = default!;
    [Inject] private CsvImportService CsvImportService { get; set; } = default!;
    [Inject] private UiDataRefreshService DataRefresh { get; set; } = default!;
    [Inject] private LocalizationService L { get; set; } = default!;
    [Inject] private TransactionCommandService TransactionCommands { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    /// <summary>
    /// Database work does not use an injected context. LoadData, LoadTemplates, RefreshAccounts and
    /// OnInitializedAsync each create a scope from this factory and resolve a fresh
    /// ApplicationDbContext, which is disposed when that scope ends.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;

    /// <summary>
    /// Form model for the entry card. Date and the qualified-invoice flag start here, TaxRate is
    /// filled in OnInitializedAsync, and HandleValidSubmit replaces the whole object with an
    /// equally initialised one after a successful save.
    /// </summary>
    private Transaction NewTransaction = new Transaction { Date = DateTime.Today, IsQualifiedInvoice = true };
    private List<Account> AccountsList = new();
    /// <summary>
    /// Holds at most 100 rows, newest date first, as loaded by LoadData; ExportCsv writes exactly
    /// these rows rather than running its own query.
    /// </summary>
    private List<Transaction> TransactionsList = new();
    private List<TaxRate> TaxRates = new();
    /// <summary>
    /// Shown under the entry form. HandleValidSubmit sets it for its own checks, and failed updates
    /// from the edit modal and failed deletes from the row buttons write here as well.
    /// </summary>
    private string ErrorMessage = "";
    /// <summary>
    /// Shown in the alert at the top with a Reload button; LoadData stores the full exception text
    /// here and RefreshAccounts a short message.
    /// </summary>
    private string LoadError = "";
    /// <summary>
    /// Amount typed by the user, kept apart from NewTransaction.Amount so that an empty box (null)
    /// can be told from zero. It drives the tax preview and is copied into Amount only on submit.
    /// </summary>
    private decimal? AmountInput;

    /// <summary>
    /// Read-only tax preview: any value at or below zero shows as ¥0, otherwise N0 formatting drops
    /// decimals and groups digits by culture, e.g. 1000 becomes ¥1,000 with comma grouping.
    /// </summary>
    private string TaxAmountDisplay => NewTransaction.TaxAmount > 0 ? $"¥{NewTransaction.TaxAmount:N0}" : "¥0";
    
    // 取引テンプレート
    private List<TransactionTemplate> Templates = new();
    
    // CSVインポート結果
    private AccountingSaaS.UI.Services.CsvImportService.ImportResult? ImportResult;
    /// <summary>
    /// True while ImportCsv runs; the import panel shows a progress notice for it, and the finally
    /// block in ImportCsv clears it whether the import succeeds or throws.
    /// </summary>
    private bool IsImporting = false;
    private InputFile? csvInputFile;

    // 確認モーダル
    private AccountingSaaS.UI.Components.Shared.ConfirmationModal? ConfirmModal;

    // 新規勘定科目作成モーダル
    private AccountingSaaS.UI.Components.Shared.AccountCreateModal? AccountCreateDialog;

    // 取引編集モーダル
    private AccountingSaaS.UI.Components.Shared.TransactionEditModal? EditDialog;

    // 取引履歴モーダル
    private AccountingSaaS.UI.Components.Shared.TransactionHistoryModal? HistoryDialog;

    // テンプレート管理モーダル
    private AccountingSaaS.UI.Components.Shared.TransactionTemplateModal? TemplateDialog;

    // 課税対応フィールドの表示制御
    private bool IsTaxablePerson = false;

    /// <summary>
    /// Builds the page in code instead of Razor markup. Sequence numbers are fixed literals per
    /// call site so the diff can match frames between renders, and the sections written straight
    /// into this builder use separate blocks (0s, 100s, 400s, 600s, 800s). Sections appear in
    /// order: title, heading, optional load error, entry card, CSV card, list, dialogs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab text from the same localized key used for the visible
        // heading.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("transactions.title"))));
        builder.CloseComponent();

        builder.OpenElement(3, "h1");
        builder.AddContent(4, L.T("transactions.title"));
        builder.CloseElement();

        // Present only after LoadData or RefreshAccounts failed. LoadData clears it at its start,
        // so a successful retry through the Reload button hides the alert.
        if (!string.IsNullOrEmpty(LoadError))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "alert alert-danger");
            builder.OpenElement(7, "h4");
            builder.AddContent(8, L.T("transactions.error_title"));
            builder.CloseElement();
            builder.OpenElement(9, "pre");
            // A pre block keeps the line breaks of the exception text that LoadData stores, stack
            // trace included.
            builder.AddContent(10, LoadError);
            builder.CloseElement();
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "btn btn-outline-danger btn-sm");
            // Reload calls LoadData directly; an EventCallback created with this as receiver
            // re-renders the component once the task finishes, so LoadData needs no
            // StateHasChanged of its own.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadData));
            builder.AddContent(14, L.T("transactions.reload"));
            builder.CloseElement();
            builder.CloseElement();
        }

        RenderEntryCard(builder);
        RenderCsvCard(builder);
        RenderTransactionList(builder);
        RenderDialogs(builder);
    }

    // 新規取引入力カード
    private void RenderEntryCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "row mb-3");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "col-md-12");
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "card");

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "card-header d-flex justify-content-between align-items-center");
        builder.OpenElement(108, "span");
        builder.AddContent(109, L.T("transactions.new"));
        builder.CloseElement();
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "d-flex align-items-center gap-2");
        // The template picker has no bound value. ApplyTemplate reads the chosen id from the
        // change event and copies that template into NewTransaction.
        builder.OpenElement(112, "select");
        builder.AddAttribute(113, "class", "form-select form-select-sm");
        builder.AddAttribute(114, "style", "width: auto; min-width: 180px;");
        builder.AddAttribute(115, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ApplyTemplate));
        builder.OpenElement(116, "option");
        // Placeholder option; ApplyTemplate ignores any value that does not parse to a positive
        // id, so choosing it leaves the form unchanged.
        builder.AddAttribute(117, "value");
        builder.AddContent(118, L.T("transactions.template"));
        builder.CloseElement();
        foreach (var template in Templates)
        {
            builder.OpenElement(119, "option");
            builder.AddAttribute(120, "value", template.Id);
            builder.AddContent(121, template.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(122, "button");
        builder.AddAttribute(123, "type", "button");
        builder.AddAttribute(124, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTemplateManager));
        builder.AddAttribute(126, "title", L.T("transactions.template_manage"));
        builder.AddMarkupContent(127, "<i class=\"bi bi-gear\"></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "card-body");
        // EditForm wraps NewTransaction and calls HandleValidSubmit only after the model's
        // DataAnnotations rules pass. When HandleValidSubmit swaps in a new Transaction, the next
        // render passes a new Model and EditForm builds a fresh EditContext, which drops the old
        // validation state.
        builder.OpenComponent<EditForm>(130);
        builder.AddComponentParameter(131, "Model", NewTransaction);
        builder.AddComponentParameter(132, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
        // The fragment ignores its EditContext argument and returns the RenderEntryFields method
        // group, which already has the RenderFragment shape.
        builder.AddComponentParameter(133, "ChildContent", (RenderFragment<EditContext>)(editContext => RenderEntryFields));
        builder.CloseComponent();
        // ErrorMessage sits outside the EditForm, so messages from saves, edits and deletes all
        // appear in this one place.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "alert alert-danger mt-3");
            builder.AddContent(136, ErrorMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // 入力フォーム本体
    private void RenderEntryFields(RenderTreeBuilder builder)
    {
        // DataAnnotationsValidator attaches the model's attribute rules to the EditContext and
        // ValidationSummary lists their messages. The amount and account checks in
        // HandleValidSubmit are separate and report through ErrorMessage instead.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.CloseComponent();

        // 日付
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mb-3");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "for", "date");
        builder.AddAttribute(6, "class", "form-label");
        builder.AddContent(7, L.T("transactions.date"));
        builder.CloseElement();
        // InputDate needs Value, ValueChanged and ValueExpression together; the expression names
        // NewTransaction.Date so validation messages can be tied to that field.
        builder.OpenComponent<InputDate<DateTime>>(8);
        builder.AddComponentParameter(9, "id", "date");
        builder.AddComponentParameter(10, "class", "form-control");
        builder.AddComponentParameter(11, "Value", NewTransaction.Date);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime value) => NewTransaction.Date = value));
        builder.AddComponentParameter(13, "ValueExpression", (Expression<Func<DateTime>>)(() => NewTransaction.Date));
        builder.CloseComponent();
        builder.CloseElement();

        // 摘要
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "mb-3");
        builder.OpenElement(16, "label");
        builder.AddAttribute(17, "for", "description");
        builder.AddAttribute(18, "class", "form-label");
        builder.AddContent(19, L.T("transactions.description"));
        builder.CloseElement();
        builder.OpenElement(20, "input");
        builder.AddAttribute(21, "type", "text");
        builder.AddAttribute(22, "id", "description");
        builder.AddAttribute(23, "class", "form-control");
        builder.AddAttribute(24, "autocomplete", "off");
        // Manual two-way binding: CreateBinder turns the change event's string into Description,
        // and SetUpdatesAttributeName tells the renderer that this handler updates the value
        // attribute, so the DOM and the model stay in step.
        builder.AddAttribute(25, "value", BindConverter.FormatValue(NewTransaction.Description));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => NewTransaction.Description = value, NewTransaction.Description));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // 金額
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "mb-3");
        builder.OpenElement(29, "label");
        builder.AddAttribute(30, "for", "amount");
        builder.AddAttribute(31, "class", "form-label");
        builder.AddContent(32, L.T("transactions.amount"));
        builder.CloseElement();
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "type", "text");
        builder.AddAttribute(35, "id", "amount");
        builder.AddAttribute(36, "inputmode", "decimal");
        builder.AddAttribute(37, "autocomplete", "off");
        builder.AddAttribute(38, "class", "form-control");
        // Amount is a plain text box whose raw text goes through ParseAmount. The box re-renders
        // from AmountInput, so a valid entry such as "11,000" comes back as 11000.
        builder.AddAttribute(39, "value", AmountInput?.ToString());
        builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => ParseAmount(e.Value?.ToString())));
        builder.CloseElement();
        builder.CloseElement();

        // 借方・貸方
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "mb-3");
        builder.OpenElement(43, "label");
        builder.AddAttribute(44, "class", "form-label");
        builder.AddContent(45, L.T("transactions.debit_credit"));
        // This button inside the label opens AccountCreateModal; that modal's OnSave reloads
        // AccountsList through RefreshAccounts, so both selects offer the new account.
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "class", "btn btn-sm btn-link p-0 ms-2");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAccountCreateModal));
        builder.AddAttribute(50, "title", L.T("transactions.add_account"));
        builder.AddMarkupContent(51, "<i class=\"bi bi-gear-fill\"></i> ");
        builder.AddContent(52, L.T("transactions.settings_btn"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "row");
        // Both selects share RenderAccountSelect, and the setter lambda and expression bind each
        // one to its own id field. An id that was never chosen stays 0, which HandleValidSubmit
        // rejects.
        RenderAccountSelect(builder, "debitAccount", "transactions.debit", NewTransaction.DebitAccountId,
            value => NewTransaction.DebitAccountId = value, () => NewTransaction.DebitAccountId);
        RenderAccountSelect(builder, "creditAccount", "transactions.credit", NewTransaction.CreditAccountId,
            value => NewTransaction.CreditAccountId = value, () => NewTransaction.CreditAccountId);
        builder.CloseElement();
        builder.CloseElement();

        // Tax and invoice inputs render only for a taxable user. ParseAmount still recalculates
        // TaxAmount from the default rate for other users, and HandleValidSubmit turns their
        // invoice flag off.
        if (IsTaxablePerson)
        {
            RenderTaxFields(builder);
        }

        // AuthorizeView with the CanWrite policy shows the submit button to users who pass the
        // policy and a read-only notice to everyone else.
        builder.OpenComponent<AuthorizeView>(200);
        builder.AddComponentParameter(201, "Policy", "CanWrite");
        builder.AddComponentParameter(202, "Authorized", (RenderFragment<AuthenticationState>)(authContext => submit =>
        {
            submit.OpenElement(203, "button");
            submit.AddAttribute(204, "type", "submit");
            submit.AddAttribute(205, "class", "btn btn-success w-100");
            submit.AddMarkupContent(206, "<i class=\"bi bi-plus-circle\"></i> ");
            submit.AddContent(207, L.T("transactions.add_btn"));
            submit.CloseElement();
        }));
        builder.AddComponentParameter(208, "NotAuthorized", (RenderFragment<AuthenticationState>)(authContext => notice =>
        {
            notice.OpenElement(209, "div");
            notice.AddAttribute(210, "class", "alert alert-warning");
            notice.AddMarkupContent(211, "<i class=\"bi bi-lock-fill\"></i> ");
            notice.AddContent(212, L.T("transactions.readonly_mode"));
            notice.CloseElement();
        }));
        builder.CloseComponent();
    }

    // 勘定科目の選択欄
    private void RenderAccountSelect(RenderTreeBuilder builder, string id, string labelKey, int value,
        Action<int> setValue, Expression<Func<int>> valueExpression)
    {
        // Renders one half-width, labelled InputSelect<int>. The value, setter and expression come
        // from the caller, so the same code serves both the debit and the credit field.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-6");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddAttribute(4, "class", "form-label small text-muted");
        builder.AddContent(5, L.T(labelKey));
        builder.CloseElement();
        // InputSelect<int> parses the chosen option string back to an int. The options are rebuilt
        // from AccountsList on every render, so a reloaded list shows up at once.
        builder.OpenComponent<InputSelect<int>>(6);
        builder.AddComponentParameter(7, "id", id);
        builder.AddComponentParameter(8, "class", "form-control");
        builder.AddComponentParameter(9, "Value", value);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
        builder.AddComponentParameter(11, "ValueExpression", valueExpression);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenElement(13, "option");
            options.AddAttribute(14, "value");
            options.AddContent(15, L.T("transactions.select_placeholder"));
            options.CloseElement();
            foreach (var account in AccountsList)
            {
                options.OpenElement(16, "option");
                options.AddAttribute(17, "value", account.Id);
                options.AddContent(18, account.Name);
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    // 消費税・インボイス情報（課税事業者のみ）
    private void RenderTaxFields(RenderTreeBuilder builder)
    {
        // Called only when IsTaxablePerson is true. It lays out the rate, the computed tax and the
        // qualified-invoice switch in one row, and the registration number in a second row.
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "mb-3");
        builder.OpenElement(102, "label");
        builder.AddAttribute(103, "class", "form-label");
        builder.AddContent(104, L.T("transactions.tax_invoice_info"));
        builder.CloseElement();

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "row");

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "col-md-4");
        builder.OpenElement(109, "label");
        builder.AddAttribute(110, "class", "form-label small text-muted");
        builder.AddContent(111, L.T("transactions.tax_category"));
        builder.CloseElement();
        builder.OpenElement(112, "select");
        builder.AddAttribute(113, "class", "form-select");
        builder.AddAttribute(114, "value", BindConverter.FormatValue(NewTransaction.TaxRate));
        // Changing the rate stores it and recomputes the tax from AmountInput right away, so the
        // preview follows whichever of the two fields changed last.
        builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, (decimal value) =>
        {
            NewTransaction.TaxRate = value;
            RecalculateTaxAmount();
        }, NewTransaction.TaxRate));
        builder.SetUpdatesAttributeName("value");
        // Options come from TaxConfigService.GetConsumptionTaxRates, loaded once in
        // OnInitializedAsync; the select marks the option whose value matches the formatted
        // current rate.
        foreach (var rate in TaxRates)
        {
            builder.OpenElement(116, "option");
            builder.AddAttribute(117, "value", rate.Rate);
            builder.AddContent(118, rate.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "col-md-4");
        builder.OpenElement(121, "label");
        builder.AddAttribute(122, "class", "form-label small text-muted");
        builder.AddContent(123, L.T("transactions.tax_amount"));
        builder.CloseElement();
        // Display only: the shown value comes from RecalculateTaxAmount through TaxAmountDisplay,
        // and the readonly attribute stops typing.
        builder.OpenElement(124, "input");
        builder.AddAttribute(125, "type", "text");
        builder.AddAttribute(126, "class", "form-control");
        builder.AddAttribute(127, "value", TaxAmountDisplay);
        builder.AddAttribute(128, "readonly");
        builder.CloseElement();
        builder.OpenElement(129, "small");
        builder.AddAttribute(130, "class", "text-muted");
        builder.AddContent(131, L.T("transactions.auto_calculated"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "col-md-4");
        builder.OpenElement(134, "label");
        builder.AddAttribute(135, "class", "form-label small text-muted");
        builder.AddContent(136, L.T("transactions.qualified_invoice"));
        builder.CloseElement();
        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "form-check form-switch mt-2");
        builder.OpenElement(139, "input");
        builder.AddAttribute(140, "class", "form-check-input");
        builder.AddAttribute(141, "type", "checkbox");
        // Checkbox binding works on the checked attribute; the label next to it switches its text
        // from the same flag on the next render.
        builder.AddAttribute(142, "checked", BindConverter.FormatValue(NewTransaction.IsQualifiedInvoice));
        builder.AddAttribute(143, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => NewTransaction.IsQualifiedInvoice = value, NewTransaction.IsQualifiedInvoice));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(144, "label");
        builder.AddAttribute(145, "class", "form-check-label");
        builder.AddContent(146, NewTransaction.IsQualifiedInvoice ? L.T("transactions.qualified_yes") : L.T("transactions.qualified_no"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "row mt-2");
        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "col-md-6");
        builder.OpenElement(151, "label");
        builder.AddAttribute(152, "class", "form-label small text-muted");
        builder.AddContent(153, L.T("transactions.registration_number"));
        builder.CloseElement();
        builder.OpenElement(154, "input");
        builder.AddAttribute(155, "type", "text");
        builder.AddAttribute(156, "class", "form-control");
        builder.AddAttribute(157, "placeholder", "T1234567890123");
        builder.AddAttribute(158, "value", BindConverter.FormatValue(NewTransaction.InvoiceRegistrationNumber));
        // The registration number is stored exactly as typed; the placeholder only shows the
        // expected shape.
        builder.AddAttribute(159, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => NewTransaction.InvoiceRegistrationNumber = value, NewTransaction.InvoiceRegistrationNumber));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    // CSV入出力カード
    private void RenderCsvCard(RenderTreeBuilder builder)
    {
        // Two columns: import is wrapped in AuthorizeView so only CanWrite users get the file
        // picker, while export sits outside it and is offered to every user of the page.
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "row mb-3");
        builder.OpenElement(402, "div");
        builder.AddAttribute(403, "class", "col-md-12");
        builder.OpenElement(404, "div");
        builder.AddAttribute(405, "class", "card");
        builder.OpenElement(406, "div");
        builder.AddAttribute(407, "class", "card-header");
        builder.AddContent(408, L.T("transactions.csv_io"));
        builder.CloseElement();
        builder.OpenElement(409, "div");
        builder.AddAttribute(410, "class", "card-body");
        builder.OpenElement(411, "div");
        builder.AddAttribute(412, "class", "row");

        builder.OpenElement(413, "div");
        builder.AddAttribute(414, "class", "col-md-6");
        builder.OpenComponent<AuthorizeView>(415);
        builder.AddComponentParameter(416, "Policy", "CanWrite");
        // The authorized branch ignores the authentication state and returns RenderImportPanel as
        // its fragment.
        builder.AddComponentParameter(417, "Authorized", (RenderFragment<AuthenticationState>)(importContext => RenderImportPanel));
        builder.AddComponentParameter(418, "NotAuthorized", (RenderFragment<AuthenticationState>)(importContext => notice =>
        {
            notice.OpenElement(419, "h5");
            notice.AddAttribute(420, "class", "text-muted");
            notice.AddContent(421, L.T("transactions.import_title"));
            notice.CloseElement();
            notice.OpenElement(422, "div");
            notice.AddAttribute(423, "class", "alert alert-warning");
            notice.AddMarkupContent(424, "<i class=\"bi bi-lock-fill\"></i> ");
            notice.AddContent(425, L.T("transactions.import_write_required"));
            notice.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(426, "div");
        builder.AddAttribute(427, "class", "col-md-6 border-start");
        builder.OpenElement(428, "h5");
        builder.AddContent(429, L.T("transactions.export_title"));
        builder.CloseElement();
        builder.OpenElement(430, "p");
        builder.AddContent(431, L.T("transactions.export_desc"));
        builder.CloseElement();
        builder.OpenElement(432, "button");
        builder.AddAttribute(433, "class", "btn btn-outline-primary");
        // Export needs no write right; ExportCsv sends the rows currently listed as a file
        // download.
        builder.AddAttribute(434, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsv));
        builder.AddMarkupContent(435, "<i class=\"bi bi-download\"></i> ");
        builder.AddContent(436, L.T("transactions.export_csv"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // CSVインポート欄
    private void RenderImportPanel(RenderTreeBuilder builder)
    {
        // Builds the file picker, the progress notice, the template download button and a summary
        // of the last ImportResult. The summary stays visible until ImportCsv clears it at the
        // start of the next import.
        builder.OpenElement(0, "h5");
        builder.AddContent(1, L.T("transactions.import_title"));
        builder.CloseElement();
        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "text-muted small");
        builder.AddContent(4, L.T("transactions.import_format"));
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "input-group mb-2");
        builder.OpenComponent<InputFile>(7);
        // ImportCsv starts as soon as a file is chosen; accept=".csv" only filters what the
        // browser's file dialog offers.
        builder.AddComponentParameter(8, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportCsv));
        builder.AddComponentParameter(9, "class", "form-control");
        builder.AddComponentParameter(10, "accept", ".csv");
        builder.AddComponentReferenceCapture(11, reference => csvInputFile = (InputFile)reference);
        builder.CloseComponent();
        builder.CloseElement();

        if (IsImporting)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "alert alert-info py-1");
            builder.AddMarkupContent(14, "<i class=\"bi bi-hourglass-split me-1\"></i>");
            builder.AddContent(15, L.T("transactions.importing"));
            builder.CloseElement();
        }

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadCsvTemplate));
        builder.AddMarkupContent(19, "<i class=\"bi bi-file-earmark-spreadsheet\"></i> ");
        builder.AddContent(20, L.T("transactions.download_template"));
        builder.CloseElement();

        // Result branches: any success gives the green line, and with no successes, no failures
        // and no errors a warning says nothing valid was found. The failure count and the error
        // texts add their own lines independently, so a partial import shows both green and red.
        if (ImportResult != null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "mt-2");
            if (ImportResult.SuccessCount > 0)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "text-success");
                builder.AddMarkupContent(25, "<i class=\"bi bi-check-circle-fill me-1\"></i>");
                builder.AddContent(26, L.T("transactions.import_success", ImportResult.SuccessCount));
                // The history hint appears only when the import service reported a batch id along
                // with the successes.
                if (ImportResult.BatchId.HasValue)
                {
                    builder.OpenElement(27, "small");
                    builder.AddAttribute(28, "class", "text-muted ms-2");
                    builder.AddContent(29, L.T("transactions.import_history_hint"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (ImportResult.FailedCount == 0 && !ImportResult.Errors.Any())
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "text-warning");
                builder.AddMarkupContent(32, "<i class=\"bi bi-exclamation-triangle me-1\"></i>");
                builder.AddContent(33, L.T("transactions.import_no_valid"));
                builder.CloseElement();
            }
            if (ImportResult.FailedCount > 0)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "text-danger");
                builder.AddMarkupContent(36, "<i class=\"bi bi-exclamation-circle-fill me-1\"></i>");
                builder.AddContent(37, L.T("transactions.import_errors", ImportResult.FailedCount));
                builder.CloseElement();
            }
            if (ImportResult.Errors.Any())
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "text-danger small mt-1");
                // At most three error texts are listed and the rest are counted; e.g. five errors
                // show three lines plus a note for the remaining 2.
                foreach (var error in ImportResult.Errors.Take(3))
                {
                    builder.OpenElement(40, "div");
                    builder.AddContent(41, error);
                    builder.CloseElement();
                }
                if (ImportResult.Errors.Count > 3)
                {
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "text-muted");
                    builder.AddContent(44, L.T("transactions.import_more_errors", ImportResult.Errors.Count - 3));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    // 取引一覧カード
    private void RenderTransactionList(RenderTreeBuilder builder)
    {
        // Renders TransactionsList as a table; the header link leads to transaction-search for
        // rows beyond the 100 loaded here.
        builder.OpenElement(600, "div");
        builder.AddAttribute(601, "class", "row");
        builder.OpenElement(602, "div");
        builder.AddAttribute(603, "class", "col-md-12");
        builder.OpenElement(604, "div");
        builder.AddAttribute(605, "class", "card");

        builder.OpenElement(606, "div");
        builder.AddAttribute(607, "class", "card-header d-flex justify-content-between align-items-center");
        builder.OpenElement(608, "span");
        builder.AddContent(609, L.T("transactions.list_title"));
        builder.AddContent(610, " ");
        builder.OpenElement(611, "small");
        builder.AddAttribute(612, "class", "text-muted");
        builder.AddContent(613, L.T("transactions.list_recent"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(614, "a");
        builder.AddAttribute(615, "href", "transaction-search");
        builder.AddAttribute(616, "class", "btn btn-sm btn-outline-primary");
        builder.AddMarkupContent(617, "<i class=\"bi bi-list-check\"></i> ");
        builder.AddContent(618, L.T("transactions.view_all"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(619, "div");
        builder.AddAttribute(620, "class", "card-body");
        builder.OpenElement(621, "table");
        builder.AddAttribute(622, "class", "table table-striped");
        builder.OpenElement(623, "thead");
        builder.OpenElement(624, "tr");
        // Header keys are in the same order as the cells written for each row below.
        foreach (var headerKey in new[] { "transactions.date", "transactions.description", "transactions.amount", "transactions.debit", "transactions.credit", "transactions.actions" })
        {
            builder.OpenElement(625, "th");
            builder.AddContent(626, L.T(headerKey));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(627, "tbody");
        foreach (var transaction in TransactionsList)
        {
            builder.OpenElement(628, "tr");
            builder.OpenElement(629, "td");
            // ToShortDateString and the "C" format follow the current culture, so the currency
            // symbol in this column comes from the culture, while TaxAmountDisplay always shows ¥.
            builder.AddContent(630, transaction.Date.ToShortDateString());
            builder.CloseElement();
            builder.OpenElement(631, "td");
            builder.AddContent(632, transaction.Description);
            builder.CloseElement();
            builder.OpenElement(633, "td");
            builder.AddContent(634, transaction.Amount.ToString("C"));
            builder.CloseElement();
            builder.OpenElement(635, "td");
            // Null-conditional access leaves the cell empty when an account navigation is null.
            builder.AddContent(636, transaction.DebitAccount?.Name);
            builder.CloseElement();
            builder.OpenElement(637, "td");
            builder.AddContent(638, transaction.CreditAccount?.Name);
            builder.CloseElement();

            builder.OpenElement(639, "td");
            builder.OpenComponent<AuthorizeView>(640);
            builder.AddComponentParameter(641, "Policy", "CanWrite");
            // The lambda captures the foreach variable, which C# creates fresh for each iteration,
            // so every row's button targets its own transaction.
            builder.AddComponentParameter(642, "ChildContent", (RenderFragment<AuthenticationState>)(authContext => edit =>
            {
                edit.OpenElement(643, "button");
                edit.AddAttribute(644, "class", "btn btn-primary btn-sm me-1");
                edit.AddAttribute(645, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTransaction(transaction)));
                edit.AddAttribute(646, "title", L.T("transactions.edit"));
                edit.AddMarkupContent(647, "<i class=\"bi bi-pencil-fill\"></i>");
                edit.CloseElement();
            }));
            builder.CloseComponent();
            builder.OpenElement(648, "button");
            builder.AddAttribute(649, "class", "btn btn-outline-secondary btn-sm me-1");
            // History is open to every user; only the edit and delete buttons around it are
            // wrapped in CanWrite checks.
            builder.AddAttribute(650, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowHistory(transaction)));
            builder.AddAttribute(651, "title", L.T("transactions.history"));
            builder.AddMarkupContent(652, "<i class=\"bi bi-clock-history\"></i>");
            builder.CloseElement();
            builder.OpenComponent<AuthorizeView>(653);
            builder.AddComponentParameter(654, "Policy", "CanWrite");
            builder.AddComponentParameter(655, "ChildContent", (RenderFragment<AuthenticationState>)(authContext => delete =>
            {
                delete.OpenElement(656, "button");
                delete.AddAttribute(657, "class", "btn btn-outline-danger btn-sm");
                delete.AddAttribute(658, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTransaction(transaction)));
                delete.AddAttribute(659, "title", L.T("transactions.delete"));
                delete.AddMarkupContent(660, "<i class=\"bi bi-trash\"></i>");
                delete.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // 各種モーダル
    private void RenderDialogs(RenderTreeBuilder builder)
    {
        // All five modals render on every pass, and the reference captures assign the fields that
        // the handlers use. Those fields stay null until the first render completes, so the open
        // calls in the handlers depend on running after it.
        builder.OpenComponent<ConfirmationModal>(800);
        builder.AddComponentReferenceCapture(801, reference => ConfirmModal = (ConfirmationModal)reference);
        builder.CloseComponent();

        builder.OpenComponent<AccountCreateModal>(802);
        // Create(this, RefreshAccounts) makes a parameterless callback, so after the modal saves
        // an account the account list is reloaded.
        builder.AddComponentParameter(803, "OnSave", EventCallback.Factory.Create(this, RefreshAccounts));
        builder.AddComponentReferenceCapture(804, reference => AccountCreateDialog = (AccountCreateModal)reference);
        builder.CloseComponent();

        builder.OpenComponent<TransactionEditModal>(805);
        // The modals receive the current AccountsList object. LoadData and RefreshAccounts replace
        // the list rather than changing it in place, so the next render passes the new object
        // down.
        builder.AddComponentParameter(806, "Accounts", AccountsList);
        builder.AddComponentParameter(807, "OnSave", EventCallback.Factory.Create<Transaction>(this, SaveTransaction));
        builder.AddComponentReferenceCapture(808, reference => EditDialog = (TransactionEditModal)reference);
        builder.CloseComponent();

        builder.OpenComponent<TransactionHistoryModal>(809);
        builder.AddComponentReferenceCapture(810, reference => HistoryDialog = (TransactionHistoryModal)reference);
        builder.CloseComponent();

        builder.OpenComponent<TransactionTemplateModal>(811);
        builder.AddComponentParameter(812, "Accounts", AccountsList);
        // ShowTaxFields mirrors IsTaxablePerson, and OnTemplatesChanged reloads Templates so the
        // picker in the entry card reflects edits made in the manager.
        builder.AddComponentParameter(813, "ShowTaxFields", IsTaxablePerson);
        builder.AddComponentParameter(814, "OnTemplatesChanged", EventCallback.Factory.Create(this, LoadTemplates));
        builder.AddComponentReferenceCapture(815, reference => TemplateDialog = (TransactionTemplateModal)reference);
        builder.CloseComponent();
    }

    /// <summary>
    /// TaxRates and the default rate are set before the first await, so the render Blazor performs
    /// while initialisation is suspended already has them. The taxable flag is read next, then the
    /// lists and templates load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Re-render when the language changes; both subscriptions made here are removed again in
        // Dispose.
        L.OnLanguageChanged += StateHasChanged;
        DataRefresh.OnRefreshRequested += OnDataRefreshRequested;
        TaxRates = TaxConfigService.GetConsumptionTaxRates();
        NewTransaction.TaxRate = TaxConfigService.GetDefaultConsumptionTaxRate();

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // The NameIdentifier claim is used as the key for Users.FindAsync. With no claim or no
        // matching user, IsTaxablePerson stays false and the tax fields stay hidden.
        var userId = authState.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (userId is not null)
        {
            using var scope = ScopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var user = await db.Users.FindAsync(userId);
            if (user is not null)
            {
                IsTaxablePerson = user.IsTaxablePerson;
            }
        }

        // LoadData's results appear on the render Blazor performs after OnInitializedAsync
        // completes; LoadTemplates also calls StateHasChanged itself.
        await LoadData();
        await LoadTemplates();
        
        // AmountInputの初期化
        AmountInput = null;
    }

    /// <summary>
    /// Handler for UiDataRefreshService, which may raise it outside the component's synchronisation
    /// context. InvokeAsync runs the reload on the renderer's context; the returned task is
    /// discarded, so exceptions are caught inside and only logged with the given reason.
    /// </summary>
    private void OnDataRefreshRequested(string reason)
    {
        _ = InvokeAsync(async () =>
        {
            try
            {
                await LoadData();
                // The explicit StateHasChanged is needed because this reload is not started by an
                // EventCallback, which would otherwise trigger the re-render.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Transactions live refresh ({reason}): {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Loads the templates with both accounts, ordered by SortOrder and then Name, for the
    /// entry-card picker. Any failure is logged and leaves Templates unchanged, which on the first
    /// load is the empty list.
    /// </summary>
    private async Task LoadTemplates()
    {
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            // テーブルが存在しない場合は作成
            await EnsureTemplateTableExistsAsync(db);
            
            // AsNoTracking fits rows that are only read for display; the Include calls load both
            // account navigations in the same query.
            Templates = await db.TransactionTemplates
                .Include(t => t.DebitAccount)
                .Include(t => t.CreditAccount)
                .AsNoTracking()
                .OrderBy(t => t.SortOrder)
                .ThenBy(t => t.Name)
                .ToListAsync();
            
            // This method also runs from the template modal's callback, so it triggers its own
            // re-render.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Template Load Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs raw DDL whose IF NOT EXISTS clause makes it do nothing when the table already exists,
    /// so it can run on every template load. Errors are logged and not rethrown, and LoadTemplates
    /// goes on to its query either way.
    /// </summary>
    private async Task EnsureTemplateTableExistsAsync(ApplicationDbContext context)
    {
        try
        {
            // The defaults give a new row a rate of 0.10 stored as text, a qualified flag of 1 and
            // a sort order of 0; both account ids must reference rows in Accounts.
            var createTableSql = @"
                CREATE TABLE IF NOT EXISTS TransactionTemplates (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    Description TEXT,
                    DebitAccountId INTEGER NOT NULL,
                    CreditAccountId INTEGER NOT NULL,
                    TaxRate TEXT NOT NULL DEFAULT '0.10',
                    IsQualifiedInvoice INTEGER NOT NULL DEFAULT 1,
                    InvoiceRegistrationNumber TEXT,
                    SortOrder INTEGER NOT NULL DEFAULT 0,
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL,
                    FOREIGN KEY (DebitAccountId) REFERENCES Accounts(Id),
                    FOREIGN KEY (CreditAccountId) REFERENCES Accounts(Id)
                )";
            
            // The SQL string is sent as written, with no parameters.
            await context.Database.ExecuteSqlRawAsync(createTableSql);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"EnsureTemplateTableExists error: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the description and both accounts from the chosen template and leaves the typed
    /// amount alone. For taxable users the rate is set before RecalculateTaxAmount, so the preview
    /// uses the template's rate, e.g. an amount of 5400 with a 0.08 template gives 400.
    /// </summary>
    private void ApplyTemplate(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var templateId) && templateId > 0)
        {
            var template = Templates.FirstOrDefault(t => t.Id == templateId);
            if (template != null)
            {
                NewTransaction.Description = template.Description;
                NewTransaction.DebitAccountId = template.DebitAccountId;
                NewTransaction.CreditAccountId = template.CreditAccountId;
                
                // 消費税関連の設定（課税事業者のみ）
                if (IsTaxablePerson)
                {
                    NewTransaction.TaxRate = template.TaxRate;
                    RecalculateTaxAmount();
                    NewTransaction.IsQualifiedInvoice = template.IsQualifiedInvoice;
                    NewTransaction.InvoiceRegistrationNumber = template.InvoiceRegistrationNumber;
                }
                
                StateHasChanged();
            }
        }
    }

    private async Task OpenTemplateManager()
    {
        // TemplateDialog is assigned by the reference capture in RenderDialogs.
        await TemplateDialog.Open();
    }

    /// <summary>
    /// Treats the amount as tax-inclusive and takes out the tax part, rounded down: amount × rate /
    /// (1 + rate). For 11000 at 0.10 that is 1100 / 1.10 = 1000; for 1234 at 0.10 it is 123.4 /
    /// 1.10 ≈ 112.18, which floors to 112. A missing amount or a rate of zero or less gives 0.
    /// </summary>
    private void RecalculateTaxAmount()
    {
        if (AmountInput.HasValue && NewTransaction.TaxRate > 0)
        {
            NewTransaction.TaxAmount = Math.Floor(AmountInput.Value * NewTransaction.TaxRate / (1 + NewTransaction.TaxRate));
        }
        else
        {
            NewTransaction.TaxAmount = 0;
        }
    }

    private async Task ShowHistory(Transaction transaction)
    {
        // The modal receives the transaction id and its description.
        await HistoryDialog.Open(transaction.Id, transaction.Description);
    }
    
    // 新規勘定科目作成モーダルを開く
    private void OpenAccountCreateModal()
    {
        AccountCreateDialog.Open();
    }
    
    // 勘定科目一覧をリフレッシュ（モーダルから呼ばれる）
    private async Task RefreshAccounts()
    {
        // Reloads only the accounts, for example after AccountCreateModal saves one. Errors go to
        // LoadError and show in the top alert until LoadData next clears it.
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            AccountsList = await context.Accounts.AsNoTracking().ToListAsync();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            LoadError = $"Refresh Accounts Error: {ex.Message}";
        }
    }

    // 文字列からdecimal値を解析してAmountInputに設定
    private void ParseAmount(string? input)
    {
        // Blank or whitespace-only input clears the amount and resets the tax to 0.
        if (string.IsNullOrWhiteSpace(input))
        {
            AmountInput = null;
            RecalculateTaxAmount();
            return;
        }

        // カンマを除去して解析
        var cleaned = input.Replace(",", "").Trim();
        // With commas removed, "11,000" parses as 11000. Text that still fails to parse leaves
        // AmountInput and the tax as they were; parsing follows the current culture's number
        // rules.
        if (decimal.TryParse(cleaned, out var value))
        {
            AmountInput = value;
            RecalculateTaxAmount();
        }
    }

    /// <summary>
    /// Runs after EditForm validation passes. The checks come in order (amount present, debit and
    /// credit differ, both chosen), and the first failure sets ErrorMessage and stops. With neither
    /// account chosen both ids are 0, so the differ check reports first.
    /// </summary>
    private async Task HandleValidSubmit()
    {
        ErrorMessage = "";
        
        // 金額バリデーション
        if (!AmountInput.HasValue)
        {
            ErrorMessage = L.T("transactions.error_amount_required");
            return;
        }
        
        // AmountInputをNewTransaction.Amountに設定
        NewTransaction.Amount = AmountInput.Value;
        
        // 借方・貸方が同じでないかチェック
        if (NewTransaction.DebitAccountId == NewTransaction.CreditAccountId)
        {
            ErrorMessage = L.T("transactions.error_accounts_different");
            return;
        }

        // 借方・貸方が選択されているかチェック
        if (NewTransaction.DebitAccountId == 0 || NewTransaction.CreditAccountId == 0)
        {
            ErrorMessage = L.T("transactions.error_accounts_required");
            return;
        }

        // The invoice fields are hidden for a non-taxable user, so their hidden default is not sent.
        if (!IsTaxablePerson) NewTransaction.IsQualifiedInvoice = false;

        try
        {
            // CreateAsync returns a four-part tuple, and only the success flag and the error text
            // are used here; "UI" is passed as the origin label. A null error falls back to the
            // generic save message.
            var (success, error, _, _) = await TransactionCommands.CreateAsync(NewTransaction, "UI");
            if (!success)
            {
                ErrorMessage = error ?? L.T("transactions.error_save");
                return;
            }

            // 入力フォームのリセット
            NewTransaction = new Transaction { Date = DateTime.Today, IsQualifiedInvoice = true, TaxRate = TaxConfigService.GetDefaultConsumptionTaxRate() };
            // AmountInput is cleared separately because it is not part of the Transaction object
            // being replaced.
            AmountInput = null;

            // 一覧の再取得
            await LoadData();
        }
        catch (Exception ex)
        {
            // Exceptions from the command service are shown with their message instead of reaching
            // the renderer.
            ErrorMessage = L.T("transactions.error_save_detail", ex.Message);
        }
    }

    // 取引編集
    private void EditTransaction(Transaction transaction)
    {
        // The modal receives the list row itself, which LoadData read with AsNoTracking; the
        // modal's OnSave callback comes back to SaveTransaction.
        EditDialog.Open(transaction);
    }

    // 取引更新処理
    private async Task SaveTransaction(Transaction updatedTransaction)
    {
        try
        {
            // UpdateAsync returns three values, and only success and error are used. A failure
            // shows under the entry form, not inside the modal.
            var (success, error, _) = await TransactionCommands.UpdateAsync(updatedTransaction, "UI");
            if (!success)
            {
                ErrorMessage = error ?? L.T("transactions.error_save");
                return;
            }

            // 一覧の再取得
            await LoadData();
        }
        catch (Exception ex)
        {
            ErrorMessage = L.T("transactions.error_save_detail", ex.Message);
        }
    }

    // CSVインポート処理
    private async Task ImportCsv(InputFileChangeEventArgs e)
    {
        // Clears the old result and sets the busy flag; the explicit StateHasChanged paints the
        // progress notice before the first await begins reading the file.
        Console.WriteLine($"ImportCsv called: {e.File.Name}");
        ImportResult = null;
        IsImporting = true;
        StateHasChanged();

        try
        {
            const long maxSize = 5 * 1024 * 1024; // 5MB
            // OpenReadStream throws when the file is larger than the limit; the catch turns that
            // into a result holding one error.
            using var stream = e.File.OpenReadStream(maxSize);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // CopyToAsync leaves the position at the end, so it is rewound to let the import
            // service read the buffered copy from the start.
            ms.Position = 0;
            Console.WriteLine($"File loaded: {ms.Length} bytes");
            
            ImportResult = await CsvImportService.ImportTransactionsAsync(ms);
            Console.WriteLine($"Import complete: {ImportResult.SuccessCount} success, {ImportResult.FailedCount} failed");

            // インポート結果を一覧に反映
            await LoadData();
            
            // エラーがあれば報告
            if (ImportResult.FailedCount > 0 && ImportResult.Errors.Any())
            {
                // Only imports with failed rows push their messages to the shared error state;
                // otherwise the messages appear only in the import panel.
                CsvErrorState.ShowErrors(ImportResult.Errors);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Import error: {ex.ToString()}");
            // A fresh ImportResult carries the single file error so the panel shows it like any
            // other import error; no counts are set here.
            ImportResult = new AccountingSaaS.UI.Services.CsvImportService.ImportResult();
            ImportResult.Errors.Add(L.T("transactions.import_file_error", ex.Message));
            CsvErrorState.ShowErrors(ImportResult.Errors);
        }
        finally
        {
            // Runs on success and on failure, so the progress notice cannot stay on screen.
            IsImporting = false;
            StateHasChanged();
        }
    }

    // CSVエクスポート処理
    private async Task ExportCsv()
    {
        // Exports the rows already held in TransactionsList, at most 100, without a new query; the
        // file name uses local time down to the second.
        var bytes = CsvExportService.ExportTransactions(TransactionsList);
        var fileName = $"transactions_{DateTime.Now:yyyyMMddHHmmss}.csv";

        using var stream = new MemoryStream(bytes);
        // DotNetStreamReference lets the JS function downloadFileFromStream pull the bytes; both
        // usings dispose the streams after that call returns.
        using var streamRef = new DotNetStreamReference(stream);
        await JSRuntime.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef);
    }

    // CSVテンプレートダウンロード
    private async Task DownloadCsvTemplate()
    {
        // Builds a sample import file in memory: a header, four sample rows, a blank line, then
        // lines starting with # that describe each column.
        var sb = new StringBuilder();
        
        // ヘッダー行（日本語推奨、英語でも可）
        sb.AppendLine("日付,摘要,金額,借方勘定,貸方勘定,税率,税額,適格請求書,登録番号");
        
        // サンプルデータ
        sb.AppendLine("2024/01/15,事務用品購入,11000,消耗品費,現金,0.10,1000,対象,T1234567890123");
        // The first two sample tax amounts follow the same formula as RecalculateTaxAmount: 11000
        // at 0.10 gives 1000 and 5400 at 0.08 gives 400.
        sb.AppendLine("2024/01/20,食品仕入（軽減税率）,5400,仕入高,現金,0.08,400,対象,T9876543210987");
        // Empty tax-amount and registration cells show optional columns left blank.
        sb.AppendLine("2024/01/25,交通費,1000,旅費交通費,現金,0.10,,対象外,");
        sb.AppendLine("2024/01/30,家賃,100000,地代家賃,普通預金,0,,対象外,");
        
        // 注意事項（コメント行）
        sb.AppendLine("");
        sb.AppendLine("# === 必須項目 ===");
        sb.AppendLine("# 日付, 金額, 借方勘定, 貸方勘定 の4項目のみ必須です。");
        sb.AppendLine("# その他の項目（摘要, 税率, 税額, 適格請求書, 登録番号）は省略可能です。");
        sb.AppendLine("#");
        sb.AppendLine("# === 各カラムの入力形式について ===");
        sb.AppendLine("# 日付: YYYY/MM/DD または YYYY-MM-DD 形式【必須】");
        sb.AppendLine("# 摘要: 取引の説明（省略可）");
        sb.AppendLine("# 金額: 数値（カンマなし）【必須】");
        sb.AppendLine("# 借方勘定: 勘定科目名【必須】※存在しない場合は自動作成");
        sb.AppendLine("# 貸方勘定: 勘定科目名【必須】※存在しない場合は自動作成");
        sb.AppendLine("# 税率: 0.10（10%）、0.08（8%軽減）、0（非課税）（省略可→課税事業者は自動で10%）");
        sb.AppendLine("# 税額: 数値（省略可→税率から自動計算）");
        sb.AppendLine("# 適格請求書: 対象/対象外、true/false、1/0、yes/no（省略可→対象）");
        sb.AppendLine("# 登録番号: T + 13桁数字 例: T1234567890123（省略可）");
        sb.AppendLine("#");
        sb.AppendLine("# 英語ヘッダーも使用可能:");
        sb.AppendLine("# Date, Description, Amount, DebitAccount, CreditAccount, TaxRate, TaxAmount, IsQualifiedInvoice, InvoiceRegistrationNumber");
        
        var csvContent = sb.ToString();
        var fileName = "取引インポートテンプレート.csv";
        
        // UTF-8 BOM付きでエンコード（Excel対応）
        var preamble = Encoding.UTF8.GetPreamble();
        var content = Encoding.UTF8.GetBytes(csvContent);
        // GetBytes emits no byte order mark, so a buffer sized for the three-byte preamble plus
        // the text is filled in two copies, with the preamble first.
        var bytes = new byte[preamble.Length + content.Length];
        Array.Copy(preamble, bytes, preamble.Length);
        Array.Copy(content, 0, bytes, preamble.Length, content.Length);
        
        using var stream = new MemoryStream(bytes);
        using var streamRef = new DotNetStreamReference(stream);
        await JSRuntime.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef);
    }

    /// <summary>
    /// Clears LoadError, then reloads the accounts and the newest 100 transactions ordered by date
    /// and then id, both descending, so rows sharing a date show the higher id first. On failure
    /// both lists keep their previous contents. Callers handle re-rendering.
    /// </summary>
    private async Task LoadData()
    {
        LoadError = "";
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            // Load Lists
            AccountsList = await context.Accounts.AsNoTracking().ToListAsync();
            
            // Load Transactions with Includes
            TransactionsList = await context.Transactions
                .Include(t => t.DebitAccount)
                .Include(t => t.CreditAccount)
                .AsNoTracking()
                .OrderByDescending(t => t.Date)
                .ThenByDescending(t => t.Id)
                .Take(100)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            // The full exception text, stack trace included, goes to the top alert and to the
            // console.
            LoadError = ex.ToString();
            Console.WriteLine($"Transactions Load Error: {ex.ToString()}");
        }
    }
    /// <summary>
    /// Waits for the confirmation modal's answer, with a localized default standing in for a
    /// missing description. DeleteAsync runs only after confirmation; a failure shows under the
    /// entry form and a success reloads the list.
    /// </summary>
    private async Task DeleteTransaction(Transaction transaction)
    {
        var confirmed = await ConfirmModal.ShowDeleteAsync(
            L.T("transactions.delete_confirm_suffix"),
            transaction.Description ?? L.T("transactions.delete_confirm_default"));

        if (confirmed)
        {
            try
            {
                var (success, error) = await TransactionCommands.DeleteAsync(transaction.Id, "UI");
                if (!success)
                {
                    // "unknown" fills in when the service reports a failure without any text.
                    ErrorMessage = L.T("transactions.error_delete", error ?? "unknown");
                    return;
                }

                // リロード
                await LoadData();
            }
            catch (Exception ex)
            {
                ErrorMessage = L.T("transactions.error_delete", ex.Message);
            }
        }
    }

    /// <summary>
    /// Removes both handlers added in OnInitializedAsync; without this the localization and refresh
    /// services would keep calling StateHasChanged and LoadData on a component that has left the
    /// page.
    /// </summary>
    public void Dispose()
    {
        L.OnLanguageChanged -= StateHasChanged;
        DataRefresh.OnRefreshRequested -= OnDataRefreshRequested;
    }
}
