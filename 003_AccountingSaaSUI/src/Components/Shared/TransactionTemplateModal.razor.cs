/*
 * Renders a Bootstrap modal for listing, creating, editing, deleting and reordering transaction
 * templates, building its markup by hand with RenderTreeBuilder. A parent opens it through Open,
 * which loads templates from the database. The dialog then switches between a list view and an
 * edit form through IsEditing. Every database operation opens its own service scope and DbContext,
 * reads or writes rows, and then reloads Templates ordered by stored SortOrder. Edits go into a
 * detached copy, EditingTemplate, which SaveTemplate validates and writes; save and delete notify
 * the parent through OnTemplatesChanged.
 */
using AccountingSaaS.UI.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Components.Shared;

public class TransactionTemplateModal : ComponentBase
{
    /// <summary>
    /// Adds the tax-rate, qualified-invoice and registration-number row to the form. When false,
    /// those fields are not rendered, but EditingTemplate still carries their values, so AddNew's
    /// defaults or an edited template's existing values are saved unchanged.
    /// </summary>
    [Parameter] public bool ShowTaxFields { get; set; }
    /// <summary>
    /// Supplies the options for both the debit and credit selects; each account's Id becomes the
    /// option value that the binder parses back into an int.
    /// </summary>
    [Parameter] public List<Account> Accounts { get; set; } = new();
    /// <summary>
    /// Raised after a successful save or delete, once Templates has been reloaded; reordering does
    /// not raise it.
    /// </summary>
    [Parameter] public EventCallback OnTemplatesChanged { get; set; }
    
    /// <summary>
    /// Each database method opens its own scope from this factory, so every operation gets a fresh
    /// ApplicationDbContext that is disposed when the method ends, rather than one context living
    /// as long as the component.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = null!;
    
    /// <summary>
    /// Drives the "show d-block" classes; the modal markup is rendered whether or not it is
    /// visible.
    /// </summary>
    private bool IsVisible;
    /// <summary>
    /// Selects between the list view and the edit form; SaveTemplate clears it only after a
    /// successful save, so a failed save keeps the form and its input.
    /// </summary>
    private bool IsEditing;
    /// <summary>
    /// An empty string hides the alert. Open and SaveTemplate reset it, while the other operations
    /// only overwrite it on failure.
    /// </summary>
    private string ErrorMessage = "";
    
    /// <summary>
    /// Detached snapshots from the last load, ordered by SortOrder then Name; row positions and the
    /// up/down buttons are computed from this list's order.
    /// </summary>
    private List<TransactionTemplate> Templates = new();
    /// <summary>
    /// The form binds to this object. It is a new or copied instance, never an element of
    /// Templates, so form changes do not appear in the list until they are saved and reloaded.
    /// </summary>
    private TransactionTemplate EditingTemplate = new();

    /// <summary>
    /// Sequence numbers are fixed constants tied to each source position, repeated inside loops, so
    /// Blazor's diff can match frames between renders; renumbering or reusing one for a different
    /// position would make the diff mismatch frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var events = EventCallback.Factory;

