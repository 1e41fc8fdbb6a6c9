/*
 * Renders a reports page that combines the period's accounting figures with several indicators:
 * cash runway, client revenue ranking with an hourly-rate calculator, fixed-cost and overspending
 * checks, a monthly trend chart, a waterfall chart, a tax simulation, and P/L and B/S tables with
 * CSV and PDF export. OnInitializedAsync fills the report fields from DataService. The hand-built
 * render tree reads those fields, and sections whose field is still null are left out. Charts and
 * Bootstrap popovers are drawn through JavaScript interop after rendering. Language-change and
 * data-refresh events rebuild the fields and redraw the charts, and Dispose unsubscribes from both
 * events and destroys the charts.
 */
using AccountingSaaS.UI.Data;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.Linq;
using System.IO;

namespace AccountingSaaS.UI.Components.Pages;

/// <summary>
/// Only users who satisfy the "CanViewReports" authorization policy can reach this page at
/// "/reports"; the route is declared as an attribute because the markup is built in code.
/// </summary>
[Authorize(Policy = "CanViewReports")]
[Route("/reports")]
public class Reports : ComponentBase, IDisposable
{
    /// <summary>
    /// JSRuntime drives every browser-side action here: chart drawing and destruction, popover
    /// setup and file download.
    /// </summary>
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    /// <summary>
    /// DataRefresh raises OnRefreshRequested when other parts of the UI change data, which lets
    /// this page recalculate without a reload.
    /// </summary>
    [Inject] private UiDataRefreshService DataRefresh { get; set; } = default!;
    /// <summary>
    /// L supplies every visible string through T(key, args…) and raises OnLanguageChanged, which
    /// forces a re-render and a rebuild of the chart labels.
    /// </summary>
    [Inject] private LocalizationService L { get; set; } = default!;
    /// <summary>
    /// DataService is the source of every figure on the page; each report field below is replaced
    /// wholesale by one of its async calls.
    /// </summary>
    [Inject] private DataService DataService { get; set; } = default!;
    [Inject] private PdfExportService PdfExportService { get; set; } = default!;
    [Inject] private CsvExportService CsvExportService { get; set; } = default!;
    [Inject] private AccountingSaaS.UI.Data.ApplicationDbContext DbContext { get; set; } = default!;

    /// <summary>
    /// Starts as an empty report instead of null, so the P/L table can render zero amounts before
    /// CalculateReports has finished.
    /// </summary>
    private ProfitAndLossReport PnLReport = new();
    /// <summary>
    /// Balance sheet as of today; it is replaced on each CalculateReports call and is also the
    /// input to the B/S CSV and PDF exports.
    /// </summary>
    private BalanceSheetReport BsReport = new();
    /// <summary>
    /// Previous-year P/L. It is only refetched while ShowComparison is true, so after the toggle is
    /// switched off it keeps the last fetched values, which are not rendered.
    /// </summary>
    private ProfitAndLossReport PnLReportPrev = new();
    /// <summary>
    /// Monthly revenue, expense and net income rows for CurrentYear. RenderChart sorts them by
    /// Month before building the three chart series.
    /// </summary>
    private List<MonthlyPnLItem> MonthlyTrends = new();
    /// <summary>
    /// Fixed when the component is created. All P/L, trend, tax and comparison ranges are derived
    /// from this year.
    /// </summary>
    private int CurrentYear = DateTime.Today.Year;
    /// <summary>
    /// While null the tax card shows a spinner instead of the figures, which is the state until the
    /// first CalculateReports call completes.
    /// </summary>
    private TaxEstimation? TaxEstimation;
    /// <summary>
    /// Drives both the extra P/L columns and whether CalculateReports fetches the previous year. It
    /// is changed only by the compare switch.
    /// </summary>
    private bool ShowComparison;
    /// <summary>
    /// CashRunway, GrowthIndicators, HealthCheck and WaterfallData stay null until loaded, and each
    /// null value removes its whole card from the render tree.
    /// </summary>
    private CashRunwayResult? CashRunway;
    private GrowthIndicators? GrowthIndicators;
    /// <summary>
    /// Bound to the hours input as the user types. It is only sent to DataService when the
    /// calculate button is pressed or a data refresh runs.
    /// </summary>
    private int? WorkHoursInput;
    private HealthCheckResult? HealthCheck;
    private WaterfallData? WaterfallData;
    /// <summary>
    /// Once true, OnDataRefreshRequested redraws charts itself. Before that, OnAfterRenderAsync is
    /// responsible for the first drawing with loaded data.
    /// </summary>
    private bool _chartsReady; // 初期レンダーで両チャートを描画済みかのフラグ
    /// <summary>
    /// Set only after all five loads in OnInitializedAsync finish. OnAfterRenderAsync uses it to
    /// tell a render with real data from the initial empty one.
    /// </summary>
    private bool _dataLoaded; // 初期データの読み込みが完了したかのフラグ

    /// <summary>
    /// Writes the markup directly. Each sequence number is a fixed position in this method, and the
    /// renderer diffs by it, so new nodes need their own unique numbers and existing ones must not
    /// be reused for different content. Inside loops the same numbers repeat on purpose, once per
    /// item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Yen-per-hour thresholds for colouring the hourly rate: at least 2500 is green, at least
        // 1000 is amber, anything lower is red and also triggers the low-rate warning.
        const int GoodHourlyRate = 2500;
        const int LowHourlyRate = 1000;

        // Sets the browser tab title through the PageTitle component, using the same localized
        // string as the h1 below.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("reports.title"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L.T("reports.title"));
        builder.CloseElement();

