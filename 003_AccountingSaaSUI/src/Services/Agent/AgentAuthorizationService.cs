using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

namespace AccountingSaaS.UI.Services.Agent;

/// <summary>
/// <see cref="IAgentAuthorizationService"/> over <see cref="PermissionService"/>, which holds the
/// agent read/write rules (owner, claims plus server team list, offline switch).
/// </summary>
public class AgentAuthorizationService : IAgentAuthorizationService
{
    private readonly PermissionService _permissions;
    private readonly AuthenticationStateProvider _authStateProvider;

    public AgentAuthorizationService(PermissionService permissions, AuthenticationStateProvider authStateProvider)
    {
        _permissions = permissions;
        _authStateProvider = authStateProvider;
    }

    public Task<bool> CanWriteAsync() => _permissions.CanAgentWriteAsync();

    public Task<bool> CanViewReportsAsync() => _permissions.CanAgentReadAsync();

    public async Task<ClaimsPrincipal> GetCurrentUserAsync() =>
        (await _authStateProvider.GetAuthenticationStateAsync()).User;

    public bool IsOfflineModeAllowed() => PermissionService.IsAgentOfflineModeAllowed();
}
