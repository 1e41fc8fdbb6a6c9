/*
 * Blazor page component that creates or edits one recurring transaction, building its markup by
 * hand with a RenderTreeBuilder. OnInitializedAsync loads the tax-rate choices, the default rate
 * and every account, and on the edit route replaces the shared model field with the stored row.
 * Each input writes straight into that model through its ValueChanged callback. EditForm runs
 * data-annotation validation and calls Save only when the form is valid; Save then inserts or
 * updates through the injected DbContext. Both Save and a successful Delete return the user to the
 * list page.
 */
using System.Linq.Expressions;
using AccountingSaaS.UI.Components.Controls;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace AccountingSaaS.UI.Components.Pages.RecurringTransactions;

/// <summary>
/// Both routes reach this component; only the edit route supplies Id, and IsNew is derived from
/// that.
/// </summary>
[Authorize(Policy = "CanWrite")]
[Route("/recurring-transactions/new")]
[Route("/recurring-transactions/edit/{Id:int}")]
public class Edit : ComponentBase
{
    /// <summary>
    /// Bound from the edit route's int segment; stays null on the new route.
    /// </summary>
    [Parameter] public int? Id { get; set; }

    [Inject] private AccountingSaaS.UI.Services.TaxConfigService TaxConfigService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private Data.ApplicationDbContext DbContext { get; set; } = default!;

    /// <summary>
    /// Starts as a blank record dated today; OnInitializedAsync overwrites TaxRate and may swap in
    /// the loaded entity, so the form must read this field at render time, not cache it.
    /// </summary>
    private Data.RecurringTransaction model = new() { NextDueDate = DateTime.Today };
    private List<Data.Account> AllAccounts = new();
    private List<Services.TaxRate> TaxRates = new();
    /// <summary>
    /// Depends only on the route, not on whether a matching row was found.
    /// </summary>
    private bool IsNew => !Id.HasValue;

