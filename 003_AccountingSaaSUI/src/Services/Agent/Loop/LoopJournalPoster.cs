/*
 * Defines the journal-posting contract used by the loop orchestrator, plus a fallback
 * implementation that has no database behind it. The orchestrator only calls TryCreateAsync and
 * keeps the returned id as the local journal id.
 */
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>メイン会計DBに強結合しない Loop 用の仕訳作成抽象。</summary>
public interface ILoopJournalPoster
{
    /// <summary>
    /// 確定済み明細から <see cref="Transaction"/> を保存する。
    /// 成功時は保存された行の PK（<see cref="Transaction.Id"/>）。
    /// </summary>
    Task<(bool Success, int? JournalId, string? Error)> TryCreateAsync(
        DraftContentInput draft,
        string correlationTag,
        CancellationToken ct = default);

    /// <summary>システム全体の最近の仕訳（日付・任意の上限）。</summary>
    Task<List<Transaction>> ListRecentAsync(
        DateTime? start,
        DateTime? end,
        int limit = 50,
        CancellationToken ct = default);
}

/// <summary>
/// Every post fails with a message. Registering this, rather than passing no poster, makes the
/// orchestrator report JOURNAL_POST_FAILED instead of using the transaction id as the journal id.
/// </summary>
public sealed class MemoryLoopJournalPoster : ILoopJournalPoster
{
    public Task<(bool Success, int? JournalId, string? Error)> TryCreateAsync(
        DraftContentInput draft,
        string correlationTag,
        CancellationToken ct = default)
    {
        return Task.FromResult<(bool, int?, string?)>((false, null, "ILoopJournalPoster(LoopJournalPoster) is not registered for this host."));
    }

    /// <summary>
    /// Always returns an empty list.
    /// </summary>
    public Task<List<Transaction>> ListRecentAsync(
        DateTime? start,
        DateTime? end,
        int limit = 50,
        CancellationToken ct = default) =>
        Task.FromResult(new List<Transaction>());
}
