/*
 * Fetches announcements and the latest version metadata from two endpoints under
 * AuthenticatedApiClient.ApiBaseUrl with the injected HttpClient, and compares the fetched version
 * with the fixed current version "1.1.0". GetAnnouncementsAsync returns a list in every case,
 * empty on failure, and puts the reason in LastError. CheckVersionAsync stores its result in
 * LatestVersionInfo, which IsUpdateAvailable reads, so updates show as unavailable until a check
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AccountingSaaS.UI.Services
{
    /// <summary>
    /// JsonPropertyName maps the snake_case fields of the server response onto these properties.
    /// </summary>
    public class Announcement
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; } = "";

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";

        [JsonPropertyName("created_at")]
        public string CreatedAt { get; set; } = "";

        [JsonPropertyName("priority")]
        public int Priority { get; set; }

        // Parse created_at string to DateTime
        public DateTime CreatedAtDate => DateTime.TryParse(CreatedAt, out var dt) ? dt : DateTime.MinValue;
    }

    /// <summary>
    /// The newer-than check compares LatestVersion against the literal "1.1.0", the same value
    /// GetCurrentVersion returns.
    /// </summary>
    public class VersionInfo
    {
        [JsonPropertyName("latest_version")]
        public string LatestVersion { get; set; } = "";

        [JsonPropertyName("download_url")]
        public string DownloadUrl { get; set; } = "";

        [JsonPropertyName("release_date")]
        public string ReleaseDate { get; set; } = "";

        [JsonPropertyName("release_notes")]
        public string ReleaseNotes { get; set; } = "";

        // Check if update is available
        public bool IsNewerThanCurrent => AppVersion.IsNewerVersion("1.1.0", LatestVersion);
    }

    public class NotificationService
    {
        private readonly HttpClient _httpClient;
        private static string ApiUrl => $"{AuthenticatedApiClient.ApiBaseUrl}/get_announcements.php";
        private static string VersionUrl => $"{AuthenticatedApiClient.ApiBaseUrl}/version.json";

        public NotificationService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public string? LastError { get; private set; }

        public VersionInfo? LatestVersionInfo { get; private set; }

        /// <summary>
        /// There are four outcomes. Success returns Data, or an empty list if Data is null. A
        /// failure carrying an error sets LastError. A failure with no error leaves LastError null.
        /// An exception sets a "Connection error" message.
        /// </summary>
        public async Task<List<Announcement>> GetAnnouncementsAsync()
        {
            LastError = null;
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var response = await _httpClient.GetFromJsonAsync<AnnouncementResponse>(ApiUrl, options);
                
                if (response != null && response.Success)
                {
                    return response.Data ?? new List<Announcement>();
                }
                else if (response != null && !string.IsNullOrEmpty(response.Error))
                {
                    LastError = response.Error;
                }
            }
            catch (Exception ex)
            {
                LastError = $"Connection error: {ex.Message}";
                Console.WriteLine($"Error fetching announcements: {ex.Message}");
            }
            return new List<Announcement>();
        }

        /// <summary>
        /// LastError is not touched; if the request throws, null is returned and LatestVersionInfo
        /// keeps its previous value.
        /// </summary>
        public async Task<VersionInfo?> CheckVersionAsync()
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                LatestVersionInfo = await _httpClient.GetFromJsonAsync<VersionInfo>(VersionUrl, options);
                return LatestVersionInfo;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking version: {ex.Message}");
                return null;
            }
        }

        public string GetCurrentVersion()
        {
            return "1.1.0";
        }

        /// <summary>
        /// Comparing with true turns a missing LatestVersionInfo into false.
        /// </summary>
        public bool IsUpdateAvailable => LatestVersionInfo?.IsNewerThanCurrent == true;

        /// <summary>
        /// The case-insensitive options let lowercase "success", "data" and "error" fields bind to
        /// these properties.
        /// </summary>
        private class AnnouncementResponse
        {
            public bool Success { get; set; }
            public List<Announcement>? Data { get; set; }
            public string? Error { get; set; }
        }
    }
}
