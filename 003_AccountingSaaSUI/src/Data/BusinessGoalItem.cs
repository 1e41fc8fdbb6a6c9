/*
 * Plain data shapes for business goals. BusinessGoalItem describes one goal as entered.
 * BusinessGoalProgressReport carries a snapshot whose BusinessGoalProgressItem rows pair each
 * goal's target with an actual value, a percentage and an achieved flag. None of the three types
 * contains logic, so whatever fills them decides how these values relate.
 */
namespace AccountingSaaS.UI.Data;

/// <summary>
/// One goal of a BusinessGoalsDocument. Metric says how the actual value is measured
/// (e.g. revenue, expense, account_balance, custom); CurrentOverride replaces the measured value.
/// </summary>
public class BusinessGoalItem
{
    /// <summary>
    /// Each new item gets a fresh 32-digit hexadecimal id ("N" format drops the hyphens), so goals
    /// created one after another differ without a database key.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Metric { get; set; } = "custom";
    public string Unit { get; set; } = "JPY";
    public decimal Target { get; set; }
    public DateTime? PeriodStart { get; set; }
    public DateTime? PeriodEnd { get; set; }
    public string? AccountName { get; set; }
    public int? AccountId { get; set; }
    public decimal? CurrentOverride { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0, so a goal built without an explicit weight still carries a
    /// non-zero weight.
    /// </summary>
    public decimal Weight { get; set; } = 1m;
}

public class BusinessGoalProgressReport
{
    public string Name { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
    public string Source { get; set; } = string.Empty;
    public int TotalCount { get; set; }
    public int AchievedCount { get; set; }
    public decimal OverallProgressPercent { get; set; }
    public List<BusinessGoalProgressItem> Items { get; set; } = new();
}

public class BusinessGoalProgressItem
{
    public string Id { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Metric { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public decimal Target { get; set; }
    public decimal Actual { get; set; }
    public decimal ProgressPercent { get; set; }
    public bool Achieved { get; set; }
    /// <summary>
    /// Not nullable, unlike the optional period on BusinessGoalItem, so every report row holds
    /// concrete start and end dates.
    /// </summary>
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public string? Notes { get; set; }
}
