/*
 * Starts the shared test program, which is created once and reused by later calls, then checks its
 * database and config cache. It confirms that migrations are fully applied, that the three
 * owner-equity accounts exist, that a gateway host was returned, and that both synced config files
 * hold the server's newer revision.
 */
using AccountingSaaS.UI.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.Tests;

/// <summary>Job 1: the program's start over an empty data folder.</summary>
public class StartTests
{
    [Fact]
    public async Task Start_migrates_a_fresh_database_with_the_owner_equity_accounts()
    {
        var sp = await TestProgram.ServicesAsync();
        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        Assert.Empty(db.Database.GetPendingMigrations());
        var equity = await db.Accounts.Where(a => a.Type == AccountType.Equity).Select(a => a.Name).ToListAsync();
        Assert.Contains("事業主貸", equity);
        Assert.Contains("事業主借", equity);
        Assert.Contains("元入金", equity);
        // DesktopStartup.Start may return no gateway, so a null here means the agent gateway
        // failed to start.
        Assert.NotNull(await TestProgram.GatewayAsync());

        // The tax and e-Tax config sync in the background and cache the server's newer revision.
        var cache = Path.Combine(TestProgram.Root, "data", "Telvoto");
        // Polls up to 50 times at 100 ms, about five seconds, and stops once both files exist; if
        // either is still missing, ReadAllText below throws.
        for (var i = 0; i < 50 && !(File.Exists(Path.Combine(cache, "tax_config.json")) && File.Exists(Path.Combine(cache, "etax_config.json"))); i++)
            await Task.Delay(100);
        Assert.Contains("2026.2", File.ReadAllText(Path.Combine(cache, "tax_config.json")));
        Assert.Contains("2026.2", File.ReadAllText(Path.Combine(cache, "etax_config.json")));
    }
}
