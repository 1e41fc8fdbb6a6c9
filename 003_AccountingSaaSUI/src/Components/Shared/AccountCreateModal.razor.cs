/*
 * Draws a dialog only while IsVisible is true. Open resets the form and shows it, and Close hides
 * it. Save trims the name and refuses an empty name or one already in use. It then writes the
 * account through an ApplicationDbContext from a fresh service scope, and on success hides the
 * dialog and invokes OnSave. The type list is built from every AccountType value, labelled in the
 * current language, with Expense selected first.
 */
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Helpers;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Components.Shared;

/// <summary>
/// Dialog that adds one account (name and type). OnSave fires after the account is stored, so the
/// caller can reload its account list.
/// </summary>
public class AccountCreateModal : ComponentBase
{
    /// <summary>
    /// Each save creates a new scope, so it gets a new context that is disposed when the save ends.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    [Inject] private LocalizationService L { get; set; } = default!;

    [Parameter] public EventCallback OnSave { get; set; }

    /// <summary>
    /// While false, BuildRenderTree emits nothing, so the dialog leaves no markup on the page.
    /// </summary>
    private bool IsVisible;
    private bool IsSaving;
    /// <summary>
    /// Bound on oninput, so it follows each keystroke.
    /// </summary>
    private string AccountName = "";
    /// <summary>
    /// Reset to Expense on every Open.
    /// </summary>
    private AccountType SelectedType = AccountType.Expense;
    private string ErrorMessage = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal fade show d-block");
        builder.AddAttribute(2, "tabindex", "-1");
        // The d-block class shows the dialog without Bootstrap's modal script. The inline style
        // draws the dimmed backdrop and raises the dialog above other content.
        builder.AddAttribute(3, "style", "background-color: rgba(0,0,0,0.5); z-index: 9999;");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-dialog-centered");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        // Header
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.OpenElement(10, "h5");
        builder.AddAttribute(11, "class", "modal-title");
        builder.AddMarkupContent(12, "<i class=\"bi bi-plus-circle me-2\"></i>");
        builder.AddContent(13, L.T("accounts.new"));
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "btn-close");
        // The close button and Cancel only hide the dialog. The typed values stay until the next
        // Open.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.CloseElement();

        // Body
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "modal-body");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mb-3");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "for", "new-account-name");
        builder.AddAttribute(24, "class", "form-label");
        builder.AddContent(25, L.T("accounts.name"));
        builder.CloseElement();
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "id", "new-account-name");
        builder.AddAttribute(28, "class", "form-control");
        builder.AddAttribute(29, "value", BindConverter.FormatValue(AccountName));
        builder.AddAttribute(30, "oninput", EventCallback.Factory.CreateBinder(this, value => AccountName = value, AccountName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "mb-3");
        builder.OpenElement(33, "label");
        builder.AddAttribute(34, "for", "new-account-type");
        builder.AddAttribute(35, "class", "form-label");
        builder.AddContent(36, L.T("common.type"));
        builder.CloseElement();
        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "id", "new-account-type");
        builder.AddAttribute(39, "class", "form-select");
        // The select's value is the enum name, which matches the option values.
        builder.AddAttribute(40, "value", BindConverter.FormatValue(SelectedType.ToString()));
        builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTypeChanged));
        // Sequences 42 to 44 repeat for each option. The diff accepts this inside a loop and
        // matches the options by position.
        foreach (var type in Enum.GetValues<AccountType>())
        {
            builder.OpenElement(42, "option");
            builder.AddAttribute(43, "value", type.ToString());
            builder.AddContent(44, type.ToLocalized(L.CurrentLanguage));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(ErrorMessage))
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "alert alert-danger mb-0");
            builder.AddContent(47, ErrorMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Footer
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "modal-footer");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", "btn btn-secondary");
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(54, L.T("common.cancel"));
        builder.CloseElement();
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "class", "btn btn-primary");
        // Disabled during a save, so a second click cannot start another save.
        builder.AddAttribute(58, "disabled", IsSaving);
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(60, L.T("common.save"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Shows the dialog with an empty form.</summary>
    public void Open()
    {
        AccountName = "";
        SelectedType = AccountType.Expense;
        ErrorMessage = "";
        IsVisible = true;
        // Open is called from outside the component's own event handlers, so it asks for the
        // render itself.
        StateHasChanged();
    }

    private void OnTypeChanged(ChangeEventArgs e)
    {
        // A value that does not parse keeps the previous type.
        if (Enum.TryParse<AccountType>(e.Value?.ToString(), out var type))
            SelectedType = type;
    }

    private void Close()
    {
        // Runs as an event handler, so Blazor re-renders after it without a StateHasChanged call.
        IsVisible = false;
    }

    private async Task Save()
    {
        ErrorMessage = "";
        var name = AccountName.Trim();
        // A name of only spaces, such as three blanks, is empty after Trim and is refused.
        if (name.Length == 0)
        {
            ErrorMessage = L.T("accounts.name_required");
            return;
        }

        IsSaving = true;
        try
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Names pick accounts everywhere (autocomplete, CSV import), so a second account with
            // the same name is refused.
            if (await context.Accounts.AnyAsync(a => a.Name == name))
            {
                // The return inside the try still runs the finally, so IsSaving is cleared.
                ErrorMessage = L.T("accounts.duplicate");
                return;
            }

            context.Accounts.Add(new Account { Name = name, Type = SelectedType });
            // A database error goes to the catch and keeps the dialog open with the message.
            await context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = L.T("common.error_detail", ex.Message);
            return;
        }
        finally
        {
            IsSaving = false;
        }

        // Reached only after a successful save. The dialog is hidden first, then OnSave lets the
        // caller reload its list.
        IsVisible = false;
        await OnSave.InvokeAsync();
    }
}
