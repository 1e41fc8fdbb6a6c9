/*
 * Holds a balance-sheet result: per-account balances split into assets, liabilities and equity,
 * their totals, and current-period net income; nothing here computes them.
 */
namespace AccountingSaaS.UI.Data;

public class BalanceSheetReport
{
    public List<AccountBalance> Assets { get; set; } = new();
    public List<AccountBalance> Liabilities { get; set; } = new();
    public List<AccountBalance> Equity { get; set; } = new();
    public decimal TotalAssets { get; set; }
    public decimal TotalLiabilities { get; set; }
    public decimal TotalEquity { get; set; }
    public decimal NetIncome { get; set; } // The net income from current period
}
