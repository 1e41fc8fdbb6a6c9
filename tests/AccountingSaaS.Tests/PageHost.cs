using AccountingSaaS.Desktop;
using AccountingSaaS.UI;
using AccountingSaaS.UI.Components;
using AccountingSaaS.UI.Services;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.Tests;

/// <summary>
/// Renders the program's Routes root component in bUnit with the registrations the program makes
/// (DesktopStartup.AddDesktopServices), as the desktop window and the browser host serve it.
/// </summary>
public static class PageHost
{
    /// <summary>A context with the program's services; signed in as the paid owner unless anonymous.</summary>
    public static async Task<BunitContext> CreateAsync(bool signedIn = true)
    {
        await TestProgram.ServicesAsync();
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // bUnit's placeholders for the authorization services would win over the program's own.
        foreach (var placeholder in ctx.Services.Where(d => d.ImplementationType?.Name.StartsWith("Placeholder") == true).ToList())
            ctx.Services.Remove(placeholder);
        ctx.Services.AddDesktopServices();
        if (signedIn)
            await TestProgram.SignInOwnerAsync(ctx.Services);
        return ctx;
    }

    /// <summary>
    /// Goes on to the given address by the nav after the last navigation, as the host does: after a
    /// page load (forceLoad) in a new scope that keeps the sign-in and the chosen database, as a new
    /// web view load or circuit does; else in this scope.
    /// </summary>
    public static async Task<(BunitContext, IRenderedComponent<Routes>)> GoOnAsync(this BunitContext ctx, IRenderedComponent<Routes> routes, string uri)
    {
        var nav = ctx.Services.GetRequiredService<BunitNavigationManager>();
        if (nav.History.First().Options.ForceLoad != true)
        {
            nav.NavigateTo(uri);
            return (ctx, routes);
        }
        var next = await CreateAsync(signedIn: false);
        next.Services.AddSingleton(ctx.Services.GetRequiredService<DbConnectionService>());
        next.Services.AddSingleton(ctx.Services.GetRequiredService<DesktopAuthenticationStateProvider>());
        return (next, next.Open(uri));
    }

    /// <summary>Renders Routes and navigates to the given address.</summary>
    public static IRenderedComponent<Routes> Open(this BunitContext ctx, string uri)
    {
        var routes = ctx.Render<Routes>();
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(uri);
        return routes;
    }
}
