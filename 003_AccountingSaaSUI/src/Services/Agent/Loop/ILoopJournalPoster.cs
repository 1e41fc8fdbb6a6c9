/*
 * Gateway contract for loop posting: TryCreateAsync returns success, the new transaction ID or an
 * error message as a tuple, and ListRecentAsync returns recent transactions, 50 by default.
 */
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>
/// Loop 起票転記結果を返すゲートウエイ。
/// </summary>
public interface ILoopJournalPoster
{
    Task<(bool Ok, int? TransactionId, string? ErrorMessage)> TryCreateAsync(
        DraftContentInput draft,
        string correlationTag,
        CancellationToken ct = default);

    Task<List<Transaction>> ListRecentAsync(
        DateTime? start,
        DateTime? end,
        int limit = 50,
        CancellationToken ct = default);
}
