using AccountingSaaS.UI.Services.Agent.Loop;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Services.Agent;

public static class AgentServiceCollectionExtensions
{
    /// <summary>
    /// Registers the agent services. The tool services are scoped (LocalAgentApiServer opens a
    /// scope per call); the ledger loop is singleton, because the server resolves the orchestrator
    /// and LoopStore from the root provider and the in-process authority keeps its state in memory.
    /// </summary>
    public static IServiceCollection AddTelvotoAgentServices(this IServiceCollection services)
    {
        services.AddScoped<IAgentAuthorizationService, AgentAuthorizationService>();
        services.AddScoped<BusinessGoalsService>();
        services.AddScoped<FilingChecklistService>();
        services.AddScoped<AgentToolService>();

        services.AddSingleton(_ => new LoopStore(Path.Combine(AppDataPathService.AppDataPath, "agent-loop")));
        services.AddSingleton<ICloudAuthorityClient, InProcessCloudAuthority>();
        services.AddSingleton<ILoopJournalPoster, LoopJournalPoster>();
        services.AddSingleton<LedgerLoopOrchestrator>();
        return services;
    }
}
