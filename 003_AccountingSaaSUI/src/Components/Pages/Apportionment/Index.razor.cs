/*
 * Blazor page for keeping business-use ratios per expense account and turning them into a year's
 * household-share adjustment entries. Rules and expense accounts are loaded on init and reloaded
 * after each save or delete. The left card edits NewRule through an EditForm and lists the saved
 * rules. The right card picks a year, asks ApportionmentService for preview adjustments, and posts
 * them. The fields PreviewAdjustments, IsCalculated and ErrorMessage decide which result block
 * renders, and posting only ever sends the list that the last Calculate produced.
 */
using System.Linq.Expressions;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace AccountingSaaS.UI.Components.Pages.Apportionment
{
    /// <summary>
    /// Only authenticated users can reach this page, which is routed at /apportionment.
    /// </summary>
    [Authorize]
    [Route("/apportionment")]
    public class Index : ComponentBase
    {
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        /// <summary>
        /// The context is used directly only to query expense accounts; rule reads and writes go
        /// through ApportionmentService.
        /// </summary>
        [Inject] private ApplicationDbContext DbContext { get; set; } = default!;
        [Inject] private LocalizationService L { get; set; } = default!;
        [Inject] private ApportionmentService ApportionmentService { get; set; } = default!;

        /// <summary>
        /// Holds the rules as last loaded. They are rendered in the list, matched by AccountId in
        /// SaveRule to decide between update and insert, and looked up in GetBusinessRatio for the
        /// preview table.
        /// </summary>
        private List<ApportionmentRule> Rules = new();
        /// <summary>
        /// Supplies the select options and the names shown in the preview rows; an adjustment whose
        /// credit account is not in this list shows "Unknown".
        /// </summary>
        private List<Account> ExpenseAccounts = new();

        // 新規ルール用
        private ApportionmentRule NewRule = new() { BusinessRatio = 50 };

        // プレビュー結果
        private List<Transaction>? PreviewAdjustments;
        /// <summary>
        /// Separates a calculation that returned no rows from no calculation at all, so the
        /// "nothing to transfer" alert appears only after a successful, empty calculation.
        /// </summary>
        private bool IsCalculated = false;
        /// <summary>
        /// Starts at the current year, the first of the six options the year select offers.
        /// </summary>
        private int SelectedYear { get; set; } = DateTime.Today.Year;
        /// <summary>
        /// When non-null, shows the red alert below both cards; Calculate clears it at the start of
        /// each run.
        /// </summary>
        private string? ErrorMessage;

        /// <summary>
        /// Hand-written render tree: every frame uses a fixed sequence number, so elements emitted
        /// inside loops reuse the same numbers on each iteration, and the diff matches frames by
        /// these numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The page title text comes from the localization service under the key
            // apportionment.title.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, L.T("apportionment.title"));
            }));
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "container-fluid");
            builder.AddMarkupContent(6, "<h1 class=\"mb-4\">家事按分</h1>");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "row");

            // 按分ルール設定
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-md-5");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "card mb-4");
            builder.AddMarkupContent(13, "<div class=\"card-header bg-primary text-white\"><h5 class=\"m-0\"><i class=\"bi bi-gear\"></i> 按分ルール設定</h5></div>");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "card-body");

            // OnValidSubmit runs SaveRule only after DataAnnotationsValidator accepts NewRule, so
            // an invalid form never reaches the service.
            builder.OpenComponent<EditForm>(16);
            builder.AddComponentParameter(17, "Model", NewRule);
            builder.AddComponentParameter(18, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveRule));
            // The EditContext parameter goes unused; every input writes straight into NewRule's
            // properties.
            builder.AddAttribute(19, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                form.OpenComponent<DataAnnotationsValidator>(20);
                form.CloseComponent();
                form.OpenComponent<ValidationSummary>(22);
                form.CloseComponent();

                form.OpenElement(24, "div");
                form.AddAttribute(25, "class", "mb-3");
                form.AddMarkupContent(26, "<label class=\"form-label\">勘定科目 (経費)</label>");
                form.OpenComponent<InputSelect<int>>(27);
                form.AddComponentParameter(28, "class", "form-select");
                // Value, ValueChanged and ValueExpression together are the expanded form of a
                // two-way binding; the expression tells validation which NewRule field the
                // messages belong to.
                form.AddComponentParameter(29, "Value", NewRule.AccountId);
                form.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { NewRule.AccountId = value; }));
                form.AddComponentParameter(31, "ValueExpression", (Expression<Func<int>>)(() => NewRule.AccountId));
                form.AddComponentParameter(32, "ChildContent", (RenderFragment)(options =>
                {
                    // Value 0 is the placeholder, and SaveRule returns without saving while
                    // AccountId is still 0.
                    options.AddMarkupContent(33, "<option value=\"0\">-- 選択してください --</option>");
                    foreach (var account in ExpenseAccounts)
                    {
                        options.OpenElement(34, "option");
                        options.AddAttribute(35, "value", account.Id);
                        options.AddContent(36, account.Name);
                        options.CloseElement();
                    }
                }));
                form.CloseComponent();
                form.CloseElement();

                form.OpenElement(38, "div");
                form.AddAttribute(39, "class", "mb-3");
                form.AddMarkupContent(40, "<label class=\"form-label\">事業割合 (%)</label>");
                form.OpenElement(41, "div");
                form.AddAttribute(42, "class", "input-group");
                form.OpenComponent<InputNumber<decimal>>(43);
                form.AddComponentParameter(44, "class", "form-control");
                // min and max pass through as HTML attributes on the input; this component does
                // not clamp BusinessRatio itself.
                form.AddComponentParameter(45, "min", "0");
                form.AddComponentParameter(46, "max", "100");
                form.AddComponentParameter(47, "Value", NewRule.BusinessRatio);
                form.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { NewRule.BusinessRatio = value; }));
                form.AddComponentParameter(49, "ValueExpression", (Expression<Func<decimal>>)(() => NewRule.BusinessRatio));
                form.CloseComponent();
                form.AddMarkupContent(51, "<span class=\"input-group-text\">%</span>");
                form.CloseElement();
                form.AddMarkupContent(53, "<div class=\"form-text\">事業で使用している割合を入力してください。残りが家事分として振替られます。</div>");
                form.CloseElement();

                form.OpenElement(55, "div");
                form.AddAttribute(56, "class", "mb-3");
                form.AddMarkupContent(57, "<label class=\"form-label\">備考</label>");
                form.OpenComponent<InputText>(58);
                form.AddComponentParameter(59, "class", "form-control");
                form.AddComponentParameter(60, "Value", NewRule.Description);
                form.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { NewRule.Description = value; }));
                form.AddComponentParameter(62, "ValueExpression", (Expression<Func<string>>)(() => NewRule.Description));
                form.CloseComponent();
                form.CloseElement();

                // Submitting this button makes the EditForm validate and then call SaveRule.
                form.AddMarkupContent(64, "<button type=\"submit\" class=\"btn btn-primary w-100\"><i class=\"bi bi-plus-circle\"></i> ルールを追加/保存\r\n                        </button>");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(65, "<hr>");
            builder.AddMarkupContent(66, "<h6>登録済みルール</h6>");
            builder.OpenElement(67, "ul");
            builder.AddAttribute(68, "class", "list-group");
            // One list item per loaded rule, each showing the account name, its business
            // percentage, the note and a delete button.
            foreach (var rule in Rules)
            {
                builder.OpenElement(69, "li");
                builder.AddAttribute(70, "class", "list-group-item d-flex justify-content-between align-items-center");
                builder.OpenElement(71, "div");
                builder.OpenElement(72, "strong");
                // A rule whose Account navigation is null renders an empty name rather than
                // throwing.
                builder.AddContent(73, rule.Account?.Name);
                builder.CloseElement();
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "badge bg-info text-dark ms-2");
                builder.AddMarkupContent(77, "事業 ");
                builder.AddContent(78, rule.BusinessRatio);
                builder.AddContent(79, "%");
                builder.CloseElement();
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "small text-muted");
                builder.AddContent(83, rule.Description);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(85, "button");
                builder.AddAttribute(86, "class", "btn btn-sm btn-outline-danger");
                // Each loop iteration has its own rule variable, so every button deletes the rule
                // it was rendered with.
                builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteRule(rule.Id)));
                builder.AddMarkupContent(88, "<i class=\"bi bi-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();
            }
            // The placeholder item is added only when no rules are loaded.
            if (!Rules.Any())
            {
                builder.AddMarkupContent(89, "<li class=\"list-group-item text-muted text-center\">ルールがありません</li>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // 決算整理仕訳の作成
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "col-md-7");
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "card mb-4");
            builder.AddMarkupContent(95, "<div class=\"card-header bg-success text-white\"><h5 class=\"m-0\"><i class=\"bi bi-calculator\"></i> 決算整理仕訳の作成</h5></div>");
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "card-body");

            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "d-flex align-items-center mb-3");
            builder.OpenElement(100, "select");
            builder.AddAttribute(101, "class", "form-select me-2");
            builder.AddAttribute(102, "style", "width: auto;");
            // Manual two-way binding: the current year is formatted into value, and CreateBinder
            // parses the changed string back into SelectedYear; changing the year does not
            // recalculate the preview.
            builder.AddAttribute(103, "value", BindConverter.FormatValue(SelectedYear));
            builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, value => { SelectedYear = value; }, SelectedYear));
            // Marks value as the attribute the onchange binder keeps updated, so the renderer does
            // not overwrite what the user just picked.
            builder.SetUpdatesAttributeName("value");
            // Counts down from the current year Y to Y-5, giving six options with the newest
            // first.
            for (var year = DateTime.Today.Year; year >= DateTime.Today.Year - 5; year--)
            {
                builder.OpenElement(105, "option");
                builder.AddAttribute(106, "value", year);
                builder.AddContent(107, year);
                builder.AddMarkupContent(108, " 年分");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "btn btn-success");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Calculate));
            builder.AddMarkupContent(113, "<i class=\"bi bi-arrow-clockwise\"></i> 計算・プレビュー");
            builder.CloseElement();
            builder.CloseElement();

            // The table and the post button exist only for a non-empty preview, so PostAdjustments
            // cannot be triggered without a calculated list.
            if (PreviewAdjustments != null && PreviewAdjustments.Any())
            {
                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "table-responsive");
                builder.OpenElement(116, "table");
                builder.AddAttribute(117, "class", "table table-striped table-hover");
                builder.AddMarkupContent(118, "<thead><tr><th>科目</th><th>事業割合</th><th>家事分 (振替額)</th><th>摘要</th></tr></thead>");
                builder.OpenElement(119, "tbody");
                foreach (var adjustment in PreviewAdjustments)
                {
                    builder.OpenElement(120, "tr");
                    builder.OpenElement(121, "td");
                    // Each adjustment's credit account is treated as the expense account, and both
                    // its name and its ratio are looked up by that id.
                    builder.AddContent(122, GetAccountName(adjustment.CreditAccountId));
                    builder.CloseElement();
                    builder.OpenElement(124, "td");
                    builder.AddContent(125, GetBusinessRatio(adjustment.CreditAccountId));
                    builder.AddContent(126, "%");
                    builder.CloseElement();
                    builder.OpenElement(128, "td");
                    builder.AddAttribute(129, "class", "text-danger fw-bold");
                    // The amount is shown with the "C" format, so the currency symbol and
                    // separators follow the current culture.
                    builder.AddContent(130, adjustment.Amount.ToString("C"));
                    builder.CloseElement();
                    builder.OpenElement(132, "td");
                    builder.AddContent(133, adjustment.Description);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                // The warning states that posting again for a year that already has such entries
                // can create duplicates; nothing in this component checks for that.
                builder.AddMarkupContent(134, "<div class=\"alert alert-warning\"><i class=\"bi bi-exclamation-triangle\"></i>\r\n                            「仕訳を登録」ボタンを押すと、上記の家事按分仕訳が登録されます。\r\n                            既に同年の家事按分仕訳が存在する場合、重複する可能性がありますのでご注意ください。\r\n                        </div>");
                builder.OpenElement(135, "button");
                builder.AddAttribute(136, "class", "btn btn-danger w-100");
                builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PostAdjustments));
                builder.AddMarkupContent(138, "<i class=\"bi bi-check-circle\"></i> 仕訳を登録する");
                builder.CloseElement();
            }
            else if (IsCalculated)
            {
                builder.AddMarkupContent(139, "<div class=\"alert alert-info\">\r\n                            振替が必要な経費はありませんでした。\r\n                        </div>");
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Only Calculate sets this message, from a failed service result.
            if (ErrorMessage != null)
            {
                builder.OpenElement(140, "div");
                builder.AddAttribute(141, "class", "alert alert-danger d-flex align-items-center mt-3");
                builder.AddAttribute(142, "role", "alert");
                builder.AddMarkupContent(143, "<i class=\"bi bi-exclamation-triangle-fill me-2\"></i>");
                builder.OpenElement(144, "div");
                builder.AddContent(145, ErrorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Until LoadData finishes, the render sees the empty initial lists: the "no rules" item
        /// and only the placeholder option.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadData();
        }

        private async Task LoadData()
        {
            // Rules come from the service, which decides what is returned, including whether the
            // Account navigation is filled.
            Rules = await ApportionmentService.GetRulesAsync();

            // Expense-type accounts except the one with exactly this name, ordered by Id, form the
            // choices for a rule.
            ExpenseAccounts = await DbContext.Accounts
                .Where(a => a.Type == AccountType.Expense && a.Name != "減価償却費")
                .OrderBy(a => a.Id)
                .ToListAsync();
        }

        /// <summary>
        /// Updates or inserts by account: with a rule for account 5 at 60 already loaded,
        /// submitting account 5 at 80 changes that loaded rule to 80, copies the note and saves it,
        /// instead of saving NewRule as a second rule.
        /// </summary>
        private async Task SaveRule()
        {
            if (NewRule.AccountId == 0) return;

            var existing = Rules.FirstOrDefault(r => r.AccountId == NewRule.AccountId);
            if (existing != null)
            {
                existing.BusinessRatio = NewRule.BusinessRatio;
                existing.Description = NewRule.Description;
                await ApportionmentService.SaveRuleAsync(existing);
            }
            else
            {
                await ApportionmentService.SaveRuleAsync(NewRule);
            }

            // データのリフレッシュ
            NewRule = new ApportionmentRule { BusinessRatio = 50 };
            // Reloading after the form reset makes the list show what the service now holds,
            // including any change it made while saving.
            await LoadData();
        }

        private async Task DeleteRule(int id)
        {
            // The list is reloaded only after the delete call has finished.
            await ApportionmentService.DeleteRuleAsync(id);
            await LoadData();
        }

        /// <summary>
        /// Calls the service for the selected year; the result's Success flag decides whether the
        /// preview or the error message is shown.
        /// </summary>
        private async Task Calculate()
        {
            ErrorMessage = null;
            var result = await ApportionmentService.CalculateAdjustmentsAsync(SelectedYear);

            if (!result.Success)
            {
                // A failure also drops the previous preview, so the post button cannot send rows
                // from an earlier run.
                ErrorMessage = result.ErrorMessage;
                PreviewAdjustments = null;
                IsCalculated = false;
            }
            else
            {
                // A successful result may hold an empty list, which shows the info alert instead
                // of the table.
                PreviewAdjustments = result.Adjustments;
                IsCalculated = true;
            }
        }

        private async Task PostAdjustments()
        {
            if (PreviewAdjustments != null)
            {
                // The list is kept in a local and the field cleared before the await; the
                // re-render during the await then hides the post button, so a second click cannot
                // send the same list again.
                var adjustments = PreviewAdjustments;
                PreviewAdjustments = null;
                IsCalculated = false;
                // If posting throws, the preview is already gone and no navigation happens; the
                // user must calculate again.
                await ApportionmentService.PostAdjustmentsAsync(adjustments);
                // After posting, the app moves to the transactions page within the same session
                // instead of reloading the browser.
                Navigation.NavigateTo("/transactions",forceLoad:false,replace:false);
            }
        }

        /// <summary>
        /// Falls back to "Unknown" when the id is not among the loaded expense accounts, for
        /// example the excluded one.
        /// </summary>
        private string GetAccountName(int accountId) =>
            ExpenseAccounts.FirstOrDefault(a => a.Id == accountId)?.Name ?? "Unknown";

        /// <summary>
        /// Shows 0 when no rule exists for the account, such as after the rule was deleted while a
        /// preview is still on screen.
        /// </summary>
        private decimal GetBusinessRatio(int accountId) =>
            Rules.FirstOrDefault(r => r.AccountId == accountId)?.BusinessRatio ?? 0;
    }
}
