/*
 * Passes each account and transaction request straight to DataService with unchanged arguments and
 * returns its Task. Results, tuple shapes and failures therefore all come from DataService. The
 * DataService instance given to the constructor is the only state. Saving receipts, approval
 * prompts, change reasons and list reloads stay with the caller around these calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services;

/// <summary>
/// TransactionList.razor で DataService を直接呼んでいる処理を集約する薄いファサード。
/// ロジックは導入せず、パラメータを詰め替えて委譲しているだけ。
/// バリデーション本体や分類ロジックは移さず、既存サービスにそのまま流している。
/// </summary>
public class TransactionCommandService
{
    private readonly DataService _dataService;

    public TransactionCommandService(DataService dataService)
    {
        _dataService = dataService;
    }

    // 勘定科目の一覧取得（処理は移し替えるだけ）
    public Task<List<Account>> GetAccountsAsync()
    {
        return _dataService.GetAccountsAsync();
    }

    // 取引一覧取得（処理は移し替えるだけ）
    public Task<List<Transaction>> GetTransactionsAsync(
        System.DateTime? startDate,
        System.DateTime? endDate,
        int limit = 50)
    {
        // Null dates and the default limit of 50 are passed through unchanged; DataService decides
        // how they filter.
        return _dataService.GetTransactionsAsync(startDate, endDate, limit);
    }

    // バリデーション（本体は DataService 側のまま）
    public Task<(bool isValid, List<string> errors, List<string> warnings)> ValidateTransactionAsync(
        Transaction transaction)
    {
        return _dataService.ValidateTransactionAsync(transaction);
    }

    // 登録（ShowApprovalAfterSave / 証憑保存 / 一覧再読み込みは呼び出し側に残す）
    public Task<(bool success, string message, List<string> diagnosticWarnings, Transaction? created)> CreateAsync(
        Transaction transaction,
        string source = "Manual")
    {
        // source defaults to Manual here, as in UpdateAsync and DeleteAsync, and is forwarded as
        // is.
        return _dataService.CreateTransactionAsync(transaction, source);
    }

    // 変更（変更事由記入・変更履歴の記録は呼び出し側に残す）
    public Task<(bool success, string message, List<string> diagnosticWarnings)> UpdateAsync(
        Transaction updated,
        string source = "Manual")
    {
        return _dataService.UpdateTransactionAsync(updated, source);
    }

    // 削除（証憑削除確認・change_reason は呼び出し側に残す）
    public Task<(bool success, string message)> DeleteAsync(
        int id,
        string source = "Manual")
    {
        return _dataService.DeleteTransactionAsync(id, source);
    }
}
