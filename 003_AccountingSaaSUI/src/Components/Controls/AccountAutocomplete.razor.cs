/*
 * Renders a text box that searches the Accounts list by name and lets the user pick one, reporting
 * the pick through SelectedAccountIdChanged so a parent can two-way bind SelectedAccountId.
 * Typing, focus and ArrowDown all lead into OpenDropdown. It refilters, highlights the first match
 * and places the list using the input's on-screen rectangle. List items commit through
 * SelectAccount on mousedown, and blur closes the list only after a 200 ms wait, so that mousedown
 * runs while the items are still rendered. SearchText holds the shown text and is resynced from
 * SelectedAccountId in OnParametersSet only while the list is closed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Controls;

public class AccountAutocomplete : ComponentBase
{
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private LocalizationService L { get; set; } = default!;

    [Parameter] public string Id { get; set; } = "";
    [Parameter] public List<Account> Accounts { get; set; } = new();
    [Parameter] public int? SelectedAccountId { get; set; }
    [Parameter] public EventCallback<int?> SelectedAccountIdChanged { get; set; }
    [Parameter] public EventCallback OnEnter { get; set; }
    [Parameter] public bool Disabled { get; set; }

    private string SearchText { get; set; } = "";
    private List<Account> FilteredAccounts { get; set; } = new();
    private bool IsOpen { get; set; }
    private int HighlightedIndex { get; set; }
    /// <summary>
    /// Captured during rendering, so it is usable only after the input has rendered once;
    /// OpenDropdown and FocusAsync both pass it on.
    /// </summary>
    private ElementReference inputElement;
    /// <summary>
    /// Holds either the measured top/left/width for the list or the absolute-position fallback used
    /// when measuring fails.
    /// </summary>
    private string DropdownStyle { get; set; } = "";

    /// <summary>
    /// Receives the JavaScript rectangle result; OpenDropdown reads only Bottom, Left and Width
    /// from it.
    /// </summary>
    public class BoundingClientRect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public double Left { get; set; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "autocomplete-container");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "id", Id);
        builder.AddAttribute(4, "type", "text");
        builder.AddAttribute(5, "class", "form-control form-control-sm");
        builder.AddAttribute(6, "autocomplete", "off");
        builder.AddAttribute(7, "value", SearchText);
        // Blazor leaves out a bool attribute when it is false, so an enabled box renders with
        // neither disabled nor readonly.
        builder.AddAttribute(8, "disabled", Disabled);
        builder.AddAttribute(9, "readonly", Disabled);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(12, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OpenDropdown));
        builder.AddAttribute(13, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CloseDropdownDelayed));
        builder.AddAttribute(14, "placeholder", L.T("accounts.search_placeholder"));
        builder.AddElementReferenceCapture(15, value => inputElement = value);
        builder.CloseElement();

        // An open dropdown with no matches renders nothing, so IsOpen can be true while no list is
        // visible.
        if (IsOpen && FilteredAccounts.Any())
        {
            builder.OpenElement(16, "ul");
            builder.AddAttribute(17, "class", "autocomplete-dropdown");
            builder.AddAttribute(18, "style", DropdownStyle);
            for (var i = 0; i < FilteredAccounts.Count; i++)
            {
                var account = FilteredAccounts[i];
                builder.OpenElement(19, "li");
                builder.AddAttribute(20, "class", i == HighlightedIndex ? "active" : "");
                // Mousedown fires before the input's blur, so the selection runs before the
                // delayed close. account is declared inside the loop, so each handler captures its
                // own row.
                builder.AddAttribute(21, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAccount(account)));
                builder.AddContent(22, account.Name);
                builder.AddMarkupContent(23, "\r\n                    ");
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "text-muted small ms-2");
                builder.AddContent(26, "(");
                builder.AddContent(27, GetJapaneseAccountType(account.Type));
                builder.AddContent(28, ")");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n\r\n\r\n\r\n");
        // Every instance emits this stylesheet; because the list is position: fixed, the inline
        // top and left from OpenDropdown are viewport coordinates.
        builder.AddMarkupContent(30, @"<style>
    .autocomplete-container {
        position: relative;
        width: 100%;
    }

    .autocomplete-dropdown {
        position: fixed; /* Changed to fixed */
        z-index: 9999;
        background-color: var(--bs-body-bg);
        border: 1px solid var(--bs-border-color);
        list-style: none;
        padding: 0;
        margin: 0;
        max-height: 200px;
        overflow-y: auto;
        box-shadow: 0 4px 6px rgba(0,0,0,0.3);
    }

    .autocomplete-dropdown li {
        padding: 8px 12px;
        cursor: pointer;
        color: var(--bs-body-color);
        border-bottom: 1px solid var(--bs-border-color);
    }

    .autocomplete-dropdown li:last-child {
        border-bottom: none;
    }

    .autocomplete-dropdown li:hover, .autocomplete-dropdown li.active {
        background-color: var(--bs-primary);
        color: var(--bs-white);
    }