        // 資金ショート予測
        if (CashRunway != null)
        {
            // Runway card: one of three alert levels picks the border colour, the header badge,
            // the number colour, the explanatory sentence and the progress bar colour.
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "row mb-4");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col-md-12");
            builder.OpenElement(10, "div");
            // GetRunwayCardClass maps the alert level to a coloured border, so the card and badge
            // always agree with CashRunway.AlertLevel.
            builder.AddAttribute(11, "class", "card shadow-sm " + GetRunwayCardClass());
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(14, "h5");
            builder.AddAttribute(15, "class", "m-0");
            // AddMarkupContent inserts raw HTML, so it is used only for fixed icon markup.
            // Localized text always goes through AddContent, which is encoded.
            builder.AddMarkupContent(16, "<i class=\"bi bi-hourglass-split me-2\"></i>");
            builder.AddContent(17, L.T("reports.runway.title"));
            builder.AddMarkupContent(18, " ");
            builder.OpenElement(19, "i");
            builder.AddAttribute(20, "class", "bi bi-info-circle text-muted ms-2");
            builder.AddAttribute(21, "style", "cursor: help; font-size: 0.8em;");
            builder.AddAttribute(22, "data-bs-toggle", "popover");
            builder.AddAttribute(23, "data-bs-trigger", "hover focus");
            builder.AddAttribute(24, "data-bs-placement", "right");
            builder.AddAttribute(25, "data-bs-html", "true");
            builder.AddAttribute(26, "data-bs-title", L.T("reports.popover.runway.title"));
            // Each popover icon carries its title and body as data-bs-* attributes.
            // RefreshPopoversAsync turns these into live Bootstrap popovers after rendering, so
            // the attributes alone show nothing.
            builder.AddAttribute(27, "data-bs-content", L.T("reports.popover.runway.content"));
            builder.CloseElement();
            // Critical and Warning get their own badges, and every other level, including any
            // value added later, falls through to the safe badge.
            if (CashRunway.AlertLevel == CashRunwayAlertLevel.Critical)
            {
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "badge bg-danger ms-2");
                builder.AddContent(30, L.T("reports.badge.danger"));
                builder.CloseElement();
            }
            else if (CashRunway.AlertLevel == CashRunwayAlertLevel.Warning)
            {
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "badge bg-warning text-dark ms-2");
                builder.AddContent(33, L.T("reports.badge.warning"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "badge bg-success ms-2");
                builder.AddContent(36, L.T("reports.badge.safe"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(37, " ");
            builder.OpenElement(38, "small");
            builder.AddAttribute(39, "class", "text-muted");
            builder.AddContent(40, L.T("reports.runway.subtitle"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(41, " ");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "card-body");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "row align-items-center");
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "col-md-5 text-center");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "display-4 fw-bold " + GetRunwayTextClass());
            // A RunwayMonths value of 999 or more is shown as ∞ instead of a number. Any smaller
            // value is printed with one decimal, e.g. 4.56 becomes "4.6".
            if (CashRunway.RunwayMonths >= 999m)
            {
                builder.AddMarkupContent(50, "<span>∞</span>");
            }
            else
            {
                builder.OpenElement(51, "span");
                builder.AddContent(52, CashRunway.RunwayMonths.ToString("F1"));
                builder.CloseElement();
            }
            builder.OpenElement(53, "span");
            builder.AddAttribute(54, "class", "fs-4 fw-normal");
            builder.AddContent(55, L.T("reports.runway.months"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, " ");
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "text-muted mt-2");
            // Only the critical message takes an argument, the runway months formatted the same
            // way as the headline number.
            if (CashRunway.AlertLevel == CashRunwayAlertLevel.Critical)
            {
                builder.AddMarkupContent(59, "<i class=\"bi bi-exclamation-triangle-fill text-danger me-1\"></i> ");
                builder.OpenElement(60, "span");
                builder.AddContent(61, L.T("reports.runway.alert.critical", CashRunway.RunwayMonths.ToString("F1")));
                builder.CloseElement();
            }
            else if (CashRunway.AlertLevel == CashRunwayAlertLevel.Warning)
            {
                builder.AddMarkupContent(62, "<i class=\"bi bi-exclamation-circle text-warning me-1\"></i> ");
                builder.OpenElement(63, "span");
                builder.AddContent(64, L.T("reports.runway.alert.warning"));
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(65, "<i class=\"bi bi-check-circle text-success me-1\"></i> ");
                builder.OpenElement(66, "span");
                builder.AddContent(67, L.T("reports.runway.alert.safe"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(68, " ");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "col-md-7");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "row g-3");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "col-6");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "p-3 bg-body-tertiary rounded");
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "small text-muted mb-1");
            builder.AddMarkupContent(79, "<i class=\"bi bi-wallet2 me-1\"></i>");
            builder.AddContent(80, L.T("reports.runway.cash_balance"));
            builder.CloseElement();
            builder.AddMarkupContent(81, " ");
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "fs-4 fw-semibold");
            // "C0" formats as currency in the current culture with no decimals, so symbol and
            // grouping follow the thread culture, not the language chosen in L.
            builder.AddContent(84, CashRunway.CashBalance.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(85, " ");
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "col-6");
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "p-3 bg-body-tertiary rounded");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "small text-muted mb-1");
            builder.AddMarkupContent(92, "<i class=\"bi bi-arrow-down-circle me-1\"></i>");
            builder.AddContent(93, L.T("reports.runway.avg_expense"));
            builder.CloseElement();
            builder.AddMarkupContent(94, " ");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "fs-4 fw-semibold text-danger");
            builder.AddContent(97, CashRunway.AverageMonthlyExpense.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(98, " ");
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "mt-3");
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "progress");
            builder.AddAttribute(103, "style", "height: 12px;");
            // The bar spans 12 months. For example, 4.5 months gives 4.5 / 12 × 100 = 37.5% width,
            // and anything from 12 months upward is clamped to 100%.
            var runwayPercent = Math.Min(100d, (double)CashRunway.RunwayMonths / 12d * 100d);
            // The bar colour follows the same three-way alert mapping as the badge, so all three
            // indicators change together.
            var runwayBarClass = CashRunway.AlertLevel switch
            {
                CashRunwayAlertLevel.Critical => "bg-danger",
                CashRunwayAlertLevel.Warning => "bg-warning",
                _ => "bg-success"
            };
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "progress-bar " + runwayBarClass);
            builder.AddAttribute(106, "role", "progressbar");
            // The computed percentage is concatenated into the inline style, and the same value is
            // exposed to assistive technology through aria-valuenow.
            builder.AddAttribute(107, "style", "width: " + runwayPercent + "%;");
            builder.AddAttribute(108, "aria-valuenow", runwayPercent);
            builder.AddAttribute(109, "aria-valuemin", "0");
            builder.AddAttribute(110, "aria-valuemax", "100");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(111, " ");
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "d-flex justify-content-between small text-muted mt-1");
            // Fixed scale under the bar: the 3, 6 and 12 month ticks are labelled with the danger,
            // warning and safe badge texts, matching the colours above.
            builder.OpenElement(114, "span");
            builder.AddContent(115, L.T("reports.runway.scale.0"));
            builder.CloseElement();
            builder.AddMarkupContent(116, " ");
            builder.OpenElement(117, "span");
            builder.AddContent(118, L.T("reports.runway.scale.3"));
            builder.AddMarkupContent(119, "<br>");
            builder.OpenElement(120, "small");
            builder.AddAttribute(121, "class", "text-danger");
            builder.AddContent(122, L.T("reports.badge.danger"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(123, " ");
            builder.OpenElement(124, "span");
            builder.AddContent(125, L.T("reports.runway.scale.6"));
            builder.AddMarkupContent(126, "<br>");
            builder.OpenElement(127, "small");
            builder.AddAttribute(128, "class", "text-warning");
            builder.AddContent(129, L.T("reports.badge.warning"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(130, " ");
            builder.OpenElement(131, "span");
            builder.AddContent(132, L.T("reports.runway.scale.12"));
            builder.AddMarkupContent(133, "<br>");
            builder.OpenElement(134, "small");
            builder.AddAttribute(135, "class", "text-success");
            builder.AddContent(136, L.T("reports.badge.safe"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // 取引先別売上ランキング・時給計算
        if (GrowthIndicators != null && GrowthIndicators.TopClients.Any())
        {
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "row mb-4");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "col-md-8");
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "card shadow-sm h-100");
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "card-header");
            builder.OpenElement(145, "h5");
            builder.AddAttribute(146, "class", "m-0");
            builder.AddMarkupContent(147, "<i class=\"bi bi-pie-chart me-2\"></i>");
            builder.AddContent(148, L.T("reports.client_ranking.title"));
            builder.AddMarkupContent(149, " ");
            builder.OpenElement(150, "i");
            builder.AddAttribute(151, "class", "bi bi-info-circle text-muted ms-2");
            builder.AddAttribute(152, "style", "cursor: help; font-size: 0.8em;");
            builder.AddAttribute(153, "data-bs-toggle", "popover");
            builder.AddAttribute(154, "data-bs-trigger", "hover focus");
            builder.AddAttribute(155, "data-bs-placement", "bottom");
            builder.AddAttribute(156, "data-bs-html", "true");
            builder.AddAttribute(157, "data-bs-title", L.T("reports.popover.client_ranking.title"));
            builder.AddAttribute(158, "data-bs-content", L.T("reports.popover.client_ranking.content"));
            builder.CloseElement();
            builder.AddMarkupContent(159, " ");
            builder.OpenElement(160, "small");
            builder.AddAttribute(161, "class", "text-muted");
            builder.AddContent(162, "(");
            // The year label uses today's calendar year, not CurrentYear. Both are the same only
            // while the page stays open within the year it was created.
            builder.AddContent(163, L.T("reports.year_label", DateTime.Today.Year));
            builder.AddContent(164, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(165, " ");
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "card-body");
            // The Pareto hint appears only when one to three clients make up the 80% share. Zero
            // or more than three clients shows no hint.
            if (GrowthIndicators.ClientCount80Percent > 0 && GrowthIndicators.ClientCount80Percent <= 3)
            {
                builder.OpenElement(168, "div");
                builder.AddAttribute(169, "class", "alert alert-info py-2 mb-3");
                builder.AddMarkupContent(170, "<i class=\"bi bi-lightbulb me-1\"></i> ");
                builder.AddContent(171, L.T("reports.pareto.law", GrowthIndicators.ClientCount80Percent));
                builder.CloseElement();
            }
            builder.OpenElement(172, "table");
            builder.AddAttribute(173, "class", "table table-sm table-hover");
            builder.OpenElement(174, "thead");
            builder.OpenElement(175, "tr");
            builder.AddMarkupContent(176, "<th style=\"width: 40px;\">#</th> ");
            builder.OpenElement(177, "th");
            builder.AddContent(178, L.T("reports.client_ranking.client"));
            builder.CloseElement();
            builder.AddMarkupContent(179, " ");
            builder.OpenElement(180, "th");
            builder.AddAttribute(181, "class", "text-end");
            builder.AddContent(182, L.T("reports.client_ranking.revenue"));
            builder.CloseElement();
            builder.AddMarkupContent(183, " ");
            builder.OpenElement(184, "th");
            builder.AddAttribute(185, "class", "text-end");
            builder.AddAttribute(186, "style", "width: 80px;");
            builder.AddContent(187, L.T("reports.client_ranking.share"));
            builder.CloseElement();
            builder.AddMarkupContent(188, " ");
            builder.OpenElement(189, "th");
            builder.AddAttribute(190, "style", "width: 150px;");
            builder.AddContent(191, L.T("reports.client_ranking.cumulative"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(192, " ");
            builder.OpenElement(193, "tbody");
            // rank is a 1-based counter over TopClients in the order DataService returns them. The
            // list is not re-sorted here.
            var rank = 0;
            foreach (var client in GrowthIndicators.TopClients)
            {
                rank++;
                // Rows whose running cumulative share is still at or below 80% are highlighted.
                // For example, cumulative values 45, 78 and 92 highlight the first two rows.
                var isTopShare = client.CumulativePercentage <= 80m;
                builder.OpenElement(194, "tr");
                builder.AddAttribute(195, "class", isTopShare ? "table-warning" : "");
                builder.OpenElement(196, "td");
                builder.OpenElement(197, "span");
                // The first three ranks get a primary badge and the rest a secondary one, whatever
                // their share.
                builder.AddAttribute(198, "class", "badge " + (rank <= 3 ? "bg-primary" : "bg-secondary"));
                builder.AddContent(199, rank);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(200, " ");
                builder.OpenElement(201, "td");
                builder.AddContent(202, client.ClientName);
                builder.CloseElement();
                builder.AddMarkupContent(203, " ");
                builder.OpenElement(204, "td");
                builder.AddAttribute(205, "class", "text-end");
                builder.AddContent(206, client.Amount.ToString("C0"));
                builder.CloseElement();
                builder.AddMarkupContent(207, " ");
                builder.OpenElement(208, "td");
                builder.AddAttribute(209, "class", "text-end");
                builder.AddContent(210, client.Percentage.ToString("F1"));
                builder.AddContent(211, "%");
                builder.CloseElement();
                builder.AddMarkupContent(212, " ");
                builder.OpenElement(213, "td");
                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "progress");
                builder.AddAttribute(216, "style", "height: 20px;");
                builder.OpenElement(217, "div");
                builder.AddAttribute(218, "class", "progress-bar " + (isTopShare ? "bg-warning" : "bg-secondary"));
                // The bar width is the cumulative percentage, so bars grow down the table. The
                // label is rounded with F0, e.g. 77.6 becomes "78%".
                builder.AddAttribute(219, "style", "width: " + client.CumulativePercentage + "%;");
                builder.AddContent(220, client.CumulativePercentage.ToString("F0"));
                builder.AddMarkupContent(221, "% ");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(222, " ");
            builder.OpenElement(223, "tfoot");
            builder.OpenElement(224, "tr");
            builder.AddAttribute(225, "class", "table-primary");
            builder.OpenElement(226, "td");
            builder.AddAttribute(227, "colspan", "2");
            builder.OpenElement(228, "strong");
            builder.AddContent(229, L.T("reports.client_ranking.total"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(230, " ");
            builder.OpenElement(231, "td");
            builder.AddAttribute(232, "class", "text-end");
            builder.OpenElement(233, "strong");
            builder.AddContent(234, GrowthIndicators.TotalRevenue.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(235, " ");
            // The footer's share column is a fixed "100%" and is not computed from the rows above.
            builder.AddMarkupContent(236, "<td class=\"text-end\">100%</td> <td></td>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(237, " ");
            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "col-md-4");
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "card shadow-sm h-100");
            builder.OpenElement(242, "div");
            builder.AddAttribute(243, "class", "card-header");
            builder.OpenElement(244, "h5");
            builder.AddAttribute(245, "class", "m-0");
            builder.AddMarkupContent(246, "<i class=\"bi bi-clock me-2\"></i>");
            builder.AddContent(247, L.T("reports.hourly_rate.title"));
            builder.AddMarkupContent(248, " ");
            builder.OpenElement(249, "i");
            builder.AddAttribute(250, "class", "bi bi-info-circle text-muted ms-2");
            builder.AddAttribute(251, "style", "cursor: help; font-size: 0.8em;");
            builder.AddAttribute(252, "data-bs-toggle", "popover");
            builder.AddAttribute(253, "data-bs-trigger", "hover focus");
            builder.AddAttribute(254, "data-bs-placement", "bottom");
            builder.AddAttribute(255, "data-bs-html", "true");
            builder.AddAttribute(256, "data-bs-title", L.T("reports.popover.hourly_rate.title"));
            builder.AddAttribute(257, "data-bs-content", L.T("reports.popover.hourly_rate.content"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(258, " ");
            builder.OpenElement(259, "div");
            builder.AddAttribute(260, "class", "card-body text-center");
            builder.OpenElement(261, "div");
            builder.AddAttribute(262, "class", "mb-3");
            builder.OpenElement(263, "label");
            builder.AddAttribute(264, "class", "form-label text-muted");
            builder.AddContent(265, L.T("reports.hourly_rate.hours"));
            builder.CloseElement();
            builder.AddMarkupContent(266, " ");
            builder.OpenElement(267, "div");
            builder.AddAttribute(268, "class", "input-group");
            // The hours field carries min 1 and max 744 only as HTML attributes.
            // CalculateHourlyRate itself checks only that a value is present and positive.
            builder.OpenElement(269, "input");
            builder.AddAttribute(270, "type", "number");
            builder.AddAttribute(271, "class", "form-control form-control-lg text-center");
            builder.AddAttribute(272, "placeholder", "160");
            builder.AddAttribute(273, "min", "1");
            builder.AddAttribute(274, "max", "744");
            // The value is formatted with the invariant culture, and the binder below parses with
            // the same culture, so the round trip does not depend on locale separators.
            builder.AddAttribute(275, "value", BindConverter.FormatValue(WorkHoursInput, CultureInfo.InvariantCulture));
            // The binder updates WorkHoursInput on each keystroke. Text that cannot be parsed as
            // int? is not assigned, so WorkHoursInput keeps its last value.
            builder.AddAttribute(276, "oninput", EventCallback.Factory.CreateBinder(this, (int? value) => WorkHoursInput = value, WorkHoursInput, CultureInfo.InvariantCulture));
            // Tells the renderer that the oninput handler keeps "value" in sync, so diffing does
            // not overwrite what the user is typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(277, " ");
            builder.OpenElement(278, "span");
            builder.AddAttribute(279, "class", "input-group-text");
            builder.AddContent(280, L.T("reports.hourly_rate.hours_unit"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(281, " ");
            builder.OpenElement(282, "button");
            builder.AddAttribute(283, "class", "btn btn-outline-primary mb-3");
            // The calculate button runs CalculateHourlyRate. Because it is an EventCallback on
            // this component, the component re-renders when the handler completes.
            builder.AddAttribute(284, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CalculateHourlyRate));
            builder.AddMarkupContent(285, "<i class=\"bi bi-calculator\"></i> ");
            builder.AddContent(286, L.T("reports.hourly_rate.calculate"));
            builder.CloseElement();
            // HourlyRate stays null until hours have been supplied to DataService. Until then a
            // prompt to enter hours is shown instead of the figure.
            if (GrowthIndicators.HourlyRate.HasValue)
            {
                builder.OpenElement(287, "div");
                builder.AddAttribute(288, "class", "mt-3 p-3 bg-body-tertiary rounded");
                builder.OpenElement(289, "div");
                builder.AddAttribute(290, "class", "small text-muted mb-1");
                builder.AddContent(291, L.T("reports.hourly_rate.your_rate"));
                builder.CloseElement();
                builder.AddMarkupContent(292, " ");
                builder.OpenElement(293, "div");
                // Three-way colour from the thresholds above. For example, 1800 is at least 1000
                // but below 2500, so it is amber.
                var rateClass = GrowthIndicators.HourlyRate >= GoodHourlyRate
                    ? "text-success"
                    : GrowthIndicators.HourlyRate >= LowHourlyRate ? "text-warning" : "text-danger";
                builder.AddAttribute(294, "class", "display-5 fw-bold " + rateClass);
                // The yen sign is fixed markup and the number uses "N0" grouping, unlike the
                // culture-dependent "C0" used for other amounts.
                builder.AddMarkupContent(295, " ¥");
                builder.AddContent(296, GrowthIndicators.HourlyRate.Value.ToString("N0"));
                builder.CloseElement();
                builder.AddMarkupContent(297, " ");
                builder.OpenElement(298, "div");
                builder.AddAttribute(299, "class", "small text-muted mt-2");
                builder.AddContent(300, L.T("reports.hourly_rate.profit", GrowthIndicators.CurrentMonthProfit.ToString("C0")));
                builder.CloseElement();
                builder.CloseElement();
                // The low-rate warning uses the same 1000 threshold as the red colour, so a red
                // rate always comes with the warning.
                if (GrowthIndicators.HourlyRate < LowHourlyRate)
                {
                    builder.OpenElement(301, "div");
                    builder.AddAttribute(302, "class", "alert alert-warning mt-2 py-2 small");
                    builder.AddMarkupContent(303, "<i class=\"bi bi-emoji-frown\"></i> ");
                    builder.AddContent(304, L.T("reports.hourly_rate.low_warning"));
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(305, "div");
                builder.AddAttribute(306, "class", "text-muted small");
                builder.AddContent(307, L.T("reports.hourly_rate.enter_hours"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // 固定費率・使いすぎアラート
        if (HealthCheck != null)
        {
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "row mb-4");
            builder.OpenElement(310, "div");
            builder.AddAttribute(311, "class", "col-md-6");
            builder.OpenElement(312, "div");
            // IsFixedCostDanger from DataService alone decides the danger border, the badge, the
            // red number and the alert at the bottom of the card.
            builder.AddAttribute(313, "class", "card shadow-sm h-100 " + (HealthCheck.IsFixedCostDanger ? "border-danger border-2" : ""));
            builder.OpenElement(314, "div");
            builder.AddAttribute(315, "class", "card-header");
            builder.OpenElement(316, "h5");
            builder.AddAttribute(317, "class", "m-0");
            builder.AddMarkupContent(318, "<i class=\"bi bi-heart-pulse me-2\"></i>");
            builder.AddContent(319, L.T("reports.fixed_cost.title"));
            builder.AddMarkupContent(320, " ");
            builder.OpenElement(321, "i");
            builder.AddAttribute(322, "class", "bi bi-info-circle text-muted ms-2");
            builder.AddAttribute(323, "style", "cursor: help; font-size: 0.8em;");
            builder.AddAttribute(324, "data-bs-toggle", "popover");
            builder.AddAttribute(325, "data-bs-trigger", "hover focus");
            builder.AddAttribute(326, "data-bs-placement", "bottom");
            builder.AddAttribute(327, "data-bs-html", "true");
            builder.AddAttribute(328, "data-bs-title", L.T("reports.popover.fixed_cost.title"));
            builder.AddAttribute(329, "data-bs-content", L.T("reports.popover.fixed_cost.content"));
            builder.CloseElement();
            if (HealthCheck.IsFixedCostDanger)
            {
                builder.OpenElement(330, "span");
                builder.AddAttribute(331, "class", "badge bg-danger ms-2");
                builder.AddContent(332, L.T("reports.badge.danger"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(333, " ");
            builder.OpenElement(334, "div");
            builder.AddAttribute(335, "class", "card-body");
            builder.OpenElement(336, "div");
            builder.AddAttribute(337, "class", "text-center mb-3");
            builder.OpenElement(338, "div");
            // When not in danger, a ratio above 30% is amber and 30% or less is green. For
            // example, 28.4 shows green and 31.0 shows amber.
            var ratioClass = HealthCheck.IsFixedCostDanger
                ? "text-danger"
                : HealthCheck.FixedCostRatio > 30m ? "text-warning" : "text-success";
            builder.AddAttribute(339, "class", "display-4 fw-bold " + ratioClass);
            builder.AddContent(340, HealthCheck.FixedCostRatio.ToString("F1"));
            builder.AddMarkupContent(341, "% ");
            builder.CloseElement();
            builder.AddMarkupContent(342, " ");
            builder.OpenElement(343, "div");
            builder.AddAttribute(344, "class", "small text-muted");
            builder.AddContent(345, L.T("reports.fixed_cost.caption"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(346, " ");
            builder.OpenElement(347, "div");
            builder.AddAttribute(348, "class", "progress mb-3");
            builder.AddAttribute(349, "style", "height: 25px;");
            // Stacked bar, fixed part first. With revenue 1,000,000 and fixed costs 400,000 the
            // fixed part is 40%, capped at 100. Zero revenue gives 0 and avoids dividing by zero.
            var fixedPercent = HealthCheck.TotalRevenue > 0
                ? Math.Min(100d, (double)(HealthCheck.FixedCosts / HealthCheck.TotalRevenue) * 100d)
                : 0d;
            // The variable part is capped at what remains after the fixed part, so the two never
            // exceed 100%. For example, 700,000 variable on 1,000,000 revenue with 40% fixed gives
            // min(60, 70) = 60.
            var variablePercent = HealthCheck.TotalRevenue > 0
                ? Math.Min(100d - fixedPercent, (double)(HealthCheck.VariableCosts / HealthCheck.TotalRevenue) * 100d)
                : 0d;
            builder.OpenElement(350, "div");
            builder.AddAttribute(351, "class", "progress-bar bg-danger");
            builder.AddAttribute(352, "style", "width: " + fixedPercent + "%;");
            builder.AddAttribute(353, "title", L.T("reports.fixed_cost.fixed"));
            builder.AddContent(354, L.T("reports.fixed_cost.fixed"));
            builder.CloseElement();
            builder.AddMarkupContent(355, " ");
            builder.OpenElement(356, "div");
            builder.AddAttribute(357, "class", "progress-bar bg-warning");
            builder.AddAttribute(358, "style", "width: " + variablePercent + "%;");
            builder.AddAttribute(359, "title", L.T("reports.fixed_cost.variable"));
            builder.AddContent(360, L.T("reports.fixed_cost.variable"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(361, " ");
            builder.OpenElement(362, "div");
            builder.AddAttribute(363, "class", "row text-center g-2");
            builder.OpenElement(364, "div");
            builder.AddAttribute(365, "class", "col-4");
            builder.OpenElement(366, "div");
            builder.AddAttribute(367, "class", "p-2 bg-body-tertiary rounded");
            builder.OpenElement(368, "div");
            builder.AddAttribute(369, "class", "small text-muted");
            builder.AddContent(370, L.T("reports.fixed_cost.revenue"));
            builder.CloseElement();
            builder.AddMarkupContent(371, " ");
            builder.OpenElement(372, "div");
            builder.AddAttribute(373, "class", "fw-bold");
            builder.AddContent(374, HealthCheck.TotalRevenue.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(375, " ");
            builder.OpenElement(376, "div");
            builder.AddAttribute(377, "class", "col-4");
            builder.OpenElement(378, "div");
            builder.AddAttribute(379, "class", "p-2 bg-body-tertiary rounded");
            builder.OpenElement(380, "div");
            builder.AddAttribute(381, "class", "small text-muted");
            builder.AddContent(382, L.T("reports.fixed_cost.fixed"));
            builder.CloseElement();
            builder.AddMarkupContent(383, " ");
            builder.OpenElement(384, "div");
            builder.AddAttribute(385, "class", "fw-bold text-danger");
            builder.AddContent(386, HealthCheck.FixedCosts.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(387, " ");
            builder.OpenElement(388, "div");
            builder.AddAttribute(389, "class", "col-4");
            builder.OpenElement(390, "div");
            builder.AddAttribute(391, "class", "p-2 bg-body-tertiary rounded");
            builder.OpenElement(392, "div");
            builder.AddAttribute(393, "class", "small text-muted");
            builder.AddContent(394, L.T("reports.fixed_cost.variable"));
            builder.CloseElement();
            builder.AddMarkupContent(395, " ");
            builder.OpenElement(396, "div");
            builder.AddAttribute(397, "class", "fw-bold text-warning");
            builder.AddContent(398, HealthCheck.VariableCosts.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (HealthCheck.IsFixedCostDanger)
            {
                builder.OpenElement(399, "div");
                builder.AddAttribute(400, "class", "alert alert-danger mt-3 py-2 small mb-0");
                builder.AddMarkupContent(401, "<i class=\"bi bi-exclamation-triangle-fill me-1\"></i> ");
                builder.AddContent(402, L.T("reports.fixed_cost.alert"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(403, " ");
            builder.OpenElement(404, "div");
            builder.AddAttribute(405, "class", "col-md-6");
            builder.OpenElement(406, "div");
            builder.AddAttribute(407, "class", "card shadow-sm h-100");
            builder.OpenElement(408, "div");
            builder.AddAttribute(409, "class", "card-header");
            builder.OpenElement(410, "h5");
            builder.AddAttribute(411, "class", "m-0");
            builder.AddMarkupContent(412, "<i class=\"bi bi-exclamation-diamond me-2\"></i>");
            builder.AddContent(413, L.T("reports.overspending.title"));
            builder.AddMarkupContent(414, " ");
            builder.OpenElement(415, "i");
            builder.AddAttribute(416, "class", "bi bi-info-circle text-muted ms-2");
            builder.AddAttribute(417, "style", "cursor: help; font-size: 0.8em;");
            builder.AddAttribute(418, "data-bs-toggle", "popover");
            builder.AddAttribute(419, "data-bs-trigger", "hover focus");
            builder.AddAttribute(420, "data-bs-placement", "bottom");
            builder.AddAttribute(421, "data-bs-html", "true");
            builder.AddAttribute(422, "data-bs-title", L.T("reports.popover.overspending.title"));
            builder.AddAttribute(423, "data-bs-content", L.T("reports.popover.overspending.content"));
            builder.CloseElement();
            // The header badge shows the number of overspending alerts and appears only when the
            // list is non-empty; the body below checks the same condition.
            if (HealthCheck.OverspendingAlerts.Any())
            {
                builder.OpenElement(424, "span");
                builder.AddAttribute(425, "class", "badge bg-warning text-dark ms-2");
                builder.AddContent(426, L.T("reports.overspending.count", HealthCheck.OverspendingAlerts.Count));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(427, " ");
            builder.OpenElement(428, "div");
            builder.AddAttribute(429, "class", "card-body");
            if (HealthCheck.OverspendingAlerts.Any())
            {
                builder.OpenElement(430, "div");
                builder.AddAttribute(431, "class", "small text-muted mb-2");
                builder.AddContent(432, L.T("reports.overspending.caption"));
                builder.CloseElement();
                builder.AddMarkupContent(433, " ");
                builder.OpenElement(434, "div");
                builder.AddAttribute(435, "class", "list-group list-group-flush");
                // One list item per alert, in DataService order, showing the account, its average
                // and current-month amounts, and the increase.
                foreach (var alert in HealthCheck.OverspendingAlerts)
                {
                    builder.OpenElement(436, "div");
                    builder.AddAttribute(437, "class", "list-group-item px-0 d-flex justify-content-between align-items-center");
                    builder.OpenElement(438, "div");
                    builder.AddMarkupContent(439, "<i class=\"bi bi-arrow-up-circle-fill text-danger me-1\"></i> ");
                    builder.OpenElement(440, "strong");
                    builder.AddContent(441, alert.AccountName);
                    builder.CloseElement();
                    builder.AddMarkupContent(442, " ");
                    builder.OpenElement(443, "div");
                    builder.AddAttribute(444, "class", "small text-muted");
                    builder.AddContent(445, L.T("reports.overspending.avg_current", alert.AverageAmount.ToString("C0"), alert.CurrentMonthAmount.ToString("C0")));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(446, " ");
                    builder.OpenElement(447, "span");
                    builder.AddAttribute(448, "class", "badge bg-danger fs-6");
                    builder.AddContent(449, "+");
                    // The "+" prefix is fixed, so the badge assumes IncreasePercent is an
                    // increase. The value is rounded with F0, e.g. 42.6 becomes "+43%".
                    builder.AddContent(450, alert.IncreasePercent.ToString("F0"));
                    builder.AddContent(451, "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(452, "div");
                builder.AddAttribute(453, "class", "text-center py-4");
                builder.AddMarkupContent(454, "<i class=\"bi bi-check-circle text-success fs-1\"></i> ");
                builder.OpenElement(455, "div");
                builder.AddAttribute(456, "class", "mt-2 text-muted");
                builder.AddContent(457, L.T("reports.overspending.none"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // 月次推移グラフ
        builder.OpenElement(458, "div");
        builder.AddAttribute(459, "class", "row mb-4");
        builder.OpenElement(460, "div");
        builder.AddAttribute(461, "class", "col-md-12");
        builder.OpenElement(462, "div");
        builder.AddAttribute(463, "class", "card mb-4 shadow-sm");
        builder.OpenElement(464, "div");
        builder.AddAttribute(465, "class", "card-header d-flex justify-content-between align-items-center border-bottom");
        builder.OpenElement(466, "h5");
        builder.AddAttribute(467, "class", "m-0 text-primary fw-bold");
        builder.AddMarkupContent(468, "<i class=\"bi bi-graph-up me-2\"></i>");
        builder.AddContent(469, L.T("reports.monthly_trends"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(470, " ");
        // The canvas id "monthlyTrendsChart" must match the id passed to chartHelper in
        // RenderChart and DisposeChartsAsync.
        builder.AddMarkupContent(471, "<div class=\"card-body\"><div style=\"height: 300px; background-color: rgba(255, 255, 255, 0.05); border-radius: 8px; padding: 10px;\"><canvas id=\"monthlyTrendsChart\"></canvas></div></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // ウォーターフォール
        if (WaterfallData != null)
        {
            builder.OpenElement(472, "div");
            builder.AddAttribute(473, "class", "row mb-4");
            builder.OpenElement(474, "div");
            builder.AddAttribute(475, "class", "col-md-12");
            builder.OpenElement(476, "div");
            builder.AddAttribute(477, "class", "card shadow-sm");
            builder.OpenElement(478, "div");
            builder.AddAttribute(479, "class", "card-header d-flex justify-content-between align-items-center");
            builder.OpenElement(480, "h5");
            builder.AddAttribute(481, "class", "m-0 text-primary fw-bold");
            builder.AddMarkupContent(482, "<i class=\"bi bi-bar-chart-steps me-2\"></i>");
            builder.AddContent(483, L.T("reports.waterfall.title"));
            builder.AddMarkupContent(484, " ");
            builder.OpenElement(485, "i");
            builder.AddAttribute(486, "class", "bi bi-info-circle text-muted ms-2");
            builder.AddAttribute(487, "style", "cursor: help; font-size: 0.8em;");
            builder.AddAttribute(488, "data-bs-toggle", "popover");
            builder.AddAttribute(489, "data-bs-trigger", "hover focus");
            builder.AddAttribute(490, "data-bs-placement", "bottom");
            builder.AddAttribute(491, "data-bs-html", "true");
            builder.AddAttribute(492, "data-bs-title", L.T("reports.popover.waterfall.title"));
            builder.AddAttribute(493, "data-bs-content", L.T("reports.popover.waterfall.content"));
            builder.CloseElement();
            builder.AddMarkupContent(494, " ");
            builder.OpenElement(495, "small");
            builder.AddAttribute(496, "class", "text-muted");
            builder.AddContent(497, "- ");
            builder.AddContent(498, L.T("reports.year_label", DateTime.Today.Year));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(499, " ");
            builder.OpenElement(500, "div");
            builder.AddAttribute(501, "class", "card-body");
            // The canvas id "waterfallChart" must match the id used in RenderWaterfallChart and
            // DisposeChartsAsync.
            builder.AddMarkupContent(502, "<div style=\"height: 350px; background-color: rgba(255, 255, 255, 0.05); border-radius: 8px; padding: 10px;\"><canvas id=\"waterfallChart\"></canvas></div> ");
            builder.OpenElement(503, "div");
            builder.AddAttribute(504, "class", "row mt-3 g-2 text-center");
            builder.OpenElement(505, "div");
            builder.AddAttribute(506, "class", "col");
            builder.OpenElement(507, "div");
            builder.AddAttribute(508, "class", "p-2 bg-success bg-opacity-10 border border-success rounded");
            builder.OpenElement(509, "div");
            builder.AddAttribute(510, "class", "small text-muted");
            builder.AddContent(511, L.T("reports.fixed_cost.revenue"));
            builder.CloseElement();
            builder.AddMarkupContent(512, " ");
            builder.OpenElement(513, "div");
            builder.AddAttribute(514, "class", "fw-bold text-success");
            builder.AddContent(515, WaterfallData.Revenue.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The summary tiles show revenue, then only the first three expense items, then net
            // profit. The chart above draws every item in ExpenseBreakdown.
            foreach (var item in WaterfallData.ExpenseBreakdown.Take(3))
            {
                builder.OpenElement(516, "div");
                builder.AddAttribute(517, "class", "col");
                builder.OpenElement(518, "div");
                builder.AddAttribute(519, "class", "p-2 bg-danger bg-opacity-10 border border-danger rounded");
                builder.OpenElement(520, "div");
                builder.AddAttribute(521, "class", "small text-muted");
                builder.AddContent(522, item.Label);
                builder.CloseElement();
                builder.AddMarkupContent(523, " ");
                builder.OpenElement(524, "div");
                builder.AddAttribute(525, "class", "fw-bold text-danger");
                builder.AddContent(526, "-");
                builder.AddContent(527, item.Amount.ToString("C0"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(528, "div");
            builder.AddAttribute(529, "class", "col");
            builder.OpenElement(530, "div");
            builder.AddAttribute(531, "class", "p-2 bg-primary bg-opacity-10 border border-primary rounded");
            builder.OpenElement(532, "div");
            builder.AddAttribute(533, "class", "small text-muted");
            builder.AddContent(534, L.T("reports.net_income"));
            builder.CloseElement();
            builder.AddMarkupContent(535, " ");
            builder.OpenElement(536, "div");
            // A zero or positive net profit is blue and a negative one red, the same rule the
            // waterfall chart uses for its last bar.
            builder.AddAttribute(537, "class", "fw-bold " + (WaterfallData.NetProfit >= 0 ? "text-primary" : "text-danger"));
            builder.AddContent(538, WaterfallData.NetProfit.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // 納税シミュレーション・P/L・B/S
        builder.OpenElement(539, "div");
        builder.AddAttribute(540, "class", "row mb-4");
        builder.OpenElement(541, "div");
        builder.AddAttribute(542, "class", "col-md-12 mb-4");
        builder.OpenElement(543, "div");
        builder.AddAttribute(544, "class", "card shadow-sm");
        builder.OpenElement(545, "div");
        builder.AddAttribute(546, "class", "card-header bg-gradient bg-primary text-white");
        builder.OpenElement(547, "h5");
        builder.AddAttribute(548, "class", "m-0");
        builder.AddMarkupContent(549, "<i class=\"bi bi-wallet2\"></i> ");
        builder.AddContent(550, L.T("reports.tax_sim.title"));
        builder.AddContent(551, " ");
        builder.OpenElement(552, "small");
        builder.AddAttribute(553, "class", "opacity-75 fs-6");
        builder.AddContent(554, "- ");
        builder.AddContent(555, DateTime.Today.Year);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(556, " ");
        builder.OpenElement(557, "div");
        builder.AddAttribute(558, "class", "card-body bg-body-tertiary");
        // The tax card is always rendered. Its body switches between the figures and a spinner
        // depending on whether TaxEstimation has been set.
        if (TaxEstimation != null)
        {
            builder.OpenElement(559, "div");
            builder.AddAttribute(560, "class", "row g-3");
            builder.OpenElement(561, "div");
            builder.AddAttribute(562, "class", "col-md-3");
            builder.OpenElement(563, "div");
            builder.AddAttribute(564, "class", "card h-100 shadow-sm bg-body");
            builder.OpenElement(565, "div");
            builder.AddAttribute(566, "class", "card-body text-center");
            builder.AddMarkupContent(567, "<div class=\"text-primary mb-2\"><i class=\"bi bi-bank fs-3\"></i></div> ");
            builder.OpenElement(568, "div");
            builder.AddAttribute(569, "class", "small text-muted");
            builder.AddContent(570, L.T("reports.tax_sim.income_tax"));
            builder.CloseElement();
            builder.AddMarkupContent(571, " ");
            builder.OpenElement(572, "div");
            builder.AddAttribute(573, "class", "fw-bold fs-5");
            builder.AddContent(574, TaxEstimation.IncomeTax.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(575, " ");
            builder.OpenElement(576, "div");
            builder.AddAttribute(577, "class", "col-md-3");
            builder.OpenElement(578, "div");
            builder.AddAttribute(579, "class", "card h-100 shadow-sm bg-body");
            builder.OpenElement(580, "div");
            builder.AddAttribute(581, "class", "card-body text-center");
            builder.AddMarkupContent(582, "<div class=\"text-success mb-2\"><i class=\"bi bi-house-heart fs-3\"></i></div> ");
            builder.OpenElement(583, "div");
            builder.AddAttribute(584, "class", "small text-muted");
            builder.AddContent(585, L.T("reports.tax_sim.resident_tax"));
            builder.CloseElement();
            builder.AddMarkupContent(586, " ");
            builder.OpenElement(587, "div");
            builder.AddAttribute(588, "class", "fw-bold fs-5");
            builder.AddContent(589, TaxEstimation.ResidentTax.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(590, " ");
            builder.OpenElement(591, "div");
            builder.AddAttribute(592, "class", "col-md-3");
            builder.OpenElement(593, "div");
            builder.AddAttribute(594, "class", "card h-100 shadow-sm bg-body");
            builder.OpenElement(595, "div");
            builder.AddAttribute(596, "class", "card-body text-center");
            builder.AddMarkupContent(597, "<div class=\"text-info mb-2\"><i class=\"bi bi-building fs-3\"></i></div> ");
            builder.OpenElement(598, "div");
            builder.AddAttribute(599, "class", "small text-muted");
            builder.AddContent(600, L.T("reports.tax_sim.business_tax"));
            builder.CloseElement();
            builder.AddMarkupContent(601, " ");
            builder.OpenElement(602, "div");
            builder.AddAttribute(603, "class", "fw-bold fs-5");
            builder.AddContent(604, TaxEstimation.EnterpriseTax.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(605, " ");
            builder.OpenElement(606, "div");
            builder.AddAttribute(607, "class", "col-md-3");
            builder.OpenElement(608, "div");
            builder.AddAttribute(609, "class", "card h-100 shadow-sm bg-body");
            builder.OpenElement(610, "div");
            builder.AddAttribute(611, "class", "card-body text-center");
            builder.AddMarkupContent(612, "<div class=\"text-warning mb-2\"><i class=\"bi bi-shop fs-3\"></i></div> ");
            builder.OpenElement(613, "div");
            builder.AddAttribute(614, "class", "small text-muted");
            builder.AddContent(615, L.T("reports.tax_sim.consumption_tax"));
            builder.CloseElement();
            builder.AddMarkupContent(616, " ");
            builder.OpenElement(617, "div");
            builder.AddAttribute(618, "class", "fw-bold fs-5");
            builder.AddContent(619, TaxEstimation.ConsumptionTax.ToString("C0"));
            builder.CloseElement();
            // The details toggle appears when output tax or either input-tax amount is positive.
            // It targets the element with id "taxDetailCollapse" below.
            if (TaxEstimation.OutputTax > 0 || TaxEstimation.InputTaxQualified > 0 || TaxEstimation.InputTaxNonQualified > 0)
            {
                builder.OpenElement(620, "button");
                builder.AddAttribute(621, "class", "btn btn-sm btn-link p-0 mt-1");
                builder.AddAttribute(622, "type", "button");
                builder.AddAttribute(623, "data-bs-toggle", "collapse");
                builder.AddAttribute(624, "data-bs-target", "#taxDetailCollapse");
                builder.OpenElement(625, "small");
                builder.AddContent(626, L.T("reports.tax_sim.view_details"));
                builder.AddMarkupContent(627, " <i class=\"bi bi-chevron-down\"></i>");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The breakdown panel is rendered when output tax or the credit loss is positive.
            // Bootstrap's collapse keeps it hidden until the toggle button is clicked.
            if (TaxEstimation.OutputTax > 0 || TaxEstimation.InputTaxCreditLoss > 0)
            {
                builder.OpenElement(628, "div");
                builder.AddAttribute(629, "class", "collapse mt-3");
                builder.AddAttribute(630, "id", "taxDetailCollapse");
                builder.OpenElement(631, "div");
                builder.AddAttribute(632, "class", "card bg-body-tertiary");
                builder.OpenElement(633, "div");
                builder.AddAttribute(634, "class", "card-header py-2");
                builder.OpenElement(635, "small");
                builder.AddAttribute(636, "class", "fw-bold");
                builder.AddMarkupContent(637, "<i class=\"bi bi-receipt me-1\"></i>");
                builder.AddContent(638, L.T("reports.tax_sim.breakdown_title"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(639, " ");
                builder.OpenElement(640, "div");
                builder.AddAttribute(641, "class", "card-body py-2");
                builder.OpenElement(642, "table");
                builder.AddAttribute(643, "class", "table table-sm mb-0 align-middle");
                builder.OpenElement(644, "tbody");
                builder.OpenElement(645, "tr");
                builder.OpenElement(646, "td");
                builder.AddMarkupContent(647, "<i class=\"bi bi-arrow-up-circle text-success me-1\"></i>");
                builder.AddContent(648, L.T("reports.tax_sim.output_tax"));
                builder.CloseElement();
                builder.AddMarkupContent(649, " ");
                builder.OpenElement(650, "td");
                builder.AddAttribute(651, "class", "text-end");
                builder.AddContent(652, TaxEstimation.OutputTax.ToString("C0"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(653, " ");
                builder.OpenElement(654, "tr");
                builder.OpenElement(655, "td");
                builder.AddMarkupContent(656, "<i class=\"bi bi-arrow-down-circle text-primary me-1\"></i>");
                builder.AddContent(657, L.T("reports.tax_sim.input_qualified"));
                builder.CloseElement();
                builder.AddMarkupContent(658, " ");
                builder.OpenElement(659, "td");
                builder.AddAttribute(660, "class", "text-end text-primary");
                builder.AddContent(661, "-");
                builder.AddContent(662, TaxEstimation.InputTaxQualified.ToString("C0"));
                builder.CloseElement();
                builder.CloseElement();
                if (TaxEstimation.InputTaxNonQualified > 0)
                {
                    builder.OpenElement(663, "tr");
                    builder.OpenElement(664, "td");
                    builder.AddMarkupContent(665, "<i class=\"bi bi-exclamation-triangle text-warning me-1\"></i>");
                    builder.AddContent(666, L.T("reports.tax_sim.input_non_qualified"));
                    builder.AddMarkupContent(667, " <br>");
                    builder.OpenElement(668, "small");
                    builder.AddAttribute(669, "class", "text-muted");
                    builder.AddContent(670, L.T("reports.tax_sim.transitional_deduction"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(671, " ");
                    builder.OpenElement(672, "td");
                    builder.AddAttribute(673, "class", "text-end text-warning");
                    builder.AddContent(674, "-");
                    // The displayed deduction for non-qualified input tax is 80% of
                    // InputTaxNonQualified. For example, 10,000 is shown as -8,000.
                    builder.AddContent(675, (TaxEstimation.InputTaxNonQualified * 0.8m).ToString("C0"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (TaxEstimation.InputTaxCreditLoss > 0)
                {
                    builder.OpenElement(676, "tr");
                    builder.AddAttribute(677, "class", "table-danger");
                    builder.OpenElement(678, "td");
                    builder.AddMarkupContent(679, "<i class=\"bi bi-x-circle text-danger me-1\"></i>");
                    builder.AddContent(680, L.T("reports.tax_sim.non_deductible"));
                    builder.CloseElement();
                    builder.AddMarkupContent(681, " ");
                    builder.OpenElement(682, "td");
                    builder.AddAttribute(683, "class", "text-end text-danger");
                    builder.AddContent(684, TaxEstimation.InputTaxCreditLoss.ToString("C0"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(685, "tr");
                builder.AddAttribute(686, "class", "table-warning fw-bold");
                builder.OpenElement(687, "td");
                builder.AddContent(688, L.T("reports.tax_sim.payable"));
                builder.CloseElement();
                builder.AddMarkupContent(689, " ");
                builder.OpenElement(690, "td");
                builder.AddAttribute(691, "class", "text-end");
                // The payable row repeats ConsumptionTax from DataService rather than subtracting
                // the rows above, so the rows are shown for information only.
                builder.AddContent(692, TaxEstimation.ConsumptionTax.ToString("C0"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                if (TaxEstimation.InputTaxCreditLoss > 0)
                {
                    builder.OpenElement(693, "div");
                    builder.AddAttribute(694, "class", "alert alert-warning py-1 px-2 mt-2 mb-0 small");
                    builder.AddMarkupContent(695, "<i class=\"bi bi-lightbulb me-1\"></i> ");
                    builder.AddContent(696, L.T("reports.tax_sim.credit_loss_warning", TaxEstimation.InputTaxCreditLoss.ToString("C0")));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(697, "div");
            builder.AddAttribute(698, "class", "mt-4 p-3 bg-body rounded shadow-sm border-start border-5 border-danger d-flex justify-content-between align-items-center");
            builder.OpenElement(699, "div");
            builder.OpenElement(700, "h6");
            builder.AddAttribute(701, "class", "mb-0 text-secondary");
            builder.AddContent(702, L.T("reports.tax_sim.total"));
            builder.CloseElement();
            builder.AddMarkupContent(703, " ");
            builder.OpenElement(704, "small");
            builder.AddAttribute(705, "class", "text-muted");
            builder.AddContent(706, L.T("reports.tax_sim.cashflow_note"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(707, " ");
            builder.OpenElement(708, "div");
            builder.AddAttribute(709, "class", "text-end");
            builder.OpenElement(710, "span");
            builder.AddAttribute(711, "class", "display-6 fw-bold text-danger");
            // TotalEstimatedTax is taken as provided and is not summed here from the four tiles.
            builder.AddContent(712, TaxEstimation.TotalEstimatedTax.ToString("C0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(713, "div");
            builder.AddAttribute(714, "class", "mt-3 text-end");
            builder.OpenElement(715, "small");
            builder.AddAttribute(716, "class", "text-muted d-block");
            builder.AddMarkupContent(717, "<i class=\"bi bi-info-circle me-1\"></i> ");
            builder.AddContent(718, L.T("reports.tax_sim.disclaimer"));
            builder.CloseElement();
            builder.AddMarkupContent(719, " ");
            builder.OpenElement(720, "small");
            builder.AddAttribute(721, "class", "text-danger fw-bold d-block mt-1");
            builder.AddMarkupContent(722, "<i class=\"bi bi-exclamation-triangle me-1\"></i> ");
            builder.AddContent(723, L.T("reports.tax_sim.not_advice"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(724, "div");
            builder.AddAttribute(725, "class", "text-center py-4 text-muted");
            builder.AddMarkupContent(726, "<div class=\"spinner-border spinner-border-sm me-2\"></div> ");
            builder.AddContent(727, L.T("reports.tax_sim.calculating"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(728, "\n\n");

        // 損益計算書
        builder.OpenElement(729, "div");
        builder.AddAttribute(730, "class", "col-md-6");
        builder.OpenElement(731, "div");
        builder.AddAttribute(732, "class", "card h-100 shadow-sm");
        builder.OpenElement(733, "div");
        builder.AddAttribute(734, "class", "card-header d-flex justify-content-between align-items-center border-bottom");
        builder.OpenElement(735, "div");
        builder.AddAttribute(736, "class", "d-flex align-items-center gap-3");
        builder.OpenElement(737, "span");
        builder.AddAttribute(738, "class", "fw-bold text-body");
        builder.AddMarkupContent(739, "<i class=\"bi bi-file-earmark-spreadsheet me-2\"></i>");
        builder.AddContent(740, L.T("reports.pl.title"));
        builder.CloseElement();
        builder.AddMarkupContent(741, " ");
        builder.OpenElement(742, "div");
        builder.AddAttribute(743, "class", "form-check form-switch m-0");
        builder.OpenElement(744, "input");
        builder.AddAttribute(745, "class", "form-check-input");
        builder.AddAttribute(746, "type", "checkbox");
        builder.AddAttribute(747, "id", "compareToggle");
        // The switch both reflects ShowComparison and writes it back.
        // SetUpdatesAttributeName("checked") stops the renderer from fighting the browser's own
        // checkbox state.
        builder.AddAttribute(748, "checked", BindConverter.FormatValue(ShowComparison));
        // The binder sets the flag before awaiting OnComparisonToggle, so CalculateReports sees
        // the new value and fetches the previous year when switching on.
        builder.AddAttribute(749, "onchange", EventCallback.Factory.CreateBinder(this, async (bool value) =>
        {
            ShowComparison = value;
            await OnComparisonToggle();
        }, ShowComparison));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(750, " ");
        builder.OpenElement(751, "label");
        builder.AddAttribute(752, "class", "form-check-label text-body fw-medium");
        builder.AddAttribute(753, "for", "compareToggle");
        builder.AddContent(754, L.T("reports.compare_prev_year"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(755, " ");
        builder.OpenElement(756, "div");
        builder.OpenElement(757, "button");
        builder.AddAttribute(758, "class", "btn btn-sm btn-outline-success me-1");
        // Each export button passes the report currently held in its field, so an export reflects
        // the last recalculation, not a fresh query.
        builder.AddAttribute(759, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPnLCsv));
        builder.AddAttribute(760, "title", L.T("common.csv_export"));
        builder.AddMarkupContent(761, "<i class=\"bi bi-filetype-csv\"></i> CSV");
        builder.CloseElement();
        builder.AddMarkupContent(762, " ");
        builder.OpenElement(763, "button");
        builder.AddAttribute(764, "class", "btn btn-sm btn-outline-danger");
        builder.AddAttribute(765, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportPnLPdf));
        builder.AddAttribute(766, "title", L.T("common.pdf_export"));
        builder.AddMarkupContent(767, "<i class=\"bi bi-file-pdf\"></i> PDF");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(768, " ");
        builder.OpenElement(769, "div");
        builder.AddAttribute(770, "class", "card-body");
        builder.OpenElement(771, "table");
        builder.AddAttribute(772, "class", "table table-hover align-middle");
        builder.OpenElement(773, "thead");
        builder.OpenElement(774, "tr");
        builder.OpenElement(775, "th");
        builder.AddContent(776, L.T("reports.item"));
        builder.CloseElement();
        builder.AddMarkupContent(777, " ");
        builder.OpenElement(778, "th");
        builder.AddAttribute(779, "class", "text-end");
        builder.AddContent(780, L.T("reports.amount_year", CurrentYear));
        builder.CloseElement();
        // Comparison columns are added to the header and to each body row under the same
        // ShowComparison check, so the columns stay aligned.
        if (ShowComparison)
        {
            builder.OpenElement(781, "th");
            builder.AddAttribute(782, "class", "text-end text-muted");
            builder.AddContent(783, L.T("reports.prev_year", CurrentYear - 1));
            builder.CloseElement();
            builder.AddMarkupContent(784, " ");
            builder.OpenElement(785, "th");
            builder.AddAttribute(786, "class", "text-end");
            builder.AddContent(787, L.T("reports.change"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(788, " ");
        builder.OpenElement(789, "tbody");
        builder.OpenElement(790, "tr");
        builder.OpenElement(791, "th");
        builder.AddContent(792, L.T("reports.revenue"));
        builder.CloseElement();
        builder.AddMarkupContent(793, " ");
        builder.OpenElement(794, "td");
        builder.AddAttribute(795, "class", "text-end");
        builder.AddContent(796, PnLReport.TotalRevenue.ToString("C"));
        builder.CloseElement();
        if (ShowComparison)
        {
            builder.OpenElement(797, "td");
            builder.AddAttribute(798, "class", "text-end text-muted");
            builder.AddContent(799, PnLReportPrev.TotalRevenue.ToString("C"));
            builder.CloseElement();
            builder.AddMarkupContent(800, " ");
            builder.OpenElement(801, "td");
            // For revenue a higher current value is green. GetDiffColor compares its two
            // arguments, and GetDiffText formats the relative change.
            builder.AddAttribute(802, "class", "text-end " + GetDiffColor(PnLReport.TotalRevenue, PnLReportPrev.TotalRevenue));
            builder.AddContent(803, GetDiffText(PnLReport.TotalRevenue, PnLReportPrev.TotalRevenue));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(804, " ");
        builder.OpenElement(805, "tr");
        builder.OpenElement(806, "th");
        builder.AddContent(807, L.T("reports.expense"));
        builder.CloseElement();
        builder.AddMarkupContent(808, " ");
        builder.OpenElement(809, "td");
        builder.AddAttribute(810, "class", "text-end");
        builder.AddContent(811, PnLReport.TotalExpense.ToString("C"));
        builder.CloseElement();
        if (ShowComparison)
        {
            builder.OpenElement(812, "td");
            builder.AddAttribute(813, "class", "text-end text-muted");
            builder.AddContent(814, PnLReportPrev.TotalExpense.ToString("C"));
            builder.CloseElement();
            builder.AddMarkupContent(815, " ");
            builder.OpenElement(816, "td");
            // 費用は減少が良化のため前年と当年を入れ替えて色を決める
            builder.AddAttribute(817, "class", "text-end " + GetDiffColor(PnLReportPrev.TotalExpense, PnLReport.TotalExpense));
            // The text keeps the real direction even though the colour arguments are swapped.
            // Expenses rising from 100 to 120 read "+20.0%" in red, and falling to 80 read
            // "-20.0%" in green.
            builder.AddContent(818, GetDiffText(PnLReport.TotalExpense, PnLReportPrev.TotalExpense));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(819, " ");
        builder.OpenElement(820, "tr");
        builder.AddAttribute(821, "class", "table-primary border-top border-2");
        builder.OpenElement(822, "th");
        builder.AddContent(823, L.T("reports.net_income"));
        builder.CloseElement();
        builder.AddMarkupContent(824, " ");
        builder.OpenElement(825, "td");
        builder.AddAttribute(826, "class", "text-end fw-bold");
        builder.AddContent(827, PnLReport.NetIncome.ToString("C"));
        builder.CloseElement();
        if (ShowComparison)
        {
            builder.OpenElement(828, "td");
            builder.AddAttribute(829, "class", "text-end text-muted");
            builder.AddContent(830, PnLReportPrev.NetIncome.ToString("C"));
            builder.CloseElement();
            builder.AddMarkupContent(831, " ");
            builder.OpenElement(832, "td");
            builder.AddAttribute(833, "class", "text-end fw-bold " + GetDiffColor(PnLReport.NetIncome, PnLReportPrev.NetIncome));
            builder.AddContent(834, GetDiffText(PnLReport.NetIncome, PnLReportPrev.NetIncome));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(835, " ");

        // 貸借対照表
        builder.OpenElement(836, "div");
        builder.AddAttribute(837, "class", "col-md-6");
        builder.OpenElement(838, "div");
        builder.AddAttribute(839, "class", "card h-100 shadow-sm");
        builder.OpenElement(840, "div");
        builder.AddAttribute(841, "class", "card-header d-flex justify-content-between align-items-center border-bottom");
        builder.OpenElement(842, "span");
        builder.AddAttribute(843, "class", "fw-bold text-body");
        builder.AddMarkupContent(844, "<i class=\"bi bi-journal-text me-2\"></i>");
        builder.AddContent(845, L.T("reports.bs.title"));
        builder.CloseElement();
        builder.AddMarkupContent(846, " ");
        builder.OpenElement(847, "div");
        builder.OpenElement(848, "button");
        builder.AddAttribute(849, "class", "btn btn-sm btn-outline-success me-1");
        builder.AddAttribute(850, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportBsCsv));
        builder.AddAttribute(851, "title", L.T("common.csv_export"));
        builder.AddMarkupContent(852, "<i class=\"bi bi-filetype-csv\"></i> CSV");
        builder.CloseElement();
        builder.AddMarkupContent(853, " ");
        builder.OpenElement(854, "button");
        builder.AddAttribute(855, "class", "btn btn-sm btn-outline-danger");
        builder.AddAttribute(856, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportBsPdf));
        builder.AddAttribute(857, "title", L.T("common.pdf_export"));
        builder.AddMarkupContent(858, "<i class=\"bi bi-file-pdf\"></i> PDF");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(859, " ");
        builder.OpenElement(860, "div");
        builder.AddAttribute(861, "class", "card-body");
        builder.OpenElement(862, "table");
        builder.AddAttribute(863, "class", "table table-hover align-middle");
        builder.OpenElement(864, "thead");
        builder.OpenElement(865, "tr");
        builder.OpenElement(866, "th");
        builder.AddAttribute(867, "colspan", "2");
        builder.AddContent(868, L.T("reports.bs.assets"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(869, " ");
        builder.OpenElement(870, "tbody");
        builder.OpenElement(871, "tr");
        builder.OpenElement(872, "td");
        builder.AddContent(873, L.T("reports.bs.current_assets"));
        builder.CloseElement();
        builder.AddMarkupContent(874, " ");
        builder.OpenElement(875, "td");
        builder.AddAttribute(876, "class", "text-end");
        // The current-assets row and the total-assets row both print TotalAssets, so they always
        // show the same amount.
        builder.AddContent(877, BsReport.TotalAssets.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(878, " ");
        builder.OpenElement(879, "tr");
        builder.AddAttribute(880, "class", "table-info");
        builder.OpenElement(881, "th");
        builder.AddContent(882, L.T("reports.bs.total_assets"));
        builder.CloseElement();
        builder.AddMarkupContent(883, " ");
        builder.OpenElement(884, "td");
        builder.AddAttribute(885, "class", "text-end");
        builder.AddContent(886, BsReport.TotalAssets.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(887, " ");
        builder.OpenElement(888, "table");
        builder.AddAttribute(889, "class", "table table-sm mt-3");
        builder.OpenElement(890, "thead");
        builder.OpenElement(891, "tr");
        builder.OpenElement(892, "th");
        builder.AddAttribute(893, "colspan", "2");
        builder.AddContent(894, L.T("reports.bs.liabilities_equity"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(895, " ");
        builder.OpenElement(896, "tbody");
        builder.OpenElement(897, "tr");
        builder.OpenElement(898, "td");
        builder.AddContent(899, L.T("reports.bs.liabilities"));
        builder.CloseElement();
        builder.AddMarkupContent(900, " ");
        builder.OpenElement(901, "td");
        builder.AddAttribute(902, "class", "text-end");
        builder.AddContent(903, BsReport.TotalLiabilities.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(904, " ");
        builder.OpenElement(905, "tr");
        builder.OpenElement(906, "td");
        builder.AddContent(907, L.T("reports.bs.equity"));
        builder.CloseElement();
        builder.AddMarkupContent(908, " ");
        builder.OpenElement(909, "td");
        builder.AddAttribute(910, "class", "text-end");
        builder.AddContent(911, BsReport.TotalEquity.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(912, " ");
        builder.OpenElement(913, "tr");
        builder.OpenElement(914, "td");
        builder.AddContent(915, L.T("reports.bs.current_net_income"));
        builder.CloseElement();
        builder.AddMarkupContent(916, " ");
        builder.OpenElement(917, "td");
        builder.AddAttribute(918, "class", "text-end");
        builder.AddContent(919, BsReport.NetIncome.ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(920, " ");
        builder.OpenElement(921, "tr");
        builder.AddAttribute(922, "class", "table-info");
        builder.OpenElement(923, "th");
        builder.AddContent(924, L.T("reports.bs.total_liabilities_equity"));
        builder.CloseElement();
        builder.AddMarkupContent(925, " ");
        builder.OpenElement(926, "td");
        builder.AddAttribute(927, "class", "text-end");
        // The liabilities-and-equity total is summed here from three fields. For example, 300,000
        // + 500,000 + 200,000 gives 1,000,000.
        builder.AddContent(928, (BsReport.TotalLiabilities + BsReport.TotalEquity + BsReport.NetIncome).ToString("C"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to events before loading, then loads data. The first await lets Blazor render
    /// once with empty fields, and each later await may render again as fields fill in.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Both handlers are removed in Dispose. Without that, the injected services would keep
        // calling into a component that has been torn down.
        L.OnLanguageChanged += OnLanguageChanged;
        DataRefresh.OnRefreshRequested += OnDataRefreshRequested;
        // The loads run one after another. CalculateReports sets the P/L, B/S, trends and tax
        // estimate, and each indicator card appears as soon as its own field is assigned.
        await CalculateReports();
        CashRunway = await DataService.CalculateCashRunwayAsync();
        // No hours are passed at first load, so HourlyRate starts empty until the user enters
        // hours.
        GrowthIndicators = await DataService.GetGrowthIndicatorsAsync();
        HealthCheck = await DataService.GetHealthCheckAsync();
        WaterfallData = await DataService.GetWaterfallDataAsync();
        // Setting the flag last means OnAfterRenderAsync only marks charts ready after every
        // dataset is in place.
        _dataLoaded = true;
    }

    /// <summary>
    /// 入力画面・帳票印刷完了など、データが変わったときの通知を受けて
    /// P/L・B/S・グラフ等を最新データで再集計して再描画する。
    /// </summary>
    private void OnDataRefreshRequested(string reason)
    {
        // InvokeAsync moves the work onto the component's dispatcher because the event can be
        // raised from elsewhere. The returned task is discarded, so errors are handled inside.
        _ = InvokeAsync(async () =>
        {
            try
            {
                await CalculateReports();
                var cashRunway = await DataService.CalculateCashRunwayAsync();
                CashRunway = cashRunway;
                // The current hours input is passed along, so a refresh keeps an hourly rate the
                // user has already calculated.
                var indicators = await DataService.GetGrowthIndicatorsAsync(WorkHoursInput);
                GrowthIndicators = indicators;
                var healthCheck = await DataService.GetHealthCheckAsync();
                HealthCheck = healthCheck;
                var waterfall = await DataService.GetWaterfallDataAsync();
                WaterfallData = waterfall;
                // Before the charts are ready, redrawing is left to OnAfterRenderAsync. Afterwards
                // both charts are redrawn silently with the new data.
                if (_chartsReady)
                {
                    await RenderChart(silent: true);
                    await RenderWaterfallChart(silent: true);
                }
                StateHasChanged();
            }
            catch (Exception ex)
            {
                // Any failure during the refresh is written to the console with the reason that
                // triggered it. The page keeps whatever fields were assigned before the error.
                Console.WriteLine($"Reports live refresh ({reason}): {ex.Message}");
            }
        });
    }
    
    /// <summary>
    /// Runs only for a positive hour count. Null or zero input leaves GrowthIndicators unchanged,
    /// and the event callback then re-renders the card.
    /// </summary>
    private async Task CalculateHourlyRate()
    {
        if (WorkHoursInput.HasValue && WorkHoursInput.Value > 0)
        {
            GrowthIndicators = await DataService.GetGrowthIndicatorsAsync(WorkHoursInput);
        }
    }
    
    /// <summary>
    /// The ?. makes a null CashRunway fall to the default branch. In practice the card, and so this
    /// call, only renders when CashRunway is set.
    /// </summary>
    private string GetRunwayCardClass()
    {
        return CashRunway?.AlertLevel switch
        {
            CashRunwayAlertLevel.Critical => "border-danger border-2",
            CashRunwayAlertLevel.Warning => "border-warning border-2",
            _ => "border-success border-2"
        };
    }
    
    /// <summary>
    /// Uses the same level-to-colour mapping as the card border, with text classes for the headline
    /// number.
    /// </summary>
    private string GetRunwayTextClass()
    {
        return CashRunway?.AlertLevel switch
        {
            CashRunwayAlertLevel.Critical => "text-danger",
            CashRunwayAlertLevel.Warning => "text-warning",
            _ => "text-success"
        };
    }

    /// <summary>
    /// Draws charts and initialises popovers after the DOM exists, since both need the canvases and
    /// info icons rendered first.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs on the first render, on every render while comparison is on, and once more after
        // data finishes loading. After that, _chartsReady stops the data-loaded branch from
        // repeating.
        if (firstRender || ShowComparison || (_dataLoaded && !_chartsReady)) // Re-render if toggled or data just loaded
        {
            // Only the first draw is non-silent. Later draws pass silent: true to chartHelper.
            await RenderChart(silent: !firstRender);
            await RenderWaterfallChart(silent: !firstRender);
            // Readiness is recorded only once data is loaded, so the empty first-render draw does
            // not count.
            if (_dataLoaded) _chartsReady = true;
            await RefreshPopoversAsync();
        }
    }
    
    /// <summary>
    /// Recalculates with the current ShowComparison value, re-renders the table with the new
    /// columns, then redraws the trend chart.
    /// </summary>
    private async Task OnComparisonToggle()
    {
        await CalculateReports(); // Recalculate with comparison
        StateHasChanged(); // テーブルを再表示させるために必須
        await RenderChart(silent: true); // Update chart
    }

    /// <summary>
    /// Builds a mixed chart with revenue and expense bars plus a net-income line, passing anonymous
    /// objects that JS interop serialises to JSON for chartHelper.
    /// </summary>
    private async Task RenderChart(bool silent = false)
    {
        // Labels always cover months 1 to 12 through the localized "reports.month_suffix"
        // template, so they change with the language.
        var labels = Enumerable.Range(1, 12).Select(m => L.T("reports.month_suffix", m)).ToArray();
        // Each series is sorted by Month independently. If fewer than 12 rows exist, the values
        // line up with the earliest labels, not with their own months.
        var sales = MonthlyTrends.OrderBy(x => x.Month).Select(x => x.Revenue).ToArray();
        var expenses = MonthlyTrends.OrderBy(x => x.Month).Select(x => x.Expense).ToArray();
        var profit = MonthlyTrends.OrderBy(x => x.Month).Select(x => x.NetIncome).ToArray();

        var data = new
        {
            labels,
            datasets = new object[]
            {
                new { type = "bar", label = L.T("reports.chart.sales"), data = sales, backgroundColor = "rgba(54, 162, 235, 0.6)", borderColor = "rgba(54, 162, 235, 1)", borderWidth = 1 },
                new { type = "bar", label = L.T("reports.chart.expense"), data = expenses, backgroundColor = "rgba(255, 99, 132, 0.6)", borderColor = "rgba(255, 99, 132, 1)", borderWidth = 1 },
                new { type = "line", label = L.T("reports.chart.net_profit"), data = profit, borderColor = "rgba(75, 192, 192, 1)", borderWidth = 2, tension = 0.3, fill = false, yAxisID = "y" }
            }
        };

        var options = new
        {
            responsive = true,
            maintainAspectRatio = false,
            interaction = new { mode = "index", intersect = false },
            scales = new
            {
                x = new { display = true, ticks = new { color = "#888" }, grid = new { color = "rgba(128, 128, 128, 0.2)" } },
                y = new { ticks = new { color = "#888" }, grid = new { color = "rgba(128, 128, 128, 0.1)" } }
            },
            plugins = new { legend = new { labels = new { color = "#888" } } }
        };

        // Passes the canvas id, chart type, data, options and silent flag to the JavaScript
        // helper, which must already be loaded on the page.
        await JSRuntime.InvokeVoidAsync("chartHelper.renderOrUpdate", "monthlyTrendsChart", "bar", data, options, silent);
    }

    /// <summary>
    /// Builds a single-dataset bar chart in which each bar is a [low, high] pair, giving the
    /// floating-bar layout of a waterfall.
    /// </summary>
    private async Task RenderWaterfallChart(bool silent = false)
    {
        // Returns without drawing when there is no waterfall data, which matches the canvas being
        // absent from the markup.
        if (WaterfallData == null) return;
        
        // labels, dataPoints and colors are filled in step, one entry per bar, so every index
        // refers to the same bar in all three lists.
        var labels = new List<string> { L.T("reports.waterfall.sales") };
        var dataPoints = new List<object>();
        var colors = new List<string>();
        
        // Sales (base)
        dataPoints.Add(new object[] { 0, (double)WaterfallData.Revenue });
        colors.Add("rgba(40, 167, 69, 0.8)"); // green
        
        // Expenses (deductions)
        foreach (var item in WaterfallData.ExpenseBreakdown)
        {
            labels.Add(item.Label);
            // Each expense bar spans from its EndValue to its StartValue. For example, with
            // revenue 1,000,000, a 300,000 expense starting at 1,000,000 floats from 700,000 to
            // 1,000,000.
            dataPoints.Add(new object[] { (double)item.EndValue, (double)item.StartValue });
            // An item whose label contains the localized tax keyword, ignoring case, is drawn
            // yellow and all others red, so the match depends on the current language.
            colors.Add(item.Label.Contains(L.T("reports.tax_keyword"), StringComparison.OrdinalIgnoreCase)
                ? "rgba(255, 193, 7, 0.8)" : "rgba(220, 53, 69, 0.8)"); // yellow or red
        }
        
        // Net Profit
        labels.Add(L.T("reports.waterfall.net_profit"));
        // The final bar rises from zero to NetProfit. A negative profit gives a bar below zero and
        // is coloured red instead of blue.
        dataPoints.Add(new object[] { 0, (double)WaterfallData.NetProfit });
        colors.Add(WaterfallData.NetProfit >= 0 ? "rgba(13, 110, 253, 0.8)" : "rgba(220, 53, 69, 0.8)"); // blue or red

        // Border colours are derived by replacing "0.8" with "1" in each fill string. For example,
        // "rgba(40, 167, 69, 0.8)" becomes "rgba(40, 167, 69, 1)", an opaque edge.
        var chartData = new
        {
            labels = labels.ToArray(),
            datasets = new object[]
            {
                new
                {
                    label = L.T("reports.chart.amount"),
                    data = dataPoints.ToArray(),
                    backgroundColor = colors.ToArray(),
                    borderColor = colors.Select(c => c.Replace("0.8", "1")).ToArray(),
                    borderWidth = 1,
                    borderSkipped = false
                }
            }
        };

        // The legend is hidden because there is only one dataset, whose bars are identified by
        // their x-axis labels.
        var chartOptions = new
        {
            responsive = true,
            maintainAspectRatio = false,
            indexAxis = "x",
            scales = new
            {
                x = new { display = true, ticks = new { color = "#888" }, grid = new { color = "rgba(128, 128, 128, 0.2)" } },
                y = new { ticks = new { color = "#888" }, grid = new { color = "rgba(128, 128, 128, 0.1)" } }
            },
            plugins = new { legend = new { display = false }, tooltip = new { callbacks = new { } } }
        };

        // Uses the same helper and silent flag as the trend chart, but with the waterfall canvas
        // id.
        await JSRuntime.InvokeVoidAsync("chartHelper.renderOrUpdate", "waterfallChart", "bar", chartData, chartOptions, silent);
    }

    /// <summary>
    /// Formats the change as a percentage of the previous value's magnitude, so a negative base
    /// still gives the real direction.
    /// </summary>
    private string GetDiffText(decimal current, decimal prev)
    {
        // A zero base has no percentage: both zero gives "-", otherwise the sign of current picks
        // "+∞" or "-∞".
        if (prev == 0) 
        {
             if (current == 0) return "-";
             return current > 0 ? "+∞" : "-∞";
        }
        
        var diff = current - prev;
        // For example, 120 against 100 gives +20.0%, 90 against 100 gives -10.0%, and 80 against
        // -100 gives diff 180 over |−100|, which is +180.0%.
        var percent = (diff / Math.Abs(prev)) * 100;
        // Only a "+" is added by hand. Negative values already carry their minus sign when
        // formatted with F1.
        var sign = diff > 0 ? "+" : ""; 
        return $"{sign}{percent:F1}%";
    }

    /// <summary>
    /// Higher current is green, lower is red, and equal is muted. Callers swap the arguments where
    /// a decrease counts as good.
    /// </summary>
    private string GetDiffColor(decimal current, decimal prev)
    {
        if (current > prev) return "text-success"; 
        if (current < prev) return "text-danger"; 
        return "text-muted";
    }

    /// <summary>
    /// Fetches all year-based figures for CurrentYear, from Jan 1 to Dec 31, while the balance
    /// sheet is taken as of today. Every caller goes through here, so the ranges stay consistent.
    /// </summary>
    private async Task CalculateReports()
    {
        var startOfYear = new DateTime(CurrentYear, 1, 1);
        var endOfYear = new DateTime(CurrentYear, 12, 31);
        
        PnLReport = await DataService.GetProfitAndLossAsync(startOfYear, endOfYear);
        BsReport = await DataService.GetBalanceSheetAsync(DateTime.Today);

        // Monthly trends are fetched on every call, and the caller is responsible for redrawing
        // the chart afterwards.
        MonthlyTrends = await DataService.GetMonthlyPnLAsync(CurrentYear);

        // The previous year is fetched only while comparison is on. Shifting both bounds by
        // AddYears(-1) turns Jan 1 to Dec 31 of year Y into the same range for Y-1.
        if (ShowComparison)
        {
            var prevStart = startOfYear.AddYears(-1);
            var prevEnd = endOfYear.AddYears(-1);
            PnLReportPrev = await DataService.GetProfitAndLossAsync(prevStart, prevEnd);
        }

        // The tax estimate is assigned last, so the tax card keeps its spinner until the P/L, B/S
        // and trend fetches have all completed.
        TaxEstimation = await DataService.CalculateEstimatedTaxAsync(startOfYear, endOfYear);
    }
    
    // Exports using Service
    private async Task ExportPnLCsv()
    {
        // Serialises the current P/L to bytes in memory, then hands them to DownloadFile.
        var bytes = CsvExportService.ExportProfitAndLoss(PnLReport);
        // File names carry the local date as yyyyMMdd, e.g. pnl_YYYYMMDD.csv. Exports made on the
        // same day share a name.
        await DownloadFile($"pnl_{DateTime.Now:yyyyMMdd}.csv", bytes);
    }

    /// <summary>
    /// Same flow as the P/L CSV, using the balance sheet as of today.
    /// </summary>
    private async Task ExportBsCsv()
    {
        var bytes = CsvExportService.ExportBalanceSheet(BsReport);
        await DownloadFile($"bs_{DateTime.Now:yyyyMMdd}.csv", bytes);
    }

    /// <summary>
    /// The PDF exports mirror the CSV ones and use PdfExportService on the same report objects.
    /// </summary>
    private async Task ExportPnLPdf()
    {
        var bytes = PdfExportService.GenerateProfitAndLossPdf(PnLReport);
        await DownloadFile($"pnl_{DateTime.Now:yyyyMMdd}.pdf", bytes);
    }

    private async Task ExportBsPdf()
    {
        var bytes = PdfExportService.GenerateBalanceSheetPdf(BsReport);
        await DownloadFile($"bs_{DateTime.Now:yyyyMMdd}.pdf", bytes);
    }

    /// <summary>
    /// Streams the bytes to the JavaScript function "downloadFileFromStream" through a
    /// DotNetStreamReference, so the data goes over the interop stream channel, not as one
    /// serialised argument.
    /// </summary>
    private async Task DownloadFile(string fileName, byte[] data)
    {
        // Both usings dispose the stream and its reference only after the awaited JavaScript call
        // returns.
        using var stream = new MemoryStream(data);
        using var streamRef = new DotNetStreamReference(stream);
        await JSRuntime.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef);
    }

    #region 言語切替対応

    /// <summary>
    /// Re-renders for new strings, then redraws both charts and rebuilds the popovers, because
    /// chart labels and popover texts are copied into JavaScript and would otherwise keep the old
    /// language.
    /// </summary>
    private async void OnLanguageChanged()
    {
        await InvokeAsync(async () =>
        {
            // StateHasChanged comes first so the DOM carries the new data-bs-* texts before
            // RefreshPopoversAsync reads them.
            StateHasChanged();
            await RenderChart(silent: true); // グラフ凡例テキストを再生成
            await RenderWaterfallChart(silent: true);
            await RefreshPopoversAsync();
        });
    }

    /// <summary>
    /// 各カードヘッダーに付与した情報バッジ（ⓘ ポップオーバー）を描画・更新する。
    /// 初回描画時と言語切替時に再初期化。既存インスタンスは破棄してから再生成する。
    /// </summary>
    private async Task RefreshPopoversAsync()
    {
        // Disposes any existing popover on each matching element before creating a new one.
        // Re-running it after each render or language change therefore leaves one instance per
        // icon, built from the current attribute texts.
        await JSRuntime.InvokeVoidAsync("eval",
            "document.querySelectorAll('[data-bs-toggle=\"popover\"]')" +
            ".forEach(el => { const inst = bootstrap.Popover.getInstance(el); if (inst) inst.dispose(); " +
            "new bootstrap.Popover(el, { container: 'body', html: true }); })");
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Unsubscribes first, so no refresh or language event can redraw a chart after destruction has
    /// started.
    /// </summary>
    public void Dispose()
    {
        L.OnLanguageChanged -= OnLanguageChanged;
        DataRefresh.OnRefreshRequested -= OnDataRefreshRequested;
        // Chart destruction is started but not awaited, because Dispose is synchronous.
        // DisposeChartsAsync swallows its own errors.
        _ = DisposeChartsAsync();
    }

    /// <summary>
    /// コンポーネント破棄時にグローバル Chart.js インスタンスも明示破棄する
    /// （画面遷移のたびに累積すると重複描画や不要なメモリ保持の原因になる）。
    /// </summary>
    private async Task DisposeChartsAsync()
    {
        // Both charts are destroyed by canvas id. If the first call throws, the second is skipped,
        // because both are in one try block.
        try
        {
            await JSRuntime.InvokeVoidAsync("chartHelper.destroyChart", "monthlyTrendsChart");
            await JSRuntime.InvokeVoidAsync("chartHelper.destroyChart", "waterfallChart");
        }
        catch
        {
            // 回線切れ・プリレンダリング等による失敗はグラフ破棄失敗として無視
        }
    }

    #endregion
}
