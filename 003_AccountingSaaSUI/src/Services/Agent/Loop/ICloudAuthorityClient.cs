/*
 * Client contract for the cloud authority's stage, approve and commit calls, each with its own
 * request and result type; GetCommitResultAsync looks up a commit by tenant, ledger and
 * idempotency key.
 */
namespace AccountingSaaS.UI.Services.Agent.Loop;

/// <summary>
/// クラウド権威側の stage/approve/commit クライアント。
/// </summary>
public interface ICloudAuthorityClient
{
    Task<CloudStageResult> StageAsync(CloudStageRequest request, CancellationToken ct = default);
    Task<CloudApproveResult> ApproveAsync(CloudApproveRequest request, CancellationToken ct = default);
    Task<CloudCommitResult> CommitPostingAsync(CloudCommitRequest request, CancellationToken ct = default);
    Task<CloudCommitResult> GetCommitResultAsync(string tenantId, string ledgerId, string idempotencyKey, CancellationToken ct = default);
}