</style>");
    }

    /// <summary>
    /// Keeps the box text in step with a value the parent changes: the matching account's name, or
    /// empty when the id is null. Both writes are skipped while the list is open so the user's
    /// typing is not replaced, and an id with no matching account leaves the text as it was.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Update displayed text if external value changes
        if (SelectedAccountId.HasValue)
        {
            var selected = Accounts.FirstOrDefault(a => a.Id == SelectedAccountId.Value);
            if (selected != null && !IsOpen)
            {
                SearchText = selected.Name;
            }
        }
        else if (!IsOpen)
        {
            SearchText = "";
        }
    }

    /// <summary>
    /// Refilters on each keystroke; OpenDropdown then filters again and remeasures the input, or
    /// closes the list when Disabled.
    /// </summary>
    private async Task OnInput(ChangeEventArgs e)
    {
        SearchText = e.Value?.ToString() ?? "";
        FilterAccounts();
        await OpenDropdown();
        HighlightedIndex = 0;
    }

    private void FilterAccounts()
    {
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            FilteredAccounts = Accounts.ToList();
        }
        else
        {
            FilteredAccounts = Accounts
                .Where(a => a.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }

    /// <summary>
    /// Example with three matches: ArrowDown from index 2 gives (2 + 1) % 3 = 0, and ArrowUp from 0
    /// gives (0 - 1 + 3) % 3 = 2, so the highlight wraps both ways. ArrowDown on a closed list only
    /// opens it.
    /// </summary>
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "ArrowDown")
        {
            if (!IsOpen)
            {
                await OpenDropdown();
            }
            else if (FilteredAccounts.Any())
            {
                HighlightedIndex = (HighlightedIndex + 1) % FilteredAccounts.Count;
            }
        }
        else if (e.Key == "ArrowUp")
        {
            if (IsOpen && FilteredAccounts.Any())
            {
                HighlightedIndex = (HighlightedIndex - 1 + FilteredAccounts.Count) % FilteredAccounts.Count;
            }
        }
        else if (e.Key == "Enter")
        {
            // Enter commits the highlighted match; with the list closed or empty it is handed to
            // the parent through OnEnter instead.
            if (IsOpen && FilteredAccounts.Any())
            {
                await SelectAccount(FilteredAccounts[HighlightedIndex]);
            }
            else
            {
                await OnEnter.InvokeAsync();
            }
        }
        else if (e.Key == "Escape")
        {
            // Escape and Tab close without selecting, so typed text stays in SearchText while
            // SelectedAccountId keeps its last value.
            IsOpen = false;
        }
        else if (e.Key == "Tab")
        {
           IsOpen = false; 
        }
    }

    /// <summary>
    /// Sets the local copy first so the box shows the new name at once, then notifies the parent,
    /// then closes.
    /// </summary>
    private async Task SelectAccount(Account account)
    {
        SelectedAccountId = account.Id;
        SearchText = account.Name;
        await SelectedAccountIdChanged.InvokeAsync(SelectedAccountId);
        IsOpen = false;
    }

    private async Task OpenDropdown()
    {
        if (Disabled)
        {
            IsOpen = false;
            return;
        }

        FilterAccounts();
        IsOpen = true;
        HighlightedIndex = 0;

        try 
        {
            // Calls a JavaScript function named getBoundingClientRect with the input. For example,
            // Bottom 120, Left 40 and Width 300 give "top: 120px; left: 40px; width: 300px;".
            var rect = await JSRuntime.InvokeAsync<BoundingClientRect>("getBoundingClientRect", inputElement);
            DropdownStyle = $"top: {rect.Bottom}px; left: {rect.Left}px; width: {rect.Width}px;";
        }
        catch (Exception ex) 
        {
            // On any failure the fallback style switches the list back to absolute positioning
            // directly under the container, spanning its width.
            Console.WriteLine("Error calculating dropdown position: " + ex.Message);
            DropdownStyle = "position: absolute; top: 100%; left: 0; right: 0;"; // Fallback
        }
    }

    private async Task CloseDropdownDelayed()
    {
        await Task.Delay(200);
        IsOpen = false;
    }

    /// <summary>
    /// Lets a parent that holds a component reference move focus into the box, which in turn opens
    /// the list through onfocus.
    /// </summary>
    public async Task FocusAsync()
    {
        await inputElement.FocusAsync();
    }

    private string GetJapaneseAccountType(AccountType type)
    {
        return AccountingSaaS.UI.Helpers.AccountTypeExtensions.ToJapanese(type);
    }
}
