using System.Security.Claims;
using System.Text.Json;
using AccountingSaaS.UI.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;

namespace AccountingSaaS.UI;

/// <summary>
/// The signed-in user of the desktop app, held in memory for the life of the process. It signs in
/// through AuthService (scoped, so each call takes its own scope) and hands the cloud credentials
/// to the services through ICredentialProvider.
/// Claims: NameIdentifier (cloud user id), Name (e-mail), Role, can_write, can_view_reports
/// ("true"/"false"), app_plan_type and app_plan_expires.
/// </summary>
public class DesktopAuthenticationStateProvider : AuthenticationStateProvider, ICredentialProvider
{
    private static readonly ClaimsPrincipal Anonymous = new(new ClaimsIdentity());

    private readonly IServiceScopeFactory _scopeFactory;
    private ClaimsPrincipal _user = Anonymous;

    public DesktopAuthenticationStateProvider(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public int? CurrentUserId { get; private set; }

    public string? CurrentToken { get; private set; }

    /// <summary>Always null: the password is not kept; requests use the token.</summary>
    [Obsolete("Use CurrentToken instead for API authentication")]
    public string? CurrentPassword => null;

    public string? CurrentEncryptionKey { get; private set; }

    public event Action? OnLogout;

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
        => Task.FromResult(new AuthenticationState(_user));

    /// <summary>
    /// Signs in against the cloud. On failure nothing changes and the message says why;
    /// RequiresVerification is set when the account's e-mail is not verified yet.
    /// </summary>
    public async Task<(bool Success, string ErrorMessage, bool RequiresVerification, string Email)> LoginAsync(string email, string password)
    {
        using var scope = _scopeFactory.CreateScope();
        var auth = scope.ServiceProvider.GetRequiredService<AuthService>();
        var (success, token, userId, role, permissions, planType, planExpiresAt, info) = await auth.LoginAsync(email, password);
        if (!success)
            return (false, info.Message, info.RequiresVerification, info.Email);

        // Permissions come as JSON of the cloud's flags, e.g. {"can_write":true,"can_view_reports":false};
        // a flag the cloud leaves out is granted to the owner only.
        var flags = new Dictionary<string, bool>();
        if (!string.IsNullOrEmpty(permissions))
        {
            try { flags = JsonSerializer.Deserialize<Dictionary<string, bool>>(permissions) ?? flags; }
            catch (JsonException) { }
        }
        var isOwner = role == "OWNER";
        string Flag(string key) => (flags.TryGetValue(key, out var v) ? v : isOwner) ? "true" : "false";

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, userId),
            new(ClaimTypes.Name, email),
            new(ClaimTypes.Role, role),
            new("can_write", Flag("can_write")),
            new("can_view_reports", Flag("can_view_reports")),
            new("app_plan_type", planType),
        };
        if (planExpiresAt.HasValue)
            claims.Add(new Claim("app_plan_expires", planExpiresAt.Value.ToString("o")));

        CurrentUserId = int.TryParse(userId, out var id) ? id : null;
        CurrentToken = token;
        CurrentEncryptionKey = info.EncryptionKey;
        _user = new ClaimsPrincipal(new ClaimsIdentity(claims, "desktop"));
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
        return (true, "", false, info.Email);
    }

    /// <summary>
    /// Forgets the user and the credentials, goes back to the offline database and tells the cloud
    /// (in the background; its answer is not awaited).
    /// </summary>
    public void Logout()
    {
        var token = CurrentToken;
        CurrentUserId = null;
        CurrentToken = null;
        CurrentEncryptionKey = null;
        _user = Anonymous;

        using (var scope = _scopeFactory.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<AuthService>().SwitchToOfflineDatabase();
        }
        _ = LogoutOnServerAsync(token);

        OnLogout?.Invoke();
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    private async Task LogoutOnServerAsync(string? token)
    {
        using var scope = _scopeFactory.CreateScope();
        await scope.ServiceProvider.GetRequiredService<AuthService>().LogoutAsync(token);
    }
}
