/*
 * Kinds of transaction origin: manual, recurring, depreciation, year-end adjustment or closing.
 */
namespace AccountingSaaS.UI.Data;

public enum TransactionType
{
    Manual,
    Recurring,
    Depreciation,
    Adjustment,    // 決算整理
    Closing        // 期末締め
}
