namespace AccountingSaaS.UI.Data;

/// <summary>
/// If stored as numbers, member order fixes the values. Inserting a member in the middle shifts
/// every later one.
/// </summary>
public enum AccountType
{
    Asset,       // 資産
    Liability,   // 負債
    Equity,      // 純資産
    Revenue,     // 収益
    Expense      // 費用
}
