/*
 * Shows a fixed-position toast listing the CSV import errors held by the shared
 * CsvErrorStateService. The component keeps no state of its own: it subscribes to the service's
 * OnStateChanged in OnInitialized to re-render whenever that event fires and unsubscribes in
 * Dispose. The toast element is always rendered; visibility only toggles a "show" class, and the
 * CSS fades it in or out and blocks clicks while hidden. The close button calls Dismiss on the
 * service, and the toast's CSS ships inline as a style block.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Shared;

public class CsvErrorToast : ComponentBase, IDisposable
{
    /// <summary>
    /// IsVisible and Errors on this shared service drive everything this component renders.
    /// </summary>
    [Inject] private CsvErrorStateService ErrorState { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Must stay paired with the unsubscribe in Dispose; if the service outlives the component,
        // it would keep this instance reachable and keep invoking its StateHasChanged after
        // removal.
        ErrorState.OnStateChanged += StateHasChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // For example, IsVisible true gives "csv-error-toast show"; false leaves "csv-error-toast
        // " and the base rule keeps it transparent and unclickable.
        builder.AddAttribute(1, "class", "csv-error-toast " + (ErrorState.IsVisible ? "show" : ""));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "toast-header");
        builder.AddMarkupContent(4, "<i class=\"bi bi-exclamation-triangle-fill text-danger me-2\"></i>\r\n        ");
        builder.AddMarkupContent(5, "<strong class=\"me-auto\">CSVインポートエラー</strong>\r\n        ");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "badge bg-danger");
        // Shows the count even when it is zero.
        builder.AddContent(8, ErrorState.Errors.Count);
        builder.AddMarkupContent(9, " 件");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        ");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn-close btn-close-white ms-2");
        // Passing this as the receiver makes the component re-render after Close runs.
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(15, "aria-label", "閉じる");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n    ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "toast-body");
        // With no errors the body div is rendered empty.
        if (ErrorState.Errors.Any())
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "error-list");
            // Sequence numbers 21 to 24 repeat for every item and no key is set, so the renderer
            // matches items by their position in the list.
            foreach (var error in ErrorState.Errors)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "error-item");
                builder.AddMarkupContent(23, "<i class=\"bi bi-x-circle text-danger me-1\"></i>\r\n                        ");
                // AddContent HTML-encodes the string, so each error message appears as text rather
                // than markup.
                builder.AddContent(24, error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n\r\n\r\n");
        // Emitted as raw markup, these rules are not scoped to the component; they apply to any
        // element on the page with the same class names, such as toast-header or toast-body.
        builder.AddMarkupContent(26,
            "<style>\r\n" +
            "    .csv-error-toast {\r\n" +
            "        position: fixed;\r\n" +
            "        bottom: 20px;\r\n" +
            "        right: 20px;\r\n" +
            "        width: 400px;\r\n" +
            "        max-width: 90vw;\r\n" +
            "        background-color: var(--bs-dark, #212529);\r\n" +
            "        color: var(--bs-light, #f8f9fa);\r\n" +
            "        border-radius: 0.5rem;\r\n" +
            "        box-shadow: 0 8px 24px rgba(0, 0, 0, 0.4);\r\n" +
            "        z-index: 1100;\r\n" +
            "        opacity: 0;\r\n" +
            "        transform: translateY(20px);\r\n" +
            "        pointer-events: none;\r\n" +
            "        transition: all 0.3s ease-in-out;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .csv-error-toast.show {\r\n" +
            "        opacity: 1;\r\n" +
            "        transform: translateY(0);\r\n" +
            "        pointer-events: auto;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .toast-header {\r\n" +
            "        display: flex;\r\n" +
            "        align-items: center;\r\n" +
            "        padding: 0.75rem 1rem;\r\n" +
            "        background-color: rgba(220, 53, 69, 0.15);\r\n" +
            "        border-bottom: 1px solid rgba(255, 255, 255, 0.1);\r\n" +
            "        border-radius: 0.5rem 0.5rem 0 0;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .toast-body {\r\n" +
            "        padding: 0.75rem 1rem;\r\n" +
            "        max-height: 300px;\r\n" +
            "        overflow-y: auto;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .error-list {\r\n" +
            "        display: flex;\r\n" +
            "        flex-direction: column;\r\n" +
            "        gap: 0.5rem;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .error-item {\r\n" +
            "        padding: 0.5rem 0.75rem;\r\n" +
            "        background-color: rgba(255, 255, 255, 0.05);\r\n" +
            "        border-radius: 0.25rem;\r\n" +
            "        font-size: 0.875rem;\r\n" +
            "        line-height: 1.4;\r\n" +
            "        border-left: 3px solid #dc3545;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .btn-close-white {\r\n" +
            "        filter: invert(1);\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    /* Scrollbar styling */\r\n" +
            "    .toast-body::-webkit-scrollbar {\r\n" +
            "        width: 6px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .toast-body::-webkit-scrollbar-track {\r\n" +
            "        background: rgba(255, 255, 255, 0.1);\r\n" +
            "        border-radius: 3px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .toast-body::-webkit-scrollbar-thumb {\r\n" +
            "        background: rgba(255, 255, 255, 0.3);\r\n" +
            "        border-radius: 3px;\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    .toast-body::-webkit-scrollbar-thumb:hover {\r\n" +
            "        background: rgba(255, 255, 255, 0.5);\r\n" +
            "    }\r\n" +
            "</style>");
    }

    /// <summary>
    /// Delegates to the service; any change on screen comes from the service's state, not from this
    /// component.
    /// </summary>
    private void Close()
    {
        ErrorState.Dismiss();
    }

    /// <summary>
    /// Removes the handler added in OnInitialized.
    /// </summary>
    public void Dispose()
    {
        ErrorState.OnStateChanged -= StateHasChanged;
    }
}
