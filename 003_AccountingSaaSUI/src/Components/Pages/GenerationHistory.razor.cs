/*
 * Builds a Blazor page, in code rather than markup, with three tabs: transaction edit history,
 * automatically generated transaction batches, and fixed-asset depreciation status with its
 * history. On initialization, batches and recent edit history load in parallel, each through its
 * own DI scope and DbContext. Asset data loads only when the assets tab is clicked. A null list
 * means its data is not loaded yet and draws a spinner, and an empty list draws an empty-state
 * message. Deleting a batch goes through the captured confirmation modal, rolls back depreciation
 * totals for depreciation batches, deletes the batch and its transactions in one save, then
 * reloads the batch list. CSV and PDF exports share the isExporting flag, which disables every
 * export button while a download is prepared.
 */
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using AccountingSaaS.UI.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Text;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// Routes the page at /generation-history. BuildRenderTree below replaces a .razor template, so all
/// markup is emitted through RenderTreeBuilder calls with fixed sequence numbers.
/// </summary>
[Route("/generation-history")]
public class GenerationHistory : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private PdfExportService PdfService { get; set; } = null!;
    [Inject] private DepreciationService DepreciationService { get; set; } = null!;
    [Inject] private TransactionHistoryService HistoryService { get; set; } = null!;
    [Inject] private LocalizationService L { get; set; } = null!;
    /// <summary>
    /// Used to create short-lived scopes so each load, delete or export gets its own DbContext
    /// instead of sharing one across concurrent or long-lived operations.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = null!;

    /// <summary>
    /// Holds "edits", "batches" or "assets"; BuildRenderTree renders only the tab whose key
    /// matches, and the page opens on edits.
    /// </summary>
    private string activeTab = "edits";
    /// <summary>
    /// Null until LoadBatches finishes, which makes the batches tab show the spinner; it is loaded
    /// with AsNoTracking, so its entities cannot be edited and saved directly.
    /// </summary>
    private List<TransactionBatch>? batches;
    private List<TransactionHistory>? editHistory;
    /// <summary>
    /// Total number of rows in TransactionHistories, separate from the shorter editHistory list;
    /// used for the tab badge and the "showing latest 50" note.
    /// </summary>
    private int editHistoryCount = 0;
    /// <summary>
    /// Stays null until the assets tab is first clicked; a depreciation batch deletion sets it back
    /// to null.
    /// </summary>
    private List<FixedAsset>? fixedAssets;
    private List<FixedAssetHistory>? assetHistory;
    /// <summary>
    /// Assigned by the component reference capture at the end of BuildRenderTree, so it is only
    /// usable after the first render; ConfirmDelete is reached only from a rendered button.
    /// </summary>
    private ConfirmationModal ConfirmModal = null!;
    /// <summary>
    /// Shared by all four export methods; while true, both export buttons in whichever card is
    /// visible render as disabled.
    /// </summary>
    private bool isExporting = false;

    private const string SpinnerMarkup =
        "<div class=\"text-center py-4\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">読み込み中...</span></div></div>";

    // === LAYOUT ===
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title and the heading both use the localized history.title text, while the tab
        // labels and card texts are fixed Japanese strings.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("history.title"))));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "d-flex justify-content-between align-items-center mb-4");
        builder.OpenElement(5, "h3");
        builder.AddMarkupContent(6, "<i class=\"bi bi-clock-history me-2\"></i>");
        builder.AddContent(7, L.T("history.title"));
        builder.CloseElement();
        builder.CloseElement();

        // Each tab button gets a count badge; the edits badge uses the database-wide total, while
        // the other two use the loaded list sizes, which are null until loaded.
        builder.OpenElement(10, "ul");
        builder.AddAttribute(11, "class", "nav nav-tabs mb-4");
        builder.AddAttribute(12, "role", "tablist");
        RenderTab(builder, "edits", "bi-pencil-square", "編集履歴", editHistoryCount, "badge bg-primary ms-1",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = "edits"));
        RenderTab(builder, "batches", "bi-magic", "自動生成履歴", batches?.Count, "badge bg-secondary ms-1",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = "batches"));
        // The assets tab uses a method instead of a lambda because switching to it must also
        // trigger LoadAssetData.
        RenderTab(builder, "assets", "bi-building", "固定資産履歴", fixedAssets?.Count, "badge bg-warning text-dark ms-1",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnAssetsTabClicked));
        builder.CloseElement();

        // Separate if checks rather than else-if; activeTab holds one value at a time, so exactly
        // one tab body is rendered for the three known keys.
        if (activeTab == "edits")
        {
            RenderEditsTab(builder);
        }
        if (activeTab == "batches")
        {
            RenderBatchesTab(builder);
        }
        if (activeTab == "assets")
        {
            RenderAssetsTab(builder);
        }

        // Rendered after the tab content on every render so the reference captured into
        // ConfirmModal survives tab switches.
        builder.OpenComponent<ConfirmationModal>(274);
        builder.AddComponentReferenceCapture(275, value => ConfirmModal = (ConfirmationModal)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Called three times with the same sequence numbers 20–30; like a loop body, the diffing
    /// treats these as repeated regions, and the order of the calls keeps them distinct.
    /// </summary>
    private void RenderTab(RenderTreeBuilder builder, string tab, string icon, string label, int? count, string badgeClass, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenElement(20, "li");
        builder.AddAttribute(21, "class", "nav-item");
        builder.AddAttribute(22, "role", "presentation");
        builder.OpenElement(23, "button");
        // An inactive tab ends with a trailing space in its class, for example "nav-link ", which
        // is harmless for CSS matching.
        builder.AddAttribute(24, "class", "nav-link " + (activeTab == tab ? "active" : ""));
        builder.AddAttribute(25, "onclick", onClick);
        builder.AddAttribute(26, "type", "button");
        builder.AddMarkupContent(27, $"<i class=\"bi {icon} me-1\"></i>{label}\r\n");
        // Comparing a null int? with > 0 yields false, so no badge is drawn before data loads, and
        // none is drawn for a zero count.
        if (count > 0)
        {
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", badgeClass);
            builder.AddContent(30, count);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The delegates become click handlers bound to this component, so Blazor re-renders the page
    /// after each export task completes.
    /// </summary>
    private void RenderExportButtons(RenderTreeBuilder builder, Func<Task> exportPdf, Func<Task> exportCsv)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "d-flex gap-2");

        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", "btn btn-sm btn-outline-light");
        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, exportPdf));
        // A boolean disabled attribute is written only when true, so buttons become clickable
        // again once the export's finally block clears the flag and calls StateHasChanged.
        builder.AddAttribute(45, "disabled", isExporting);
        builder.AddMarkupContent(46, "<i class=\"bi bi-file-earmark-pdf me-1\"></i>PDF");
        builder.CloseElement();

        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "btn btn-sm btn-outline-light");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, exportCsv));
        builder.AddAttribute(50, "disabled", isExporting);
        builder.AddMarkupContent(51, "<i class=\"bi bi-filetype-csv me-1\"></i>CSV");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The message is inserted into raw markup, and callers pass only fixed literal strings.
    /// </summary>
    private static void RenderEmpty(RenderTreeBuilder builder, string message)
    {
        builder.AddMarkupContent(60, $"<div class=\"text-center text-muted py-4\"><i class=\"bi bi-inbox display-4 d-block mb-2\"></i>\r\n                    {message}\r\n                </div>");
    }

    /// <summary>
    /// Draws the edits card: export buttons appear only when at least one history row is loaded,
    /// and the body is a spinner (null), an empty message (zero rows) or a table.
    /// </summary>
    private void RenderEditsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "card");

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "card-header bg-primary text-white d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(74, "<span><i class=\"bi bi-pencil-square me-2\"></i>取引の編集履歴</span>");
        if (editHistory != null && editHistory.Count > 0)
        {
            RenderExportButtons(builder, ExportEditHistoryPdf, ExportEditHistoryCsv);
        }
        builder.CloseElement();

        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "card-body");
        builder.AddMarkupContent(77, "<p class=\"text-muted small mb-3\">\r\n                取引が編集された際の変更履歴を表示します。どの項目がいつ変更されたかを確認できます。\r\n            </p>");

        if (editHistory == null)
        {
            builder.AddMarkupContent(78, SpinnerMarkup);
        }
        else if (!editHistory.Any())
        {
            RenderEmpty(builder, "編集履歴はありません");
        }
        else
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "table-responsive");
            builder.OpenElement(81, "table");
            builder.AddAttribute(82, "class", "table table-hover");
            builder.AddMarkupContent(83, "<thead class=\"table-light\"><tr><th style=\"width: 160px;\">日時</th>\r\n                                <th style=\"width: 80px;\">種別</th>\r\n                                <th>変更内容</th>\r\n                                <th style=\"width: 100px;\">取引ID</th></tr></thead>");
            builder.OpenElement(84, "tbody");
            // Rows appear in the order GetRecentHistoryAsync returns them; this method does no
            // sorting or truncation of its own.
            foreach (var h in editHistory)
            {
                builder.OpenElement(85, "tr");

                builder.OpenElement(86, "td");
                builder.AddAttribute(87, "class", "text-muted small");
                // In a custom format string, "/" is the culture's date separator, so the rendered
                // separator follows the current culture.
                builder.AddContent(88, h.EditedAt.ToString("yyyy/MM/dd HH:mm"));
                builder.CloseElement();

                builder.OpenElement(89, "td");
                builder.AddMarkupContent(90, GetChangeTypeBadge(h.ChangeType));
                builder.CloseElement();

                builder.OpenElement(91, "td");
                // Only Updated entries with a field display name get the "field: old → new"
                // layout; every other entry, including Updated rows without a field name, falls
                // back to TransactionHistoryDisplay.FormatSummary.
                if (h.ChangeType == "Updated" && !string.IsNullOrEmpty(h.FieldDisplayName))
                {
                    builder.OpenElement(92, "strong");
                    builder.AddContent(93, h.FieldDisplayName);
                    builder.AddContent(94, ":");
                    builder.CloseElement();
                    builder.AddMarkupContent(95, " ");
                    builder.OpenElement(96, "span");
                    builder.AddAttribute(97, "class", "text-decoration-line-through text-muted");
                    builder.AddContent(98, h.OldDisplayValue);
                    builder.CloseElement();
                    builder.AddMarkupContent(99, " <i class=\"bi bi-arrow-right mx-1\"></i> ");
                    builder.OpenElement(100, "span");
                    builder.AddAttribute(101, "class", "text-success fw-bold");
                    builder.AddContent(102, h.NewDisplayValue);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(103, TransactionHistoryDisplay.FormatSummary(h));
                }
                builder.CloseElement();

                builder.OpenElement(104, "td");
                builder.AddAttribute(105, "class", "text-muted small");
                builder.AddContent(106, "#");
                builder.AddContent(107, h.TransactionId);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The note appears only when the database total exceeds 50, matching the 50 passed to
            // GetRecentHistoryAsync in LoadEditHistory; for example, 120 rows shows the note with
            // 全120件.
            if (editHistoryCount > 50)
            {
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "text-center text-muted small mt-2");
                builder.AddMarkupContent(110, "最新50件を表示しています（全");
                builder.AddContent(111, editHistoryCount);
                builder.AddMarkupContent(112, "件）");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns raw HTML for the type column. Any value not listed, including "Updated", falls to
    /// the yellow 変更 badge, and "Agent" gets its own badge here while the CSV mapper passes it
    /// through unchanged.
    /// </summary>
    private static string GetChangeTypeBadge(string changeType) => changeType switch
    {
        "Created" => "<span class=\"badge bg-success\">作成</span>",
        "Deleted" => "<span class=\"badge bg-danger\">削除</span>",
        "Receipt" => "<span class=\"badge bg-info text-dark\">証憑</span>",
        "Agent" => "<span class=\"badge bg-primary\">エージェント</span>",
        _ => "<span class=\"badge bg-warning text-dark\">変更</span>"
    };

    /// <summary>
    /// Same three-state structure as the edits tab: spinner when batches is null, an empty message
    /// when it has no rows, otherwise a table with a delete button per batch.
    /// </summary>
    private void RenderBatchesTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "card");

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "card-header bg-secondary text-white d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(117, "<span><i class=\"bi bi-magic me-2\"></i>自動生成履歴</span>");
        if (batches != null && batches.Count > 0)
        {
            RenderExportButtons(builder, ExportBatchHistoryPdf, ExportBatchHistoryCsv);
        }
        builder.CloseElement();

        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "card-body");
        builder.AddMarkupContent(120, "<p class=\"text-muted small mb-3\">\r\n                定期取引、減価償却、家事按分などで自動生成された取引の履歴です。間違って生成された場合は、ここから一括削除できます。\r\n            </p>");

        if (batches == null)
        {
            builder.AddMarkupContent(121, SpinnerMarkup);
        }
        else if (!batches.Any())
        {
            RenderEmpty(builder, "自動生成履歴はありません");
        }
        else
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "table-responsive");
            builder.OpenElement(124, "table");
            builder.AddAttribute(125, "class", "table table-hover");
            builder.AddMarkupContent(126, "<thead class=\"table-light\"><tr><th>日時</th>\r\n                                <th>種類</th>\r\n                                <th>説明</th>\r\n                                <th>件数</th>\r\n                                <th>操作</th></tr></thead>");
            builder.OpenElement(127, "tbody");
            foreach (var batch in batches)
            {
                builder.OpenElement(128, "tr");

                builder.OpenElement(129, "td");
                builder.AddAttribute(130, "class", "text-muted small");
                builder.AddContent(131, batch.CreatedAt.ToString("yyyy/MM/dd HH:mm"));
                builder.CloseElement();

                builder.OpenElement(132, "td");
                builder.OpenElement(133, "span");
                builder.AddAttribute(134, "class", "badge " + GetTypeBadgeClass(batch.Type));
                builder.AddContent(135, GetTypeDisplayName(batch.Type));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(136, "td");
                builder.AddContent(137, batch.Description);
                builder.CloseElement();

                builder.OpenElement(138, "td");
                builder.OpenElement(139, "span");
                builder.AddAttribute(140, "class", "badge bg-light text-dark");
                // Reads the Transactions collection loaded by Include in LoadBatches; the count
                // shown is the number of transactions in the batch.
                builder.AddContent(141, batch.Transactions.Count);
                builder.AddMarkupContent(142, " 件");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(143, "td");
                builder.OpenElement(144, "button");
                builder.AddAttribute(145, "class", "btn btn-outline-danger btn-sm");
                // The foreach variable is captured per iteration in C#, so each button calls
                // ConfirmDelete with its own row's batch.
                builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(batch)));
                builder.AddMarkupContent(147, "<i class=\"bi bi-trash me-1\"></i>取り消し");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders two cards: asset depreciation status, with a spinner while fixedAssets is null, and
    /// the depreciation history log below it.
    /// </summary>
    private void RenderAssetsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "card mb-4");
        builder.AddMarkupContent(169, "<div class=\"card-header bg-warning text-dark\"><i class=\"bi bi-building me-2\"></i>固定資産の償却状況\r\n        </div>");
        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "card-body");
        builder.AddMarkupContent(172, "<p class=\"text-muted small mb-3\">\r\n                登録された固定資産の累計償却額と残存簿価を確認できます。償却が完了すると備忘価額（1円）が残ります。\r\n            </p>");

        if (fixedAssets == null)
        {
            builder.AddMarkupContent(173, SpinnerMarkup);
        }
        else if (!fixedAssets.Any())
        {
            RenderEmpty(builder, "固定資産がありません");
        }
        else
        {
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "table-responsive");
            builder.OpenElement(177, "table");
            builder.AddAttribute(178, "class", "table table-hover");
            builder.AddMarkupContent(179, "<thead class=\"table-light\"><tr><th>資産名</th>\r\n                                <th class=\"text-end\">取得価額</th>\r\n                                <th class=\"text-end\">累計償却額</th>\r\n                                <th class=\"text-end\">残存簿価</th>\r\n                                <th style=\"width: 200px;\">償却進捗</th>\r\n                                <th>状態</th></tr></thead>");
            builder.OpenElement(180, "tbody");
            foreach (var asset in fixedAssets)
            {
                // Percentage of cost already depreciated; for example, cost 1,000,000 and
                // accumulated 300,000 give 30.0. A zero or negative cost yields 0 instead of
                // dividing by zero.
                var progress = asset.AcquisitionCost > 0 ? asset.AccumulatedDepreciation / asset.AcquisitionCost * 100 : 0m;

                builder.OpenElement(181, "tr");

                builder.OpenElement(182, "td");
                builder.OpenElement(183, "strong");
                builder.AddContent(184, asset.Name);
                builder.CloseElement();
                builder.AddMarkupContent(185, "<br>");
                builder.OpenElement(186, "small");
                builder.AddAttribute(187, "class", "text-muted");
                builder.AddContent(188, $"取得日: {asset.AcquisitionDate:yyyy/MM/dd} | 耐用年数: {asset.UsefulLife}年");
                builder.CloseElement();
                builder.CloseElement();

                // Each RenderYenCell call reuses sequence numbers 190–192 inside the loop body,
                // the same way repeated RenderTab calls do.
                RenderYenCell(builder, "text-end", asset.AcquisitionCost);
                RenderYenCell(builder, "text-end text-danger", asset.AccumulatedDepreciation);
                RenderYenCell(builder, "text-end fw-bold", asset.BookValue);

                builder.OpenElement(209, "td");
                builder.OpenElement(210, "div");
                builder.AddAttribute(211, "class", "progress");
                builder.AddAttribute(212, "style", "height: 20px;");
                builder.OpenElement(213, "div");
                builder.AddAttribute(214, "class", "progress-bar " + (asset.IsFullyDepreciated ? "bg-success" : "bg-primary"));
                builder.AddAttribute(215, "role", "progressbar");
                // The width uses one decimal, for example "width: 30.0%", while the visible label
                // uses no decimals, for example "30%"; both use current-culture formatting.
                builder.AddAttribute(216, "style", "width: " + progress.ToString("F1") + "%");
                builder.AddAttribute(217, "aria-valuenow", progress);
                builder.AddAttribute(218, "aria-valuemin", "0");
                builder.AddAttribute(219, "aria-valuemax", "100");
                builder.AddContent(220, progress.ToString("F0") + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(223, "td");
                builder.AddMarkupContent(224, asset.IsFullyDepreciated
                    ? "<span class=\"badge bg-success\"><i class=\"bi bi-check-circle me-1\"></i>償却完了</span>"
                    : "<span class=\"badge bg-primary\"><i class=\"bi bi-hourglass-split me-1\"></i>償却中</span>");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "card");
        builder.AddMarkupContent(228, "<div class=\"card-header bg-body-tertiary\"><i class=\"bi bi-clock-history me-2\"></i>償却履歴\r\n        </div>");
        builder.OpenElement(229, "div");
        builder.AddAttribute(230, "class", "card-body");

        // Unlike the other lists, a null assetHistory shows the empty message rather than a
        // spinner, because the status card above already shows the spinner while loading.
        if (assetHistory == null || !assetHistory.Any())
        {
            RenderEmpty(builder, "償却履歴はありません");
        }
        else
        {
            builder.OpenElement(232, "div");
            builder.AddAttribute(233, "class", "table-responsive");
            builder.OpenElement(234, "table");
            builder.AddAttribute(235, "class", "table table-sm table-hover");
            builder.AddMarkupContent(236, "<thead class=\"table-light\"><tr><th>日時</th>\r\n                                <th>資産名</th>\r\n                                <th>種別</th>\r\n                                <th>年度</th>\r\n                                <th class=\"text-end\">償却額</th>\r\n                                <th class=\"text-end\">累計</th>\r\n                                <th class=\"text-end\">簿価</th>\r\n                                <th>備考</th></tr></thead>");
            builder.OpenElement(237, "tbody");
            foreach (var entry in assetHistory)
            {
                builder.OpenElement(238, "tr");

                builder.OpenElement(239, "td");
                builder.AddAttribute(240, "class", "text-muted small");
                builder.AddContent(241, entry.RecordedAt.ToString("yyyy/MM/dd HH:mm"));
                builder.CloseElement();

                builder.OpenElement(243, "td");
                // The asset name comes from the FixedAsset navigation property, which may be
                // absent; a null name renders an empty cell.
                builder.AddContent(244, entry.FixedAsset?.Name);
                builder.CloseElement();

                builder.OpenElement(246, "td");
                // Depreciation and Acquisition get fixed badges; any other type, such as the
                // "Rollback" rows written by ConfirmDelete, is shown as its raw string in a grey
                // badge.
                if (entry.ChangeType == "Depreciation")
                {
                    builder.AddMarkupContent(247, "<span class=\"badge bg-warning text-dark\">償却</span>");
                }
                else if (entry.ChangeType == "Acquisition")
                {
                    builder.AddMarkupContent(248, "<span class=\"badge bg-success\">取得</span>");
                }
                else
                {
                    builder.OpenElement(249, "span");
                    builder.AddAttribute(250, "class", "badge bg-secondary");
                    builder.AddContent(251, entry.ChangeType);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(253, "td");
                // Entries without a year show "-"; otherwise the year is followed by 年度, for
                // example "2024年度".
                builder.AddContent(254, entry.Year.HasValue ? $"{entry.Year}年度" : "-");
                builder.CloseElement();

                RenderYenCell(builder, "text-end", entry.Amount);
                RenderYenCell(builder, "text-end text-danger", entry.AccumulatedAfter);
                RenderYenCell(builder, "text-end fw-bold", entry.BookValueAfter);

                builder.OpenElement(271, "td");
                builder.AddAttribute(272, "class", "text-muted small");
                builder.AddContent(273, entry.Notes);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Formats with N0: thousands separators and no decimals, rounded. For example, 1234567.6
    /// becomes ¥1,234,568 in a culture such as ja-JP.
    /// </summary>
    private static void RenderYenCell(RenderTreeBuilder builder, string cssClass, decimal amount)
    {
        builder.OpenElement(190, "td");
        builder.AddAttribute(191, "class", cssClass);
        builder.AddContent(192, "¥" + amount.ToString("N0"));
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Asset data is left out here; it loads only when the assets tab is opened.
        await LoadData();
    }

    private async Task LoadData()
    {
        // The two loads run concurrently; this works because each one creates its own scope and
        // DbContext, since a single EF Core context does not support parallel queries.
        await Task.WhenAll(
            LoadBatches(),
            LoadEditHistory()
        );
    }

    private async Task LoadBatches()
    {
        // The scope and its context are disposed when the method returns, after ToListAsync has
        // materialized the list.
        using var scope = ScopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        
        // Newest first, with each batch's transactions included so the count column and delete
        // confirmation can use them; no tracking, because this list is only displayed and
        // exported.
        batches = await context.TransactionBatches
            .Include(b => b.Transactions)
            .OrderByDescending(b => b.CreatedAt)
            .AsNoTracking()
            .ToListAsync();
    }

    private async Task LoadEditHistory()
    {
        using var scope = ScopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The history service is resolved from the same new scope as the context, keeping both
        // queries in this method off the context used by LoadBatches.
        var historyService = scope.ServiceProvider.GetRequiredService<TransactionHistoryService>();
        
        // The two awaits run one after another on this scope; editHistory is set before the total
        // count, so a render in between can briefly show rows with a zero badge.
        editHistory = await historyService.GetRecentHistoryAsync(50);
        editHistoryCount = await context.TransactionHistories.CountAsync();
    }

    // Load asset data only when needed
    private async Task LoadAssetData()
    {
        // Both assets and their history come from DepreciationService, the injected instance
        // rather than a scoped one, and are awaited in sequence.
        try 
        {
            fixedAssets = await DepreciationService.GetAssetsWithDepreciationStatusAsync();
            assetHistory = await DepreciationService.GetAssetHistoryAsync();
        }
        catch (Exception) 
        {
             // Initialize to prevent loading spinner forever
             fixedAssets = new(); 
             assetHistory = new();
        }
    }

    /// <summary>
    /// Sets the active tab before loading, so the click re-renders into the assets tab; it shows
    /// the spinner if no data is loaded yet.
    /// </summary>
    private async Task OnAssetsTabClicked()
    {
        activeTab = "assets";
        // Every click reloads, so returning to the tab after a depreciation batch deletion picks
        // up the rolled-back totals.
        await LoadAssetData();  // Load when tab is clicked
    }

    /// <summary>
    /// Asks for confirmation, then deletes the batch and its transactions. For depreciation batches
    /// it first subtracts each transaction's amount from the matching asset's accumulated
    /// depreciation and logs a Rollback history row.
    /// </summary>
    private async Task ConfirmDelete(TransactionBatch batch)
    {
        // The extra warning is appended only for depreciation batches, because only that type
        // changes fixed-asset totals on deletion.
        var extraWarning = batch.Type == "Depreciation" 
            ? "\n\n⚠️ 減価償却の取消：固定資産の累計償却額も同時にロールバックされます。" 
            : "";
        
        var msg = $"{batch.Description} (作成日: {batch.CreatedAt:yyyy/MM/dd HH:mm}) を取り消しますか？\n関連する {batch.Transactions.Count} 件の取引も削除されます。{extraWarning}";
        
        // Awaits the modal's bool result; nothing is touched unless the user confirms.
        var confirmed = await ConfirmModal.ShowAsync(
            message: msg,
            title: "一括削除の確認",
            confirmText: "削除する",
            cancelText: "キャンセル",
            type: ConfirmationModal.ConfirmationType.Danger);
            
        if (confirmed)
        {
            using var scope = ScopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            
            // The batch is re-read from a fresh, tracked context, because the displayed instance
            // came from a no-tracking query and cannot be removed or updated through this context.
            var batchToDelete = await context.TransactionBatches
                .Include(b => b.Transactions)
                .FirstOrDefaultAsync(b => b.Id == batch.Id);

            // A batch that no longer exists, such as one already deleted elsewhere, skips the save
            // entirely, but the list is still reloaded below.
            if (batchToDelete != null)
            {
                // Special handling for Depreciation: rollback FixedAsset.AccumulatedDepreciation
                if (batchToDelete.Type == "Depreciation")
                {
                    // The asset is looked up per transaction, so a batch covering several assets
                    // updates each asset separately.
                    foreach (var tx in batchToDelete.Transactions)
                    {
                        // The asset name is recovered by removing the fixed description prefix
                        // used for depreciation transactions. If the text after removal matches no
                        // asset name, that transaction's rollback is skipped while the transaction
                        // is still deleted.
                        var assetName = tx.Description.Replace("減価償却費計上: ", "");
                        var asset = await context.FixedAssets
                            .FirstOrDefaultAsync(a => a.Name == assetName);
                            
                        if (asset != null)
                        {
                            // Clamped at zero: accumulated 200,000 with a 50,000 transaction
                            // becomes 150,000, while a 250,000 transaction would give −50,000 and
                            // is stored as 0.
                            asset.AccumulatedDepreciation = Math.Max(0, asset.AccumulatedDepreciation - tx.Amount);
                            // The history row records a negative amount and the asset's totals
                            // after the subtraction, so the log shows the reversal next to the
                            // original depreciation entries.
                            context.FixedAssetHistories.Add(new FixedAssetHistory
                            {
                                FixedAssetId = asset.Id,
                                RecordedAt = DateTime.Now,
                                ChangeType = "Rollback",
                                Year = tx.Date.Year,
                                Amount = -tx.Amount,
                                AccumulatedAfter = asset.AccumulatedDepreciation,
                                BookValueAfter = asset.BookValue,
                                Notes = $"バッチ削除による取消（{batchToDelete.Description}）"
                            });
                        }
                    }
                }
                
                // The removals and the asset updates above are all committed by the single
                // SaveChangesAsync, so they succeed or fail together.
                context.Transactions.RemoveRange(batchToDelete.Transactions);
                context.TransactionBatches.Remove(batchToDelete);
                await context.SaveChangesAsync();
            }
            
            // Reloading replaces the list with fresh data, so the deleted row disappears and the
            // tab badge count updates.
            await LoadBatches();
            
            // Invalidate asset cache when deleting depreciation batch
            if (batch.Type == "Depreciation")
            {
                fixedAssets = null;
                assetHistory = null;
            }
        }
    }

    /// <summary>
    /// Unknown batch types display as their raw type string; the CSV export and the batch table
    /// both use this mapping.
    /// </summary>
    private string GetTypeDisplayName(string type) => type switch
    {
        "Recurring" => "定期取引",
        "Depreciation" => "減価償却",
        "Apportionment" => "家事按分",
        "CsvImport" => "CSVインポート",
        _ => type
    };

    /// <summary>
    /// Badge colors for batch types; unknown types fall back to a grey badge.
    /// </summary>
    private string GetTypeBadgeClass(string type) => type switch
    {
        "Recurring" => "bg-info text-dark",
        "Depreciation" => "bg-warning text-dark",
        "Apportionment" => "bg-success",
        "CsvImport" => "bg-primary",
        _ => "bg-secondary"
    };

    // === CSV EXPORTS ===
    private async Task ExportEditHistoryCsv()
    {
        // Returns without exporting until the edit history has loaded, although the export itself
        // re-queries the database.
        if (editHistory == null) return;
        // Setting the flag and calling StateHasChanged before the first await lets the disabled
        // buttons render while the query and download run.
        isExporting = true;
        StateHasChanged();
        
        try
        {
            using var histScope = ScopeFactory.CreateScope();
            var context = histScope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Exports up to the 500 newest history rows straight from the database, which can be
            // more than the 50 shown on screen.
            var allHistory = await context.TransactionHistories
                .OrderByDescending(h => h.EditedAt)
                .Take(500)
                .ToListAsync();
            
            var csv = new StringBuilder();
            csv.AppendLine("日時,種別,内容,取引ID");
            
            foreach (var h in allHistory)
            {
                var dateStr = h.EditedAt.ToString("yyyy/MM/dd HH:mm");
                var typeStr = GetChangeTypeDisplay(h.ChangeType);
                var summary = h.Summary ?? "";
                // Every field is wrapped in double quotes, and quotes inside the summary are
                // doubled per CSV rules; for example, a "b" is written as "a ""b""". The date and
                // type texts are not escaped.
                csv.AppendLine($"\"{dateStr}\",\"{typeStr}\",\"{summary.Replace("\"", "\"\"")}\",\"{h.TransactionId}\"");
            }
            
            // GetBytes writes UTF-8 without a byte order mark.
            var bytes = Encoding.UTF8.GetBytes(csv.ToString());
            var fileName = $"取引編集履歴_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            // Passes the file name, Base64 content and MIME type to the browser-side
            // downloadFileFromBase64 function; the timestamped name keeps repeated exports from
            // sharing a file name.
            await JS.InvokeVoidAsync("downloadFileFromBase64", fileName, Convert.ToBase64String(bytes), "text/csv");
        }
        finally
        {
            // Runs even when the query or JS call throws, so the buttons are re-enabled; the
            // exception itself still propagates.
            isExporting = false;
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// Builds the CSV from the already-loaded batches list rather than re-querying, so it matches
    /// what the table shows.
    /// </summary>
    private async Task ExportBatchHistoryCsv()
    {
        if (batches == null) return;
        isExporting = true;
        StateHasChanged();
        
        try
        {
            var csv = new StringBuilder();
            csv.AppendLine("日時,種類,説明,件数");
            
            foreach (var b in batches)
            {
                var dateStr = b.CreatedAt.ToString("yyyy/MM/dd HH:mm");
                var typeStr = GetTypeDisplayName(b.Type);
                var desc = b.Description ?? "";
                // Guards against a null Transactions collection by writing 0 as the count.
                var count = b.Transactions?.Count ?? 0;
                csv.AppendLine($"\"{dateStr}\",\"{typeStr}\",\"{desc.Replace("\"", "\"\"")}\",\"{count}\"");
            }
            
            var bytes = Encoding.UTF8.GetBytes(csv.ToString());
            var fileName = $"自動生成履歴_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            await JS.InvokeVoidAsync("downloadFileFromBase64", fileName, Convert.ToBase64String(bytes), "text/csv");
        }
        finally
        {
            isExporting = false;
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// CSV text for edit change types; unlike the on-screen badge, unlisted values such as "Agent"
    /// are written as their raw string.
    /// </summary>
    private string GetChangeTypeDisplay(string changeType) => changeType switch
    {
        "Created" => "作成",
        "Updated" => "変更",
        "Deleted" => "削除",
        "Receipt" => "証憑",
        _ => changeType
    };

    // === PDF EXPORTS ===
    private async Task ExportEditHistoryPdf()
    {
        if (editHistory == null) return;
        isExporting = true;
        StateHasChanged();
        
        try
        {
            using var histScope = ScopeFactory.CreateScope();
            var context = histScope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var allHistory = await context.TransactionHistories
                .OrderByDescending(h => h.EditedAt)
                .Take(500)
                .ToListAsync();
            
            // The PDF is built synchronously from the re-queried rows, up to 500, before the bytes
            // are sent to the browser.
            var pdfBytes = PdfService.GenerateEditHistoryPdf(allHistory);
            var fileName = $"取引編集履歴_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            
            await JS.InvokeVoidAsync("downloadFileFromBase64", fileName, Convert.ToBase64String(pdfBytes), "application/pdf");
        }
        finally
        {
            isExporting = false;
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// Uses the in-memory batches list, including the transactions loaded by LoadBatches, as the
    /// only input to the PDF.
    /// </summary>
    private async Task ExportBatchHistoryPdf()
    {
        if (batches == null) return;
        isExporting = true;
        StateHasChanged();
        
        try
        {
            var pdfBytes = PdfService.GenerateBatchHistoryPdf(batches);
            var fileName = $"自動生成履歴_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            
            await JS.InvokeVoidAsync("downloadFileFromBase64", fileName, Convert.ToBase64String(pdfBytes), "application/pdf");
        }
        finally
        {
            isExporting = false;
            StateHasChanged();
        }
    }
}
