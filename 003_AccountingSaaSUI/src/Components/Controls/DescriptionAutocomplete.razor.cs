/*
 * Edits a free-text value bound through Value and ValueChanged, and offers up to ten entries from
 * Suggestions that contain the typed text, ignoring case. Typing and focus filter the list and
 * highlight the first entry, and the arrow keys move the highlight with wraparound. Enter or a
 * mousedown on an entry writes that entry back as the value. Each entry also has a delete button
 * that hands the string to the parent through OnSuggestionDeleted and drops it from the visible
 * list. The stylesheet places the list absolutely below the container, so no JavaScript measuring
 * is needed, and blur closes the list only after 200 ms.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AccountingSaaS.UI.Components.Controls;

public class DescriptionAutocomplete : ComponentBase
{
    [Parameter] public string Id { get; set; } = "";
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public List<string> Suggestions { get; set; } = new();
    [Parameter] public string Placeholder { get; set; } = "";
    [Parameter] public EventCallback<string> OnSuggestionDeleted { get; set; }
    [Parameter] public EventCallback OnEnter { get; set; }
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Rebuilt from Suggestions on every filter, and it is the only list that DeleteSuggestion
    /// edits locally.
    /// </summary>
    private List<string> FilteredSuggestions { get; set; } = new();
    private bool IsOpen { get; set; }
    private int HighlightedIndex { get; set; }
    private ElementReference inputElement;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "description-autocomplete-container");

        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "id", Id);
        builder.AddAttribute(4, "type", "text");
        builder.AddAttribute(5, "class", "form-control form-control-sm");
        builder.AddAttribute(6, "autocomplete", "off");
        builder.AddAttribute(7, "value", Value);
        builder.AddAttribute(8, "disabled", Disabled);
        builder.AddAttribute(9, "readonly", Disabled);
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(12, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OpenDropdown));
        builder.AddAttribute(13, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, CloseDropdownDelayed));
        builder.AddAttribute(14, "placeholder", Placeholder);
        builder.AddElementReferenceCapture(15, value => inputElement = value);
        builder.CloseElement();

        // An open dropdown with an empty result renders no list.
        if (IsOpen && FilteredSuggestions.Any())
        {
            builder.OpenElement(16, "ul");
            builder.AddAttribute(17, "class", "description-dropdown");
            for (var i = 0; i < FilteredSuggestions.Count; i++)
            {
                var suggestion = FilteredSuggestions[i];
                builder.OpenElement(18, "li");
                builder.AddAttribute(19, "class", i == HighlightedIndex ? "active" : "");

                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "suggestion-text");
                // The handler uses mousedown, not click, so the selection runs before the input's
                // blur starts the delayed close.
                builder.AddAttribute(22, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSuggestion(suggestion)));
                builder.AddContent(23, suggestion);
                builder.CloseElement();

                builder.AddMarkupContent(24, "\r\n                    ");

                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "class", "btn-delete-suggestion");
                builder.AddAttribute(28, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSuggestion(suggestion)));
                // Keeps the delete mousedown from bubbling up to the li and its ancestors.
                builder.AddEventStopPropagationAttribute(29, "onmousedown", true);
                builder.AddAttribute(30, "title", "この候補を削除");
                builder.AddMarkupContent(31, "<i class=\"bi bi-x\"></i>");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n\r\n\r\n");
        builder.AddMarkupContent(33, @"<style>
    .description-autocomplete-container {
        position: relative;
        width: 100%;
    }

    .description-dropdown {
        position: absolute;
        top: 100%;
        left: 0;
        right: 0;
        z-index: 1000;
        background-color: var(--bs-body-bg);
        border: 1px solid var(--bs-border-color);
        list-style: none;
        padding: 0;
        margin: 0;
        max-height: 200px;
        overflow-y: auto;
        box-shadow: 0 4px 6px rgba(0,0,0,0.3);
    }

    .description-dropdown li {
        padding: 6px 12px;
        cursor: pointer;
        color: var(--bs-body-color);
        border-bottom: 1px solid var(--bs-border-color);
        display: flex;
        justify-content: space-between;
        align-items: center;
    }

    .description-dropdown li:last-child {
        border-bottom: none;
    }

    .description-dropdown li:hover, .description-dropdown li.active {
        background-color: var(--bs-primary);
        color: var(--bs-white);
    }

    .suggestion-text {
        flex: 1;
        overflow: hidden;
        text-overflow: ellipsis;
        white-space: nowrap;
    }

    .btn-delete-suggestion {
        background: transparent;
        border: none;
        color: var(--bs-secondary);
        padding: 2px 6px;
        margin-left: 8px;
        cursor: pointer;
        font-size: 1rem;
        line-height: 1;
        opacity: 0.6;
        border-radius: 4px;
    }

    .btn-delete-suggestion:hover {
        opacity: 1;
        background-color: rgba(220, 53, 69, 0.2);
        color: var(--bs-danger);
    }

    .description-dropdown li.active .btn-delete-suggestion {
        color: var(--bs-white);
    }

    .description-dropdown li.active .btn-delete-suggestion:hover {
        background-color: rgba(255, 255, 255, 0.2);
        color: var(--bs-white);
    }
</style>");
    }
    
    /// <summary>
    /// Updates the local copy and notifies the parent, then opens the list directly with the first
    /// entry highlighted; the refilter uses the new Value.
    /// </summary>
    private void OnInput(ChangeEventArgs e)
    {
        Value = e.Value?.ToString() ?? "";
        ValueChanged.InvokeAsync(Value);
        FilterSuggestions();
        IsOpen = true;
        HighlightedIndex = 0;
    }
    
    /// <summary>
    /// Blank or whitespace input shows the first ten suggestions in their given order. Otherwise it
    /// keeps entries that contain Value as an ordinal, case-insensitive substring and takes the
    /// first ten matches. For example, Value "tax" over "Tax paid", "Rent" and "Sales tax" yields
    /// "Tax paid" and "Sales tax".
    /// </summary>
    private void FilterSuggestions()
    {
        if (string.IsNullOrWhiteSpace(Value))
        {
            FilteredSuggestions = Suggestions.Take(10).ToList();
        }
        else
        {
            FilteredSuggestions = Suggestions
                .Where(s => s.Contains(Value, StringComparison.OrdinalIgnoreCase))
                .Take(10)
                .ToList();
        }
    }
    
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "ArrowDown")
        {
            if (!IsOpen)
            {
                // Opens the list and highlights the first entry without moving; the next ArrowDown
                // then moves to index 1.
                OpenDropdown();
            }
            else if (FilteredSuggestions.Any())
            {
                // With four entries, index 3 wraps to (3 + 1) % 4 = 0, and ArrowUp from 0 gives (0
                // - 1 + 4) % 4 = 3.
                HighlightedIndex = (HighlightedIndex + 1) % FilteredSuggestions.Count;
            }
        }
        else if (e.Key == "ArrowUp")
        {
            if (IsOpen && FilteredSuggestions.Any())
            {
                HighlightedIndex = (HighlightedIndex - 1 + FilteredSuggestions.Count) % FilteredSuggestions.Count;
            }
        }
        else if (e.Key == "Enter")
        {
            // The bound check keeps a highlight past the end from indexing the list; when no entry
            // is picked, the list is closed before OnEnter is raised.
            if (IsOpen && FilteredSuggestions.Any() && HighlightedIndex < FilteredSuggestions.Count)
            {
                await SelectSuggestion(FilteredSuggestions[HighlightedIndex]);
            }
            else
            {
                IsOpen = false;
                await OnEnter.InvokeAsync();
            }
        }
        else if (e.Key == "Escape")
        {
            IsOpen = false;
        }
        else if (e.Key == "Tab")
        {
            IsOpen = false;
        }
    }
    
    /// <summary>
    /// Sets the value locally so the box updates before the parent re-renders, then notifies the
    /// parent and closes.
    /// </summary>
    private async Task SelectSuggestion(string suggestion)
    {
        Value = suggestion;
        await ValueChanged.InvokeAsync(Value);
        IsOpen = false;
    }
    
    /// <summary>
    /// The parent decides whether the string leaves Suggestions. Remove only takes the first equal
    /// entry out of the current filtered list, so a string the parent keeps comes back on the next
    /// filter. After removal the highlight is clamped: with three entries and index 2, a delete
    /// leaves two and moves the highlight to 1, and an emptied list gives Math.Max(0, -1) = 0.
    /// </summary>
    private async Task DeleteSuggestion(string suggestion)
    {
        await OnSuggestionDeleted.InvokeAsync(suggestion);
        FilteredSuggestions.Remove(suggestion);
        if (HighlightedIndex >= FilteredSuggestions.Count)
        {
            HighlightedIndex = Math.Max(0, FilteredSuggestions.Count - 1);
        }
    }
    
    /// <summary>
    /// Shared by focus and ArrowDown; a disabled box stays closed.
    /// </summary>
    private void OpenDropdown()
    {
        if (Disabled)
        {
            IsOpen = false;
            return;
        }
        
        FilterSuggestions();
        IsOpen = true;
        HighlightedIndex = 0;
    }
    
    private async Task CloseDropdownDelayed()
    {
        await Task.Delay(200); // Delay to allow click on dropdown item
        IsOpen = false;
    }

    /// <summary>
    /// Works only once the input has rendered and inputElement is captured; focusing also opens the
    /// list through onfocus.
    /// </summary>
    public async Task FocusAsync()
    {
        await inputElement.FocusAsync();
    }
}
