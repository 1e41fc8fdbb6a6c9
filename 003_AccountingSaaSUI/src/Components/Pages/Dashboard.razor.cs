/*
 * A Blazor dashboard page builds its markup by hand with RenderTreeBuilder and shows KPI flip
 * cards, three canvas charts, recent transactions, a monthly PDF export and business-goal
 * progress. StartDate, EndDate and FiscalYearStartMonth are the shared state that drives every
 * query. OnInitializedAsync restores the saved settings and picks the period, may sync from the
 * cloud, then loads the KPIs and goals and finally sets _dataLoaded. The next OnAfterRenderAsync
 * draws the charts through the JS chartHelper. After that, refresh, goal and language events
 * reload the data on the renderer's dispatcher and update the existing charts. Dispose unhooks
 * those events and destroys the JS charts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Linq;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Components.Pages
{
    /// <summary>
    /// The page sits at the root route and needs an authenticated user. It implements IDisposable
    /// so that Dispose can unhook the service events it subscribes to in OnInitializedAsync.
    /// </summary>
    [Authorize]
    [Route("/")]
    public class Dashboard : ComponentBase, IDisposable
    {
        /// <summary>
        /// JS interop is used only for the chartHelper.renderOrUpdate and chartHelper.destroyChart
        /// calls on the three canvas ids.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        /// <summary>
        /// Raises the refresh requests that OnDataRefreshRequested handles while the page is alive.
        /// </summary>
        [Inject] private UiDataRefreshService DataRefresh { get; set; } = null!;
        [Inject] private PdfExportService PdfExport { get; set; } = null!;
        /// <summary>
        /// Supplies goal progress, the monthly summary for the PDF, a cloud pull at startup and the
        /// OnGoalsChanged event.
        /// </summary>
        [Inject] private BusinessGoalsService GoalsService { get; set; } = null!;
        [Inject] private LocalizationService L { get; set; } = null!;
        
        /// <summary>
        /// HasCredentials decides whether CheckCloudData attempts a startup sync. The user id,
        /// token and password are passed straight to that sync.
        /// </summary>
        [Inject] private ICredentialProvider CredentialProvider { get; set; } = null!;
        [Inject] private CloudBackupService CloudService { get; set; } = null!;
        /// <summary>
        /// Holds the persisted fiscal start month and the saved dashboard period. They are read
        /// during initialisation and written back by ApplySettings.
        /// </summary>
        [Inject] private UserSettingsService UserSettings { get; set; } = null!;
        [Inject] private DataService DataService { get; set; } = null!;
        [Inject] private Data.ApplicationDbContext DbContext { get; set; } = null!;

        /// <summary>
        /// Starts empty rather than null, so until LoadData completes the activity list shows the
        /// no-transactions text.
        /// </summary>
        private List<Data.Transaction> recentTransactions = new();
        /// <summary>
        /// The inclusive period, at day granularity after ApplySettings. EndDate is also the
        /// balance-sheet date for the assets card. Both hold today until OnInitializedAsync
        /// replaces them.
        /// </summary>
        private DateTime StartDate = DateTime.Today;
        private DateTime EndDate = DateTime.Today;
        /// <summary>
        /// Expected to be 1 to 12. Out-of-range values are reset to 1 in both OnInitializedAsync
        /// and ApplySettings, because every quarter and year preset calls new DateTime with this
        /// month, and that call throws outside 1 to 12.
        /// </summary>
        private int FiscalYearStartMonth = 1;

        // PDF monthly summary export state.
        private int PdfYear = DateTime.Today.Year;
        /// <summary>
        /// PdfYear and PdfMonth are bound to the two selects in the export card and passed to
        /// BuildMonthlySummaryAsync.
        /// </summary>
        private int PdfMonth = DateTime.Today.Month;
        /// <summary>
        /// While true, the export button is disabled and shows an ellipsis in place of its label.
        /// </summary>
        private bool PdfBusy;
        /// <summary>
        /// Shown under the export controls only when non-empty. PdfError picks red text for
        /// failures and green for success.
        /// </summary>
        private string? PdfMessage;
        private bool PdfError;

        // Business-goals progress.
        private List<Data.BusinessGoalProgressItem> GoalItems = new();
        /// <summary>
        /// Displayed in the goals badge rounded to a whole number through the F0 format.
        /// </summary>
        private decimal GoalOverall;
        /// <summary>
        /// Displayed as the achieved-of-total line below the goal bars. These counts come from the
        /// report, not from the at most six bars shown.
        /// </summary>
        private int GoalAchieved;
        private int GoalTotal;
        
        /// <summary>
        /// Figures for the current period: assets as of EndDate, and revenue and expenses summed
        /// from StartDate to EndDate.
        /// </summary>
        private decimal TotalAssets;
        private decimal TotalRevenue;
        private decimal TotalExpenses;
        
        // Previous Year Data
        private decimal TotalAssetsPrev;
        /// <summary>
        /// The same figures for the window shifted back one year, computed in LoadData. They appear
        /// on the back face of each card.
        /// </summary>
        private decimal TotalRevenuePrev;
        private decimal TotalExpensesPrev;
        
        /// <summary>
        /// Each flag is toggled by clicking its own card. While true, the flipped class turns the
        /// card to show the previous-year side.
        /// </summary>
        private bool IsFlippedAssets;
        private bool IsFlippedRevenue;
        private bool IsFlippedExpenses;

        // Settings Modal State
        private bool showSettings = false;

        // Chart render state. Charts are drawn once after the data has
        // been loaded; later changes re-use the JS-side Chart instance
        // through chartHelper.renderOrUpdate.
        private bool _chartsReady;
        /// <summary>
        /// Set only after OnInitializedAsync has loaded everything, so OnAfterRenderAsync cannot
        /// draw charts from empty fields.
        /// </summary>
        private bool _dataLoaded;
        /// <summary>
        /// Incremented on every refresh request. A refresh that finishes after a newer one has
        /// started skips the chart redraw and the re-render.
        /// </summary>
        private int _refreshGen;

        /// <summary>
        /// CSS for the flip cards, emitted as raw markup on every render. The back face is
        /// pre-rotated 180 degrees with a hidden backface, so rotating .flipper by 180 degrees
        /// under .flipped hides the front and reveals the back.
        /// </summary>
        private const string DashboardStyles = @"<style>
    .flip-container {
        perspective: 1000px;
        cursor: pointer;
        height: 100%;
        min-height: 140px; 
    }
    .flipper {
        transition: 0.6s;
        transform-style: preserve-3d;
        position: relative;
        height: 100%;
    }
    .flip-container.flipped .flipper {
        transform: rotateY(180deg);
    }
    .front, .back {
        backface-visibility: hidden;
        position: absolute;
        top: 0;
        left: 0;
        width: 100%;
        height: 100%;
        border-radius: 1rem;
        box-shadow: 0 4px 8px rgba(0,0,0,0.1);
        display: flex;
        flex-direction: column;
        justify-content: center;
        padding: 1.5rem;
        color: white;
    }
    .back {
        transform: rotateY(180deg);
        background: #333; /* Dark back for contrast */
        text-align: center;
    }
    
    /* Gradients */
    .bg-gradient-blue { background: linear-gradient(135deg, #2563eb 0%, #06b6d4 100%); }
    .bg-gradient-green { background: linear-gradient(135deg, #16a34a 0%, #2dd4bf 100%); }
    .bg-gradient-red { background: linear-gradient(135deg, #dc2626 0%, #f97316 100%); }

    .card-icon {
        position: absolute;
        right: 1.5rem;
        bottom: 1rem;
        font-size: 3rem;
        opacity: 0.3;
    }
    
    .yoy-badge {
        display: inline-block;
        padding: 0.25rem 0.5rem;
        border-radius: 4px;
        background: rgba(255,255,255,0.2);
        font-size: 0.8rem;
        margin-top: 0.5rem;
    }
</style>
";

        /// <summary>
        /// The page is laid out in this order: header, optional settings modal, styles, the three
        /// KPI cards, two chart rows and the export and goals row. Helper renderers run inside
        /// OpenRegion, so their own sequence numbers can restart at 0 without colliding with the
        /// numbers used here. Sequence numbers inside loops repeat on each iteration, which is how
        /// Blazor expects loop bodies to be numbered.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Header with period and settings button.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
            builder.OpenElement(2, "div");
            builder.OpenElement(3, "h1");
            builder.AddAttribute(4, "class", "mb-1");
            builder.AddContent(5, L.T("dashboard.title"));
            builder.CloseElement();
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "text-muted small");
            builder.AddMarkupContent(8, "<i class=\"bi bi-calendar3 me-1\"></i> ");
            // In a custom .NET format the slash is the current culture's date separator, so the
            // rendered text can differ from a literal yyyy/MM/dd.
            builder.AddContent(9, StartDate.ToString("yyyy/MM/dd"));
            builder.AddContent(10, " – ");
            builder.AddContent(11, EndDate.ToString("yyyy/MM/dd"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn btn-outline-secondary");
            // OpenSettings only sets showSettings. The re-render Blazor performs after the event
            // callback is what makes the modal appear.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettings));
            builder.AddAttribute(15, "title", L.T("dashboard.display_settings"));
            builder.AddMarkupContent(16, "<i class=\"bi bi-gear-fill\"></i> ");
            builder.AddContent(17, L.T("dashboard.settings"));
            builder.CloseElement();
            builder.CloseElement();

            // The modal exists in the tree only while showSettings is true. Region 18 isolates the
            // sequence numbers that RenderSettingsModal restarts at 0.
            if (showSettings)
            {
                builder.OpenRegion(18);
                RenderSettingsModal(builder);
                builder.CloseRegion();
            }

            builder.AddMarkupContent(19, DashboardStyles);

            // KPI flip cards.
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "row mb-5");

            builder.OpenRegion(22);
            // Each card receives a lambda that flips its own flag. The assets titles carry EndDate
            // and the date one year earlier, which are the same dates LoadData passes to the
            // balance-sheet queries.
            RenderFlipCard(builder, IsFlippedAssets, () => IsFlippedAssets = !IsFlippedAssets, "bg-gradient-blue",
                L.T("dashboard.total_assets", EndDate.ToString("yyyy/MM/dd")), TotalAssets, "bi-wallet2",
                L.T("dashboard.prev_year", EndDate.AddYears(-1).ToString("yyyy/MM/dd")), TotalAssetsPrev);
            builder.CloseRegion();

            builder.OpenRegion(23);
            // Revenue and expenses compare against the same StartDate to EndDate window shifted
            // back one year, so their back titles carry no date.
            RenderFlipCard(builder, IsFlippedRevenue, () => IsFlippedRevenue = !IsFlippedRevenue, "bg-gradient-green",
                L.T("dashboard.total_revenue"), TotalRevenue, "bi-currency-yen",
                L.T("dashboard.prev_year_same_period"), TotalRevenuePrev);
            builder.CloseRegion();

            builder.OpenRegion(24);
            RenderFlipCard(builder, IsFlippedExpenses, () => IsFlippedExpenses = !IsFlippedExpenses, "bg-gradient-red",
                L.T("dashboard.total_expenses"), TotalExpenses, "bi-cart3",
                L.T("dashboard.prev_year_same_period"), TotalExpensesPrev);
            builder.CloseRegion();

            builder.CloseElement();

            // Income/expense and assets charts.
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "row mb-4");
            builder.OpenRegion(27);
            // The chart cards emit only empty canvases. The ids must match those used in
            // RenderCharts and DisposeChartsAsync, because the JS helper locates the canvases by
            // id.
            RenderChartCard(builder, L.T("dashboard.income_expense_chart"), "incomeExpenseChart");
            builder.CloseRegion();
            builder.OpenRegion(28);
            RenderChartCard(builder, L.T("dashboard.assets_chart"), "assetsChart");
            builder.CloseRegion();
            builder.CloseElement();

            // Expense breakdown and recent activity.
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "row");
            builder.OpenRegion(31);
            RenderChartCard(builder, L.T("dashboard.expense_breakdown"), "expenseBreakdownChart");
            builder.CloseRegion();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "col-md-6");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "card h-100");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "card-header");
            builder.AddContent(38, L.T("dashboard.recent_activity"));
            builder.CloseElement();
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "list-group list-group-flush");
            if (recentTransactions == null)
            {
                builder.AddMarkupContent(41, "<div class=\"list-group-item text-center\">Loading...</div>");
            }
            else if (!recentTransactions.Any())
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "list-group-item text-muted");
                builder.AddContent(44, L.T("dashboard.no_transactions"));
                builder.CloseElement();
            }
            else
            {
                foreach (var tx in recentTransactions)
                {
                    // A transaction shows green when its credit account is Revenue, otherwise red
                    // when its debit account is Expense, and otherwise gets no colour. The Revenue
                    // test is checked first; a sale that debits Cash and credits Revenue is
                    // therefore green.
                    var amountClass = tx.CreditAccount?.Type == Data.AccountType.Revenue
                        ? "text-success"
                        : tx.DebitAccount?.Type == Data.AccountType.Expense ? "text-danger" : "";

                    builder.OpenElement(45, "div");
                    builder.AddAttribute(46, "class", "list-group-item d-flex justify-content-between align-items-center");
                    builder.OpenElement(47, "div");
                    builder.OpenElement(48, "small");
                    builder.AddAttribute(49, "class", "text-muted d-block");
                    builder.AddContent(50, tx.Date.ToString("yyyy/MM/dd"));
                    builder.CloseElement();
                    builder.OpenElement(51, "strong");
                    builder.AddContent(52, tx.Description);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(53, "div");
                    builder.AddAttribute(54, "class", "text-end");
                    builder.OpenElement(55, "div");
                    builder.AddAttribute(56, "class", "fw-bold " + amountClass);
                    // The C format uses the current culture's currency symbol and decimal places.
                    builder.AddContent(57, tx.Amount.ToString("C"));
                    builder.CloseElement();
                    builder.OpenElement(58, "small");
                    builder.AddAttribute(59, "class", "text-muted");
                    // Shown as debit name / credit name. A missing account leaves its side empty
                    // while the slash remains.
                    builder.AddContent(60, tx.DebitAccount?.Name);
                    builder.AddContent(61, " / ");
                    builder.AddContent(62, tx.CreditAccount?.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // PDF export and business goals.
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "row mb-4 g-3 mt-4");

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "col-md-5");
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "card h-100 shadow-sm border-0");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "card-body");
            builder.OpenElement(71, "h6");
            builder.AddAttribute(72, "class", "card-title mb-3");
            builder.AddMarkupContent(73, "<i class=\"bi bi-file-earmark-pdf me-1\"></i>");
            builder.AddContent(74, L.T("dashboard.pdf_title"));
            builder.CloseElement();
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "row g-2 align-items-end");

            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "col-5");
            builder.OpenElement(79, "label");
            builder.AddAttribute(80, "class", "form-label small text-muted mb-1");
            builder.AddContent(81, L.T("common.year"));
            builder.CloseElement();
            builder.OpenElement(82, "select");
            builder.AddAttribute(83, "class", "form-select form-select-sm");
            // The binding is written out by hand: the value is formatted for the element, the
            // binder writes the parsed value back into PdfYear on change, and
            // SetUpdatesAttributeName marks value as the attribute the browser changes.
            builder.AddAttribute(84, "value", BindConverter.FormatValue(PdfYear));
            builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, value => PdfYear = value, PdfYear));
            builder.SetUpdatesAttributeName("value");
            // Offers the current year and the five before it, newest first, for six options in
            // all.
            for (int year = DateTime.Today.Year; year >= DateTime.Today.Year - 5; year--)
            {
                builder.OpenElement(86, "option");
                builder.AddAttribute(87, "value", year);
                builder.AddContent(88, year);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "col-4");
            builder.OpenElement(91, "label");
            builder.AddAttribute(92, "class", "form-label small text-muted mb-1");
            builder.AddContent(93, L.T("common.month"));
            builder.CloseElement();
            builder.OpenElement(94, "select");
            builder.AddAttribute(95, "class", "form-select form-select-sm");
            builder.AddAttribute(96, "value", BindConverter.FormatValue(PdfMonth));
            builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, value => PdfMonth = value, PdfMonth));
            builder.SetUpdatesAttributeName("value");
            for (int month = 1; month <= 12; month++)
            {
                builder.OpenElement(98, "option");
                builder.AddAttribute(99, "value", month);
                builder.AddContent(100, month);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "col-3");
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "class", "btn btn-primary btn-sm w-100");
            // Runs the export. The disabled attribute follows PdfBusy, which prevents a second
            // export from starting while one is in progress.
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportMonthlyPdfAsync));
            builder.AddAttribute(106, "disabled", PdfBusy);
            builder.AddContent(107, PdfBusy ? "…" : L.T("dashboard.export"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(PdfMessage))
            {
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "small mt-2 " + (PdfError ? "text-danger" : "text-success"));
                builder.AddContent(110, PdfMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "col-md-7");
            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "card h-100 shadow-sm border-0");
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "card-body");
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "d-flex justify-content-between align-items-center mb-2");
            builder.OpenElement(119, "h6");
            builder.AddAttribute(120, "class", "card-title mb-0");
            builder.AddMarkupContent(121, "<i class=\"bi bi-bullseye me-1\"></i>");
            builder.AddContent(122, L.T("dashboard.goals_title"));
            builder.CloseElement();
            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "class", "badge bg-primary-subtle text-primary");
            builder.AddContent(125, L.T("dashboard.goals_overall", GoalOverall.ToString("F0")));
            builder.CloseElement();
            builder.CloseElement();

            // With no goals only the hint is shown, and the achieved-count line is left out.
            if (GoalItems == null || GoalItems.Count == 0)
            {
                builder.OpenElement(126, "p");
                builder.AddAttribute(127, "class", "text-muted small mb-0");
                builder.AddContent(128, L.T("dashboard.goals_hint"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "d-flex flex-column gap-2");
                // At most six goals are drawn, in the order the report lists them.
                foreach (var goal in GoalItems.Take(6))
                {
                    // Only the bar width is capped at 100; the text keeps the real value. A goal
                    // at 135 percent reads 135% but draws a full bar.
                    var barWidth = Math.Min(100d, (double)goal.ProgressPercent).ToString("F0");

                    builder.OpenElement(131, "div");
                    builder.OpenElement(132, "div");
                    builder.AddAttribute(133, "class", "d-flex justify-content-between small");
                    builder.OpenElement(134, "span");
                    builder.AddAttribute(135, "class", "text-truncate me-2");
                    builder.AddAttribute(136, "title", goal.Label);
                    builder.AddContent(137, goal.Label);
                    builder.CloseElement();
                    builder.OpenElement(138, "span");
                    builder.AddAttribute(139, "class", "text-nowrap");
                    builder.AddContent(140, goal.ProgressPercent.ToString("F0"));
                    builder.AddContent(141, "%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenElement(142, "div");
                    builder.AddAttribute(143, "class", "progress");
                    builder.AddAttribute(144, "style", "height: 6px;");
                    builder.OpenElement(145, "div");
                    // Achieved goals get a green bar; the others keep the primary colour.
                    builder.AddAttribute(146, "class", "progress-bar " + (goal.Achieved ? "bg-success" : "bg-primary"));
                    builder.AddAttribute(147, "role", "progressbar");
                    builder.AddAttribute(148, "style", "width: " + barWidth + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "small text-muted mt-2");
                builder.AddContent(151, L.T("dashboard.goals_achieved", GoalAchieved, GoalTotal));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Draws a Bootstrap-styled modal directly as markup, with no Bootstrap JS. The show and
        /// d-block classes make it visible, and the semi-transparent background stands in for the
        /// backdrop. The controls bind straight into the component's period and fiscal-month
        /// fields. Nothing is saved or reloaded until Apply runs ApplySettings.
        /// </summary>
        private void RenderSettingsModal(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal fade show d-block");
            builder.AddAttribute(2, "tabindex", "-1");
            builder.AddAttribute(3, "style", "background-color: rgba(0,0,0,0.5);");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-dialog");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-content");

            // Header
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-header");
            builder.OpenElement(10, "h5");
            builder.AddAttribute(11, "class", "modal-title");
            builder.AddContent(12, L.T("dashboard.display_settings"));
            builder.CloseElement();
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "btn-close");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSettings));
            builder.CloseElement();
            builder.CloseElement();

            // Body
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "modal-body");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "mb-3");
            builder.OpenElement(21, "label");
            builder.AddAttribute(22, "class", "form-label");
            builder.AddContent(23, L.T("dashboard.fiscal_start_month"));
            builder.CloseElement();
            builder.OpenElement(24, "select");
            builder.AddAttribute(25, "class", "form-select mb-3");
            builder.AddAttribute(26, "value", BindConverter.FormatValue(FiscalYearStartMonth));
            // The binder writes FiscalYearStartMonth as soon as the selection changes. On the next
            // render the quarter and year buttons below recompute their highlight from the new
            // month.
            builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, value => FiscalYearStartMonth = value, FiscalYearStartMonth));
            builder.SetUpdatesAttributeName("value");
            for (int month = 1; month <= 12; month++)
            {
                builder.OpenElement(28, "option");
                builder.AddAttribute(29, "value", month);
                builder.AddContent(30, L.T("dashboard.month_suffix", month));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(31, "label");
            builder.AddAttribute(32, "class", "form-label d-block");
            builder.AddContent(33, L.T("dashboard.period_preset", FiscalYearStartMonth));
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "btn-group w-100 mb-2");
            builder.AddAttribute(36, "role", "group");
            // q is copied for each pass because a for-loop variable is shared across iterations.
            // Without the copy, every lambda would see the final value 5.
            for (int quarter = 1; quarter <= 4; quarter++)
            {
                var q = quarter;
                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "type", "button");
                // A quarter button is highlighted when the current dates exactly match that
                // quarter of the current fiscal year.
                builder.AddAttribute(39, "class", GetQuarterButtonClass(q));
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetQuarter(q)));
                builder.AddContent(41, "Q" + q);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "btn-group w-100 mb-2");
            builder.AddAttribute(44, "role", "group");
            // Offsets are relative to the fiscal year that contains today, as computed by
            // GetCurrentFiscalYear.
            var yearPresets = new[]
            {
                (Offset: -1, Key: "dashboard.last_year"),
                (Offset: 0, Key: "dashboard.this_year"),
                (Offset: 1, Key: "dashboard.next_year")
            };
            foreach (var preset in yearPresets)
            {
                var offset = preset.Offset;
                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "type", "button");
                builder.AddAttribute(47, "class", GetYearButtonClass(offset));
                // Clicking a preset only overwrites StartDate and EndDate. The data is reloaded
                // only when Apply is pressed.
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFiscalYear(offset)));
                builder.AddContent(49, L.T(preset.Key));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "mb-3");
            builder.OpenElement(52, "label");
            builder.AddAttribute(53, "class", "form-label");
            builder.AddContent(54, L.T("dashboard.start_date"));
            builder.CloseElement();
            builder.OpenElement(55, "input");
            builder.AddAttribute(56, "type", "date");
            builder.AddAttribute(57, "class", "form-control");
            // HTML date inputs exchange values as yyyy-MM-dd, so formatting and parsing use that
            // pattern with the invariant culture regardless of the UI culture.
            builder.AddAttribute(58, "value", BindConverter.FormatValue(StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, value => StartDate = value, StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "mb-3");
            builder.OpenElement(62, "label");
            builder.AddAttribute(63, "class", "form-label");
            builder.AddContent(64, L.T("dashboard.end_date"));
            builder.CloseElement();
            builder.OpenElement(65, "input");
            builder.AddAttribute(66, "type", "date");
            builder.AddAttribute(67, "class", "form-control");
            builder.AddAttribute(68, "value", BindConverter.FormatValue(EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, value => EndDate = value, EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Footer
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "modal-footer");
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "type", "button");
            builder.AddAttribute(74, "class", "btn btn-secondary");
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSettings));
            builder.AddContent(76, L.T("dashboard.cancel"));
            builder.CloseElement();
            builder.OpenElement(77, "button");
            builder.AddAttribute(78, "type", "button");
            builder.AddAttribute(79, "class", "btn btn-primary");
            // Apply saves the settings and reloads the data. Cancel and the close button only hide
            // the modal.
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplySettings));
            builder.AddContent(81, L.T("dashboard.apply"));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one KPI card: the front shows the current amount, and the back shows the
        /// previous amount with a year-over-year badge. The toggle is wrapped in an EventCallback
        /// so that a click both flips the flag and re-renders the component.
        /// </summary>
        private void RenderFlipCard(RenderTreeBuilder builder, bool isFlipped, Action toggle, string gradientClass,
            string frontTitle, decimal amount, string iconClass, string backTitle, decimal previousAmount)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-4 mb-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flip-container " + (isFlipped ? "flipped" : ""));
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flipper");

            // Front side
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "front " + gradientClass);
            builder.OpenElement(9, "h6");
            builder.AddAttribute(10, "class", "opacity-75");
            builder.AddContent(11, frontTitle);
            builder.CloseElement();
            builder.OpenElement(12, "h2");
            builder.AddAttribute(13, "class", "fw-bold");
            // C0 renders the currency with no decimal places, for example 1234567.8 becomes
            // 1,234,568 plus the culture's symbol.
            builder.AddContent(14, amount.ToString("C0"));
            builder.CloseElement();
            builder.AddMarkupContent(15, "<div class=\"card-icon\"><i class=\"bi " + iconClass + "\"></i></div>");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "small fw-light");
            builder.AddMarkupContent(18, "<i class=\"bi bi-arrow-repeat\"></i> ");
            builder.AddContent(19, L.T("dashboard.click_yoy"));
            builder.CloseElement();
            builder.CloseElement();

            // Back side (previous year)
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "back " + gradientClass);
            builder.OpenElement(22, "h6");
            builder.AddAttribute(23, "class", "opacity-75");
            builder.AddContent(24, backTitle);
            builder.CloseElement();
            builder.OpenElement(25, "h3");
            builder.AddContent(26, previousAmount.ToString("C0"));
            builder.CloseElement();
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "mt-2");
            // A zero previous amount would make the percentage divide by zero, so the badge shows
            // the no-previous-data text instead.
            if (previousAmount != 0)
            {
                // For example, amount 1,200,000 and previous 1,000,000 give a diff of 200,000 and
                // a percent of 20.0. The badge then gets a plus-prefixed C0 diff and 20.0%. A plus
                // sign is added only when the diff is zero or positive.
                var diff = amount - previousAmount;
                var percent = diff / previousAmount * 100;
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "yoy-badge");
                builder.AddContent(31, L.T("dashboard.yoy", $"{(diff >= 0 ? "+" : "")}{diff:C0}", $"{percent:F1}%"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "yoy-badge");
                builder.AddContent(34, L.T("dashboard.no_prev_data"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Static, and touches no component state. It outputs a header plus a canvas whose id is
        /// concatenated into the markup.
        /// </summary>
        private static void RenderChartCard(RenderTreeBuilder builder, string title, string canvasId)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-6");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card h-100");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card-header");
            builder.AddContent(6, title);
            builder.CloseElement();
            builder.AddMarkupContent(7, "<div class=\"card-body\"><canvas id=\"" + canvasId + "\"></canvas></div>");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The order matters here. Settings are loaded and the cloud fiscal month is pulled before
        /// the month is read, the period is chosen before LoadData queries it, and the goals cloud
        /// pull happens before progress is loaded.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // All three handlers are removed again in Dispose.
            L.OnLanguageChanged += OnLanguageChanged;
            GoalsService.OnGoalsChanged += HandleGoalsChanged;

            // Resubscribe on every component (re)instantiation.
            DataRefresh.OnRefreshRequested += OnDataRefreshRequested;

            await UserSettings.LoadSettingsAsync();
            await UserSettings.TryPullFiscalMonthFromCloudAsync();
            FiscalYearStartMonth = UserSettings.Settings.FiscalYearStartMonth;
            // Out-of-range stored values, such as 0 or 13, fall back to January.
            if (FiscalYearStartMonth < 1 || FiscalYearStartMonth > 12) FiscalYearStartMonth = 1;

            // Load saved dates
            if (UserSettings.Settings.DashboardStartDate.HasValue && 
                UserSettings.Settings.DashboardEndDate.HasValue &&
                UserSettings.Settings.DashboardStartDate.Value.Year >= 1900 &&
                UserSettings.Settings.DashboardEndDate.Value.Year >= 1900 &&
                UserSettings.Settings.DashboardStartDate.Value.Date <= UserSettings.Settings.DashboardEndDate.Value.Date)
            {
                // The saved period is restored only when both dates are set, both years are at
                // least 1900 and the start is not after the end. Otherwise the current fiscal year
                // is used.
                StartDate = UserSettings.Settings.DashboardStartDate.Value.Date;
                EndDate = UserSettings.Settings.DashboardEndDate.Value.Date;
            }
            else
            {
                // Default to current fiscal year instead of prev/next year to ensure cloud data (if any) is visible
                SetFiscalYear(0);
            }

            // Runs before LoadData, so that any data pulled from the cloud is already present for
            // the first KPI load.
            await CheckCloudData();
            try
            {
                // A failed goals pull is swallowed, and progress is then read from whatever goals
                // are already available.
                await GoalsService.TryPullFromCloudAsync();
            }
            catch
            {
            }
            await LoadData();
            await LoadGoalsProgressAsync();
            // Set last. Blazor re-renders when OnInitializedAsync completes, and the
            // OnAfterRenderAsync that follows then draws the charts.
            _dataLoaded = true;
        }

        /// <summary>
        /// Fills all four goal fields from one report. On any failure only the item list is reset,
        /// and the resulting empty list makes the card show the hint in place of bars and counts.
        /// </summary>
        private async Task LoadGoalsProgressAsync()
        {
            try
            {
                var report = await GoalsService.GetProgressAsync(null);
                GoalItems = report.Items;
                GoalOverall = report.OverallProgressPercent;
                GoalAchieved = report.AchievedCount;
                GoalTotal = report.TotalCount;
            }
            catch
            {
                GoalItems = new();
            }
        }

        /// <summary>
        /// The event may be raised off the renderer's dispatcher, so InvokeAsync marshals both the
        /// reload and StateHasChanged onto it. The returned task is discarded.
        /// </summary>
        private void HandleGoalsChanged()
        {
            _ = InvokeAsync(async () =>
            {
                await LoadGoalsProgressAsync();
                StateHasChanged();
            });
        }

        /// <summary>
        /// The busy flag is set and the old message cleared before the first await. Blazor renders
        /// when an event handler first yields, so the button appears disabled for the whole export.
        /// </summary>
        private async Task ExportMonthlyPdfAsync()
        {
            PdfBusy = true;
            PdfMessage = null;
            PdfError = false;
            try
            {
                var summary = await GoalsService.BuildMonthlySummaryAsync(PdfYear, PdfMonth);
                var fileName = L.T("dashboard.pdf_filename", PdfYear, PdfMonth);
                var bytes = PdfExport.GenerateMonthlySummaryPdf(summary);

                // Save to the user's Downloads folder.
                var downloads = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                System.IO.Directory.CreateDirectory(downloads);
                var path = System.IO.Path.Combine(downloads, fileName);
                // WriteAllBytesAsync replaces any existing file with the same name, so exporting
                // the same month again overwrites the earlier PDF.
                await System.IO.File.WriteAllBytesAsync(path, bytes);

                PdfMessage = L.T("dashboard.pdf_saved", path);
            }
            catch (Exception ex)
            {
                // Any exception from the summary, PDF generation or file write ends up here, and
                // its message is shown to the user.
                PdfError = true;
                PdfMessage = L.T("dashboard.pdf_failed", ex.Message);
            }
            finally
            {
                // Runs on both success and failure, so the button is always re-enabled when the
                // handler completes.
                PdfBusy = false;
            }
        }

        /// <summary>
        /// Probes the local data by asking for a single recent transaction. An empty result or a
        /// failing probe counts as empty. Only then, and only when credentials are present, does it
        /// run the startup sync. Sync errors go to the console and are not shown on the page.
        /// </summary>
        private async Task CheckCloudData()
        {
            bool isEmpty = false;
            try 
            {
                var recent = await DataService.GetRecentTransactionsAsync(1);
                isEmpty = !recent.Any();
            }
            catch 
            {
                isEmpty = true;
            }

            if (isEmpty && CredentialProvider.HasCredentials)
            {
               try 
               {
                   await CloudService.SyncOnStartAsync(
                       CredentialProvider.CurrentUserId.Value, 
                       CredentialProvider.CurrentToken, 
                       CredentialProvider.CurrentPassword);
               }
               catch (Exception ex)
               {
                   Console.WriteLine($"Dashboard Auto-Sync Error: {ex.Message}");
               }
            }
        }
    
        /// <summary>
        /// Charts need the canvases already in the DOM, so they are drawn after render.
        /// _chartsReady is set only after RenderCharts returns; if it throws, the flag stays false
        /// and the next render tries again.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // We don't draw on firstRender (the data may not even be
            // loaded yet). Once it has been loaded, draw exactly once
            // using `silent: false`, then let the JS helper handle
            // subsequent updates as silent.
            if (!_chartsReady && _dataLoaded)
            {
                await RenderCharts(silent: false);
                _chartsReady = true;
            }
        }

        /// <summary>
        /// reason is used only in the console message. The work runs through InvokeAsync, so
        /// overlapping requests interleave only at their awaits.
        /// </summary>
        private void OnDataRefreshRequested(string reason)
        {
            _ = InvokeAsync(async () =>
            {
                // For example, if request A takes generation 1 and request B takes 2 before A's
                // loads finish, A returns at the check below and only B redraws and re-renders.
                var gen = Interlocked.Increment(ref _refreshGen);
                try
                {
                    // Reload KPI / recent-transaction data.
                    await LoadData();
                    await LoadGoalsProgressAsync();

                    // The fields already hold whichever load finished last. Only the redraw and
                    // re-render are skipped for a stale generation.
                    if (gen != _refreshGen)
                    {
                        return;
                    }

                    // If charts were already rendered, silently update their
                    // datasets. The Chart instance is reused through
                    // chartHelper.renderOrUpdate.
                    if (_chartsReady)
                    {
                        await RenderCharts(silent: true);
                    }

                    // Runs even when the charts are not yet drawn, so the KPI cards and lists
                    // still refresh before the first chart render.
                    StateHasChanged();
                }
                catch (Exception ex)
                {
                    // Don't throw inside an event handler.
                    Console.WriteLine($"Dashboard live refresh ({reason}): {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Must compute the same range as SetQuarter, or the highlight will not match the dates a
        /// click sets. With a fiscal start in April and today in February of year Y, the current
        /// fiscal year is Y-1, Q1 runs April to June of Y-1, and Q4 runs January to March of Y.
        /// </summary>
        private string GetQuarterButtonClass(int quarter)
        {
            int currentFiscalYear = GetCurrentFiscalYear();
            var fiscalStart = new DateTime(currentFiscalYear, FiscalYearStartMonth, 1);
            var quarterStart = fiscalStart.AddMonths((quarter - 1) * 3);
            // The end is the last day of the quarter: a start on the first of April gives the last
            // day of June. AddMonths lets quarters cross the calendar year.
            var quarterEnd = quarterStart.AddMonths(3).AddDays(-1);

            if (StartDate.Date == quarterStart.Date && EndDate.Date == quarterEnd.Date)
            {
                return "btn btn-primary";
            }
            return "btn btn-outline-secondary";
        }

        /// <summary>
        /// Mirrors SetFiscalYear so the preset that produced the current dates is the one
        /// highlighted.
        /// </summary>
        private string GetYearButtonClass(int offset)
        {
            int targetYear = GetCurrentFiscalYear() + offset;
            
            var targetStart = new DateTime(targetYear, FiscalYearStartMonth, 1);
            // With start month 4, the range ends on the last day of March of the next calendar
            // year. With start month 1, it ends on the last day of December of the same year.
            var targetEnd = targetStart.AddYears(1).AddDays(-1);

            if (StartDate.Date == targetStart.Date && EndDate.Date == targetEnd.Date)
            {
                return "btn btn-primary";
            }
            return "btn btn-outline-secondary";
        }

        private void OpenSettings() => showSettings = true;
        
        private void CloseSettings() => showSettings = false;

        /// <summary>
        /// Only changes the fields. The dashboard keeps showing the old data until ApplySettings
        /// reloads.
        /// </summary>
        private void SetQuarter(int quarter)
        {
            int currentFiscalYear = GetCurrentFiscalYear();
            var fiscalStart = new DateTime(currentFiscalYear, FiscalYearStartMonth, 1);
            
            var quarterStart = fiscalStart.AddMonths((quarter - 1) * 3);
            var quarterEnd = quarterStart.AddMonths(3).AddDays(-1);
            
            StartDate = quarterStart;
            EndDate = quarterEnd;
        }
        
        /// <summary>
        /// Called with -1, 0 or 1 from the presets, and with 0 during initialisation when no valid
        /// period is saved.
        /// </summary>
        private void SetFiscalYear(int offset)
        {
            int targetYear = GetCurrentFiscalYear() + offset;

            StartDate = new DateTime(targetYear, FiscalYearStartMonth, 1);
            EndDate = StartDate.AddYears(1).AddDays(-1);
        }

        /// <summary>
        /// A fiscal year is numbered by the calendar year in which it starts. With start month 4, a
        /// March of Y falls in fiscal year Y-1 and an April of Y falls in Y. With start month 1, it
        /// is always the current year.
        /// </summary>
        private int GetCurrentFiscalYear()
        {
             var now = DateTime.Today;
             
             return now.Month >= FiscalYearStartMonth ? now.Year : now.Year - 1;
        }

        /// <summary>
        /// Normalises both dates to midnight, swaps them when reversed and resets an invalid month.
        /// It then persists the settings locally and to the cloud, closes the modal, reloads the
        /// KPIs and redraws the charts non-silently for the new period.
        /// </summary>
        private async Task ApplySettings()
        {
            // 日付の入れ違い（終了日<開始日）を防ぐ
            if (StartDate.Date > EndDate.Date)
            {
                (StartDate, EndDate) = (EndDate.Date, StartDate.Date);
            }
            else
            {
                StartDate = StartDate.Date;
                EndDate = EndDate.Date;
            }

            // 会計年度開始月の検証
            if (FiscalYearStartMonth < 1 || FiscalYearStartMonth > 12)
            {
                FiscalYearStartMonth = 1;
            }

            // Save
            UserSettings.Settings.FiscalYearStartMonth = FiscalYearStartMonth;
            UserSettings.Settings.DashboardStartDate = StartDate;
            UserSettings.Settings.DashboardEndDate = EndDate;
            await UserSettings.SaveSettingsAsync();
            await UserSettings.SyncFiscalMonthToCloudAsync();

            showSettings = false;
            // LoadData refreshes only the KPI fields and the recent list. RenderCharts queries its
            // own data for the new period, and goal progress is not reloaded here.
            await LoadData();
            // Redraw the charts for the new period.
            await RenderCharts(silent: false);
        }

        /// <summary>
        /// The queries run one after another and each field is assigned as soon as its query
        /// returns. The previous window moves each boundary back one year with AddYears, which
        /// turns a 29 February into 28 February.
        /// </summary>
        private async Task LoadData()
        {
            // PL & BS (Current Period: Start ~ End)
            var bs = await DataService.GetBalanceSheetAsync(EndDate);
            TotalAssets = bs.TotalAssets;

            var pl = await DataService.GetProfitAndLossAsync(StartDate, EndDate);
            TotalRevenue = pl.TotalRevenue;
            TotalExpenses = pl.TotalExpense;

            // Previous Year (Offset = -1)
            var prevEndDate = EndDate.AddYears(-1);
            var prevStartDate = StartDate.AddYears(-1);
            
            var bsPrev = await DataService.GetBalanceSheetAsync(prevEndDate);
            TotalAssetsPrev = bsPrev.TotalAssets;
            
            var plPrev = await DataService.GetProfitAndLossAsync(prevStartDate, prevEndDate);
            TotalRevenuePrev = plPrev.TotalRevenue;
            TotalExpensesPrev = plPrev.TotalExpense;

            // Recent Transactions (latest 5 overall)
            recentTransactions = await DataService.GetRecentTransactionsAsync(5);
        }

        /// <summary>
        /// Each chart is sent to chartHelper.renderOrUpdate with its canvas id, chart type, data,
        /// options and the silent flag. The anonymous objects are serialised to JSON, so their
        /// property names are what the JS side receives.
        /// </summary>
        private async Task RenderCharts(bool silent = false)
        {
            var monthlyData = await DataService.GetMonthlyFinancialsAsync(StartDate, EndDate);
            // The labels and both datasets are built from this one sorted key list, so index i of
            // each data list belongs to label i.
            var months = monthlyData.Keys.OrderBy(k => k).ToList();

            var barChartData = new
            {
                labels = months,
                datasets = new[]
                {
                    new 
                    {
                        label = L.T("dashboard.chart.revenue"),
                        data = months.Select(k => monthlyData[k].Revenue).ToList(),
                        backgroundColor = "rgba(75, 192, 192, 0.6)",
                        borderColor = "rgba(75, 192, 192, 1)",
                        borderWidth = 1
                    },
                    new 
                    {
                        label = L.T("dashboard.chart.expense"),
                        data = months.Select(k => monthlyData[k].Expense).ToList(),
                        backgroundColor = "rgba(255, 99, 132, 0.6)",
                        borderColor = "rgba(255, 99, 132, 1)",
                        borderWidth = 1
                    }
                }
            };

            // The same options object is reused for the assets chart below.
            var barOptions = new
            {
                responsive = true,
                maintainAspectRatio = false,
                plugins = new
                {
                    legend = new { display = true }
                }
            };

            // 2. Assets Chart Data
            var assetChartData = await GetAssetChartData();

            await JSRuntime.InvokeVoidAsync("chartHelper.renderOrUpdate", "incomeExpenseChart", "bar", barChartData, barOptions, silent);
            await JSRuntime.InvokeVoidAsync("chartHelper.renderOrUpdate", "assetsChart", "bar", assetChartData, barOptions, silent);

            // 3. Pie Chart Data
            var pieChartData = await GetPieChartData();
            var pieOptions = new
            {
                responsive = true,
                maintainAspectRatio = false
            };
            await JSRuntime.InvokeVoidAsync("chartHelper.renderOrUpdate", "expenseBreakdownChart", "doughnut", pieChartData, pieOptions, silent);
        }

        /// <summary>
        /// Same pattern as the income chart: the history keys are sorted once and used for both the
        /// labels and the values, so their positions stay aligned.
        /// </summary>
        private async Task<object> GetAssetChartData()
        {
            var assetsHistory = await DataService.GetTotalAssetsHistoryAsync(StartDate, EndDate);
            var assetLabels = assetsHistory.Keys.OrderBy(k => k).ToList();
            return new
            {
                labels = assetLabels,
                datasets = new[]
                {
                    new 
                    {
                        label = L.T("dashboard.chart.total_assets"),
                        data = assetLabels.Select(k => assetsHistory[k]).ToList(),
                        backgroundColor = "rgba(54, 162, 235, 0.6)",
                        borderColor = "rgba(54, 162, 235, 1)",
                        borderWidth = 1
                    }
                }
            };
        }

        /// <summary>
        /// Keeps the first five entries in the order the breakdown returns them and sums the rest
        /// into one other slice. Absolute values keep the slices positive. For seven accounts of
        /// 50, 40, 30, 20, 10, 5 and 3, the chart gets five slices plus other at 8. The six colours
        /// cover the most slices this can produce.
        /// </summary>
        private async Task<object> GetPieChartData()
        {
            var allExpenses = await DataService.GetExpenseBreakdownAsync(StartDate, EndDate);
            var topExpenses = allExpenses.Take(5).ToList();
            var otherAmount = allExpenses.Skip(5).Sum(x => x.Amount);

            var pieLabels = topExpenses.Select(x => x.AccountName).ToList();
            var pieValues = topExpenses.Select(x => Math.Abs(x.Amount)).ToList();

            // With five or fewer accounts the remainder is zero and no other slice is added.
            if (otherAmount != 0)
            {
                pieLabels.Add(L.T("dashboard.chart.other"));
                pieValues.Add(Math.Abs(otherAmount));
            }

            return new
            {
                labels = pieLabels,
                datasets = new[]
                {
                    new 
                    {
                        data = pieValues,
                        backgroundColor = new[] { "#FF6384", "#36A2EB", "#FFCE56", "#4BC0C0", "#9966FF", "#C9CBCF" }
                    }
                }
            };
        }
        /// <summary>
        /// Re-renders the markup first, then silently redraws existing charts so their labels
        /// follow the new language. JS interop failures are swallowed.
        /// </summary>
        private void OnLanguageChanged()
        {
            InvokeAsync(async () =>
            {
                StateHasChanged();

                // Re-render charts with new language
                try
                {
                    if (_chartsReady)
                    {
                       await RenderCharts(silent: true);
                    }
                }
                catch
                {
                   // Ignore JS interop errors during partial updates
                }
            });
        }

        /// <summary>
        /// Unsubscribing stops the services from calling back into a disposed component. Dispose is
        /// synchronous, so chart destruction is started without waiting for it.
        /// </summary>
        public void Dispose()
        {
            L.OnLanguageChanged -= OnLanguageChanged;
            GoalsService.OnGoalsChanged -= HandleGoalsChanged;
            DataRefresh.OnRefreshRequested -= OnDataRefreshRequested;
            _ = DisposeChartsAsync();
        }

        /// <summary>
        /// Destroys the charts by the same canvas ids they were rendered with. The first failing
        /// call skips the remaining ones, and the error is ignored.
        /// </summary>
        private async Task DisposeChartsAsync()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("chartHelper.destroyChart", "incomeExpenseChart");
                await JSRuntime.InvokeVoidAsync("chartHelper.destroyChart", "assetsChart");
                await JSRuntime.InvokeVoidAsync("chartHelper.destroyChart", "expenseBreakdownChart");
            }
            catch
            {
                /* Silent during async JS dispose */
            }
        }
    }
}
