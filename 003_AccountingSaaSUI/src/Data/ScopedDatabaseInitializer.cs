/*
 * Runs the shared migration and patch routine on an ApplicationDbContext resolved from a new DI
 * scope, which is disposed when setup ends, then resets AgentSchemaPatcher's call count.
 */
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI.Data;

/// <summary>
/// サーバー側（Web/MAUI Host）から共通に呼べる DI 向け初期化。
/// </summary>
public sealed class ScopedDatabaseInitializer : IDatabaseInitializer
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ScopedDatabaseInitializer(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public void Initialize()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        DatabaseInitializer.MigrateAndPatch(db);
        // The reset runs only after MigrateAndPatch returns; if it throws, the count is left as it
        // was.
        AgentSchemaPatcher.ResetCallCount();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        await DatabaseInitializer.MigrateAndPatchAsync(db, cancellationToken);
        AgentSchemaPatcher.ResetCallCount();
    }
}
