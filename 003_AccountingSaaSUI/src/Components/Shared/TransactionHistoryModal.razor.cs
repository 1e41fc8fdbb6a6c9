/*
 * Shows the edit history of one transaction as a timeline inside a modal dialog, building the
 * render tree by hand instead of from markup. A caller invokes Open with a transaction id, which
 * shows the dialog with a spinner, loads history entries through a service resolved from a new DI
 * scope, and then renders either the entries or an empty-state message. BuildRenderTree reads the
 * shared visibility, loading and item fields, and hands each entry to BuildHistoryItem. Close only
 * hides the dialog.
 */
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Components.Shared;

public class TransactionHistoryModal : ComponentBase
{
    /// <summary>
    /// Used instead of injecting the history service directly, so that the service and its
    /// dependencies live only for the duration of a single load in Open.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;

    private bool IsVisible;
    private bool IsLoading;
    private int CurrentTransactionId;
    private string TransactionDescription = "";
    /// <summary>
    /// Null while a load is running. Null or empty produces the "no history" message, and otherwise
    /// each element becomes one timeline entry.
    /// </summary>
    private List<AccountingSaaS.UI.Data.TransactionHistory>? HistoryItems;

    /// <summary>
    /// The last-child rule hides the connecting border under the final entry. The negative icon
    /// margin pulls the badge over the left border line.
    /// </summary>
    private const string TimelineStyles =
        "<style>\r\n" +
        "    .timeline-item {\r\n" +
        "        border-left: 2px solid #dee2e6;\r\n" +
        "        padding-left: 1rem;\r\n" +
        "        margin-left: 0.5rem;\r\n" +
        "    }\r\n" +
        "    .timeline-item:last-child {\r\n" +
        "        border-left-color: transparent;\r\n" +
        "    }\r\n" +
        "    .timeline-icon {\r\n" +
        "        margin-left: -1.5rem;\r\n" +
        "    }\r\n" +
        "</style>";

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match frames across renders.
    /// Numbers 31 to 71 are used inside BuildHistoryItem, which is why the body jumps from 30 to
    /// 72.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (IsVisible)
        {
            // The "show d-block" classes display the modal without Bootstrap's script, and the
            // semi-transparent inline background serves as the backdrop.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal fade show d-block");
            builder.AddAttribute(2, "tabindex", "-1");
            builder.AddAttribute(3, "style", "background-color: rgba(0,0,0,0.5); z-index: 9999;");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-dialog modal-dialog-centered modal-lg");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-content");

