/*
 * Plain models: a versioned, named set of business goals, and a monthly summary bundling cash
 * balance, optional runway, goal progress, profit and loss, and top expenses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AccountingSaaS.UI.Services;

namespace AccountingSaaS.UI.Data;

public class BusinessGoalsDocument
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "経営目標";
    public List<BusinessGoalItem> Goals { get; set; } = new();
    /// <summary>
    /// The timestamp is taken when the object is constructed, and Source starts as "manual" unless
    /// it is set.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public string Source { get; set; } = "manual";
}

public class MonthlySummaryModel
{
    public int Year { get; set; }
    public int Month { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public decimal CashBalance { get; set; }
    /// <summary>
    /// Runway is nullable, so a summary can carry no runway figure.
    /// </summary>
    public decimal? RunwayMonths { get; set; }
    public BusinessGoalProgressReport? GoalProgress { get; set; }
    public ProfitAndLossReport ProfitAndLoss { get; set; } = new();
    public List<AccountBalance> TopExpenses { get; set; } = new();
}
