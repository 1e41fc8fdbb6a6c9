/*
 * Renders the receipts page: an upload card, a table of loaded receipts showing type, name, size,
 * date and link status with per-row preview and delete buttons, and a full-screen preview overlay.
 * OnInitializedAsync subscribes to language-change and data-refresh events and loads the list
 * through ReceiptService. Uploads, deletes, the refresh button and refresh events then update the
 * shared allReceipts list and re-render. The preview fields are set by PreviewReceipt and
 * SavePreviewFileAsync, read by BuildRenderTree to choose the overlay body, and reset by
 * ClosePreview. Dispose detaches the handlers added at initialization.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using AccountingSaaS.UI.Components.Controls;
using AccountingSaaS.UI.Components.Shared;
using AccountingSaaS.UI.Models;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// Only users who pass authorization can reach the page at /receipts. IDisposable lets the
/// component unsubscribe from the injected services' events when it is removed.
/// </summary>
[Authorize]
[Route("/receipts")]
public class Receipts : ComponentBase, IDisposable
{
    /// <summary>
    /// The CSS classes in this raw string are used by the preview overlay built in BuildRenderTree.
    /// The string is emitted as markup at the end of every render.
    /// </summary>
    private const string PreviewStyles = """
        <style>
            .receipt-preview-overlay {
                position: fixed;
                top: 0;
                left: 0;
                right: 0;
                bottom: 0;
                background: rgba(0, 0, 0, 0.9);
                display: flex;
                align-items: center;
                justify-content: center;
                z-index: 9999;
            }

            .receipt-preview-content {
                position: relative;
                max-width: 90vw;
                max-height: 90vh;
                text-align: center;
            }

            .receipt-preview-content img {
                max-width: 100%;
                max-height: 80vh;
                object-fit: contain;
                border-radius: 8px;
            }

            .preview-filename {
                color: #ccc;
                font-size: 0.875rem;
            }
        </style>
        """;

    /// <summary>
    /// The list is replaced by LoadReceipts, grown at the front by HandleUploaded and shrunk by
    /// DeleteReceipt; the table and footer counts are rendered from it.
    /// </summary>
    private List<Receipt> allReceipts = new();
    /// <summary>
    /// Starts true so the first render shows the spinner before OnInitializedAsync finishes the
    /// initial load.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree after the first render. DeleteReceipt
    /// can only run from a rendered row button, so the capture has already happened by then.
    /// </summary>
    private ConfirmationModal confirmModal = null!;
    /// <summary>
    /// A non-null value means the overlay is open for this receipt.
    /// </summary>
    private Receipt? previewReceipt = null;
    /// <summary>
    /// Holds a base64 data URI built by PreviewReceipt, so the image shows without a separate URL.
    /// </summary>
    private string? previewImageSrc = null;
    /// <summary>
    /// Used for both failures and the saved-file path message written by SavePreviewFileAsync, so
    /// it is not only an error indicator.
    /// </summary>
    private string? previewError;
    private bool previewLoading;

    [Inject] private UiDataRefreshService DataRefresh { get; set; } = null!;
    [Inject] private LocalizationService L { get; set; } = null!;

    [Inject] private ReceiptService ReceiptService { get; set; } = null!;

    /// <summary>
    /// Every builder call takes a fixed sequence number that Blazor uses to diff renders. The
    /// numbers must stay constant literals, and each number repeats for every row inside the
    /// foreach loop.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L.T("receipts.title"));
            title.AddContent(3, " - Telvoto");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "container-fluid py-4");

        // Header row with title and refresh button
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "row");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "col-12");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex justify-content-between align-items-center mb-4");
        builder.OpenElement(13, "h4");
        builder.AddAttribute(14, "class", "mb-0");
        builder.AddMarkupContent(15, "<i class=\"bi bi-receipt me-2\"></i>");
        builder.AddContent(16, L.T("receipts.title"));
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn btn-outline-secondary btn-sm");
        // The header refresh always uses the spinner, unlike the silent reload triggered by
        // refresh events.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadReceipts(showSpinner: true)));
        builder.AddMarkupContent(21, "<i class=\"bi bi-arrow-clockwise me-1\"></i>");
        builder.AddContent(22, L.T("receipts.refresh"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "row");

        // Upload card
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "col-lg-4 mb-4");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card h-100");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "card-header");
        builder.OpenElement(32, "h6");
        builder.AddAttribute(33, "class", "mb-0");
        builder.AddMarkupContent(34, "<i class=\"bi bi-cloud-arrow-up me-2\"></i>");
        builder.AddContent(35, L.T("receipts.upload"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "card-body");
        builder.OpenComponent<ReceiptUploader>(39);
        // A finished upload goes to HandleUploaded, which shows it without a server round-trip.
        builder.AddComponentParameter(40, "OnUploaded", EventCallback.Factory.Create<Receipt>(this, HandleUploaded));
        builder.CloseComponent();
        builder.AddMarkupContent(41, "\n");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "mt-3 text-muted small");
        builder.AddMarkupContent(44, "<i class=\"bi bi-info-circle me-1\"></i>\n");
        builder.AddContent(45, L.T("receipts.drop_hint"));
        builder.AddMarkupContent(46, "<br>\n");
        builder.AddContent(47, L.T("receipts.formats"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n");

        // Receipt list card
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "col-lg-8 mb-4");
        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "card h-100 shadow-sm");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "card-header bg-body");
        builder.OpenElement(55, "h6");
        builder.AddAttribute(56, "class", "mb-0");
        builder.AddMarkupContent(57, "<i class=\"bi bi-list-ul me-2\"></i>");
        builder.AddContent(58, L.T("receipts.list_title"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "card-body p-0");
        builder.AddAttribute(62, "style", "min-height: 400px;");

        // The three states are checked in a fixed order: loading first, then empty, then the
        // table. As a result, an empty list shows the empty message only after loading has
        // finished.
        if (isLoading)
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "text-center py-4");
            builder.AddMarkupContent(65, "<div class=\"spinner-border\" role=\"status\"></div>\n");
            builder.OpenElement(66, "p");
            builder.AddAttribute(67, "class", "mt-2 text-muted");
            builder.AddContent(68, L.T("common.loading"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (allReceipts.Count == 0)
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "text-center py-4 text-muted");
            builder.AddMarkupContent(71, "<i class=\"bi bi-inbox fs-1 d-block mb-2\"></i>\n");
            builder.OpenElement(72, "p");
            builder.AddContent(73, L.T("receipts.empty"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "table-responsive");
            builder.OpenElement(76, "table");
            builder.AddAttribute(77, "class", "table table-hover mb-0");

            builder.OpenElement(78, "thead");
            builder.AddAttribute(79, "class", "table-secondary");
            builder.OpenElement(80, "tr");
            builder.OpenElement(81, "th");
            builder.AddAttribute(82, "style", "width: 60px;");
            builder.AddContent(83, L.T("receipts.col_type"));
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n");
            builder.OpenElement(85, "th");
            builder.AddContent(86, L.T("receipts.col_filename"));
            builder.CloseElement();
            builder.AddMarkupContent(87, "\n");
            builder.OpenElement(88, "th");
            builder.AddAttribute(89, "style", "width: 100px;");
            builder.AddContent(90, L.T("receipts.col_size"));
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n");
            builder.OpenElement(92, "th");
            builder.AddAttribute(93, "style", "width: 140px;");
            builder.AddAttribute(94, "class", "text-nowrap");
            builder.AddContent(95, L.T("receipts.col_date"));
            builder.CloseElement();
            builder.AddMarkupContent(96, "\n");
            builder.OpenElement(97, "th");
            builder.AddAttribute(98, "style", "width: 120px;");
            builder.AddContent(99, L.T("receipts.col_link"));
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n");
            builder.OpenElement(101, "th");
            builder.AddAttribute(102, "style", "width: 100px;");
            builder.AddContent(103, L.T("common.actions"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n");

            builder.OpenElement(105, "tbody");
            // Each row renders its own receipt in the order of allReceipts, so newly uploaded
            // receipts added at index 0 appear first.
            foreach (var receipt in allReceipts)
            {
                builder.OpenElement(106, "tr");

                builder.OpenElement(107, "td");
                // Shows the PDF badge when IsPdf is set and the localized image badge otherwise.
                // The same flag later decides whether the preview downloads image bytes.
                if (receipt.IsPdf)
                {
                    builder.AddMarkupContent(108, "<span class=\"badge bg-danger\"><i class=\"bi bi-file-pdf\"></i> PDF</span>");
                }
                else
                {
                    builder.OpenElement(109, "span");
                    builder.AddAttribute(110, "class", "badge bg-primary");
                    builder.AddMarkupContent(111, "<i class=\"bi bi-image\"></i> ");
                    builder.AddContent(112, L.T("receipts.image"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(113, "\n");

                builder.OpenElement(114, "td");
                builder.OpenElement(115, "span");
                builder.AddAttribute(116, "class", "text-truncate d-inline-block");
                builder.AddAttribute(117, "style", "max-width: 200px;");
                builder.AddAttribute(118, "title", receipt.OriginalFilename);
                builder.AddContent(119, receipt.OriginalFilename);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(120, "\n");

                builder.OpenElement(121, "td");
                builder.OpenElement(122, "small");
                builder.AddAttribute(123, "class", "text-muted");
                builder.AddContent(124, receipt.FileSizeFormatted);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(125, "\n");

                builder.OpenElement(126, "td");
                builder.OpenElement(127, "small");
                builder.AddContent(128, receipt.UploadedAt);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(129, "\n");

                builder.OpenElement(130, "td");
                // A receipt counts as linked when TransactionId has a value. The id is passed into
                // the localized linked text.
                if (receipt.TransactionId.HasValue)
                {
                    builder.OpenElement(131, "span");
                    builder.AddAttribute(132, "class", "badge bg-success");
                    builder.AddMarkupContent(133, "<i class=\"bi bi-link-45deg me-1\"></i>");
                    builder.AddContent(134, L.T("receipts.linked", receipt.TransactionId));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(135, "span");
                    builder.AddAttribute(136, "class", "badge bg-warning text-dark");
                    builder.AddMarkupContent(137, "<i class=\"bi bi-exclamation-circle me-1\"></i>");
                    builder.AddContent(138, L.T("receipts.unlinked"));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(139, "\n");

                builder.OpenElement(140, "td");
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "btn-group btn-group-sm");
                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "class", "btn btn-outline-primary");
                // Each foreach iteration has its own receipt variable, so every row's lambdas act
                // on that row's receipt.
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PreviewReceipt(receipt)));
                builder.AddAttribute(146, "title", L.T("common.preview"));
                builder.AddMarkupContent(147, "<i class=\"bi bi-eye\"></i>");
                builder.CloseElement();
                builder.AddMarkupContent(148, "\n");
                builder.OpenElement(149, "button");
                builder.AddAttribute(150, "class", "btn btn-outline-danger");
                builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteReceipt(receipt)));
                builder.AddAttribute(152, "title", L.T("common.delete"));
                builder.AddMarkupContent(153, "<i class=\"bi bi-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "card-footer bg-body-tertiary");
            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "d-flex justify-content-between text-muted small");
            builder.OpenElement(158, "span");
            // The linked and unlinked counts split the total by TransactionId.HasValue, so they
            // always add up to it. For example, 5 receipts with 3 linked show 5, 3 and 2.
            builder.AddContent(159, L.T("receipts.total", allReceipts.Count));
            builder.CloseElement();
            builder.AddMarkupContent(160, "\n");
            builder.OpenElement(161, "span");
            builder.OpenElement(162, "span");
            builder.AddAttribute(163, "class", "text-success");
            builder.AddContent(164, L.T("receipts.linked_count", allReceipts.Count(r => r.TransactionId.HasValue)));
            builder.CloseElement();
            builder.AddMarkupContent(165, "\n");
            builder.AddMarkupContent(166, "<span class=\"mx-2\">|</span>\n");
            builder.OpenElement(167, "span");
            builder.AddAttribute(168, "class", "text-warning");
            builder.AddContent(169, L.T("receipts.unlinked_count", allReceipts.Count(r => !r.TransactionId.HasValue)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the card body, card, list column, row and outer container, in that order. The
        // overlay and modal that follow therefore render outside the page layout.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Preview overlay
        if (previewReceipt != null)
        {
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "receipt-preview-overlay");
            // A click on the dark backdrop closes the preview.
            builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePreview));
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "receipt-preview-content");
            // Stops clicks inside the content box from reaching the backdrop handler, so using the
            // buttons or clicking the image does not close the overlay.
            builder.AddEventStopPropagationAttribute(175, "onclick", true);
            builder.OpenElement(176, "button");
            builder.AddAttribute(177, "class", "btn-close btn-close-white position-absolute");
            builder.AddAttribute(178, "style", "top: 10px; right: 10px;");
            builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePreview));
            builder.CloseElement();

            // Chooses the overlay body in this order: spinner while loading, PDF panel, image when
            // a data URI exists, otherwise a failure panel with a save button.
            if (previewLoading)
            {
                builder.OpenElement(180, "div");
                builder.AddAttribute(181, "class", "text-white text-center py-5");
                builder.AddMarkupContent(182, "<div class=\"spinner-border\" role=\"status\"></div>\n");
                builder.OpenElement(183, "p");
                builder.AddAttribute(184, "class", "mt-2 mb-0");
                builder.AddContent(185, L.T("common.loading"));
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (previewReceipt.IsPdf)
            {
                builder.OpenElement(186, "div");
                builder.AddAttribute(187, "class", "text-white text-center py-5");
                builder.AddMarkupContent(188, "<i class=\"bi bi-file-pdf fs-1\"></i>\n");
                builder.OpenElement(189, "p");
                builder.AddAttribute(190, "class", "mt-2");
                builder.AddContent(191, L.T("receipts.pdf_no_preview"));
                builder.CloseElement();
                builder.AddMarkupContent(192, "\n");
                builder.OpenElement(193, "button");
                builder.AddAttribute(194, "type", "button");
                builder.AddAttribute(195, "class", "btn btn-primary");
                builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SavePreviewFileAsync(previewReceipt)));
                builder.AddMarkupContent(197, "<i class=\"bi bi-download me-1\"></i>");
                builder.AddContent(198, L.T("common.download"));
                builder.CloseElement();
                // After a save attempt, this shows either the saved path or the failure text under
                // the download button.
                if (!string.IsNullOrEmpty(previewError))
                {
                    builder.OpenElement(199, "p");
                    builder.AddAttribute(200, "class", "text-warning small mt-2 mb-0");
                    builder.AddContent(201, previewError);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (!string.IsNullOrEmpty(previewImageSrc))
            {
                builder.OpenElement(202, "img");
                builder.AddAttribute(203, "src", previewImageSrc);
                builder.AddAttribute(204, "alt", previewReceipt.OriginalFilename);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(205, "div");
                builder.AddAttribute(206, "class", "text-white text-center py-5");
                builder.OpenElement(207, "p");
                builder.AddAttribute(208, "class", "mb-2");
                // Shows a specific message from a failed fetch or save when there is one, and the
                // generic preview-failed text otherwise.
                builder.AddContent(209, previewError ?? L.T("receipts.preview_failed"));
                builder.CloseElement();
                builder.AddMarkupContent(210, "\n");
                builder.OpenElement(211, "button");
                builder.AddAttribute(212, "type", "button");
                builder.AddAttribute(213, "class", "btn btn-primary");
                builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SavePreviewFileAsync(previewReceipt)));
                builder.AddContent(215, L.T("receipts.save_file"));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "preview-filename mt-2");
            builder.AddContent(218, previewReceipt.OriginalFilename);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<ConfirmationModal>(219);
        // Stores the modal instance so DeleteReceipt can call ShowDeleteAsync on it.
        builder.AddComponentReferenceCapture(220, value => confirmModal = (ConfirmationModal)value);
        builder.CloseComponent();
        builder.AddMarkupContent(221, "\n");
        builder.AddMarkupContent(222, PreviewStyles);
    }

    protected override async Task OnInitializedAsync()
    {
        // A language switch re-renders the page so that every L.T text is looked up again.
        L.OnLanguageChanged += StateHasChanged;
        DataRefresh.OnRefreshRequested += OnDataRefreshRequested;
        await LoadReceipts(showSpinner: true);
    }

    /// <summary>
    /// Re-loads the receipt table when an external action signals the loaded
    /// data may be out of date.
    /// Silent — no spinner — so the page doesn't flicker.
    /// </summary>
    private void OnDataRefreshRequested(string reason)
    {
        // The event may be raised outside the component's render context. InvokeAsync runs the
        // reload on the renderer's dispatcher. Its task is not awaited here, so failures are
        // caught and written to the console, together with the reason, instead of propagating.
        InvokeAsync(async () =>
        {
            try
            {
                // A silent reload leaves isLoading unchanged, so the table stays visible and is
                // swapped in place.
                await LoadReceipts(showSpinner: false);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Receipts live refresh ({reason}): {ex.Message}");
            }
        });
    }

    /// <summary>
    /// With showSpinner set, the method renders once with the spinner before the request and again
    /// afterwards. Without it, the method renders only once, after the response.
    /// </summary>
    private async Task LoadReceipts(bool showSpinner = true)
    {
        if (showSpinner)
        {
            isLoading = true;
            StateHasChanged();
        }

        // Asks the service for the list with fixed arguments.
        var response = await ReceiptService.GetListAsync(null, false, 50, 0);
        // A failed response keeps the previously loaded receipts, so the table does not empty out
        // on an error.
        if (response.Success)
        {
            allReceipts = response.Receipts;
        }

        if (showSpinner)
        {
            isLoading = false;
        }
        // Renders in both modes, because a silent reload still has to show the new list.
        StateHasChanged();
    }

    private async Task HandleUploaded(Receipt receipt)
    {
        // Inserts at index 0 so the new receipt tops the table until the next LoadReceipts
        // replaces the list with the server's order.
        allReceipts.Insert(0, receipt);
        StateHasChanged();
    }

    /// <summary>
    /// Opens the overlay at once with a spinner, then fills in an image or an error. For a PDF it
    /// returns early. The finally block still clears the loading flag and re-renders, which shows
    /// the PDF panel without downloading anything.
    /// </summary>
    private async Task PreviewReceipt(Receipt receipt)
    {
        previewReceipt = receipt;
        previewImageSrc = null;
        previewError = null;
        previewLoading = true;
        // Renders before the download so the overlay and spinner appear while the bytes are
        // fetched.
        StateHasChanged();

        try
        {
            if (receipt.IsPdf)
            {
                previewLoading = false;
                return;
            }

            var bytes = await ReceiptService.DownloadAsync(receipt.Uuid);
            // A null or empty payload is treated as a failed fetch. previewImageSrc stays null, so
            // the failure panel shows this message.
            if (bytes == null || bytes.Length == 0)
            {
                previewError = L.T("receipts.fetch_failed");
                return;
            }

            // Falls back to image/jpeg when the receipt has no MIME type. For example, MimeType
            // image/png with bytes 01 02 03 gives data:image/png;base64,AQID. Base64 makes the
            // text about four thirds the size of the bytes.
            var mime = string.IsNullOrWhiteSpace(receipt.MimeType) ? "image/jpeg" : receipt.MimeType;
            previewImageSrc = $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
        }
        catch (Exception ex)
        {
            // The exception text goes straight into the overlay through previewError.
            previewError = ex.Message;
        }
        finally
        {
            previewLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// No explicit StateHasChanged call is needed here. The EventCallback created with this as
    /// receiver re-renders the component after the handler returns, which removes the overlay.
    /// </summary>
    private void ClosePreview()
    {
        previewReceipt = null;
        previewImageSrc = null;
        previewError = null;
        previewLoading = false;
    }

    /// <summary>
    /// Downloads the receipt again instead of reusing preview bytes, because PDF previews never
    /// fetch any bytes. The outcome is reported through previewError: the saved path on success, or
    /// a message on failure.
    /// </summary>
    private async Task SavePreviewFileAsync(Receipt receipt)
    {
        // Clears the previous message so a stale result is not shown while the new attempt runs.
        previewError = null;
        try
        {
            var bytes = await ReceiptService.DownloadAsync(receipt.Uuid);
            if (bytes == null || bytes.Length == 0)
            {
                previewError = L.T("receipts.download_failed");
                return;
            }

            // Splits the name on every character the platform forbids in file names and rejoins
            // the pieces with underscores. For example, a/b.jpg becomes a_b.jpg. A null name
            // becomes receipt.
            var safeName = string.Join("_", (receipt.OriginalFilename ?? "receipt")
                .Split(Path.GetInvalidFileNameChars()));
            // The target is the Downloads folder under the user profile of the account running
            // this process.
            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            // Creates the folder when it is missing and does nothing when it already exists.
            Directory.CreateDirectory(downloads);

            var filePath = Path.Combine(downloads, safeName);
            // Overwrites any existing file with the same name at that path.
            await File.WriteAllBytesAsync(filePath, bytes);
            previewError = L.T("receipts.saved_path", filePath);
        }
        catch (Exception ex)
        {
            previewError = ex.Message;
        }
        finally
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Does nothing when the user cancels the confirmation. A failed delete also leaves the list
    /// unchanged and shows no message.
    /// </summary>
    private async Task DeleteReceipt(Receipt receipt)
    {
        if (!await confirmModal.ShowDeleteAsync(L.T("receipts.delete_confirm"), receipt.OriginalFilename))
            return;

        if (await ReceiptService.DeleteAsync(receipt.Uuid))
        {
            // Removes every entry with the same Uuid and renders right away, so the row disappears
            // before the reload.
            allReceipts.RemoveAll(r => r.Uuid == receipt.Uuid);
            StateHasChanged();
            // Waits 200 ms, then reloads with the spinner so the table matches the server.
            await Task.Delay(200);
            await LoadReceipts(showSpinner: true);
        }
    }

    /// <summary>
    /// Removes the same handlers that OnInitializedAsync added. Otherwise the injected services
    /// would keep this component reachable and keep invoking its handlers after it has been
    /// removed.
    /// </summary>
    public void Dispose()
    {
        L.OnLanguageChanged -= StateHasChanged;
        DataRefresh.OnRefreshRequested -= OnDataRefreshRequested;
    }
}
