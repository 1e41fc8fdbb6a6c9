// Stand-in for the WPF window and its WebView2 on this machine: an ASP.NET Core program that makes MainWindow's
// registrations and start-up steps through the same DesktopStartup (which also starts the agent gateway on
// 127.0.0.1:9477) and serves the UI's Routes to a browser with interactive server rendering.
using AccountingSaaS.Desktop;
using BrowserHost;

var builder = WebApplication.CreateBuilder(args);
// http://127.0.0.1:5000 unless --urls (or ASPNETCORE_URLS) names another address.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5000");
}
// The database commands of the start-up steps would bury the token line below.
builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
// The referenced UI project's wwwroot (_content/AccountingSaaS.UI/...) is served in every environment.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
// Registered after the Razor components' services, so the desktop's DesktopAuthenticationStateProvider is the
// AuthenticationStateProvider the components get.
builder.Services.AddDesktopServices();

var app = builder.Build();

var agentGateway = DesktopStartup.Start(app.Services);
// The token the agent API (http://127.0.0.1:9477) asks for as "Authorization: Bearer {token}".
Console.WriteLine($"Agent API token: {agentGateway?.ApiToken}");
app.Lifetime.ApplicationStopping.Register(() => agentGateway?.Dispose());

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();
