/*
 * Shows the announcements together with the running version and, when one exists, a banner for a
 * newer release. OnInitializedAsync starts the version check and the announcement fetch on
 * NotificationService together, stores the fetched list and then clears IsLoading. BuildRenderTree
 * reads that list and the service's version state on each render and picks one of three views: a
 * spinner while loading, an empty state that may also show the service's last error, or one card
 * per announcement.
 */
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace AccountingSaaS.UI.Components.Pages
{
    /// <summary>
    /// Marked as requiring authorization, and routed at /announcements.
    /// </summary>
    [Authorize]
    [Route("/announcements")]
    public class Announcements : ComponentBase
    {
        [Inject] private AccountingSaaS.UI.Services.LocalizationService L { get; set; } = default!;
        [Inject] private NotificationService NotificationService { get; set; } = default!;
        /// <summary>
        /// Starts as an empty list rather than null and is replaced by the fetched list once
        /// loading succeeds.
        /// </summary>
        private List<Announcement> AnnouncementList = new();
        /// <summary>
        /// Stays true until OnInitializedAsync ends, whether it completes or throws.
        /// </summary>
        private bool IsLoading = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PageTitle sets the browser tab title to the same localized heading that is shown
            // below it.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, L.T("announcements.title"));
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "container-fluid p-0");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex justify-content-between align-items-center mb-4");
            builder.OpenElement(8, "h3");
            builder.AddAttribute(9, "class", "mb-0");
            builder.AddContent(10, L.T("announcements.title"));
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n        ");
            builder.OpenElement(12, "small");
            builder.AddAttribute(13, "class", "text-muted");
            builder.AddMarkupContent(14, "バージョン: ");
            builder.AddContent(15, NotificationService.GetCurrentVersion());
            builder.CloseElement();
            builder.CloseElement();

            // Read once into a local, so the null check and the later property reads use the same
            // object.
            var latest = NotificationService.LatestVersionInfo;
            // The banner needs both the flag and the version details. If the flag is true but no
            // details are present, no banner is drawn.
            if (NotificationService.IsUpdateAvailable && latest != null)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "alert alert-warning border-start border-5 border-warning shadow-sm mb-4");
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "d-flex align-items-center");
                builder.AddMarkupContent(20, "<i class=\"bi bi-arrow-up-circle-fill fs-3 text-warning me-3\"></i>\n                ");

                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "flex-grow-1");
                builder.AddMarkupContent(23, "<h5 class=\"mb-1\"><i class=\"bi bi-stars me-1\"></i>新しいバージョンがあります\n                    </h5>\n                    ");
                builder.OpenElement(24, "p");
                builder.AddAttribute(25, "class", "mb-1");
                builder.AddMarkupContent(26, "\n                        バージョン ");
                builder.OpenElement(27, "strong");
                builder.AddContent(28, latest.LatestVersion);
                builder.CloseElement();
                builder.AddMarkupContent(29, " が利用可能です。\n                        （現在: ");
                builder.AddContent(30, NotificationService.GetCurrentVersion());
                builder.AddMarkupContent(31, "）\n                    ");
                builder.CloseElement();
                // Release notes and the download button are each optional and are left out when
                // empty.
                if (!string.IsNullOrEmpty(latest.ReleaseNotes))
                {
                    builder.OpenElement(32, "small");
                    builder.AddAttribute(33, "class", "text-muted");
                    builder.AddContent(34, latest.ReleaseNotes);
                    builder.CloseElement();
                }
                builder.CloseElement();

                if (!string.IsNullOrEmpty(latest.DownloadUrl))
                {
                    builder.OpenElement(35, "a");
                    builder.AddAttribute(36, "href", latest.DownloadUrl);
                    builder.AddAttribute(37, "target", "_blank");
                    builder.AddAttribute(38, "class", "btn btn-warning");
                    builder.AddMarkupContent(39, "<i class=\"bi bi-download me-1\"></i>ダウンロード\n                    ");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Loading takes precedence only over the list section. The update banner above is
            // independent of IsLoading and can already show beside the spinner.
            if (IsLoading)
            {
                builder.AddMarkupContent(40, "<div class=\"text-center p-5\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div>\n            <p class=\"mt-2 text-muted\">読み込み中...</p></div>");
            }
            else if (AnnouncementList == null || AnnouncementList.Count == 0)
            {
                // The "no announcements" note is hidden whenever an update is flagged, so the
                // empty state does not sit under the update banner.
                if (!NotificationService.IsUpdateAvailable)
                {
                    builder.AddMarkupContent(41, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle-fill\"></i> 現在、新しいお知らせはありません。\n            </div>");
                }
                // The service's last error appears only in this empty-list case. With a non-empty
                // list it is not shown.
                if (!string.IsNullOrEmpty(NotificationService.LastError))
                {
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "alert alert-danger mt-2");
                    builder.OpenElement(44, "small");
                    builder.AddMarkupContent(45, "エラー詳細: ");
                    builder.AddContent(46, NotificationService.LastError);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "list-group");
                foreach (var item in AnnouncementList)
                {
                    builder.OpenElement(49, "div");
                    // Any positive priority gets a warning border, but only 2 and 1 get badges.
                    // For example, priority 3 has the border and no badge, and 0 or a negative
                    // value gets neither.
                    builder.AddAttribute(50, "class", "list-group-item list-group-item-action flex-column align-items-start p-3 " + (item.Priority > 0 ? "border-warning" : ""));

                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "d-flex w-100 justify-content-between mb-1");
                    builder.OpenElement(53, "h5");
                    builder.AddAttribute(54, "class", "mb-1 text-primary");
                    if (item.Priority == 2)
                    {
                        builder.AddMarkupContent(55, "<span class=\"badge bg-danger me-2\">重要</span>");
                    }
                    else if (item.Priority == 1)
                    {
                        builder.AddMarkupContent(56, "<span class=\"badge bg-warning text-dark me-2\">注意</span>");
                    }
                    builder.AddContent(57, item.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(58, "\n                        ");
                    builder.OpenElement(59, "small");
                    builder.AddAttribute(60, "class", "text-muted");
                    // In this custom format "/" is the current culture's date separator and ":"
                    // its time separator, so the output changes with the culture.
                    builder.AddContent(61, item.CreatedAtDate.ToString("yyyy/MM/dd HH:mm"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(62, "\n                    ");

                    builder.OpenElement(63, "p");
                    builder.AddAttribute(64, "class", "mb-1");
                    // pre-wrap keeps the message's own line breaks and spacing.
                    builder.AddAttribute(65, "style", "white-space: pre-wrap;");
                    builder.AddContent(66, item.Message);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Both calls start before either is awaited, so they run concurrently. If either task
        /// faults, WhenAll rethrows, the list keeps its initial empty value, and the exception
        /// leaves the method after finally clears IsLoading.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // バージョンチェックとお知らせ取得を並列実行
                var versionTask = NotificationService.CheckVersionAsync();
                var announcementsTask = NotificationService.GetAnnouncementsAsync();
                
                await Task.WhenAll(versionTask, announcementsTask);
                
                // The task has already completed by this point, so this only unwraps its result.
                AnnouncementList = await announcementsTask;
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
