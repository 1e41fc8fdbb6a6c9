using AccountingSaaS.Agent.Api;

namespace AccountingSaaS.Agent;

/// <summary>
/// Service-process side of the Agent Host: hosts the localhost API.
/// </summary>
public class AgentGatewayHost : IDisposable
{
    private readonly IServiceProvider _services;
    private LocalAgentApiServer? _api;

    public AgentGatewayHost(IServiceProvider services) => _services = services;

    /// <summary>Bearer token for the API listener; null until StartAsync runs.</summary>
    public string? ApiToken { get; private set; }

    public async Task StartAsync()
    {
        _api = new LocalAgentApiServer(_services);
        // Copied before the listener starts, so the token is already readable while StartAsync is
        // still awaiting.
        ApiToken = _api.ApiToken;
        await _api.StartAsync();
    }

    public async Task StopAsync()
    {
        // A no-op when StartAsync never ran; Dispose relies on this.
        if (_api is not null) await _api.StopAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Blocks on the async stop and swallows any failure, so Dispose never throws.
        try { StopAsync().ConfigureAwait(false).GetAwaiter().GetResult(); } catch { /* best effort */ }
        _api = null;
    }
}
