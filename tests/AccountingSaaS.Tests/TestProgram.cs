using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using AccountingSaaS.Agent;
using AccountingSaaS.Desktop;
using AccountingSaaS.UI;
using AccountingSaaS.UI.Config;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccountingSaaS.Tests;

/// <summary>
/// The program started once for all tests as its own start does (DesktopStartup) over a fresh data
/// folder, against the cloud stand-in started in-process.
/// </summary>
public static class TestProgram
{
    public const string AgentToken = "test-agent-token";
    public const string Password = "Passw0rd!23";
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "acct-tests-" + Guid.NewGuid().ToString("N"));

    private static readonly Lazy<Task<(IServiceProvider, AgentGatewayHost?, WebApplication)>> Started = new(StartAsync);
    private static string? _ownerEmail;

    /// <summary>Runs before anything reads the app-data folders (SpecialFolder.ApplicationData, LocalApplicationData).</summary>
    [ModuleInitializer]
    internal static void PointAppDataAtTempFolder()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("TELVOTO_AGENT_TOKEN", AgentToken);
    }

    public static async Task<IServiceProvider> ServicesAsync() => (await Started.Value).Item1;
    public static async Task<AgentGatewayHost?> GatewayAsync() => (await Started.Value).Item2;
    public static string CloudUrl => ApiConfiguration.BaseUrl;

    private static async Task<(IServiceProvider, AgentGatewayHost?, WebApplication)> StartAsync()
    {
        var cloud = CloudApi.CloudApiServer.Build(new[] { "--urls", "http://127.0.0.1:0" }, Path.Combine(Root, "cloud"), enableTestEndpoints: true);
        await cloud.StartAsync();
        ApiConfiguration.SetBaseUrl(cloud.Urls.First());

        var services = new ServiceCollection();
        services.AddDesktopServices();
        var provider = services.BuildServiceProvider();
        var gateway = DesktopStartup.Start(provider);
        return (provider, gateway, cloud);
    }

    /// <summary>Registers an account through AuthService and returns the code the stand-in printed.</summary>
    public static async Task<(bool Success, string Message, bool RequiresVerification, string? Code)> RegisterAsync(string email)
    {
        var sp = await ServicesAsync();
        var console = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try
        {
            using var scope = sp.CreateScope();
            var r = await scope.ServiceProvider.GetRequiredService<AuthService>().RegisterAsync(email, Password);
            var code = Regex.Match(captured.ToString(), @"verification code for .*?: (\d+)").Groups[1].Value;
            return (r.Success, r.Message, r.RequiresVerification, code.Length > 0 ? code : null);
        }
        finally { Console.SetOut(console); }
    }

    /// <summary>The cloud stand-in's test-only call that gives an account a paid plan.</summary>
    public static async Task SetPlanAsync(string email)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(CloudUrl + "/_test/set_plan", new { email })).EnsureSuccessStatusCode();
    }

    /// <summary>Posts the code to verify_email.php as the /verify-email page does.</summary>
    public static async Task<bool> VerifyAsync(string email, string code)
    {
        using var http = new HttpClient();
        var r = await http.PostAsJsonAsync(CloudUrl + "/verify_email.php", new { email, code });
        return (await r.Content.ReadAsStringAsync()).Contains("\"success\":true");
    }

    /// <summary>Signs one paid owner in through DesktopAuthenticationStateProvider (once per run).</summary>
    public static async Task<DesktopAuthenticationStateProvider> SignInOwnerAsync() => await SignInOwnerAsync(await ServicesAsync());

    /// <summary>Signs the owner in on the given provider (e.g. a page test's own container).</summary>
    public static async Task<DesktopAuthenticationStateProvider> SignInOwnerAsync(IServiceProvider sp)
    {
        var auth = sp.GetRequiredService<DesktopAuthenticationStateProvider>();
        if (auth.CurrentToken == null)
            Assert.True((await auth.LoginAsync(await OwnerEmailAsync(), Password)).Success);
        return auth;
    }

    /// <summary>The paid owner's e-mail, registered and verified on first use.</summary>
    public static async Task<string> OwnerEmailAsync()
    {
        if (_ownerEmail == null)
        {
            var email = $"owner-{Guid.NewGuid():N}@example.com";
            var reg = await RegisterAsync(email);
            Assert.True(await VerifyAsync(email, reg.Code!));
            await SetPlanAsync(email);
            _ownerEmail = email;
        }
        return _ownerEmail;
    }
}
