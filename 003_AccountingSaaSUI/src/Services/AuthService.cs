/*
 * Wraps a remote HTTP account API for sign-in, sign-out, registration, license activation and
 * profile updates, and turns thrown errors into message text inside result tuples. On a successful
 * login it passes the owner's data id to DbConnectionService, then opens a fresh DI scope to
 * migrate the tenant database and create or update the local Identity user from the server's
 * reply. If that local step throws, the connection service is switched offline and the login is
 * reported as failed. Endpoints are file names appended to a base URL, and replies are parsed
 * case-insensitively with System.Text.Json into the private response classes at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using AccountingSaaS.UI.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Identity;

namespace AccountingSaaS.UI.Services;

public class AuthService
{
    private readonly HttpClient _httpClient;
    private readonly DbConnectionService _dbConnectionService;
    /// <summary>
    /// Lets this service resolve scoped services such as ApplicationDbContext, UserManager and
    /// ICredentialProvider in a short-lived scope that is disposed when each call finishes with
    /// them.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Re-read on every access, so a change to AuthenticatedApiClient.ApiBaseUrl takes effect on
    /// the next call. The trailing slash lets endpoint names be appended directly: a base ending in
    /// /api gives /api/login.php.
    /// </summary>
    private string _apiBaseUrl => $"{AuthenticatedApiClient.ApiBaseUrl}/";

    public AuthService(HttpClient httpClient, DbConnectionService dbConnectionService, IServiceScopeFactory scopeFactory)
    {
        _httpClient = httpClient;
        _dbConnectionService = dbConnectionService;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// On any failure the first seven fields are empty strings, "FREE" and null. The nested tuple
    /// carries the message, whether email verification is needed, the email to show and, on success
    /// only, the encryption key from the server.
    /// </summary>
    public async Task<(bool Success, string Token, string UserId, string Role, string Permissions, string PlanType, DateTime? PlanExpiresAt, (string Message, bool RequiresVerification, string Email, string? EncryptionKey))> LoginAsync(string email, string password)
    {
        try
        {
            var request = new { email, password, device_name = "desktop" };
            var response = await _httpClient.PostAsJsonAsync($"{_apiBaseUrl}login.php", request);
            var content = await response.Content.ReadAsStringAsync();

            // A non-success status returns the status and raw body without trying to parse it.
            if (!response.IsSuccessStatusCode)
            {
                return (false, "", "", "", "", "FREE", null, ($"HTTP {response.StatusCode}: {content}", false, email, null));
            }

            try 
            {
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = System.Text.Json.JsonSerializer.Deserialize<AuthResponse>(content, options);

                // Success is checked before RequiresVerification, so a reply that sets both is
                // treated as a normal login.
                if (result != null && result.Success)
                {
                    // IMPORTANT: Set User-Specific Database
                    // Use OwnerId if available (shared data), otherwise UserId
                    var ownerDataId = result.OwnerId ?? result.UserId;
                    // Example: owner_id 7 and user_id 12 gives SetUser("7"). If both are absent,
                    // SetUser is not called and the connection keeps its previous setting.
                    if (ownerDataId.HasValue)
                    {
                         _dbConnectionService.SetUser(ownerDataId.Value.ToString());
                    }

                    // Auto-Provision Local User & Tenant DB
                    try
                    {
                        // The scope and every service resolved from it are disposed when this
                        // block ends, before the result is built.
                        using (var scope = _scopeFactory.CreateScope())
                        {
                            // 1. Initialize Tenant Database (Tables)
                            var appDbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                            // Migration is awaited before any user lookup in this scope.
                            await DatabaseInitializer.MigrateAndPatchAsync(appDbContext);
                            
                            // 2. Sync Local Identity User
                            var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
                            // A missing UserId looks up the empty id. The create branch below then
                            // finds no UserId and skips creation, so the login still succeeds with
                            // no local user.
                            var localUser = await userManager.FindByIdAsync(result.UserId?.ToString() ?? "");
                            
                            DateTime? parsedExpiresAt = null;
                            // DateTime.TryParse uses the current culture. An empty or unparseable
                            // value leaves the expiry null rather than failing the login.
                            if (!string.IsNullOrEmpty(result.PlanExpiresAt) && DateTime.TryParse(result.PlanExpiresAt, out var pDate))
                                parsedExpiresAt = pDate;

                            if (localUser == null)
                            {
                                // An int? that has a value never formats as an empty string, so
                                // this check passes exactly when UserId has a value.
                                if (result.UserId != null && !string.IsNullOrEmpty(result.UserId.ToString()))
                                {
                                    localUser = new ApplicationUser 
                                    { 
                                        Id = result.UserId.ToString(), 
                                        UserName = email, 
                                        Email = email, 
                                        EmailConfirmed = true,
                                        Role = result.Role ?? "OWNER", // Default to OWNER for new signups
                                        CloudUserId = result.UserId,
                                        PlanType = result.PlanType ?? "FREE",
                                        PlanExpiresAt = parsedExpiresAt
                                    }; 
                                    var createResult = await userManager.CreateAsync(localUser);
                                    // Throwing here sends control to the catch below, which
                                    // switches to offline and fails the login even though the
                                    // server accepted the credentials.
                                    if (!createResult.Succeeded)
                                    {
                                        var errors = string.Join(", ", createResult.Errors.Select(e => e.Description));
                                        throw new Exception($"Local User Creation Failed: {errors}");
                                    }
                                }
                            }
                            else
                            {
                                // Update existing local user
                                localUser.PlanType = result.PlanType ?? "FREE";
                                // The server's reply is authoritative. A missing expiry clears the
                                // stored one, and a missing plan resets it to "FREE", but a
                                // missing role keeps the stored role.
                                localUser.PlanExpiresAt = parsedExpiresAt;
                                localUser.Role = result.Role ?? localUser.Role;
                                localUser.CloudUserId = result.UserId;
                                // The returned IdentityResult is not inspected, so an unsuccessful
                                // update does not stop the login.
                                await userManager.UpdateAsync(localUser);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Fallback: If tenant DB creation fails, go offline
                        _dbConnectionService.SetOffline();
                        // Any exception from migration, lookup or user creation ends here, and the
                        // server token is dropped.
                        return (false, "", "", "", "", "FREE", null, ($"Database Initialization Failed: {ex.Message}", false, email, null));
                    }

                    // The permission map is re-serialized for the caller. For example, {"sales":
                    // true} becomes the string {"sales":true}, and an absent map becomes "".
                    string permissionsJson = result.Permissions != null ? System.Text.Json.JsonSerializer.Serialize(result.Permissions) : "";
                    DateTime? dtExpires = null;
                    // Parsed again here because parsedExpiresAt is scoped to the provisioning
                    // block. The rule is the same: an unparseable value gives null.
                    if (!string.IsNullOrEmpty(result.PlanExpiresAt) && DateTime.TryParse(result.PlanExpiresAt, out var dt))
                        dtExpires = dt;

                    // The role falls back to "OWNER" here, matching the default used when the
                    // local user is created.
                    return (true, result.Token ?? "", result.UserId?.ToString() ?? "", result.Role ?? "OWNER", permissionsJson, result.PlanType ?? "FREE", dtExpires, ("Login successful", false, email, result.EncryptionKey));
                }
                else if (result != null && result.RequiresVerification)
                {
                    // The server's email is preferred for the verification prompt, in case it
                    // differs from what was typed.
                    return (false, "", "", "", "", "FREE", null, (result.Message ?? "Email verification required", true, result.Email ?? email, null));
                }
                else
                {
                    return (false, "", "", "", "", "FREE", null, (result?.Message ?? "Login failed", false, email, null));
                }
            }
            catch (System.Text.Json.JsonException)
            {
                 // Only a JSON syntax or type error lands here. The raw body is echoed so the
                 // server's actual output is visible.
                 return (false, "", "", "", "", "FREE", null, ($"Server Response Error: {content}", false, email, null));
            }
        }
        catch (Exception ex)
        {
            // Catches network and timeout failures, plus anything else thrown outside the inner
            // handlers.
            return (false, "", "", "", "", "FREE", null, ($"Connection error: {ex.Message}", false, email, null));
        }
    }

    /// <summary>
    /// Calls the same SetOffline that LoginAsync uses when local provisioning fails.
    /// </summary>
    public void SwitchToOfflineDatabase()
    {
        _dbConnectionService.SetOffline();
    }

    /// <summary>
    /// The server is notified only when a token is given. Every error is swallowed and the response
    /// is ignored, and no local state changes here.
    /// </summary>
    public async Task LogoutAsync(string token = null)
    {
        if (!string.IsNullOrEmpty(token))
        {
            try 
            {
                var request = new { token };
                await _httpClient.PostAsJsonAsync($"{_apiBaseUrl}logout.php", request);
            }
            catch { }
        }
    }

    /// <summary>
    /// Unlike the other calls, the status code is not checked. Any body, including an error reply,
    /// is parsed so that a server message in JSON reaches the caller.
    /// </summary>
    public async Task<(bool Success, string UserId, string Message, bool RequiresVerification, string Email)> RegisterAsync(string email, string password)
    {
        try
        {
            var request = new { email, password };
            var response = await _httpClient.PostAsJsonAsync($"{_apiBaseUrl}register.php", request);
            var content = await response.Content.ReadAsStringAsync(); // Read as string first

            try 
            {
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = System.Text.Json.JsonSerializer.Deserialize<RegisterResponse>(content, options);

                if (result != null && result.Success)
                {
                    // RequiresVerification is passed on only for a successful registration.
                    // Failures report false.
                    return (true, result.UserId?.ToString() ?? "", result.Message ?? "Registration successful", result.RequiresVerification, result.Email ?? email);
                }
                else
                {
                    return (false, "", result?.Message ?? "Registration failed", false, email);
                }
            }
            catch (System.Text.Json.JsonException)
            {
                 return (false, "", $"Server Response Error: {content}", false, email);
            }
        }
        catch (Exception ex)
        {
            return (false, "", $"Connection error: {ex.Message}", false, email);
        }
    }

    public async Task<(bool Success, string Message, string PlanType, DateTime? ExpiresAt)> ActivateLicenseAsync(string userId, string passwordOrUnused, string licenseCode, string? bearerToken = null)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}license_activate.php");
            var payload = new Dictionary<string, object?>
            {
                ["user_id"] = userId,
                ["license_code"] = licenseCode
            };
            // A token takes priority: it goes both in the body and as a Bearer header, and the
            // password is then not sent. The password is included only when no token is given.
            if (!string.IsNullOrEmpty(bearerToken))
            {
                payload["token"] = bearerToken;
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
            }
            else if (!string.IsNullOrEmpty(passwordOrUnused))
            {
                payload["password"] = passwordOrUnused;
            }
            // Serializes the dictionary with its keys as written, so the field names are user_id,
            // license_code and token or password.
            request.Content = JsonContent.Create(payload);

            var response = await _httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Only the status is returned here. The body read above is not included.
                return (false, $"HTTP Error: {response.StatusCode}", "FREE", null);
            }

            try
            {
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = System.Text.Json.JsonSerializer.Deserialize<AuthResponse>(content, options);

                if (result != null && result.Success)
                {
                    DateTime? expiresAt = null;
                    if (!string.IsNullOrEmpty(result.PlanExpiresAt) && DateTime.TryParse(result.PlanExpiresAt, out var date))
                        expiresAt = date;

                    // A successful activation with no plan_type is reported as "PREMIUM", while
                    // every failure reports "FREE". Message can be an empty string because
                    // AuthResponse defaults it to "".
                    return (true, result.Message, result.PlanType ?? "PREMIUM", expiresAt);
                }
                else
                {
                    return (false, result?.Message ?? "Activation failed", "FREE", null);
                }
            }
            catch
            {
                 // This bare catch covers any exception from parsing, not only JsonException.
                 return (false, "Response parse error: " + content, "FREE", null);
            }
        }
        catch (Exception ex)
        {
            return (false, "Connection error: " + ex.Message, "FREE", null);
        }
    }
    /// <summary>
    /// The password and department are sent exactly as given, with the signed-in user's token (the
    /// desktop sign-in keeps no password). The local ApplicationUser is not updated here.
    /// </summary>
    public async Task<(bool Success, string Message)> UpdateProfileAsync(string userId, string password, string department)
    {
        try
        {
            // GetService returns null when no ICredentialProvider is registered. The token is then
            // null and is sent as a null field.
            using var scope = _scopeFactory.CreateScope();
            var token = scope.ServiceProvider.GetService<ICredentialProvider>()?.CurrentToken;
            var request = new { user_id = userId, password = password, department = department, token };
            var response = await _httpClient.PostAsJsonAsync($"{_apiBaseUrl}update_profile.php", request);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // As with activation, only the status code is reported when the HTTP call fails.
                return (false, $"HTTP Error: {response.StatusCode}");
            }

            try 
            {
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = System.Text.Json.JsonSerializer.Deserialize<AuthResponse>(content, options);

                if (result != null && result.Success)
                {
                    return (true, "Profile updated");
                }
                else
                {
                    // A parsed reply without success passes the server's message through, or
                    // "Update failed" when there is none.
                    return (false, result?.Message ?? "Update failed");
                }
            }
            catch
            {
                 return (false, "Response parse error: " + content);
            }
        }
        catch (Exception ex)
        {
            return (false, "Connection error: " + ex.Message);
        }
    }

    /// <summary>
    /// Success and Message bind by case-insensitive name matching. The other properties bind to the
    /// snake_case names given in their attributes.
    /// </summary>
    private class RegisterResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("user_id")]
        public int? UserId { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("requires_verification")]
        public bool RequiresVerification { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("email")]
        public string? Email { get; set; }
    }

    // DTO class for shared API response
    private class AuthResponse
    {
        /// <summary>
        /// Shared by login, license activation and profile update. Each caller reads only the
        /// fields it needs.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        [System.Text.Json.Serialization.JsonPropertyName("user_id")]
        public int? UserId { get; set; }
        /// <summary>
        /// When present, this id is passed to SetUser in place of UserId, so several accounts can
        /// point at one owner's data.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("owner_id")]
        public int? OwnerId { get; set; }
        public string? Token { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("role")]
        public string? Role { get; set; }
        public string[] Roles { get; set; } = Array.Empty<string>();
        [System.Text.Json.Serialization.JsonPropertyName("permissions")]
        public Dictionary<string, bool>? Permissions { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("plan_type")]
        public string? PlanType { get; set; }
        /// <summary>
        /// Kept as text and parsed by each caller with DateTime.TryParse, so a malformed date never
        /// fails deserialization.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("plan_expires_at")]
        public string? PlanExpiresAt { get; set; }
        
        [System.Text.Json.Serialization.JsonPropertyName("requires_verification")]
        public bool RequiresVerification { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("email")]
        public string? Email { get; set; }
        /// <summary>
        /// Returned to the caller only by LoginAsync, inside the nested tuple of a successful
        /// login.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("encryption_key")]
        public string? EncryptionKey { get; set; }
    }
}
