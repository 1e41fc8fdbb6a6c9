/*
 * Renders a Bootstrap card by hand and wires its three buttons to UploadNow, CheckUpdate and
 * Restore. Each handler passes the current user id, token and password from ICredentialProvider to
 * CloudBackupService. The fields isBusy, statusMessage, statusIsError and cloudInfo carry state
 * between renders. SetStatus marks the card busy and re-renders before an awaited call, and a
 * second SetStatus clears busy afterwards. Without credentials the buttons are disabled and a
 * warning replaces the account line.
 */
using AccountingSaaS.UI.Components.Shared;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// Backup card on the profile page: manual upload, a look at the latest cloud backup, and restore
/// from it. CloudBackupService settles conflicts itself (a manual upload or a restore lifts its
/// auto-upload block), so this card only calls it and shows the outcome.
/// </summary>
public class BackupSettings : ComponentBase
{
    [Inject] private CloudBackupService BackupService { get; set; } = default!;
    [Inject] private ICredentialProvider CredentialProvider { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private LocalizationService L { get; set; } = default!;

    /// <summary>
    /// Set by the reference capture during rendering. Restore awaits it to ask for confirmation.
    /// </summary>
    private ConfirmationModal ConfirmModal = default!;
    /// <summary>
    /// Shown in the syncing line and set once in OnInitializedAsync.
    /// </summary>
    private string accountName = "";
    /// <summary>
    /// While true, all three buttons are disabled and the status alert shows a spinner.
    /// </summary>
    private bool isBusy;
    private string? statusMessage;
    private bool statusIsError;
    /// <summary>
    /// Only CheckUpdate sets this. Until a check runs it stays null and its paragraph is not drawn.
    /// </summary>
    private string? cloudInfo;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read on every render, so a change in credentials shows up on the next render.
        var enabled = CredentialProvider.HasCredentials;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-4");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header");
        builder.AddMarkupContent(4, "<i class=\"bi bi-cloud-arrow-up me-2\"></i>");
        builder.AddContent(5, L.T("backup.title"));
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body");

        if (enabled)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "small text-muted mb-2");
            // The account name is passed as the format argument of the localized text.
            builder.AddContent(10, L.T("backup.syncing", accountName));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert alert-warning py-2 small");
            builder.AddContent(13, L.T("backup.disabled"));
            builder.CloseElement();
        }

        if (cloudInfo != null)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "small mb-2");
            builder.AddContent(16, cloudInfo);
            builder.CloseElement();
        }

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "d-flex flex-wrap gap-2");

        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "btn btn-primary btn-sm");
        // Each button is off without credentials or while any operation is running, so this card's
        // buttons never start two operations at once.
        builder.AddAttribute(21, "disabled", !enabled || isBusy);
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadNow));
        builder.AddMarkupContent(23, "<i class=\"bi bi-cloud-upload me-1\"></i>");
        builder.AddContent(24, L.T("backup.upload_now"));
        builder.CloseElement();

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(27, "disabled", !enabled || isBusy);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckUpdate));
        builder.AddMarkupContent(29, "<i class=\"bi bi-arrow-repeat me-1\"></i>");
        builder.AddContent(30, L.T("backup.check"));
        builder.CloseElement();

        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "btn btn-outline-danger btn-sm");
        builder.AddAttribute(33, "disabled", !enabled || isBusy);
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restore));
        builder.AddMarkupContent(35, "<i class=\"bi bi-cloud-download me-1\"></i>");
        builder.AddContent(36, L.T("backup.restore"));
        builder.CloseElement();

        builder.CloseElement();

        // A null or empty message hides the alert. The alert is green unless the last status was
        // marked as an error.
        if (!string.IsNullOrEmpty(statusMessage))
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "alert " + (statusIsError ? "alert-danger" : "alert-success") + " py-2 small mt-3 mb-0");
            // The spinner shows only while busy, which is between the two SetStatus calls of an
            // upload or a restore.
            if (isBusy)
                builder.AddMarkupContent(39, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
            builder.AddContent(40, statusMessage);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ConfirmationModal>(41);
        builder.AddComponentReferenceCapture(42, value => ConfirmModal = (ConfirmationModal)value);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // Falls back from the authenticated name to the credential user id, then to an empty
        // string.
        accountName = authState.User.Identity?.Name ?? CredentialProvider.CurrentUserId?.ToString() ?? "";
    }

    private async Task UploadNow()
    {
        // The ! on CurrentUserId below relies on HasCredentials meaning the id is set.
        if (!CredentialProvider.HasCredentials) return;
        SetStatus(L.T("backup.sending"), false, busy: true);
        var (success, message) = await BackupService.UploadBackupAsync(
            CredentialProvider.CurrentUserId!.Value, CredentialProvider.CurrentToken, CredentialProvider.CurrentPassword);
        SetStatus(success ? L.T("backup.done") : L.T("backup.failed", message), !success, busy: false);
    }

    private async Task CheckUpdate()
    {
        if (!CredentialProvider.HasCredentials) return;
        // CheckUpdate clears the status alert directly instead of calling SetStatus, and writes
        // its result to cloudInfo. Blazor re-renders when the handler completes, and that render
        // shows the result.
        isBusy = true;
        statusMessage = null;
        var (success, message, updatedAt, _) = await BackupService.CheckUpdateAsync(
            CredentialProvider.CurrentUserId!.Value, CredentialProvider.CurrentToken, CredentialProvider.CurrentPassword);
        isBusy = false;
        // On success updatedAt is shown as returned, or as a dash when it is null. On failure the
        // service's message fills the error text.
        cloudInfo = success ? L.T("backup.cloud_updated", updatedAt ?? "-") : L.T("common.error_detail", message);
    }

    private async Task Restore()
    {
        if (!CredentialProvider.HasCredentials) return;
        // Restoring replaces the local database, so it only runs once the user agrees.
        var confirmed = await ConfirmModal.ShowAsync(
            L.T("backup.restore_confirm"), L.T("backup.restore"), L.T("backup.restore"), L.T("common.cancel"),
            ConfirmationModal.ConfirmationType.Danger);
        // Cancelling the modal leaves everything as it was.
        if (!confirmed) return;

        SetStatus(L.T("backup.restoring"), false, busy: true);
        var (success, message) = await BackupService.DownloadAndRestoreAsync(
            CredentialProvider.CurrentUserId!.Value, CredentialProvider.CurrentToken, CredentialProvider.CurrentPassword);
        // On failure the localized line and the service message are joined with one space.
        SetStatus(success ? L.T("backup.restore_ok") : L.T("backup.restore_fail") + " " + message, !success, busy: false);
    }

    /// <summary>
    /// Used by upload and restore so the busy state and message change together.
    /// </summary>
    private void SetStatus(string message, bool isError, bool busy)
    {
        statusMessage = message;
        statusIsError = isError;
        isBusy = busy;
        // Shown at once, so the "sending" or "restoring" text appears before the awaited call.
        StateHasChanged();
    }
}