            // Header
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-header");
            builder.OpenElement(10, "h5");
            builder.AddAttribute(11, "class", "modal-title");
            builder.AddMarkupContent(12, "<i class=\"bi bi-clock-history me-2\"></i>編集履歴\r\n");
            // Open defaults the description to an empty string, in which case no parenthesised
            // subtitle is rendered.
            if (!string.IsNullOrEmpty(TransactionDescription))
            {
                builder.OpenElement(13, "small");
                builder.AddAttribute(14, "class", "text-muted ms-2");
                builder.AddContent(15, "(");
                // AddContent HTML-encodes the text, unlike the AddMarkupContent calls used for the
                // fixed strings.
                builder.AddContent(16, TransactionDescription);
                builder.AddContent(17, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n                    ");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "btn-close");
            // The EventCallback re-renders this component after Close returns, so setting the flag
            // alone is enough to remove the dialog.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(23, "\r\n                ");

            // Body
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "modal-body");
            builder.AddAttribute(26, "style", "max-height: 60vh; overflow-y: auto;");
            // Loading is checked first, and Open nulls HistoryItems while loading, so the previous
            // transaction's entries are never shown under a spinner.
            if (IsLoading)
            {
                builder.AddMarkupContent(27,
                    "<div class=\"text-center py-4\"><div class=\"spinner-border text-primary\" role=\"status\">" +
                    "<span class=\"visually-hidden\">読み込み中...</span></div></div>");
            }
            else if (HistoryItems == null || !HistoryItems.Any())
            {
                builder.AddMarkupContent(28,
                    "<div class=\"text-center text-muted py-4\"><i class=\"bi bi-inbox display-4 d-block mb-2\"></i>\r\n" +
                    "                            編集履歴はありません\r\n                        </div>");
            }
            else
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "timeline");
                // Entries appear in the order the service returned them. No sorting happens here.
                foreach (var item in HistoryItems)
                {
                    BuildHistoryItem(builder, item);
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(72, "\r\n                ");

            // Footer
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "modal-footer");
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "type", "button");
            builder.AddAttribute(77, "class", "btn btn-secondary");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddMarkupContent(79, "閉じる");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // This is emitted outside the visibility check, so the style block is present even while
        // the dialog is hidden.
        builder.AddMarkupContent(80, TimelineStyles);
    }

    /// <summary>
    /// Each entry consists of an icon badge, a bold change label with an optional field name, a
    /// timestamp, and then either an old-to-new value pair or a summary line.
    /// </summary>
    private void BuildHistoryItem(RenderTreeBuilder builder, AccountingSaaS.UI.Data.TransactionHistory item)
    {
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "timeline-item mb-3");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "d-flex align-items-start");

        // Icon
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "timeline-icon me-3");
        // These are exact string comparisons. Any value other than "Created" or "Deleted",
        // including "Updated" or an unrecognised value, gets the blue pencil badge.
        if (item.ChangeType == "Created")
        {
            builder.AddMarkupContent(37, "<span class=\"badge bg-success rounded-circle p-2\"><i class=\"bi bi-plus-lg\"></i></span>");
        }
        else if (item.ChangeType == "Deleted")
        {
            builder.AddMarkupContent(38, "<span class=\"badge bg-danger rounded-circle p-2\"><i class=\"bi bi-trash\"></i></span>");
        }
        else
        {
            builder.AddMarkupContent(39, "<span class=\"badge bg-primary rounded-circle p-2\"><i class=\"bi bi-pencil\"></i></span>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(40, "\r\n                                        ");

        // Content
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "timeline-content flex-grow-1");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "d-flex justify-content-between align-items-start");
        builder.OpenElement(45, "div");
        builder.OpenElement(46, "strong");
        builder.AddAttribute(47, "class", "text-dark");
        builder.AddContent(48, GetChangeTypeDisplay(item.ChangeType));
        builder.CloseElement();
        if (!string.IsNullOrEmpty(item.FieldDisplayName))
        {
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "text-muted ms-1");
            builder.AddContent(51, "- ");
            builder.AddContent(52, item.FieldDisplayName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n                                                ");
        builder.OpenElement(54, "small");
        builder.AddAttribute(55, "class", "text-muted");
        // The pattern gives a four-digit year, month and day separated by slashes, followed by a
        // 24-hour time without seconds.
        builder.AddContent(56, item.EditedAt.ToString("yyyy/MM/dd HH:mm"));
        builder.CloseElement();
        builder.CloseElement();

        // An "Updated" entry with an empty old value fails this test and also skips the summary
        // below, so it shows only its header line.
        if (item.ChangeType == "Updated" && !string.IsNullOrEmpty(item.OldDisplayValue))
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "mt-2 small");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "d-flex align-items-center gap-2");
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "badge bg-light text-dark border");
            builder.OpenElement(63, "del");
            builder.AddContent(64, item.OldDisplayValue);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(65, "\r\n                                                        <i class=\"bi bi-arrow-right text-muted\"></i>\r\n                                                        ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "badge bg-warning text-dark");
            // The new value is shown even when it is null or empty; only the old value gates this
            // block.
            builder.AddContent(68, item.NewDisplayValue);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Created, Deleted and any other non-"Updated" type get the formatted summary text instead
        // of a value comparison.
        if (item.ChangeType != "Updated")
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "mt-1 small text-muted");
            builder.AddContent(71, TransactionHistoryDisplay.FormatSummary(item));
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Resets all state before the await so the dialog reflects only the requested transaction. The
    /// first StateHasChanged shows the spinner before the query runs.
    /// </summary>
    public async Task Open(int transactionId, string description = "")
    {
        CurrentTransactionId = transactionId;
        TransactionDescription = description;
        IsVisible = true;
        IsLoading = true;
        HistoryItems = null;
        StateHasChanged();

        try
        {
            // The scope, and the service resolved from it, is disposed when the try block exits,
            // whether the load succeeds or throws.
            using var scope = ScopeFactory.CreateScope();
            var historyService = scope.ServiceProvider.GetRequiredService<TransactionHistoryService>();
            HistoryItems = await historyService.GetHistoryForTransactionAsync(transactionId);
        }
        catch (Exception)
        {
            // Any failure is shown to the user as the ordinary empty-history message rather than
            // as an error.
            HistoryItems = new List<AccountingSaaS.UI.Data.TransactionHistory>();
        }
        finally
        {
            // Runs on both the success and the failure path, so the spinner is always replaced and
            // a second render is requested.
            IsLoading = false;
            StateHasChanged();
        }
    }

    private void Close()
    {
        // The loaded items and description are kept, but the next call to Open clears them before
        // loading again.
        IsVisible = false;
    }

    /// <summary>
    /// The label text comes entirely from TransactionHistoryDisplay, the same helper that formats
    /// the summary lines.
    /// </summary>
    private string GetChangeTypeDisplay(string changeType) => TransactionHistoryDisplay.GetChangeTypeLabel(changeType);
}
