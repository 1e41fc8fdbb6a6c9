/*
 * Renders an email input with a dropdown of up to five suggestions taken from the injected email
 * history, matched against the typed text without regard to case. Typing, focusing and pressing
 * ArrowDown refill the list through FilterEmails, and the dropdown opens only when that list has
 * entries. HighlightedIndex marks the entry that Enter will pick. Choosing an entry sets Value and
 * raises ValueChanged so a parent can bind to it. A delete button removes an address from both the
 * stored history and the visible list, and the markup and its styles are built by hand.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Controls;

public class EmailAutocomplete : ComponentBase
{
    [Inject] private EmailHistoryService EmailHistory { get; set; } = null!;
    
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Placeholder { get; set; } = "name@example.com";
    [Parameter] public string CssClass { get; set; } = "form-control";
    [Parameter] public string Style { get; set; } = "";

    private ElementReference inputElement;

    private bool IsOpen { get; set; } = false;
    /// <summary>
    /// -1 means nothing is highlighted, but OnInput and OpenDropdown both reset it to 0, so the
    /// first suggestion is ready for Enter as soon as the list opens.
    /// </summary>
    private int HighlightedIndex { get; set; } = -1;
    private List<string> FilteredEmails { get; set; } = new();

    private void OnInput(ChangeEventArgs e)
    {
        // Value is updated locally before the callback so that FilterEmails below works on the new
        // text, whether or not the parent re-renders.
        Value = e.Value?.ToString() ?? "";
        ValueChanged.InvokeAsync(Value);
        FilterEmails();
        // The dropdown opens only when at least one suggestion matches, so typing text that
        // matches nothing closes it.
        IsOpen = FilteredEmails.Any();
        HighlightedIndex = 0; // Auto-highlight the first suggestion so Enter works as a select
    }

    private void FilterEmails()
    {
        var history = EmailHistory.GetEmails();
        
        // Blank or whitespace-only input shows the first five history entries unfiltered.
        // Otherwise "EX" keeps every address containing "ex" in any case, and only the first five
        // of them are kept, in history order.
        if (string.IsNullOrWhiteSpace(Value))
        {
            FilteredEmails = history.Take(5).ToList();
        }
        else
        {
            FilteredEmails = history
                .Where(e => e.Contains(Value, StringComparison.OrdinalIgnoreCase))
                .Take(5)
                .ToList();
        }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "ArrowDown")
        {
            // ArrowDown on a closed list reopens and refills it rather than moving the highlight.
            if (!IsOpen)
            {
                OpenDropdown();
            }
            else if (FilteredEmails.Any())
            {
                // The index wraps at the end: with 3 entries, index 2 becomes (2 + 1) % 3 = 0.
                HighlightedIndex = (HighlightedIndex + 1) % FilteredEmails.Count;
            }
        }
        else if (e.Key == "ArrowUp")
        {
            if (IsOpen && FilteredEmails.Any())
            {
                // Adding Count before the modulo keeps the result non-negative: from index 0 with
                // 3 entries, (0 - 1 + 3) % 3 = 2.
                HighlightedIndex = (HighlightedIndex - 1 + FilteredEmails.Count) % FilteredEmails.Count;
            }
        }
        else if (e.Key == "Enter")
        {
            // The bounds check keeps a stale index from reading past the end of the list.
            if (IsOpen && FilteredEmails.Any() && HighlightedIndex < FilteredEmails.Count)
            {
                await SelectEmail(FilteredEmails[HighlightedIndex]);
            }
        }
        else if (e.Key == "Escape")
        {
            // Escape and Tab only hide the list; Value keeps whatever was typed.
            IsOpen = false;
        }
        else if (e.Key == "Tab")
        {
            IsOpen = false;
        }
    }

    /// <summary>
    /// Reached from Enter and from a mouse-down on a suggestion, and both paths end with the list
    /// closed.
    /// </summary>
    private async Task SelectEmail(string email)
    {
        Value = email;
        await ValueChanged.InvokeAsync(Value);
        IsOpen = false;
    }

    private void DeleteEmail(string email)
    {
        EmailHistory.RemoveEmail(email);
        FilteredEmails.Remove(email);
        
        // Keeps the highlight on the last remaining entry: if two entries remain and index 2 was
        // highlighted, it becomes 1. An emptied list gives 0, and the dropdown then stops
        // rendering because FilteredEmails is empty.
        if (HighlightedIndex >= FilteredEmails.Count)
        {
            HighlightedIndex = Math.Max(0, FilteredEmails.Count - 1);
        }
    }

    private void OpenDropdown()
    {
        FilterEmails();
        IsOpen = FilteredEmails.Any();
        HighlightedIndex = 0;
    }

    /// <summary>
    /// Wired to the input's blur event.
    /// </summary>
    private async Task CloseDropdownDelayed()
    {
        // Wait briefly so click events on the dropdown can fire before it closes
        await Task.Delay(200);
        IsOpen = false;
    }
    
    /// <summary>
    /// Public so that a parent holding a reference to the component can move focus. inputElement is
    /// set only after the first render has captured it.
    /// </summary>
    public async Task FocusAsync()
    {
        await inputElement.FocusAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "email-autocomplete-container");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "email");
        builder.AddAttribute(4, "class", CssClass);
        builder.AddAttribute(5, "style", Style);
        builder.AddAttribute(6, "autocomplete", "off");
        builder.AddAttribute(7, "value", Value);
        builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(10, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OpenDropdown));
        builder.AddAttribute(11, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CloseDropdownDelayed));
        builder.AddAttribute(12, "placeholder", Placeholder);
        builder.AddElementReferenceCapture(13, reference => inputElement = reference);
        builder.CloseElement();

        // The list is emitted only when it is both open and non-empty, so IsOpen alone never
        // produces an empty dropdown.
        if (IsOpen && FilteredEmails.Any())
        {
            builder.OpenElement(14, "ul");
            builder.AddAttribute(15, "class", "email-dropdown");

            // Each item reuses the same sequence numbers, and the items carry no key, so the
            // renderer matches them by position.
            for (int i = 0; i < FilteredEmails.Count; i++)
            {
                var email = FilteredEmails[i];

                builder.OpenElement(16, "li");
                builder.AddAttribute(17, "class", i == HighlightedIndex ? "active" : "");

                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "email-text");
                // Uses mousedown, which fires before the input's blur, so the selection runs while
                // the list is still present.
                builder.AddAttribute(20, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectEmail(email)));
                builder.AddMarkupContent(21, "<i class=\"bi bi-envelope me-2\"></i>");
                builder.AddContent(22, email);
                builder.CloseElement();

                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "class", "btn-delete-email");
                builder.AddAttribute(27, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteEmail(email)));
                // Stops this mousedown from propagating up the DOM beyond the delete button.
                builder.AddEventStopPropagationAttribute(28, "onmousedown", true);
                builder.AddAttribute(29, "title", "このメールアドレスを削除");
                builder.AddMarkupContent(30, "<i class=\"bi bi-x\"></i>");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The style block is emitted as a sibling after the container div.
        builder.AddMarkupContent(32, ComponentStyles);
    }

    private const string ComponentStyles = """
        <style>
            .email-autocomplete-container {
                position: relative;
                width: 100%;
            }

            .email-dropdown {
                position: absolute;
                top: 100%;
                left: 0;
                right: 0;
                z-index: 1050;
                background-color: var(--bs-body-bg, #fff);
                border: 1px solid var(--bs-border-color, #dee2e6);
                list-style: none;
                padding: 0;
                margin: 0;
                max-height: 200px;
                overflow-y: auto;
                box-shadow: 0 4px 12px rgba(0,0,0,0.15);
                border-radius: 0.5rem;
            }

            .email-dropdown li {
                padding: 10px 14px;
                cursor: pointer;
                color: var(--bs-body-color, #212529);
                border-bottom: 1px solid var(--bs-border-color, #dee2e6);
                display: flex;
                justify-content: space-between;
                align-items: center;
            }

            .email-dropdown li:last-child {
                border-bottom: none;
            }

            .email-dropdown li:hover, .email-dropdown li.active {
                background-color: #258cfb;
                color: white;
            }

            .email-text {
                flex: 1;
                overflow: hidden;
                text-overflow: ellipsis;
                white-space: nowrap;
            }

            .btn-delete-email {
                background: transparent;
                border: none;
                color: var(--bs-secondary, #6c757d);
                padding: 2px 6px;
                margin-left: 8px;
                cursor: pointer;
                font-size: 1.1rem;
                line-height: 1;
                opacity: 0.6;
                border-radius: 4px;
            }

            .btn-delete-email:hover {
                opacity: 1;
                background-color: rgba(220, 53, 69, 0.2);
                color: #dc3545;
            }

            .email-dropdown li.active .btn-delete-email {
                color: white;
            }

            .email-dropdown li.active .btn-delete-email:hover {
                background-color: rgba(255, 255, 255, 0.2);
                color: white;
            }
        </style>
        """;
}
