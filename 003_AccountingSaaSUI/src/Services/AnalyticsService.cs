/*
 * Plain result containers for analytics figures: cash runway, client revenue concentration, growth
 * indicators, a fixed and variable cost health check with per-account overspending alerts, and a
 * revenue-to-net-profit waterfall. They hold only settable properties with defaults and contain no
 * logic, so whatever code fills them decides each value and its unit.
 */
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// キャッシュ・ランウェイ計算結果
/// </summary>
public class CashRunwayResult
{
    public decimal CashBalance { get; set; }
    public decimal AverageMonthlyExpense { get; set; }
    public decimal RunwayMonths { get; set; }
    public CashRunwayAlertLevel AlertLevel { get; set; }
}

/// <summary>
/// 80/20分析結果（上位顧客）
/// </summary>
public class RevenueByClient
{
    public string ClientName { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal Percentage { get; set; }
    public decimal CumulativePercentage { get; set; }
}

/// <summary>
/// 経営成長インジケーター
/// </summary>
public class GrowthIndicators
{
    public decimal TotalRevenue { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, as do the other list properties here, so callers
    /// can add to it directly.
    /// </summary>
    public List<RevenueByClient> TopClients { get; set; } = new();
    public int ClientCount80Percent { get; set; }
    /// <summary>
    /// Nullable, unlike the other figures, so a producer can leave it unset and readers must handle
    /// null.
    /// </summary>
    public decimal? HourlyRate { get; set; }
    public decimal CurrentMonthProfit { get; set; }
}

/// <summary>
/// ヘルスチェック結果
/// </summary>
public class HealthCheckResult
{
    public decimal TotalRevenue { get; set; }
    public decimal FixedCosts { get; set; }
    public decimal VariableCosts { get; set; }
    public decimal FixedCostRatio { get; set; }
    public bool IsFixedCostDanger { get; set; }
    public List<OverspendingAlert> OverspendingAlerts { get; set; } = new();
}

/// <summary>
/// 経費の使いすぎアラート
/// </summary>
public class OverspendingAlert
{
    public string AccountName { get; set; } = "";
    public decimal CurrentMonthAmount { get; set; }
    public decimal AverageAmount { get; set; }
    public decimal IncreasePercent { get; set; }
}

/// <summary>
/// ウォーターフォールデータ
/// </summary>
public class WaterfallData
{
    public decimal Revenue { get; set; }
    public List<WaterfallItem> ExpenseBreakdown { get; set; } = new();
    public decimal EstimatedTax { get; set; }
    public decimal NetProfit { get; set; }
}

/// <summary>
/// ウォーターフォール項目
/// </summary>
public class WaterfallItem
{
    public string Label { get; set; } = "";
    public decimal Amount { get; set; }
    /// <summary>
    /// Filled in by the producer along with Amount; nothing here checks that the two values differ
    /// by Amount.
    /// </summary>
    public decimal StartValue { get; set; }
    public decimal EndValue { get; set; }
}