        builder.OpenElement(0, "div");
        // When hidden, only "modal fade" remains, and Bootstrap's CSS keeps the element out of
        // view.
        builder.AddAttribute(1, "class", "modal fade " + (IsVisible ? "show d-block" : ""));
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "style", "background-color: rgba(0,0,0,0.5);");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-lg");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddMarkupContent(10, "<h5 class=\"modal-title\"><i class=\"bi bi-bookmark-star me-2\"></i>取引テンプレート管理\n</h5>\n");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn-close");
        // Handlers created with this as the receiver make Blazor re-render the component after
        // they finish, which is why the private handlers never call StateHasChanged themselves.
        builder.AddAttribute(14, "onclick", events.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "modal-body");

        // The alert sits above both the list and the form, so validation and database errors share
        // one place.
        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "alert alert-danger");
            builder.AddContent(20, ErrorMessage);
            builder.CloseElement();
        }

        if (IsEditing)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "card mb-3");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "card-header");
            // Id 0 marks an unsaved template, the same test SaveTemplate uses to choose an insert
            // over an update.
            builder.AddContent(25, EditingTemplate.Id == 0 ? "新規テンプレート" : "テンプレート編集");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "card-body");

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "row mb-3");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "col-md-6");
            builder.AddMarkupContent(33, "<label class=\"form-label\">テンプレート名<span class=\"text-danger\">*</span></label>\n");
            builder.OpenElement(34, "input");
            builder.AddAttribute(35, "type", "text");
            builder.AddAttribute(36, "class", "form-control");
            builder.AddAttribute(37, "placeholder", "例: 家賃支払い");
            builder.AddAttribute(38, "value", BindConverter.FormatValue(EditingTemplate.Name));
            // CreateBinder converts the input's string on change into the field's type and writes
            // it into EditingTemplate; SetUpdatesAttributeName keeps the renderer's copy of the
            // value attribute in step with the DOM.
            builder.AddAttribute(39, "onchange", events.CreateBinder(this, (string value) => EditingTemplate.Name = value, EditingTemplate.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "col-md-6");
            builder.AddMarkupContent(43, "<label class=\"form-label\">摘要（デフォルト値）</label>\n");
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "type", "text");
            builder.AddAttribute(46, "class", "form-control");
            builder.AddAttribute(47, "placeholder", "例: ○○月度家賃");
            builder.AddAttribute(48, "value", BindConverter.FormatValue(EditingTemplate.Description));
            builder.AddAttribute(49, "onchange", events.CreateBinder(this, (string value) => EditingTemplate.Description = value, EditingTemplate.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n");

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "row mb-3");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-md-6");
            builder.AddMarkupContent(55, "<label class=\"form-label\">借方科目<span class=\"text-danger\">*</span></label>\n");
            builder.OpenElement(56, "select");
            builder.AddAttribute(57, "class", "form-select");
            builder.AddAttribute(58, "value", BindConverter.FormatValue(EditingTemplate.DebitAccountId));
            // The int binder parses the selected option value. The placeholder option yields 0,
            // which SaveTemplate rejects as no account chosen.
            builder.AddAttribute(59, "onchange", events.CreateBinder(this, (int value) => EditingTemplate.DebitAccountId = value, EditingTemplate.DebitAccountId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(60, "option");
            builder.AddAttribute(61, "value", "0");
            builder.AddMarkupContent(62, "選択してください");
            builder.CloseElement();
            // Each iteration reuses the same sequence numbers, as Blazor expects for loop bodies;
            // options carry no keys, so matching between renders is by position.
            foreach (var account in Accounts)
            {
                builder.OpenElement(63, "option");
                builder.AddAttribute(64, "value", account.Id);
                builder.AddContent(65, account.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(66, "\n");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "col-md-6");
            builder.AddMarkupContent(69, "<label class=\"form-label\">貸方科目<span class=\"text-danger\">*</span></label>\n");
            builder.OpenElement(70, "select");
            builder.AddAttribute(71, "class", "form-select");
            builder.AddAttribute(72, "value", BindConverter.FormatValue(EditingTemplate.CreditAccountId));
            // Same binding as the debit select. Choosing the same account in both is caught only
            // when saving.
            builder.AddAttribute(73, "onchange", events.CreateBinder(this, (int value) => EditingTemplate.CreditAccountId = value, EditingTemplate.CreditAccountId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(74, "option");
            builder.AddAttribute(75, "value", "0");
            builder.AddMarkupContent(76, "選択してください");
            builder.CloseElement();
            foreach (var account in Accounts)
            {
                builder.OpenElement(77, "option");
                builder.AddAttribute(78, "value", account.Id);
                builder.AddContent(79, account.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (ShowTaxFields)
            {
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "row mb-3");
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "col-md-4");
                builder.AddMarkupContent(84, "<label class=\"form-label\">税区分</label>\n");
                builder.OpenElement(85, "select");
                builder.AddAttribute(86, "class", "form-select");
                // The decimal binder parses the chosen option value, e.g. "0.08" becomes 0.08m.
                builder.AddAttribute(87, "value", BindConverter.FormatValue(EditingTemplate.TaxRate));
                builder.AddAttribute(88, "onchange", events.CreateBinder(this, (decimal value) => EditingTemplate.TaxRate = value, EditingTemplate.TaxRate));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(89, "option");
                builder.AddAttribute(90, "value", "0.10");
                builder.AddMarkupContent(91, "10%（標準税率）");
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n");
                builder.OpenElement(93, "option");
                builder.AddAttribute(94, "value", "0.08");
                builder.AddMarkupContent(95, "8%（軽減税率）");
                builder.CloseElement();
                builder.AddMarkupContent(96, "\n");
                builder.OpenElement(97, "option");
                builder.AddAttribute(98, "value", "0");
                builder.AddMarkupContent(99, "非課税・免税");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(100, "\n");

                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "col-md-4");
                builder.AddMarkupContent(103, "<label class=\"form-label\">適格請求書</label>\n");
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "form-check form-switch mt-2");
                builder.OpenElement(106, "input");
                builder.AddAttribute(107, "class", "form-check-input");
                builder.AddAttribute(108, "type", "checkbox");
                // The switch binds through the checked attribute, and the label beside it
                // re-renders from the same field after each change.
                builder.AddAttribute(109, "checked", BindConverter.FormatValue(EditingTemplate.IsQualifiedInvoice));
                builder.AddAttribute(110, "onchange", events.CreateBinder(this, (bool value) => EditingTemplate.IsQualifiedInvoice = value, EditingTemplate.IsQualifiedInvoice));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n");
                builder.OpenElement(112, "label");
                builder.AddAttribute(113, "class", "form-check-label");
                builder.AddContent(114, EditingTemplate.IsQualifiedInvoice ? "対象" : "対象外");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n");

                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "col-md-4");
                builder.AddMarkupContent(118, "<label class=\"form-label\">登録番号</label>\n");
                builder.OpenElement(119, "input");
                builder.AddAttribute(120, "type", "text");
                builder.AddAttribute(121, "class", "form-control");
                builder.AddAttribute(122, "placeholder", "T1234567890123");
                builder.AddAttribute(123, "value", BindConverter.FormatValue(EditingTemplate.InvoiceRegistrationNumber));
                builder.AddAttribute(124, "onchange", events.CreateBinder(this, (string value) => EditingTemplate.InvoiceRegistrationNumber = value, EditingTemplate.InvoiceRegistrationNumber));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "d-flex gap-2");
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "class", "btn btn-primary");
            // After SaveTemplate completes, the component re-renders, showing either the error or
            // the reloaded list.
            builder.AddAttribute(129, "onclick", events.Create<MouseEventArgs>(this, SaveTemplate));
            builder.AddMarkupContent(130, "<i class=\"bi bi-check-lg me-1\"></i>保存\n");
            builder.CloseElement();
            builder.AddMarkupContent(131, "\n");
            builder.OpenElement(132, "button");
            builder.AddAttribute(133, "class", "btn btn-outline-secondary");
            // CancelEdit discards the copy without touching the database or Templates.
            builder.AddAttribute(134, "onclick", events.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddMarkupContent(135, "\nキャンセル\n");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "d-flex justify-content-between align-items-center mb-3");
            builder.OpenElement(138, "span");
            builder.AddAttribute(139, "class", "text-muted");
            builder.AddMarkupContent(140, "登録済みテンプレート: ");
            builder.AddContent(141, Templates.Count);
            builder.AddMarkupContent(142, " 件");
            builder.CloseElement();
            builder.AddMarkupContent(143, "\n");
            builder.OpenElement(144, "button");
            builder.AddAttribute(145, "class", "btn btn-success btn-sm");
            builder.AddAttribute(146, "onclick", events.Create<MouseEventArgs>(this, AddNew));
            builder.AddMarkupContent(147, "<i class=\"bi bi-plus-lg me-1\"></i>新規追加\n");
            builder.CloseElement();
            builder.CloseElement();

            if (Templates.Count == 0)
            {
                builder.AddMarkupContent(148, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle me-2\"></i>\nテンプレートがまだ登録されていません。「新規追加」ボタンからテンプレートを作成してください。\n</div>");
            }
            else
            {
                builder.OpenElement(149, "table");
                builder.AddAttribute(150, "class", "table table-hover");
                builder.AddMarkupContent(151, "<thead><tr><th style=\"width: 30px;\"></th>\n<th>テンプレート名</th>\n<th>借方</th>\n<th>貸方</th>\n<th style=\"width: 120px;\">操作</th></tr></thead>\n");
                builder.OpenElement(152, "tbody");
                // An index loop supplies each row's position for the move buttons: the first row
                // gets no up button and the last no down button, so a one-row list shows neither.
                for (var index = 0; index < Templates.Count; index++)
                {
                    // Declared inside the loop body so each row's lambdas capture that row's
                    // template rather than one shared variable.
                    var template = Templates[index];

                    builder.OpenElement(153, "tr");
                    builder.OpenElement(154, "td");
                    builder.AddAttribute(155, "class", "text-muted");
                    builder.OpenElement(156, "div");
                    builder.AddAttribute(157, "class", "d-flex flex-column");
                    if (index > 0)
                    {
                        builder.OpenElement(158, "button");
                        builder.AddAttribute(159, "class", "btn btn-sm btn-link p-0");
                        builder.AddAttribute(160, "onclick", events.Create<MouseEventArgs>(this, () => MoveUp(template)));
                        builder.AddAttribute(161, "title", "上へ");
                        builder.AddMarkupContent(162, "<i class=\"bi bi-chevron-up\"></i>");
                        builder.CloseElement();
                    }
                    if (index < Templates.Count - 1)
                    {
                        builder.OpenElement(163, "button");
                        builder.AddAttribute(164, "class", "btn btn-sm btn-link p-0");
                        builder.AddAttribute(165, "onclick", events.Create<MouseEventArgs>(this, () => MoveDown(template)));
                        builder.AddAttribute(166, "title", "下へ");
                        builder.AddMarkupContent(167, "<i class=\"bi bi-chevron-down\"></i>");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(168, "\n");

                    builder.OpenElement(169, "td");
                    builder.OpenElement(170, "strong");
                    builder.AddContent(171, template.Name);
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(template.Description))
                    {
                        builder.AddMarkupContent(172, "<br>");
                        builder.OpenElement(173, "small");
                        builder.AddAttribute(174, "class", "text-muted");
                        builder.AddContent(175, template.Description);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(176, "\n");

                    builder.OpenElement(177, "td");
                    // Names come from the Include calls in LoadTemplates; the null-conditional
                    // renders an empty cell if the related account is absent.
                    builder.AddContent(178, template.DebitAccount?.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(179, "\n");
                    builder.OpenElement(180, "td");
                    builder.AddContent(181, template.CreditAccount?.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(182, "\n");

                    builder.OpenElement(183, "td");
                    builder.OpenElement(184, "button");
                    builder.AddAttribute(185, "class", "btn btn-outline-primary btn-sm me-1");
                    // Edit receives the list's snapshot and copies it, leaving the list entry
                    // itself unchanged.
                    builder.AddAttribute(186, "onclick", events.Create<MouseEventArgs>(this, () => Edit(template)));
                    builder.AddAttribute(187, "title", "編集");
                    builder.AddMarkupContent(188, "<i class=\"bi bi-pencil\"></i>");
                    builder.CloseElement();
                    builder.AddMarkupContent(189, "\n");
                    builder.OpenElement(190, "button");
                    builder.AddAttribute(191, "class", "btn btn-outline-danger btn-sm");
                    // Deletes on click, with no intermediate step.
                    builder.AddAttribute(192, "onclick", events.Create<MouseEventArgs>(this, () => Delete(template)));
                    builder.AddAttribute(193, "title", "削除");
                    builder.AddMarkupContent(194, "<i class=\"bi bi-trash\"></i>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(195, "\n");

        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "modal-footer");
        builder.OpenElement(198, "button");
        builder.AddAttribute(199, "type", "button");
        builder.AddAttribute(200, "class", "btn btn-secondary");
        // Does the same as the header's close button.
        builder.AddAttribute(201, "onclick", events.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(202, "閉じる");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Public entry point for the parent. It returns to the list view, clears errors and loads
    /// templates, then calls StateHasChanged itself because a call from outside gets no automatic
    /// re-render.
    /// </summary>
    public async Task Open()
    {
        IsVisible = true;
        IsEditing = false;
        ErrorMessage = "";
        await LoadTemplates();
        StateHasChanged();
    }

    /// <summary>
    /// Leaves ErrorMessage and EditingTemplate as they are; the next Open clears the message and
    /// shows the list, and the form contents remain until AddNew or Edit replaces them.
    /// </summary>
    public void Close()
    {
        IsVisible = false;
        IsEditing = false;
        StateHasChanged();
    }

    /// <summary>
    /// Ensures the table exists, then loads every template with both accounts, ordered by SortOrder
    /// with Name breaking ties. AsNoTracking returns detached objects, so later updates and deletes
    /// look rows up again by Id in a fresh context. On failure the message is set and Templates
    /// keeps its previous contents.
    /// </summary>
    private async Task LoadTemplates()
    {
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            // テーブルが存在しない場合は作成
            await EnsureTableExistsAsync(context);
            
            Templates = await context.TransactionTemplates
                .Include(t => t.DebitAccount)
                .Include(t => t.CreditAccount)
                .OrderBy(t => t.SortOrder)
                .ThenBy(t => t.Name)
                .AsNoTracking()
                .ToListAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"読み込みエラー: {ex.Message}";
        }
    }
    
    /// <summary>
    /// Runs on every load; IF NOT EXISTS makes repeated runs harmless. The DDL uses SQLite syntax
    /// and stores TaxRate and the timestamps as TEXT. Errors are only written to the console, so
    /// LoadTemplates continues, and a resulting query failure surfaces through its own catch.
    /// </summary>
    private async Task EnsureTableExistsAsync(ApplicationDbContext context)
    {
        try
        {
            var sql = @"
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
            await context.Database.ExecuteSqlRawAsync(sql);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"EnsureTableExists error: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds a fresh template with Id 0, a 10% rate and the qualified-invoice flag set. Both
    /// account ids stay 0, so the selects show the placeholder until the user chooses.
    /// </summary>
    private void AddNew()
    {
        EditingTemplate = new TransactionTemplate
        {
            TaxRate = 0.10m,
            IsQualifiedInvoice = true
        };
        IsEditing = true;
    }

    /// <summary>
    /// Copies the editable fields and SortOrder into a new object so the form can be cancelled
    /// without altering the list snapshot. The timestamps are not needed here because the update
    /// path writes to the stored row, not to this copy.
    /// </summary>
    private void Edit(TransactionTemplate template)
    {
        EditingTemplate = new TransactionTemplate
        {
            Id = template.Id,
            Name = template.Name,
            Description = template.Description,
            DebitAccountId = template.DebitAccountId,
            CreditAccountId = template.CreditAccountId,
            TaxRate = template.TaxRate,
            IsQualifiedInvoice = template.IsQualifiedInvoice,
            InvoiceRegistrationNumber = template.InvoiceRegistrationNumber,
            SortOrder = template.SortOrder
        };
        IsEditing = true;
    }

    private void CancelEdit()
    {
        IsEditing = false;
        EditingTemplate = new TransactionTemplate();
    }

    /// <summary>
    /// Validation runs first in a fixed order and stops at the first failure without touching the
    /// database; e.g. a name with debit 3 and credit 3 passes three checks and fails the equality
    /// one. Inserts add EditingTemplate itself; updates copy fields onto the row found by Id,
    /// leaving its stored SortOrder and CreatedAt. It then reloads, notifies the parent and leaves
    /// edit mode, in that order; an exception skips the last step, so the form stays open.
    /// </summary>
    private async Task SaveTemplate()
    {
        // Clears any earlier error so a successful save leaves no stale alert.
        ErrorMessage = "";
        
        if (string.IsNullOrWhiteSpace(EditingTemplate.Name))
        {
            ErrorMessage = "テンプレート名を入力してください。";
            return;
        }
        if (EditingTemplate.DebitAccountId == 0)
        {
            ErrorMessage = "借方科目を選択してください。";
            return;
        }
        if (EditingTemplate.CreditAccountId == 0)
        {
            ErrorMessage = "貸方科目を選択してください。";
            return;
        }
        if (EditingTemplate.DebitAccountId == EditingTemplate.CreditAccountId)
        {
            ErrorMessage = "借方と貸方は異なる科目を選択してください。";
            return;
        }

        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            // An Id of 0 means the object came from AddNew; any other Id came from Edit.
            if (EditingTemplate.Id == 0)
            {
                EditingTemplate.CreatedAt = DateTime.Now;
                EditingTemplate.UpdatedAt = DateTime.Now;
                // Places the new template after the loaded ones. For example, if the highest
                // loaded SortOrder is 3 it gets SortOrder 4.
                EditingTemplate.SortOrder = Templates.Select(t => t.SortOrder).DefaultIfEmpty(-1).Max() + 1;
                context.TransactionTemplates.Add(EditingTemplate);
            }
            else
            {
                // If the row no longer exists, FindAsync returns null and nothing changes, yet the
                // save still reloads and closes the form.
                var existing = await context.TransactionTemplates.FindAsync(EditingTemplate.Id);
                if (existing != null)
                {
                    existing.Name = EditingTemplate.Name;
                    existing.Description = EditingTemplate.Description;
                    existing.DebitAccountId = EditingTemplate.DebitAccountId;
                    existing.CreditAccountId = EditingTemplate.CreditAccountId;
                    existing.TaxRate = EditingTemplate.TaxRate;
                    existing.IsQualifiedInvoice = EditingTemplate.IsQualifiedInvoice;
                    existing.InvoiceRegistrationNumber = EditingTemplate.InvoiceRegistrationNumber;
                    existing.UpdatedAt = DateTime.Now;
                }
            }
            
            await context.SaveChangesAsync();
            await LoadTemplates();
            // Raised after the reload, so Templates already matches the database when the parent's
            // handler runs.
            await OnTemplatesChanged.InvokeAsync();
            IsEditing = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"保存エラー: {ex.Message}";
        }
    }

    /// <summary>
    /// Looks the row up by Id in a fresh context because the list's instance is untracked. A row
    /// that is already gone is skipped silently, and the list is reloaded and the parent notified
    /// either way.
    /// </summary>
    private async Task Delete(TransactionTemplate template)
    {
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            var existing = await context.TransactionTemplates.FindAsync(template.Id);
            if (existing != null)
            {
                context.TransactionTemplates.Remove(existing);
                await context.SaveChangesAsync();
            }
            await LoadTemplates();
            await OnTemplatesChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"削除エラー: {ex.Message}";
        }
    }
    
    /// <summary>
    /// A result of 0 or below covers both the first row and a template not found in Templates
    /// (IndexOf returns -1); e.g. index 2 swaps SortOrder with the row at index 1.
    /// </summary>
    private async Task MoveUp(TransactionTemplate template)
    {
        var index = Templates.IndexOf(template);
        if (index <= 0) return;
        
        await SwapOrder(template, Templates[index - 1]);
    }
    
    /// <summary>
    /// In a three-row list, index 0 swaps with index 1, while the last row (index 2, equal to Count
    /// - 1) and -1 return without change.
    /// </summary>
    private async Task MoveDown(TransactionTemplate template)
    {
        var index = Templates.IndexOf(template);
        if (index < 0 || index >= Templates.Count - 1) return;
        
        await SwapOrder(template, Templates[index + 1]);
    }
    
    /// <summary>
    /// Exchanges the two stored SortOrder values in one SaveChanges, e.g. 1 and 2 become 2 and 1,
    /// then reloads so the list re-sorts. If either row is missing nothing is written, but the list
    /// is still reloaded. Unlike save and delete, it does not raise OnTemplatesChanged.
    /// </summary>
    private async Task SwapOrder(TransactionTemplate a, TransactionTemplate b)
    {
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            var templateA = await context.TransactionTemplates.FindAsync(a.Id);
            var templateB = await context.TransactionTemplates.FindAsync(b.Id);
            
            if (templateA != null && templateB != null)
            {
                var temp = templateA.SortOrder;
                templateA.SortOrder = templateB.SortOrder;
                templateB.SortOrder = temp;
                await context.SaveChangesAsync();
            }
            
            await LoadTemplates();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"並び替えエラー: {ex.Message}";
        }
    }
}