    /// <summary>
    /// Sequence numbers are literal constants tied to each source position so the diff can match
    /// frames between renders; reusing or computing them would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, IsNew ? "新規作成" : "編集");
            title.AddContent(3, " - 定期取引");
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "container");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "card-header");
        builder.OpenElement(10, "h3");
        builder.AddAttribute(11, "class", "m-0");
        builder.AddContent(12, IsNew ? "新規作成" : "編集");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-body");
        builder.OpenComponent<EditForm>(15);
        // EditForm builds its EditContext from this reference, so the entity swapped in after
        // loading reaches the form on the next render.
        builder.AddAttribute(16, "Model", model);
        builder.AddAttribute(17, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, Save));
        // The EditContext argument is ignored; BuildForm is handed over as the fragment and gets
        // its own builder, which is why its sequence numbers restart at 0.
        builder.AddAttribute(18, "ChildContent", (RenderFragment<EditContext>)(context => BuildForm));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildForm(RenderTreeBuilder form)
    {
        form.OpenComponent<DataAnnotationsValidator>(0);
        form.CloseComponent();
        form.OpenComponent<ValidationSummary>(1);
        form.CloseComponent();

        form.OpenElement(2, "div");
        form.AddAttribute(3, "class", "mb-3");
        form.AddMarkupContent(4, "<label class=\"form-label\">摘要</label>");
        form.OpenComponent<InputText>(5);
        form.AddAttribute(6, "class", "form-control");
        // Value, ValueChanged and ValueExpression together are the hand-written form of a two-way
        // binding; ValueExpression tells validation which model field the input belongs to.
        form.AddAttribute(7, "Value", model.Description);
        form.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.Description = value));
        form.AddAttribute(9, "ValueExpression", (Expression<Func<string>>)(() => model.Description));
        form.CloseComponent();
        form.CloseElement();

        form.OpenElement(10, "div");
        form.AddAttribute(11, "class", "row mb-3");
        form.OpenElement(12, "div");
        form.AddAttribute(13, "class", "col-md-6");
        form.AddMarkupContent(14, "<label class=\"form-label\">借方科目</label>");
        // The selection comes back as a nullable account id through SelectedAccountIdChanged and
        // is stored on the model unchanged.
        form.OpenComponent<AccountAutocomplete>(15);
        form.AddAttribute(16, "Accounts", AllAccounts);
        form.AddAttribute(17, "SelectedAccountId", model.DebitAccountId);
        form.AddAttribute(18, "SelectedAccountIdChanged", EventCallback.Factory.Create<int?>(this, id => model.DebitAccountId = id));
        form.CloseComponent();
        form.CloseElement();
        form.OpenElement(19, "div");
        form.AddAttribute(20, "class", "col-md-6");
        form.AddMarkupContent(21, "<label class=\"form-label\">貸方科目</label>");
        form.OpenComponent<AccountAutocomplete>(22);
        form.AddAttribute(23, "Accounts", AllAccounts);
        form.AddAttribute(24, "SelectedAccountId", model.CreditAccountId);
        form.AddAttribute(25, "SelectedAccountIdChanged", EventCallback.Factory.Create<int?>(this, id => model.CreditAccountId = id));
        form.CloseComponent();
        form.CloseElement();
        form.CloseElement();

        form.OpenElement(26, "div");
        form.AddAttribute(27, "class", "row mb-3");
        form.OpenElement(28, "div");
        form.AddAttribute(29, "class", "col-md-6");
        form.AddMarkupContent(30, "<label class=\"form-label\">金額</label>");
        form.OpenComponent<InputNumber<decimal>>(31);
        form.AddAttribute(32, "class", "form-control");
        form.AddAttribute(33, "Value", model.Amount);
        form.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => model.Amount = value));
        form.AddAttribute(35, "ValueExpression", (Expression<Func<decimal>>)(() => model.Amount));
        form.CloseComponent();
        form.CloseElement();
        form.OpenElement(36, "div");
        form.AddAttribute(37, "class", "col-md-6");
        form.AddMarkupContent(38, "<label class=\"form-label\">税率</label>");
        // The selected value is parsed back to decimal, so option values must be the raw rates,
        // not the percentage labels.
        form.OpenComponent<InputSelect<decimal>>(39);
        form.AddAttribute(40, "class", "form-select");
        form.AddAttribute(41, "Value", model.TaxRate);
        form.AddAttribute(42, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => model.TaxRate = value));
        form.AddAttribute(43, "ValueExpression", (Expression<Func<decimal>>)(() => model.TaxRate));
        form.AddAttribute(44, "ChildContent", (RenderFragment)(options =>
        {
            // The same sequence numbers repeat for every rate, which is valid because each option
            // comes from one source position; a rate of 0.1 is shown as "10%".
            foreach (var rate in TaxRates)
            {
                options.OpenElement(45, "option");
                options.AddAttribute(46, "value", rate.Rate);
                options.AddContent(47, (rate.Rate * 100).ToString("0"));
                options.AddContent(48, "%");
                options.CloseElement();
            }
        }));
        form.CloseComponent();
        form.CloseElement();
        form.CloseElement();

        form.OpenElement(49, "div");
        form.AddAttribute(50, "class", "row mb-3");
        form.OpenElement(51, "div");
        form.AddAttribute(52, "class", "col-md-6");
        form.AddMarkupContent(53, "<label class=\"form-label\">周期</label>");
        form.OpenComponent<InputSelect<Data.RecurringFrequency>>(54);
        form.AddAttribute(55, "class", "form-select");
        form.AddAttribute(56, "Value", model.Frequency);
        form.AddAttribute(57, "ValueChanged", EventCallback.Factory.Create<Data.RecurringFrequency>(this, value => model.Frequency = value));
        form.AddAttribute(58, "ValueExpression", (Expression<Func<Data.RecurringFrequency>>)(() => model.Frequency));
        // Only Monthly and Yearly are offered as choices.
        form.AddAttribute(59, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenElement(60, "option");
            options.AddAttribute(61, "value", Data.RecurringFrequency.Monthly);
            options.AddContent(62, "毎月");
            options.CloseElement();
            options.OpenElement(63, "option");
            options.AddAttribute(64, "value", Data.RecurringFrequency.Yearly);
            options.AddContent(65, "毎年");
            options.CloseElement();
        }));
        form.CloseComponent();
        form.CloseElement();
        form.OpenElement(66, "div");
        form.AddAttribute(67, "class", "col-md-6");
        form.AddMarkupContent(68, "<label class=\"form-label\">次回予定日</label>");
        form.OpenComponent<InputDate<DateTime>>(69);
        form.AddAttribute(70, "class", "form-control");
        form.AddAttribute(71, "Value", model.NextDueDate);
        form.AddAttribute(72, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, value => model.NextDueDate = value));
        form.AddAttribute(73, "ValueExpression", (Expression<Func<DateTime>>)(() => model.NextDueDate));
        form.CloseComponent();
        form.CloseElement();
        form.CloseElement();

        form.OpenElement(74, "div");
        form.AddAttribute(75, "class", "mb-3 form-check form-switch");
        form.OpenComponent<InputCheckbox>(76);
        form.AddAttribute(77, "class", "form-check-input");
        // This id links the checkbox to the label added after it, so clicking the label toggles
        // the switch.
        form.AddAttribute(78, "id", "isActive");
        form.AddAttribute(79, "Value", model.IsActive);
        form.AddAttribute(80, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => model.IsActive = value));
        form.AddAttribute(81, "ValueExpression", (Expression<Func<bool>>)(() => model.IsActive));
        form.CloseComponent();
        form.AddMarkupContent(82, "<label class=\"form-check-label\" for=\"isActive\">有効</label>");
        form.CloseElement();

        form.OpenElement(83, "div");
        form.AddAttribute(84, "class", "d-flex justify-content-between");
        form.AddMarkupContent(85, "<a href=\"/recurring-transactions\" class=\"btn btn-secondary\">キャンセル</a>");
        form.OpenElement(86, "div");
        // The delete button is shown only on the edit route, where Id has a value.
        if (!IsNew)
        {
            form.OpenElement(87, "button");
            form.AddAttribute(88, "type", "button");
            form.AddAttribute(89, "class", "btn btn-danger me-2");
            // Type "button" keeps this click from submitting the form and running Save.
            form.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Delete));
            form.AddContent(91, "削除");
            form.CloseElement();
        }
        // Submitting runs validation first; Save is invoked only if it passes.
        form.AddMarkupContent(92, "<button type=\"submit\" class=\"btn btn-primary\">保存</button>");
        form.CloseElement();
        form.CloseElement();
    }

    /// <summary>
    /// The rate list and default rate load before the entity, so an existing record's own TaxRate
    /// replaces the default.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        TaxRates = TaxConfigService.GetConsumptionTaxRates();
        model.TaxRate = TaxConfigService.GetDefaultConsumptionTaxRate();

        // Loads the whole Accounts table with no filter; both autocomplete fields share this list.
        AllAccounts = await DbContext.Accounts.ToListAsync();

        if (Id.HasValue)
        {
            // FindAsync returns a tracked instance, so form edits change the tracked entity
            // itself.
            var entity = await DbContext.RecurringTransactions.FindAsync(Id.Value);
            // When no row matches, the blank default model stays in place.
            if (entity != null) model = entity;
        }
    }

    private async Task Save()
    {
        // Add marks the model for insertion; Update marks it and all of its properties as
        // modified.
        if (IsNew) DbContext.RecurringTransactions.Add(model);
        else DbContext.RecurringTransactions.Update(model);
        
        // If saving throws, the exception propagates and navigation is skipped, leaving the user
        // on the form.
        await DbContext.SaveChangesAsync();
        Navigation.NavigateTo("/recurring-transactions");
    }

    /// <summary>
    /// Looks the row up again by Id; because the model loaded earlier is already tracked, FindAsync
    /// can return that same instance.
    /// </summary>
    private async Task Delete()
    {
        if (Id.HasValue)
        {
            var entity = await DbContext.RecurringTransactions.FindAsync(Id.Value);
            // With no matching row nothing is removed and the page stays where it is.
            if (entity != null)
            {
                DbContext.RecurringTransactions.Remove(entity);
                await DbContext.SaveChangesAsync();
                Navigation.NavigateTo("/recurring-transactions");
            }
        }
    }
}
