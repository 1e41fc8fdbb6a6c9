/*
 * Checks through bUnit that an anonymous visit to /transactions, rendered by the program's Routes,
 * ends at the login page.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.Tests;

/// <summary>Issue 4's pages through the program's Routes.</summary>
public class PageTests
{
    [Fact]
    public async Task Anonymous_visit_to_a_protected_page_ends_at_login()
    {
        await using var ctx = await PageHost.CreateAsync(signedIn: false);
        var routes = ctx.Open("/transactions");
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        routes.WaitForAssertion(() => Assert.EndsWith("/login", nav.Uri));
    }
}
