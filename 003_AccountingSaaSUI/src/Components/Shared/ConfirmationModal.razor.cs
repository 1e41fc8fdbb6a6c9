using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AccountingSaaS.UI.Components.Shared;

/// <summary>
/// Yes/no dialog held by @ref. ShowAsync and ShowDeleteAsync open it and complete with true when
/// the confirm button is pressed, false on cancel or close.
/// </summary>
public class ConfirmationModal : ComponentBase
{
    [Inject] private LocalizationService L { get; set; } = default!;

    /// <summary>Colour of the confirm button and header icon.</summary>
    public enum ConfirmationType
    {
        Default,
        Danger
    }

    private bool IsVisible;
    private string Title = "";
    private string Message = "";
    private string? ItemName;
    private string ConfirmText = "";
    private string CancelText = "";
    private ConfirmationType Type;
    private TaskCompletionSource<bool>? pending;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible) return;

        var danger = Type == ConfirmationType.Danger;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal fade show d-block");
        builder.AddAttribute(2, "tabindex", "-1");
        // Above the other dialogs (z-index 9999), so a confirmation opened from one shows on top.
        builder.AddAttribute(3, "style", "background-color: rgba(0,0,0,0.5); z-index: 10050;");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-dialog-centered");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        // Header
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.OpenElement(10, "h5");
        builder.AddAttribute(11, "class", "modal-title");
        builder.AddMarkupContent(12, danger
            ? "<i class=\"bi bi-exclamation-triangle-fill text-danger me-2\"></i>"
            : "<i class=\"bi bi-question-circle text-primary me-2\"></i>");
        builder.AddContent(13, Title);
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "btn-close");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(false)));
        builder.CloseElement();
        builder.CloseElement();

        // Body: the item name (delete form) comes first, then the message; line breaks in the
        // message are kept.
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "modal-body");
        builder.AddAttribute(20, "style", "white-space: pre-line;");
        if (!string.IsNullOrEmpty(ItemName))
        {
            builder.OpenElement(21, "strong");
            builder.AddContent(22, ItemName);
            builder.CloseElement();
        }
        builder.AddContent(23, Message);
        builder.CloseElement();

        // Footer
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "modal-footer");
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "btn btn-secondary");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(false)));
        builder.AddContent(30, CancelText);
        builder.CloseElement();
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", danger ? "btn btn-danger" : "btn btn-primary");
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(true)));
        builder.AddContent(35, ConfirmText);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Opens the dialog and waits for the user's answer.</summary>
    public Task<bool> ShowAsync(string message, string title, string confirmText, string cancelText, ConfirmationType type)
    {
        return Open(message, null, title, confirmText, cancelText, type);
    }

    /// <summary>
    /// Delete form: message is the text that follows the item name (the "*.delete_confirm*"
    /// suffixes), shown under the localized delete title with a red delete button.
    /// </summary>
    public Task<bool> ShowDeleteAsync(string message, string itemName)
    {
        return Open(message, itemName, L.T("modal.delete_title"), L.T("modal.delete_button"), L.T("common.cancel"), ConfirmationType.Danger);
    }

    private Task<bool> Open(string message, string? itemName, string title, string confirmText, string cancelText, ConfirmationType type)
    {
        // A question still open when another is asked counts as cancelled.
        pending?.TrySetResult(false);
        pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        Message = message;
        ItemName = itemName;
        Title = title;
        ConfirmText = confirmText;
        CancelText = cancelText;
        Type = type;
        IsVisible = true;
        StateHasChanged();
        return pending.Task;
    }

    private void Close(bool confirmed)
    {
        IsVisible = false;
        var answer = pending;
        pending = null;
        answer?.TrySetResult(confirmed);
    }
}
