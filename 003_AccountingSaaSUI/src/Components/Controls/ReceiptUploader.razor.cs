/*
 * Lets the user pick or drop a receipt image or PDF, checks its type and size through
 * ReceiptService, converts images to JPEG in the browser, and uploads the result, optionally tied
 * to a transaction. HandleFileSelected drives the whole flow and keeps four fields in step with
 * it. The drag flag styles the drop area, the uploading flag swaps the prompt for a spinner, and
 * the error and success messages appear beneath the drop area. A successful upload is handed to
 * the parent through OnUploaded. The drop area is a transparent InputFile stretched over a styled
 * box, and all visible text comes from L.T lookups by key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AccountingSaaS.UI.Models;
using AccountingSaaS.UI.Services;
using Microsoft.JSInterop;

namespace AccountingSaaS.UI.Components.Controls;

public class ReceiptUploader : ComponentBase
{
    [Inject] private LocalizationService L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ReceiptService ReceiptService { get; set; } = null!;

    /// <summary>
    /// The transaction ID to attach the receipt to (can be null for standalone upload).
    /// </summary>
    [Parameter]
    public int? TransactionId { get; set; }
    
    /// <summary>
    /// Callback when receipt is successfully uploaded.
    /// </summary>
    [Parameter]
    public EventCallback<Receipt> OnUploaded { get; set; }
    
    /// <summary>
    /// Set by dragenter and cleared by dragleave or when a file arrives. It only changes the CSS
    /// class of the drop area.
    /// </summary>
    private bool isDragging = false;
    /// <summary>
    /// While true, the drop area shows a spinner in place of the prompt. It is cleared in the
    /// finally block of HandleFileSelected.
    /// </summary>
    private bool isUploading = false;
    private string? errorMessage = null;
    private string? successMessage = null;
    
    private void HandleDragEnter()
    {
        isDragging = true;
    }
    
    private void HandleDragLeave()
    {
        isDragging = false;
    }
    
    /// <summary>
    /// InputFile here is rendered without a multiple attribute, so e.File is the single file that
    /// was chosen or dropped.
    /// </summary>
    private async Task HandleFileSelected(InputFileChangeEventArgs e)
    {
        isDragging = false;
        // Both messages are cleared first so that an earlier result does not stay beside a new
        // one.
        errorMessage = null;
        successMessage = null;
        
        var file = e.File;
        
        // Validate file type
        if (!ReceiptService.IsAllowedFile(file.Name, file.ContentType))
        {
            // The file is rejected before any of its bytes are read. The accept list on the input
            // only filters the browser's picker, so this check still applies to dropped files.
            errorMessage = L.T("receipts.bad_format");
            return;
        }
        
        // A PDF that fails the size rule gets the PDF-specific message here.
        if (file.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !ReceiptService.IsAllowedSize(file.Name, file.Size))
        {
            errorMessage = L.T("receipts.pdf_too_large");
            return;
        }
        
        if (!ReceiptService.IsAllowedSize(file.Name, file.Size)) {
             // The message is chosen by file name: names ending in .pdf get the PDF text, and
             // every other name gets the image text.
             errorMessage = file.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                 ? L.T("receipts.pdf_too_large")
                 : L.T("receipts.image_too_large");
             return;
        }
        
        isUploading = true;
        // Re-renders before the first await so the spinner replaces the prompt while conversion
        // and upload run.
        StateHasChanged();
        
        try
        {
            var uploadFile = file;
            string uploadFilename = file.Name;

            // Client-side compression for images
            if (!file.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                try 
                {
                    // Compress to reasonable size (width/height 2500px max)
                    uploadFile = await file.RequestImageFileAsync("image/jpeg", 2500, 2500);
                    // Rename to .jpg since we converted to JPEG
                    uploadFilename = Path.ChangeExtension(file.Name, ".jpg");
                }
                catch (Exception imgEx)
                {
                    // The failure is only written to the console. The upload continues with the
                    // unconverted file, and uploadFilename still holds the original name because
                    // the rename line was not reached.
                    Console.WriteLine($"Image processing failed: {imgEx.Message}. Uploading original.");
                    // Fallback to original file if compression fails
                    uploadFile = file;
                }
            }

            // The read limit of 30 * 1024 * 1024 = 31,457,280 bytes applies to the converted or
            // original stream; a larger stream fails the read and ends in the catch below.
            using var stream = uploadFile.OpenReadStream(30 * 1024 * 1024); // 30MB
            // The third argument is passed as null, and TransactionId may itself be null for a
            // receipt not yet attached to a transaction.
            var result = await ReceiptService.UploadAsync(stream, uploadFilename, null, TransactionId);
            
            // The parent is notified only when Success is true and a Receipt was returned.
            // Otherwise the service's Error text is shown, or a generic localized message when
            // Error is null.
            if (result.Success && result.Receipt != null)
            {
                successMessage = L.T("receipts.upload_done");
                // The callback is awaited inside the try, so an exception from the parent's
                // handler is caught below and shown as an error.
                await OnUploaded.InvokeAsync(result.Receipt);
                // StateHasChanged is called in finally
            }
            else
            {
                errorMessage = result.Error ?? L.T("receipts.upload_failed");
            }
        }
        catch (Exception ex)
        {
            // The exception message is passed as an argument to the localized
            // "common.error_detail" text.
            errorMessage = L.T("common.error_detail", ex.Message);
        }
        finally
        {
            // This runs on every path (success, failure or exception), so the spinner never stays
            // up after the handler ends.
            isUploading = false;
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "receipt-uploader position-relative");

        // Requirements tooltip
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "info-icon-container");
        builder.AddMarkupContent(4, "<i class=\"bi bi-info-circle-fill text-muted fs-5\"></i>");

        builder.OpenElement(5, "div");
        // The tooltip is hidden by CSS and shown only while the pointer is over the icon
        // container. Its pointer-events setting of none keeps it from capturing clicks meant for
        // the drop area underneath.
        builder.AddAttribute(6, "class", "custom-tooltip shadow p-3 rounded text-start");

        builder.OpenElement(7, "h6");
        builder.AddAttribute(8, "class", "fw-bold mb-2 text-body");
        builder.AddMarkupContent(9, "<i class=\"bi bi-lightbulb-fill text-warning me-1\"></i> ");
        builder.AddContent(10, L.T("receipts.req_title"));
        builder.CloseElement();

        builder.OpenElement(12, "ul");
        builder.AddAttribute(13, "class", "ps-3 mb-0 small text-secondary");

        builder.OpenElement(14, "li");
        builder.AddAttribute(15, "class", "mb-1");
        builder.OpenElement(16, "strong");
        builder.AddAttribute(17, "class", "text-body");
        builder.AddContent(18, L.T("receipts.req_resolution"));
        builder.CloseElement();
        builder.AddContent(19, ": ");
        builder.AddContent(20, L.T("receipts.req_resolution_val"));
        builder.CloseElement();

        builder.OpenElement(22, "li");
        builder.AddAttribute(23, "class", "mb-1");
        builder.OpenElement(24, "strong");
        builder.AddAttribute(25, "class", "text-body");
        builder.AddContent(26, L.T("receipts.req_tone"));
        builder.CloseElement();
        builder.AddContent(27, ": ");
        builder.AddContent(28, L.T("receipts.req_tone_val"));
        builder.CloseElement();

        builder.OpenElement(30, "li");
        builder.AddAttribute(31, "class", "mb-1");
        builder.OpenElement(32, "strong");
        builder.AddAttribute(33, "class", "text-body");
        builder.AddContent(34, L.T("receipts.req_format"));
        builder.CloseElement();
        builder.AddContent(35, ": ");
        builder.AddContent(36, L.T("receipts.req_format_val"));
        builder.CloseElement();

        builder.OpenElement(38, "li");
        builder.AddAttribute(39, "class", "text-body");
        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "text-danger fw-bold");
        builder.AddContent(42, L.T("receipts.req_important"));
        builder.CloseElement();
        builder.AddContent(43, ": ");
        builder.AddContent(44, L.T("receipts.req_readable"));
        builder.CloseElement();

        builder.CloseElement(); // ul
        builder.CloseElement(); // tooltip
        builder.CloseElement(); // info icon

        // Drop area
        builder.OpenElement(46, "div");
        // The "dragging" class is added only while isDragging is set, which makes the dashed
        // border and background take the primary color.
        builder.AddAttribute(47, "class", "upload-area " + (isDragging ? "dragging" : ""));
        builder.AddAttribute(48, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, HandleDragEnter));
        builder.AddAttribute(49, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, HandleDragLeave));

        builder.OpenComponent<InputFile>(50);
        // InputFile's OnChange is the only way into HandleFileSelected, whether the user clicks or
        // drops, because the input covers the whole area.
        builder.AddComponentParameter(51, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, HandleFileSelected));
        builder.AddComponentParameter(52, "accept", ".jpg,.jpeg,.png,.pdf,.webp");
        // This class makes the input fully transparent, stretched over the upload area and placed
        // above the prompt, so the input receives clicks and drops while the prompt stays visible.
        builder.AddComponentParameter(53, "class", "file-input-overlay");
        builder.CloseComponent();

        // The spinner and the prompt are mutually exclusive, and isUploading chooses between them.
        if (isUploading)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "upload-progress");
            builder.AddMarkupContent(56, "<div class=\"spinner-border text-primary\" role=\"status\"></div>");
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "mt-2 text-primary small");
            builder.AddContent(59, L.T("common.processing"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "upload-prompt");
            builder.AddMarkupContent(62, "<i class=\"bi bi-cloud-arrow-up fs-2 text-primary\"></i>");
            builder.OpenElement(63, "p");
            builder.AddAttribute(64, "class", "mb-1 text-body fw-bold");
            builder.AddAttribute(65, "style", "font-size: 0.9rem;");
            builder.AddContent(66, L.T("receipts.click_or_drop"));
            builder.CloseElement();
            builder.OpenElement(68, "small");
            builder.AddAttribute(69, "class", "text-muted");
            builder.AddAttribute(70, "style", "font-size: 0.75rem;");
            builder.AddContent(71, L.T("receipts.formats_short"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement(); // upload-area

        // The error and success blocks are rendered independently. HandleFileSelected clears both
        // when a file arrives, and each of its paths then sets at most one.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "alert alert-danger mt-2 py-2");
            builder.AddMarkupContent(74, "<i class=\"bi bi-exclamation-triangle me-1\"></i> ");
            builder.AddContent(75, errorMessage);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(successMessage))
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "alert alert-success mt-2 py-2");
            builder.AddMarkupContent(78, "<i class=\"bi bi-check-circle me-1\"></i> ");
            builder.AddContent(79, successMessage);
            builder.CloseElement();
        }

        // Notes
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "mt-3 text-secondary");
        builder.AddAttribute(82, "style", "font-size: 0.75rem; line-height: 1.4;");
        builder.OpenElement(83, "p");
        builder.AddAttribute(84, "class", "mb-1");
        builder.AddContent(85, L.T("receipts.note1"));
        builder.CloseElement();
        builder.OpenElement(87, "p");
        builder.AddAttribute(88, "class", "mb-0");
        builder.AddContent(89, L.T("receipts.note2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement(); // receipt-uploader

        // The style block is emitted after the root div closes, so it sits beside the component's
        // markup rather than inside it.
        builder.AddMarkupContent(91, ComponentStyles);
    }

    private const string ComponentStyles = """
        <style>
            .receipt-uploader {
                width: 100%;
            }

            .info-icon-container {
                position: absolute;
                top: 10px;
                right: 10px;
                z-index: 10;
                cursor: help;
                transition: transform 0.2s;
            }

            .info-icon-container:hover {
                transform: scale(1.1);
            }

            .info-icon-container:hover i {
                color: var(--bs-primary) !important;
            }

            .custom-tooltip {
                visibility: hidden;
                opacity: 0;
                position: absolute;
                top: 30px;
                right: -10px;
                width: 260px;
                background-color: var(--bs-body-bg);
                color: var(--bs-body-color);
                border: 1px solid var(--bs-border-color);
                transition: all 0.2s ease-in-out;
                z-index: 100;
                pointer-events: none;
                box-shadow: 0 0.5rem 1rem rgba(0, 0, 0, 0.15);
            }

            .info-icon-container:hover .custom-tooltip {
                visibility: visible;
                opacity: 1;
                top: 35px;
            }

            .upload-area {
                position: relative;
                border: 2px dashed var(--bs-border-color);
                border-radius: 0.5rem;
                padding: 1rem;
                text-align: center;
                transition: all 0.2s ease;
                background: var(--bs-body-bg);
            }

            .upload-area:hover {
                border-color: var(--bs-primary);
                background: rgba(var(--bs-primary-rgb), 0.05);
            }

            .upload-area.dragging {
                border-color: var(--bs-primary);
                background: rgba(var(--bs-primary-rgb), 0.1);
                transform: scale(1.005);
            }

            .file-input-overlay {
                position: absolute;
                top: 0;
                left: 0;
                width: 100%;
                height: 100%;
                opacity: 0;
                cursor: pointer;
                z-index: 5;
            }

            .upload-prompt i {
                display: block;
                margin-bottom: 0.25rem;
            }

            .upload-progress {
                display: flex;
                flex-direction: column;
                align-items: center;
                padding: 0.5rem;
            }
        </style>
        """;
}
