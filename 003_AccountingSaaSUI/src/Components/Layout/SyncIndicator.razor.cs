/*
 * Shows a small fixed toast for cloud backup sync progress or errors, driven by the
 * OnSyncStatusChanged event of CloudBackupService. The handler subscribed in OnInitialized stores
 * the message and error flag, shows the toast and queues a re-render. Dispose removes the
 * subscription. Success messages hide themselves after five seconds, while errors stay until the
 * close button is used.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Layout;

public class SyncIndicator : ComponentBase, IDisposable
{
    private bool isVisible = false;
    private bool isError = false;
    private string message = "";

    [Inject] private CloudBackupService CloudService { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Nothing is rendered while the toast is hidden, including the style block, so these
        // styles exist only alongside a visible toast.
        if (isVisible)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "sync-toast shadow-lg");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "d-flex align-items-center");
            if (isError)
            {
                __builder.AddMarkupContent(4, "<i class=\"bi bi-exclamation-triangle-fill text-danger me-2\"></i>");
            }
            else
            {
                __builder.AddMarkupContent(5, "<div class=\"spinner-border spinner-border-sm text-primary me-2\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div>");
            }
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "me-3");
            __builder.AddContent(8, message);
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\r\n            ");
            __builder.OpenElement(10, "button");
            __builder.AddAttribute(11, "type", "button");
            __builder.AddAttribute(12, "class", "btn-close btn-close-sm");
            __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseToast));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // <style>
            __builder.OpenElement(14, "style");
            __builder.AddMarkupContent(15, "\r\n        .sync-toast {\r\n            position: fixed;\r\n            bottom: 20px;\r\n            right: 20px;\r\n            background-color: white; /* Light mode default, theme can override */\r\n            color: #333;\r\n            padding: 12px 20px;\r\n            border-radius: 8px;\r\n            z-index: 10000;\r\n            border-left: 4px solid ");
            // The left border colour is written into the style on each render: red for errors,
            // blue otherwise.
            __builder.AddContent(16, isError ? "#dc3545" : "#0d6efd");
            __builder.AddMarkupContent(17, ";\r\n            transition: opacity 0.3s ease-in-out;\r\n            max-width: 400px;\r\n        }\r\n\r\n        /* Dark Mode Support (if parent has data-bs-theme=\"dark\") */\r\n        [data-bs-theme=\"dark\"] .sync-toast {\r\n            background-color: #2b3035;\r\n            color: #f8f9fa;\r\n        }\r\n    ");
            __builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        CloudService.OnSyncStatusChanged += HandleStatusChange;
    }

    /// <summary>
    /// The event may be raised outside the component's rendering context, so the re-render is
    /// queued through InvokeAsync rather than by calling StateHasChanged directly.
    /// </summary>
    private void HandleStatusChange(string msg, bool error)
    {
        message = msg;
        isError = error;
        isVisible = true;
        
        InvokeAsync(StateHasChanged);

        if (!isError)
        {
            // Auto-close success after 5 seconds
            Task.Delay(5000).ContinueWith(_ => 
            {
                if (!isError && isVisible)
                {
                    isVisible = false;
                    InvokeAsync(StateHasChanged);
                }
            });
        }
    }

    /// <summary>
    /// Called from the button's click callback, which re-renders the component afterward, so no
    /// explicit StateHasChanged is needed.
    /// </summary>
    private void CloseToast()
    {
        isVisible = false;
    }

    /// <summary>
    /// Unsubscribing stops the service from calling into a disposed component.
    /// </summary>
    public void Dispose()
    {
        CloudService.OnSyncStatusChanged -= HandleStatusChange;
    }
}
