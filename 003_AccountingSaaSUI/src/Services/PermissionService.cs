/*
 * Checks whether the current agent may read or write, and manages team members through a remote
 * API. Read and write checks first look at the authentication state's principal: the OWNER role
 * passes at once, and a missing claim denies. Otherwise, and for unauthenticated callers, the
 * decision falls to the stored credentials and the team list fetched from the server. The add,
 * update and delete calls build a payload from the credential provider, preferring a token over a
 * password, and always return a (success, message) pair instead of throwing. An environment switch
 * for offline mode lets any caller with credentials pass the check without a server call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace AccountingSaaS.UI.Services
{
    public class PermissionService
    {
        private readonly HttpClient _httpClient;
        private readonly ICredentialProvider _credentialProvider;
        private readonly AuthenticationStateProvider _authStateProvider;
        /// <summary>
        /// Computed on every read from the static base URL, so later changes to that value take
        /// effect; endpoint file names are appended directly after the trailing slash.
        /// </summary>
        private string _apiBaseUrl => AuthenticatedApiClient.ApiBaseUrl + "/";

        public PermissionService(HttpClient httpClient, ICredentialProvider credentialProvider, AuthenticationStateProvider authStateProvider)
        {
            _httpClient = httpClient;
            _credentialProvider = credentialProvider;
            _authStateProvider = authStateProvider;
        }

        /// <summary>
        /// Reads the variable on every call. Values such as "true", "TRUE" or "True" enable it; an
        /// unset variable or any other value gives false.
        /// </summary>
        public static bool IsAgentOfflineModeAllowed()
        {
            return string.Equals(
                Environment.GetEnvironmentVariable("TELVOTO_AGENT_ALLOW_OFFLINE"),
                "true",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Order matters: the role check comes before the claim check, so an owner passes even
        /// without the claim. A non-owner must carry the claim with value "true" before any network
        /// call is made. An unauthenticated principal is not denied outright but is sent to the
        /// credential-based fallback.
        /// </summary>
        public async Task<bool> CanAgentReadAsync()
        {
            var authState = await _authStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            if (user.Identity?.IsAuthenticated == true)
            {
                if (user.IsInRole("OWNER")) return true;
                if (!user.HasClaim("can_view_reports", "true")) return false;
                return await VerifyAgentTeamPermissionAsync(requireWrite: false, requireViewReports: true);
            }
            return await ResolveUnauthenticatedAgentAccessAsync(requireWrite: false, requireViewReports: true);
        }

        /// <summary>
        /// Mirrors CanAgentReadAsync but requires the write claim and asks the team check for write
        /// permission only.
        /// </summary>
        public async Task<bool> CanAgentWriteAsync()
        {
            var authState = await _authStateProvider.GetAuthenticationStateAsync();
            var user = authState.User;
            if (user.Identity?.IsAuthenticated == true)
            {
                if (user.IsInRole("OWNER")) return true;
                if (!user.HasClaim("can_write", "true")) return false;
                return await VerifyAgentTeamPermissionAsync(requireWrite: true, requireViewReports: false);
            }
            return await ResolveUnauthenticatedAgentAccessAsync(requireWrite: true, requireViewReports: false);
        }

        /// <summary>
        /// Used only when the principal is not authenticated. Without stored credentials it denies.
        /// With offline mode on it grants access without asking the server. Otherwise it defers to
        /// the team-list check.
        /// </summary>
        private async Task<bool> ResolveUnauthenticatedAgentAccessAsync(
            bool requireWrite = false,
            bool requireViewReports = false)
        {
            if (!_credentialProvider.HasCredentials)
            {
                return false;
            }

            if (IsAgentOfflineModeAllowed())
            {
                return true;
            }

            return await VerifyAgentTeamPermissionAsync(requireWrite, requireViewReports);
        }

        /// <summary>
        /// Grants access only when the current user id appears in the fetched team list and either
        /// the requested flag is set, or, with no permission object, the role is OWNER.
        /// </summary>
        private async Task<bool> VerifyAgentTeamPermissionAsync(
            bool requireWrite = false,
            bool requireViewReports = false)
        {
            // Repeated here because authenticated callers reach this method directly without
            // passing through the fallback.
            if (!_credentialProvider.HasCredentials)
            {
                return false;
            }

            if (IsAgentOfflineModeAllowed())
            {
                return true;
            }

            try
            {
                var teams = await GetTeamMembersAsync();
                // GetTeamMembersAsync returns an empty list on missing credentials, a non-success
                // status, a null body or an exception. Every such fetch failure therefore ends as
                // a denial here.
                if (teams.Count == 0)
                {
                    return false;
                }

                var currentUserId = _credentialProvider.CurrentUserId;
                if (!currentUserId.HasValue)
                {
                    return false;
                }

                var member = teams.FirstOrDefault(m => m.Id == currentUserId.Value);
                if (member == null)
                {
                    return false;
                }

                // A member with no permissions object is judged by role alone; "owner" or "Owner"
                // passes because the comparison ignores case, while the default "MEMBER" does not.
                if (member.Permissions == null)
                {
                    return string.Equals(member.Role, "OWNER", StringComparison.OrdinalIgnoreCase);
                }

                // Write is checked first, so when both flags are true only CanWrite decides and
                // CanViewReports is never consulted.
                if (requireWrite)
                {
                    return member.Permissions.CanWrite;
                }

                if (requireViewReports)
                {
                    return member.Permissions.CanViewReports;
                }
            }
            catch
            {
                // Any exception, including a failure while reading the credential provider, is
                // turned into a denial.
                return false;
            }

            // Reached when neither flag is requested, so such a call always denies even for a
            // listed member.
            return false;
        }

        public async Task<List<TeamMember>> GetTeamMembersAsync()
        {
            // Returns a fresh empty list rather than null on every failure path, so callers can
            // check Count without a null test.
            if (!_credentialProvider.HasCredentials) return new List<TeamMember>();

            try
            {
                var request = AuthenticatedApiClient.CreateGet(
                    "list_team.php",
                    _credentialProvider);
                
                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                    return new List<TeamMember>();

                // The response's success field is not consulted; only the users list is used, and
                // a JSON null body yields an empty list.
                var result = await response.Content.ReadFromJsonAsync<TeamListResponse>();
                return result?.Users ?? new List<TeamMember>();
            }
            catch
            {
                return new List<TeamMember>();
            }
        }

        /// <summary>
        /// The userId argument is ignored; the team is always resolved from the stored credentials.
        /// </summary>
        [Obsolete("Use GetTeamMembersAsync() without parameters")]
        public async Task<List<TeamMember>> GetTeamMembersAsync(int userId)
        {
            return await GetTeamMembersAsync();
        }

        public async Task<(bool success, string message)> AddMemberAsync(string newEmail, string newPassword)
        {
            // Fails with a fixed message before any payload is built when no credentials are
            // stored.
            if (!_credentialProvider.HasCredentials) return (false, "認証が必要です");

            try
            {
                object payload;
                // Either branch sends the owner id, which uses CurrentUserId!.Value; if the id is
                // null this throws InvalidOperationException, and the outer catch returns its
                // message.
                if (!string.IsNullOrEmpty(_credentialProvider.CurrentToken))
                {
                    // JWT: Send token instead of password
                    payload = new
                    {
                        owner_id = _credentialProvider.CurrentUserId!.Value,
                        token = _credentialProvider.CurrentToken,
                        new_email = newEmail,
                        new_password = newPassword
                    };
                }
                else
                {
                    // Legacy: Send password
                    payload = new
                    {
                        owner_id = _credentialProvider.CurrentUserId!.Value,
                        password = _credentialProvider.CurrentPassword,
                        new_email = newEmail,
                        new_password = newPassword
                    };
                }

                var response = await _httpClient.PostAsJsonAsync(_apiBaseUrl + "add_team_member.php", payload);
                // The body is read before the status check so the server's error text can be
                // included in the failure message.
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return (false, $"HTTP {response.StatusCode}: {content}");
                }

                try {
                    // When the body is the JSON literal null, result is null and the message
                    // becomes "Unknown error". When the message key is missing, Message keeps its
                    // empty default and an empty string is returned instead.
                    var result = JsonSerializer.Deserialize<ApiResponse>(content);
                    return (result?.Success ?? false, result?.Message ?? "Unknown error");
                } catch (JsonException) {
                    return (false, "Server Response Error: " + content);
                }
            }
            catch (Exception ex)
            {
                 return (false, ex.Message);
            }
        }

        /// <summary>
        /// The ownerId argument is ignored; the owner is taken from the credential provider.
        /// </summary>
        [Obsolete("Use AddMemberAsync(email, password) without ownerId")]
        public async Task<(bool success, string message)> AddMemberAsync(int ownerId, string email, string password)
        {
            return await AddMemberAsync(email, password);
        }

        public async Task<(bool success, string message)> UpdatePermissionsAsync(int targetUserId, bool canWrite, bool canViewReports)
        {
            if (!_credentialProvider.HasCredentials) return (false, "認証が必要です");

            try
            {
                object payload;
                // Sent as a nested "permissions" object holding both booleans, so each update sets
                // both flags together rather than changing one.
                var newPermissions = new { can_write = canWrite, can_view_reports = canViewReports };
                
                if (!string.IsNullOrEmpty(_credentialProvider.CurrentToken))
                {
                    // JWT: Send token
                    payload = new
                    {
                        owner_id = _credentialProvider.CurrentUserId!.Value,
                        token = _credentialProvider.CurrentToken,
                        target_user_id = targetUserId,
                        permissions = newPermissions
                    };
                }
                else
                {
                    // Legacy: Send password
                    payload = new
                    {
                        owner_id = _credentialProvider.CurrentUserId!.Value,
                        password = _credentialProvider.CurrentPassword,
                        target_user_id = targetUserId,
                        permissions = newPermissions
                    };
                }

                // Failure handling matches AddMemberAsync: status errors carry the body text, and
                // unparsable success bodies are reported with their raw content.
                var response = await _httpClient.PostAsJsonAsync(_apiBaseUrl + "update_permissions.php", payload);
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return (false, $"HTTP {response.StatusCode}: {content}");
                }

                try {
                    var result = JsonSerializer.Deserialize<ApiResponse>(content); 
                    return (result?.Success ?? false, result?.Message ?? "Unknown error");
                } catch (JsonException) {
                    return (false, "Server Response Error: " + content);
                }
            }
            catch (Exception ex)
            {
                 return (false, ex.Message);
            }
        }

        [Obsolete("Use UpdatePermissionsAsync(targetUserId, canWrite, canViewReports) without ownerId")]
        public async Task<(bool success, string message)> UpdatePermissionsAsync(int ownerId, int targetUserId, bool canWrite, bool canViewReports)
        {
            return await UpdatePermissionsAsync(targetUserId, canWrite, canViewReports);
        }

        public async Task<(bool success, string message)> DeleteMemberAsync(int targetUserId)
        {
             if (!_credentialProvider.HasCredentials) return (false, "認証が必要です");

             try
             {
                object payload;
                
                if (!string.IsNullOrEmpty(_credentialProvider.CurrentToken))
                {
                            // JWT: Send token
                            payload = new
                            {
                                owner_id = _credentialProvider.CurrentUserId!.Value,
                                token = _credentialProvider.CurrentToken,
                                target_user_id = targetUserId
                            };
                }
                else
                {
                            // Legacy: Send password
                            payload = new
                            {
                                owner_id = _credentialProvider.CurrentUserId!.Value,
                                password = _credentialProvider.CurrentPassword,
                                target_user_id = targetUserId
                            };
                }
                
                // Unlike the add and update calls, a non-success status is reported without the
                // response body.
                var response = await _httpClient.PostAsJsonAsync(_apiBaseUrl + "delete_team_member.php", payload);

                 if (!response.IsSuccessStatusCode)
                 {
                    return (false, $"HTTP Error: {response.StatusCode}");
                 }
                 
                 var jsonStr = await response.Content.ReadAsStringAsync();
                 // This deserialization has no JsonException handler of its own, so an unparsable
                 // body falls to the outer catch and returns the parser's exception message.
                 var result = JsonSerializer.Deserialize<ApiResponse>(jsonStr);  
                 // On success the server's message is replaced by a fixed local message; only
                 // failures pass the server message through.
                 if (result != null && result.Success)
                 {
                    return (true, "削除しました");
                 }
                 return (false, result?.Message ?? "削除に失敗しました");
             }
             catch (Exception ex)
             {
                return (false, ex.Message);
             }
        }

        /// <summary>
        /// The ownerId argument is ignored in favour of the stored user id.
        /// </summary>
        [Obsolete("Use DeleteMemberAsync(targetUserId) without ownerId")]
        public async Task<(bool success, string message)> DeleteMemberAsync(int ownerId, int targetUserId)
        {
            return await DeleteMemberAsync(targetUserId);
        }

        // Models
        public class TeamMember
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int Id { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("email")]
            public string Email { get; set; } = "";
            
            [System.Text.Json.Serialization.JsonPropertyName("department")]
            public string Department { get; set; } = "";
            
            /// <summary>
            /// The "MEMBER" default applies when the JSON omits the role, and it fails the OWNER
            /// fallback in VerifyAgentTeamPermissionAsync.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("role")]
            public string Role { get; set; } = "MEMBER";
            
            /// <summary>
            /// Null when the key is absent or null, which makes the permission check fall back to
            /// the role.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("permissions")]
            public PermissionSet? Permissions { get; set; }
        }

        /// <summary>
        /// Flags missing from the JSON stay false, so an absent flag denies that permission.
        /// </summary>
        public class PermissionSet
        {
            [System.Text.Json.Serialization.JsonPropertyName("can_write")]
            public bool CanWrite { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("can_view_reports")]
            public bool CanViewReports { get; set; }
        }

        /// <summary>
        /// Success is parsed but never read; only Users is used by GetTeamMembersAsync.
        /// </summary>
        private class TeamListResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("success")]
            public bool Success { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("users")]
            public List<TeamMember> Users { get; set; } = new();
        }

        /// <summary>
        /// Shared reply shape for the add, update and delete endpoints; a body without "success"
        /// deserializes with Success false.
        /// </summary>
        private class ApiResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("success")]
            public bool Success { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("message")]
            public string Message { get; set; } = "";
        }
    }
}
