/*
 * Holds a profit-and-loss result: revenue and expense lines, their totals and net income, each
 * line an account name with an amount.
 */
namespace AccountingSaaS.UI.Data;

public class ProfitAndLossReport
{
    public List<AccountBalance> Revenues { get; set; } = new();
    public List<AccountBalance> Expenses { get; set; } = new();
    public decimal TotalRevenue { get; set; }
    public decimal TotalExpense { get; set; }
    public decimal NetIncome { get; set; }
}

public class AccountBalance
{
    public string AccountName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
