using System.Security.Claims;

namespace AccountingSaaS.UI.Services.Agent;

/// <summary>
/// AIエージェント操作に対する書き込み/閲覧権限とオフライン時の利用可否を判定する窓口。
/// </summary>
public interface IAgentAuthorizationService
{
    /// <summary>取引・仕訳などへの書き込み（起票/更新）を行う権限があるか。</summary>
    Task<bool> CanWriteAsync();

    /// <summary>レポート等への閲覧権限があるか。</summary>
    Task<bool> CanViewReportsAsync();

    /// <summary>現在のユーザー。</summary>
    Task<ClaimsPrincipal> GetCurrentUserAsync();

    /// <summary>オフラインでの AI エージェント利用を許可するか。</summary>
    bool IsOfflineModeAllowed();
}
